using System;
using System.Text;

namespace Dratalix.Util
{
    public static class TextHelper
    {
        /// <summary>
        /// Результат сравнения текстов
        /// </summary>
        public enum ComapreTextsResult
        {
            Equals,
            NotEquals,
        }

        /// <summary>
        /// Сравнить тексты
        /// </summary>
        public static ComapreTextsResult CompareTexts(string t1, string t2, bool flag1, bool flag2)
        {
            // Texts are equal when they differ only in whitespace (flag1 - also in letter case,
            // flag2 - also in punctuation)
            return _norm(t1, flag1, flag2) == _norm(t2, flag1, flag2) ? ComapreTextsResult.Equals : ComapreTextsResult.NotEquals;
        }

        static string _norm(string txt, bool ignoreCase, bool ignorePunct)
        {
            StringBuilder res = new StringBuilder();
            foreach (char ch in txt ?? "")
            {
                if (char.IsWhiteSpace(ch) || (ignorePunct && !char.IsLetterOrDigit(ch)))
                    continue;
                res.Append(ignoreCase ? char.ToUpperInvariant(ch) : ch);
            }
            return res.ToString();
        }

        /// <summary>
        /// Строка из байтов файла (кодировка определяется по содержимому)
        /// </summary>
        public static string ReadStringFromBytes(byte[] dat, bool flag)
        {
            // Byte order mark decides, else valid UTF-8, else windows-1251
            if (dat == null)
                return null;
            string res;
            if (dat.Length >= 2 && dat[0] == 0xFF && dat[1] == 0xFE)
                res = Encoding.Unicode.GetString(dat, 2, dat.Length - 2);
            else if (dat.Length >= 2 && dat[0] == 0xFE && dat[1] == 0xFF)
                res = Encoding.BigEndianUnicode.GetString(dat, 2, dat.Length - 2);
            else if (dat.Length >= 3 && dat[0] == 0xEF && dat[1] == 0xBB && dat[2] == 0xBF)
                res = Encoding.UTF8.GetString(dat, 3, dat.Length - 3);
            else
            {
                try
                {
                    res = new UTF8Encoding(false, true).GetString(dat);
                }
                catch (DecoderFallbackException)
                {
                    res = MiscHelper.DecodeString1251(dat, 0, dat.Length);
                }
            }
            return res;
        }
    }
}
