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
            // 2015-03-07T10:20:30, or 2015-03-07 with onlyDate
            return dt.ToString(onlyDate ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Разбор даты (и времени), null при неудаче
        /// </summary>
        public static DateTime? TryParseDateTime(string str)
        {
            // The same reading as DocParseHelper's: day.month.year, year-month-day, with time after T
            return Dratalix.Npa.Doc.DocParseHelper.TryParseDateTime(str);
        }

        /// <summary>
        /// Добавить строку в HTML с экранированием
        /// </summary>
        public static void CorrectHtmlValue(StringBuilder res, string txt, bool isAttr = false, bool isPureXml = false)
        {
            if (txt == null)
                return;
            foreach (char ch in txt)
            {
                if (ch == '&') res.Append("&amp;");
                else if (ch == '<') res.Append("&lt;");
                else if (ch == '>') res.Append("&gt;");
                else if (ch == '"' && isAttr) res.Append("&quot;");
                else if (ch == '\'' && isAttr) res.Append("&#39;");
                else if (ch == '\r') continue;
                else if (ch == '\n') res.Append(isAttr || isPureXml ? "&#xA;" : "<br/>");
                else if (ch == '\u00A0') res.Append(isPureXml ? "&#xA0;" : "&nbsp;");
                else if (ch < ' ' && ch != '\t') res.Append(' ');
                else res.Append(ch);
            }
        }

        /// <summary>
        /// Строка, пригодная для значения XML (без недопустимых символов)
        /// </summary>
        public static string CorrectXmlValue(string txt)
        {
            if (txt == null)
                return null;
            StringBuilder res = null;
            for (int i = 0; i < txt.Length; i++)
            {
                char ch = txt[i];
                bool ok;
                if (char.IsHighSurrogate(ch))
                    ok = (i + 1) < txt.Length && char.IsLowSurrogate(txt[i + 1]);
                else if (char.IsLowSurrogate(ch))
                    ok = i > 0 && char.IsHighSurrogate(txt[i - 1]);
                else
                    ok = (ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r') && ch != '\uFFFE' && ch != '\uFFFF';
                // Characters that XML cannot hold become spaces, so positions in the text stay.
                if (!ok && res == null)
                    res = new StringBuilder(txt);
                if (!ok)
                    res[i] = ' ';
            }
            return res == null ? txt : res.ToString();
        }

        /// <summary>
        /// Поправить текст XML-документа (заголовок, кодировка)
        /// </summary>
        public static void CorrectXmlFile(StringBuilder xml)
        {
            // XmlWriter over a StringBuilder declares utf-16, while the text is sent and stored as UTF-8.
            string str = xml.ToString(0, Math.Min(xml.Length, 100));
            int i = str.IndexOf("encoding=\"utf-16\"", StringComparison.OrdinalIgnoreCase);
            if (str.StartsWith("<?xml") && i > 0 && i < str.IndexOf("?>"))
                xml.Replace(str.Substring(i, 17), "encoding=\"utf-8\"", i, 17);
        }

        /// <summary>
        /// Строка, пригодная для значения JSON
        /// </summary>
        public static string CorrectJsonValue(string txt)
        {
            if (txt == null)
                return "";
            StringBuilder res = new StringBuilder(txt.Length + 10);
            foreach (char ch in txt)
            {
                if (ch == '"' || ch == '\\') res.Append('\\').Append(ch);
                else if (ch == '\n') res.Append("\\n");
                else if (ch == '\r') res.Append("\\r");
                else if (ch == '\t') res.Append("\\t");
                else if (ch < ' ') res.AppendFormat("\\u{0:X4}", (int)ch);
                else res.Append(ch);
            }
            return res.ToString();
        }

        /// <summary>
        /// Хэш-код строки, не зависящий от запуска
        /// </summary>
        public static string GetStringHashCode(string txt)
        {
            // FNV-1a over the UTF-16 code units: the same string gives the same code in every run
            uint h = 2166136261;
            foreach (char ch in txt ?? "")
            {
                h = (h ^ (byte)ch) * 16777619;
                h = (h ^ (byte)(ch >> 8)) * 16777619;
            }
            return h.ToString("X8");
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
