using System;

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
            throw new NotImplementedException();
        }

        /// <summary>
        /// Строка из байтов файла (кодировка определяется по содержимому)
        /// </summary>
        public static string ReadStringFromBytes(byte[] dat, bool flag)
        {
            throw new NotImplementedException();
        }
    }
}
