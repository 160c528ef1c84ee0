using System;
using System.Collections.Generic;
using Dratalix.Ner;
using Dratalix.Ner.Decree;

namespace Dratalix.Npa.Doc.Internal
{
    /// <summary>
    /// Построение пути элементов структуры по ссылке на часть документа
    /// </summary>
    public static class DocPartBaseHelper
    {
        /// <summary>
        /// Элементы пути (глава, статья, часть, пункт ...), заданные ссылкой, от старших к младшим;
        /// null, если ссылка их не задаёт. Элемент задаёт атрибут, названный по типу элемента
        /// (CLAUSE, ITEM ...), со значением-номером; статья и часть берутся и из свойств ссылки.
        /// </summary>
        public static List<DocPartBase> CreateDocParts(DecreePartReferent dpr)
        {
            List<DocPartBase> res = new List<DocPartBase>();
            foreach (Slot s in dpr.Slots)
                _add(res, s.TypeName, s.Value as string);
            if (dpr.Clause != null && !res.Exists(p => p.Typ == DocPartTyp.Clause))
                _add(res, DocPartTyp.Clause.ToString(), dpr.Clause);
            if (dpr.Part != null && !res.Exists(p => p.Typ == DocPartTyp.Part))
                _add(res, DocPartTyp.Part.ToString(), dpr.Part);
            if (res.Count == 0)
                return null;
            res.Sort();
            return res;
        }

        static void _add(List<DocPartBase> res, string attr, string val)
        {
            DocPartTyp typ;
            if (string.IsNullOrEmpty(attr) || !char.IsLetter(attr[0]) || !Enum.TryParse(attr, true, out typ))
                return;
            if (DocPartBase._getRank(typ) < 0)
                return;
            DocPartBase p = new DocPartBase() { Typ = typ };
            if (!string.IsNullOrEmpty(val))
            {
                if (!DocPartHelper._setNum(p, val))
                    return;
                p.SourceNumber = val;
            }
            res.Add(p);
        }
    }
}
