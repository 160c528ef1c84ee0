using System;
using System.Collections.Generic;
using Dratalix.Ner;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// Блок текста, выделенный экспресс-анализом структуры (приложения и их строки)
    /// </summary>
    public class StructExpressBlock
    {
        /// <summary>
        /// Позиция начала в тексте
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в тексте
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Блок является приложением
        /// </summary>
        public bool IsApp;
        /// <summary>
        /// В блоке есть своя структура (главы, статьи, пункты ...)
        /// </summary>
        public bool HasStructure;
        /// <summary>
        /// Строки блока
        /// </summary>
        public List<MetaToken> Lines = new List<MetaToken>();

        /// <summary>
        /// Разбить текст на блоки
        /// </summary>
        public static List<StructExpressBlock> Parse(string text)
        {
            throw new NotImplementedException();
        }
    }
}
