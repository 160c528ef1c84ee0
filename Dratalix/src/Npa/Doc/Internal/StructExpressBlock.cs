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

        static Processor m_Proc;

        /// <summary>
        /// Разбить текст на блоки: начальный блок и по блоку на каждую строку, начинающуюся со слова
        /// "Приложение"; структуру блоку дают строки (кроме первой), начинающиеся с "Раздел", "Глава",
        /// "Статья" или с номера с точкой или скобкой
        /// </summary>
        public static List<StructExpressBlock> Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            if (m_Proc == null)
                m_Proc = ProcessorService.CreateEmptyProcessor();
            AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(text), null, null);
            if (ar == null || ar.FirstToken == null)
                return null;
            List<StructExpressBlock> res = new List<StructExpressBlock>();
            StructExpressBlock cur = null;
            for (Token t = ar.FirstToken; t != null; )
            {
                Token end = t;
                while (end.Next != null && !end.Next.IsNewlineBefore)
                    end = end.Next;
                MetaToken line = new MetaToken(t, end);
                bool app = t.IsValue("ПРИЛОЖЕНИЕ", null);
                if (cur == null || app)
                {
                    cur = new StructExpressBlock() { BeginChar = line.BeginChar, IsApp = app };
                    res.Add(cur);
                }
                else if (t.IsValue("РАЗДЕЛ", null) || t.IsValue("ГЛАВА", null) || t.IsValue("СТАТЬЯ", null))
                    cur.HasStructure = true;
                else if (t is NumberToken && t.Next != null && t != end && t.Next.IsCharOf(".)"))
                    cur.HasStructure = true;
                cur.Lines.Add(line);
                cur.EndChar = line.EndChar;
                t = end.Next;
            }
            return res;
        }
    }
}
