/*
 * Describes a document part by the path of parts that enclose it, so that parts from different
 * documents or editions can be compared by structure rather than by identity. The path is either
 * built lazily from RealPart or set directly. The comparison methods match paths element by
 * element from the innermost end, using DocPartBase.CanBeEqual. CreateCommonParent derives a new,
 * path-only item from two others.
 */
using System.Collections.Generic;
using System.Text;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Элемент документа с путём (все части, которые однозначно содержат данный)
    /// </summary>
    public class DocStructItem
    {
        /// <summary>
        /// Связанный элемент (null, если элемент удалён позже исследуемого)
        /// </summary>
        public DocPart RealPart
        {
            get;
            set;
        }
        /// <summary>
        /// Идентификатор элемента (или 0, если элемент удалось заменить на подходящиий ему элемент)
        /// </summary>
        public int RealPartId
        {
            get
            {
                // The live part's Id wins; the stored value is used only while RealPart is null.
                if (RealPart != null)
                    return RealPart.Id;
                return m_RealPartId;
            }
            set
            {
                m_RealPartId = value;
            }
        }
        /// <summary>
        /// Путь (в обратном порядке относительно DocPart.TargetKey)
        /// </summary>
        public List<DocPartBase> Path
        {
            get
            {
                // Built once from RealPart by walking up and inserting at the front, so the path
                // runs from outermost to innermost. The walk stops at the root, at a
                // Document-typed part, and at a Subdocument that is the root's first child, and
                // leaves these out. The result stays cached in m_Path, so a later change of
                // RealPart does not rebuild it; with RealPart null the path is empty.
                if (m_Path == null)
                {
                    m_Path = new List<DocPartBase>();
                    for (DocPart p = RealPart; p != null; p = p.Parent)
                    {
                        if (p.Parent == null)
                            break;
                        if (p.Typ == DocPartTyp.Document)
                            break;
                        if (p.Typ == DocPartTyp.Subdocument && p.Parent.Parent == null && p.Parent.Children.Count > 0 && p.Parent.Children[0] == p)
                            break;
                        m_Path.Insert(0, p);
                    }
                }
                return m_Path;
            }
            set
            {
                m_Path = value;
            }
        }
        List<DocPartBase> m_Path;
        int m_RealPartId;
        /// <summary>
        /// Тип последнего элемента
        /// </summary>
        public DocPartTyp Typ
        {
            get
            {
                // Falls back to the last stored path element, reading m_Path directly so that no
                // path is built here.
                if (RealPart != null)
                    return RealPart.Typ;
                if (m_Path != null && m_Path.Count > 0)
                    return m_Path[m_Path.Count - 1].Typ;
                return DocPartTyp.Undefined;
            }
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool shortVar)
        {
            // The short form is the part's own name or the innermost path element. The long form
            // lists the path innermost first, separated by spaces, with the trailing space cut
            // off.
            if (shortVar && RealPart != null)
                return RealPart.ToRusString(true, 0);
            List<DocPartBase> path = Path;
            if (path == null || path.Count == 0)
                return "";
            else if (shortVar || path.Count == 1)
                return path[path.Count - 1].ToRusString(true, 0);
            else
            {
                StringBuilder res = new StringBuilder();
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    res.AppendFormat("{0} ", path[i].ToRusString(true, 0));
                }
                res.Length = res.Length - 1;
                return res.ToString();
            }
        }

        /// <summary>
        /// Проверка на эквивалентность всех элементов в пути
        /// </summary>
        /// <param name="dsi"></param>
        /// <returns></returns>
        public bool CanBeEquals(DocStructItem dsi)
        {
            // Types must match, and when both items have live parts those must CanBeEqual. The
            // paths are then compared from their innermost ends over the shorter length only, so
            // [Chapter 1, Article 5] and [Article 5] can be equal.
            if (Typ != dsi.Typ)
                return false;
            if (RealPart != null && dsi.RealPart != null)
            {
                if (!RealPart.CanBeEqual(dsi.RealPart))
                    return false;
            }
            List<DocPartBase> p1 = Path;
            List<DocPartBase> p2 = dsi.Path;
            if (p1 == null || p2 == null)
                return false;
            for (int i1 = p1.Count - 1, i2 = p2.Count - 1; i1 >= 0 && i2 >= 0; i1--, i2--)
            {
                if (!p1[i1].CanBeEqual(p2[i2]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Проверка на то, что данный элемент - это элемент пути для this
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public bool CanBeChildOf(DocStructItem parent)
        {
            // Finds the parent's innermost element in this path, searching from the inner end,
            // then checks the parent path backward from that point. For example, [Ch1, Art5,
            // Item3] is a child of [Ch1, Art5], and an item also counts as a child of an equal
            // item.
            List<DocPartBase> p1 = Path;
            List<DocPartBase> p2 = parent.Path;
            if (p1 == null || p2 == null || p2.Count == 0)
                return false;
            DocPartBase last = p2[p2.Count - 1];
            int i1;
            for (i1 = p1.Count - 1; i1 >= 0; i1--)
            {
                if (last.CanBeEqual(p1[i1]))
                    break;
            }
            if (i1 < 0)
                return false;
            for (int i2 = p2.Count - 1; i1 >= 0 && i2 >= 0; i1--, i2--)
            {
                if (!p1[i1].CanBeEqual(p2[i2]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for the innermost element of ds1's path that matches an element of ds2's path such
        /// that the elements before both also match pairwise. The new item's path is ds1's path up
        /// to that element, and it has no RealPart. For example, [Ch1, Art5, Item3] and [Ch1, Art5,
        /// Item4] give [Ch1, Art5] when Item3 and Item4 do not match. Returns null for an empty
        /// path or when nothing matches.
        /// </summary>
        public static DocStructItem CreateCommonParent(DocStructItem ds1, DocStructItem ds2)
        {
            List<DocPartBase> p1 = ds1.Path;
            List<DocPartBase> p2 = ds2.Path;
            if (p1 == null || p2 == null || p2.Count == 0 || p1.Count == 0)
                return null;
            for (int i = p1.Count - 1; i >= 0; i--)
            {
                for (int j = p2.Count - 1; j >= 0; j--)
                {
                    if (p1[i].CanBeEqual(p2[j]))
                    {
                        bool ok = true;
                        for (int i1 = i - 1, i2 = j - 1; i1 >= 0 && i2 >= 0; i1--, i2--)
                        {
                            if (!p1[i1].CanBeEqual(p2[i2]))
                            {
                                ok = false;
                                break;
                            }
                        }
                        if (!ok)
                            continue;
                        DocStructItem res = new DocStructItem();
                        for (int k = 0; k <= i; k++)
                            res.Path.Add(p1[k]);
                        return res;
                    }
                }
            }
            return null;
        }
    }
}
