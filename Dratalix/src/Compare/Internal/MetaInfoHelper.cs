using System;
using System.Collections.Generic;

namespace Dratalix.Compare.Internal
{
    /// <summary>
    /// Выделение метаинформации (автор, название, год, страницы ...) из начала текста
    /// </summary>
    public static class MetaInfoHelper
    {
        /// <summary>
        /// Заполнить info по тексту; возвращает позицию, с которой начинается собственно текст
        /// (0, если титульного листа нет). Титульный лист - первая страница (до разрыва страницы
        /// в первых 3000 символах); с него берутся год, авторы (строки "Автор:", "Выполнил:") и
        /// название (самая длинная из остальных строк).
        /// </summary>
        public static int Analyze(string text, DocumentInfo info)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            int end = text.IndexOf('\f');
            if (end < 0 || end > 3000)
                return 0;
            foreach (string line0 in text.Substring(0, end).Split('\n'))
            {
                string line = line0.Trim();
                if (line.Length == 0)
                    continue;
                int i = line.IndexOf(':');
                string key = (i > 0 ? line.Substring(0, i).Trim().ToUpper() : null);
                if (key != null && (key.StartsWith("АВТОР") || key.StartsWith("ВЫПОЛНИЛ")) && i + 1 < line.Length)
                {
                    if (info.Authors == null)
                        info.Authors = new List<string>();
                    info.Authors.Add(line.Substring(i + 1).Trim());
                    continue;
                }
                for (int j = 0; j + 4 <= line.Length; j++)
                {
                    int y;
                    if ((j == 0 || !char.IsDigit(line[j - 1])) && (j + 4 == line.Length || !char.IsDigit(line[j + 4])) && int.TryParse(line.Substring(j, 4), out y) && y > 1900 && y < 2100)
                        info.Year = y;
                }
                if (key == null && (info.Title == null || line.Length > info.Title.Length))
                    info.Title = line;
            }
            return end;
        }
    }
}
