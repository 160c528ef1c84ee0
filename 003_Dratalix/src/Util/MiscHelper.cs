using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dratalix.Util
{
    /// <summary>
    /// Разные полезные функции: числа, даты, строки и их экранирование для XML, HTML и JSON
    /// </summary>
    public static class MiscHelper
    {
        /// <summary>
        /// Число в виде строки с точкой в качестве разделителя
        /// </summary>
        public static string OutDouble(double val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Разбор числа с точкой или запятой в качестве разделителя
        /// </summary>
        public static bool TryParseDouble(string str, out double val)
        {
            val = 0;
            if (str == null)
                return false;
            return double.TryParse(str.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// Дата и время строкой (в формате, который читает TryParseDateTime)
        /// </summary>
        public static string OutDateTime(DateTime dt, bool onlyDate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Разбор даты (и времени), null при неудаче
        /// </summary>
        public static DateTime? TryParseDateTime(string str)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Добавить строку в HTML с экранированием
        /// </summary>
        public static void CorrectHtmlValue(StringBuilder res, string txt, bool isAttr = false, bool isPureXml = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Строка, пригодная для значения XML (без недопустимых символов)
        /// </summary>
        public static string CorrectXmlValue(string txt)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Поправить текст XML-документа (заголовок, кодировка)
        /// </summary>
        public static void CorrectXmlFile(StringBuilder xml)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Строка, пригодная для значения JSON
        /// </summary>
        public static string CorrectJsonValue(string txt)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Хэш-код строки, не зависящий от запуска
        /// </summary>
        public static string GetStringHashCode(string txt)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Оканчивается ли строка подстрокой (посимвольное сравнение)
        /// </summary>
        public static bool EndsWith(string str, string end)
        {
            return str != null && end != null && str.EndsWith(end, StringComparison.Ordinal);
        }

        public static byte[] EncodeStringAscii(string str)
        {
            return Encoding.ASCII.GetBytes(str ?? "");
        }

        /// <summary>
        /// Декодировать байты в кодировке windows-1251
        /// </summary>
        public static string DecodeString1251(byte[] dat, int pos, int len)
        {
            return new EncodingWrapper(EncodingStandard.CP1251).GetString(dat, pos, len);
        }

        /// <summary>
        /// Декодировать байты UTF-8 (len &lt; 0 - до конца массива)
        /// </summary>
        public static string DecodeStringUtf8(byte[] dat, int pos, int len)
        {
            if (dat == null)
                return null;
            if (len < 0)
                len = dat.Length - pos;
            return Encoding.UTF8.GetString(dat, pos, len);
        }

        /// <summary>
        /// Записать целое (4 байта)
        /// </summary>
        public static void SerializeInt(Stream stream, int val)
        {
            stream.Write(BitConverter.GetBytes(val), 0, 4);
        }

        /// <summary>
        /// Прочитать целое, записанное SerializeInt
        /// </summary>
        public static int DeserializeInt(Stream stream)
        {
            byte[] buf = new byte[4];
            if (stream.Read(buf, 0, 4) != 4)
                return 0;
            return BitConverter.ToInt32(buf, 0);
        }

        /// <summary>
        /// Записать строку: длина в байтах UTF-8 (-1 для null), затем байты
        /// </summary>
        public static void SerializeString(Stream stream, string str)
        {
            if (str == null)
            {
                SerializeInt(stream, -1);
                return;
            }
            byte[] dat = Encoding.UTF8.GetBytes(str);
            SerializeInt(stream, dat.Length);
            stream.Write(dat, 0, dat.Length);
        }

        /// <summary>
        /// Прочитать строку, записанную SerializeString
        /// </summary>
        public static string DeserializeString(Stream stream)
        {
            int len = DeserializeInt(stream);
            if (len < 0)
                return null;
            byte[] dat = new byte[len];
            int pos = 0;
            while (pos < len)
            {
                int n = stream.Read(dat, pos, len - pos);
                if (n <= 0)
                    break;
                pos += n;
            }
            return Encoding.UTF8.GetString(dat, 0, pos);
        }
    }
}
