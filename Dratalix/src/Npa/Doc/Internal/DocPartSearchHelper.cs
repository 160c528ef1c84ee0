/*
 * Resolves a parsed reference path, a list of DocPartBase levels such as appendix, section,
 * clause, item or subitem, to a DocPart inside a document structure tree. Find filters and sorts
 * the path and tries two shortcuts when a local type word is given. It then runs the recursive
 * walker _find(bas, path, localTyp) and, on failure, retries with leading levels dropped one at a
 * time. The walker consumes the path from its head, descending one level per call, and delegates
 * single-level matching to the subtree search _find(bas, eq), which relies on DocPart.CanBeEqual.
 * A third overload finds the element around a text position by its type name.
 */
using System;
using System.Collections.Generic;

namespace Dratalix.Npa.Doc.Internal
{
    class DocPartSearchHelper
    {
        /// <summary>
        /// Returns null for a null path or when no entry has a positive rank. tmp is a new list, so
        /// the removals below never touch dps, but its entries are the caller's own objects.
        /// </summary>
        public static DocPart Find(DocPart bas, List<DocPartBase> dps, string localTyp, int textPos)
        {
            if (dps == null)
                return null;
            List<DocPartBase> tmp = new List<DocPartBase>();
            foreach (DocPartBase d in dps)
            {
                if (DocPartBase._getRank(d.Typ) > 0)
                    tmp.Add(d);
            }
            if (tmp.Count == 0)
                return null;
            // Sorting uses DocPartBase's own ordering, so the walker sees the levels in that order
            // whatever order the caller supplied.
            tmp.Sort();
            // With a local type word, two shortcuts run first, and a hit from either returns at
            // once. The first searches inside each appendix or subdocument child whose name
            // contains localTyp; the name is upper-cased but localTyp is not, so only an
            // upper-case localTyp can match letters. The second searches relative to the element
            // at textPos.
            if (localTyp != null)
            {
                foreach (DocPart ch in bas.Children)
                {
                    if (ch.Typ == DocPartTyp.Appendix || ch.Typ == DocPartTyp.Subdocument)
                    {
                        if (ch.Name != null && ch.Name.ToUpper().Contains(localTyp))
                        {
                            DocPart res0 = _find(ch, tmp, localTyp);
                            if (res0 != null)
                                return res0;
                        }
                    }
                }
                // A textPos of 0 or less skips this shortcut. The element of type localTyp
                // enclosing the position is found first, with "ПУНКТ" and "ЧАСТЬ" falling back to
                // each other when none encloses it. The path is then resolved inside that element.
                if (textPos > 0)
                {
                    DocPart cnt0 = _find(bas, localTyp, textPos);
                    if (cnt0 == null && localTyp == "ПУНКТ")
                        cnt0 = _find(bas, "ЧАСТЬ", textPos);
                    if (cnt0 == null && localTyp == "ЧАСТЬ")
                        cnt0 = _find(bas, "ПУНКТ", textPos);
                    if (cnt0 != null)
                    {
                        DocPart res1 = _find(cnt0, tmp, localTyp);
                        if (res1 != null)
                            return res1;
                    }
                }
            }
            // isSubDoc decides whether, at the end, appendix and subdocument children other than
            // the first are searched even after a result is found. It is evaluated only at the
            // first path entry that is an item, or a subitem whose number has a dot after its
            // first character.
            bool isSubDoc = false;
            foreach (DocPartBase tt in tmp)
            {
                if (tt.Typ == DocPartTyp.Item || (tt.Typ == DocPartTyp.Subitem && tt.Number.IndexOf('.') > 0))
                {
                    isSubDoc = true;
                    // A clause, appendix or subdocument anywhere in the path clears the flag, and
                    // so does any count other than exactly one appendix or subdocument child of
                    // bas.
                    foreach (DocPartBase ss in tmp)
                    {
                        if ((ss.Typ == DocPartTyp.Clause || ss.Typ == DocPartTyp.Appendix) || ss.Typ == DocPartTyp.Subdocument)
                        {
                            isSubDoc = false;
                            break;
                        }
                    }
                    int cou = 0;
                    foreach (DocPart bb in bas.Children)
                    {
                        if (bb.Typ == DocPartTyp.Appendix || bb.Typ == DocPartTyp.Subdocument)
                            cou++;
                    }
                    if (cou != 1)
                        isSubDoc = false;
                    if (!isSubDoc)
                    {
                        // A cleared flag is set again when the second child of bas is an appendix
                        // or subdocument whose first child is a subdocument.
                        if (bas.Children.Count > 1 && (bas.Children[1].Typ == DocPartTyp.Subdocument || bas.Children[1].Typ == DocPartTyp.Appendix))
                        {
                            if (bas.Children[1].Children.Count > 0 && bas.Children[1].Children[0].Typ == DocPartTyp.Subdocument)
                                isSubDoc = true;
                        }
                    }
                    // Only the first qualifying entry is considered.
                    break;
                }
            }
            // The walker runs on the full sorted path first. If that fails, the first child of
            // bas, or the second when the first is a Name element, is searched as a container when
            // it is a subdocument.
            DocPart res = _find(bas, tmp, localTyp);
            if (res == null && bas.Children.Count > 0)
            {
                DocPart ch0 = bas.Children[0];
                if (ch0.Typ == DocPartTyp.Name && bas.Children.Count > 1)
                    ch0 = bas.Children[1];
                if (ch0.Typ == DocPartTyp.Subdocument)
                    res = _find(ch0, tmp, localTyp);
            }
            // Each fallback from here on removes the head of the path and retries from bas, but
            // only while nothing is found and more than one entry remains, so at least one entry
            // survives. The order matters because dropping one level can expose the next: first
            // the entry before an appendix in second place, then a leading subdocument, section,
            // subsection, chapter and part. Example: [Section 1, Item 4] against a document with
            // no section, and no chapter or clause child numbered 1, fails in the section branch;
            // the section is then dropped and [Item 4] is searched.
            if (res == null && tmp.Count > 1 && tmp[1].Typ == DocPartTyp.Appendix)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            if (res == null && tmp.Count > 1 && tmp[0].Typ == DocPartTyp.Subdocument)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            if (res == null && tmp.Count > 1 && tmp[0].Typ == DocPartTyp.Section)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            if (res == null && tmp.Count > 1 && tmp[0].Typ == DocPartTyp.Subsection)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            if (res == null && tmp.Count > 1 && tmp[0].Typ == DocPartTyp.Chapter)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            if (res == null && tmp.Count > 1 && tmp[0].Typ == DocPartTyp.Part)
            {
                tmp.RemoveAt(0);
                res = _find(bas, tmp, localTyp);
            }
            // When isSubDoc is set, this loop runs even if res was already found, and a hit in one
            // of the later appendix or subdocument children replaces it. The first child of bas is
            // always skipped. Without the flag, the loop runs only when nothing was found and the
            // remaining head is an appendix.
            if (isSubDoc || (res == null && tmp[0].Typ == DocPartTyp.Appendix))
            {
                foreach (DocPart b0 in bas.Children)
                {
                    if (!object.ReferenceEquals(b0, bas.Children[0]))
                    {
                        if (b0.Typ == DocPartTyp.Appendix || b0.Typ == DocPartTyp.Subdocument)
                        {
                            DocPart res1 = _find(b0, dps, localTyp);
                            if (res1 != null)
                                return res1;
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Scores how well path entry s1 matches an appendix or subdocument child s2. Equal
        /// non-null numbers give 2. Numbers that are both set but differ give -1, and so does a
        /// number on only one side when the types differ. Otherwise the names decide, and a missing
        /// name on either side gives 0.
        /// </summary>
        static int _calcSubdocEqCoef(DocPartBase s1, DocPartBase s2)
        {
            if (s1.Number != null && s1.Number == s2.Number)
                return 2;
            else if (s1.Number != null && s2.Number == null && s1.Typ != s2.Typ)
                return -1;
            else if (s1.Number == null && s2.Number != null && s1.Typ != s2.Typ)
                return -1;
            else if (s1.Number != null && s2.Number != null)
                return -1;
            else if (s1.Name != null && s2.Name != null)
            {
                // Equal names give 3, a name that starts with the other gives 2, and a name that
                // ends with the other gives 1. Otherwise their common leading run is scanned.
                if (s1.Name == s2.Name)
                    return 3;
                if (s1.Name.StartsWith(s2.Name) || s2.Name.StartsWith(s1.Name))
                    return 2;
                if (s1.Name.EndsWith(s2.Name) || s2.Name.EndsWith(s1.Name))
                    return 1;
                // cou counts whitespace characters before the first differing character. A
                // difference after index 5 with no whitespace before it scores 1; otherwise the
                // score is that count capped at 2, or 0 when there is none. Example: names that
                // agree on three words and three spaces and then differ count 3, which is capped
                // to 2.
                int cou = 0;
                for (int i = 0; i < s1.Name.Length && i < s2.Name.Length; i++)
                {
                    if (s1.Name[i] != s2.Name[i])
                    {
                        if (cou == 0 && i > 5)
                            return 1;
                        break;
                    }
                    else if (char.IsWhiteSpace(s1.Name[i]))
                        cou++;
                }
                if (cou == 0)
                    return 0;
                if (cou > 2)
                    cou = 2;
                return cou;
            }
            else
                return 0;
        }
        /// <summary>
        /// Descends bas one reference level at a time. Copies of tmp are made before removing
        /// levels, so the caller's list is kept.
        /// </summary>
        static DocPart _find(DocPart bas, List<DocPartBase> tmp, string localTyp)
        {
            // Recursions below pass either a shortened copy of the path or the same path into a
            // child element.
            if (tmp.Count == 0)
                return null;
            // For an appendix or subdocument head, one such child of bas is chosen and the rest of
            // the path continues inside it.
            if (tmp[0].Typ == DocPartTyp.Appendix || tmp[0].Typ == DocPartTyp.Subdocument)
            {
                int kol = 0;
                // дополнительный признак - часть текста субдокумента совпадает с начальной частью 
                int bestProb = 0;
                DocPart opt = null;
                // Children are scored only when the head has a name or a number, and scores below
                // 1 are ignored. kol restarts at 1 whenever a strictly higher score appears, then
                // grows with each later candidate scoring at least 1, even a lower one. Example:
                // scores 1, 3, 2 in child order leave opt at the second child and kol at 2, which
                // sends the search to the branch for several candidates.
                if (tmp[0].Name != null || tmp[0].Number != null)
                {
                    foreach (DocPart ch in bas.Children)
                    {
                        if (ch.Typ == DocPartTyp.Appendix || ch.Typ == DocPartTyp.Subdocument)
                        {
                            int pp = _calcSubdocEqCoef(tmp[0], ch);
                            if (pp < 1)
                                continue;
                            if (pp > bestProb)
                            {
                                bestProb = pp;
                                kol = 1;
                                opt = ch;
                            }
                            else
                                kol++;
                        }
                    }
                }
                // n counts appendix children. When there are some and the head is an appendix, the
                // fallback considers only appendix children whose score is not negative.
                int n = 0;
                foreach (DocPart ch in bas.Children)
                {
                    if (ch.Typ == DocPartTyp.Appendix)
                        n++;
                }
                if (opt == null)
                {
                    for (int j = 0; j < bas.Children.Count; j++)
                    {
                        DocPart ch = bas.Children[j];
                        if (ch.Typ == DocPartTyp.Appendix || ch.Typ == DocPartTyp.Subdocument)
                        {
                            if (n > 0 && tmp[0].Typ == DocPartTyp.Appendix)
                            {
                                // Глава: Приложения (справочные)
                                if (ch.Typ != DocPartTyp.Appendix)
                                    continue;
                                if (_calcSubdocEqCoef(tmp[0], ch) < 0)
                                    continue;
                            }
                            // The first eligible child is taken, and j is then run to the end of
                            // the children. kol stays 1 only when every later child is also an
                            // appendix or subdocument; otherwise opt and kol are cleared. Because
                            // j ends at the count, the outer loop never picks a second candidate.
                            opt = ch;
                            kol++;
                            j++;
                            for (; j < bas.Children.Count; j++)
                            {
                                if (bas.Children[j].Typ != DocPartTyp.Appendix && bas.Children[j].Typ != DocPartTyp.Subdocument)
                                {
                                    kol = 0;
                                    opt = null;
                                }
                            }
                            if (kol == 0)
                            {
                                break;
                            }
                            if (ch.CanBeEqual(tmp[0]))
                            {
                                kol = 1;
                                break;
                            }
                        }
                    }
                }
                if (kol == 1)
                {
                    if (tmp.Count == 1)
                        return opt;
                    else
                    {
                        List<DocPartBase> tmp0 = new List<DocPartBase>(tmp);
                        tmp0.RemoveAt(0);
                        return _find(opt, tmp0, localTyp);
                    }
                }
                else if (kol == 0)
                {
                    // удалим этот субдокумент и попробуем без него
                    if (tmp.Count == 1)
                        return null;
                    List<DocPartBase> tmp1 = new List<DocPartBase>(tmp);
                    tmp1.RemoveAt(0);
                    return _find(bas, tmp1, localTyp);
                }
                else
                {
                    // несколько комбинаций подошло
                    foreach (DocPartBase ts in tmp)
                    {
                        // With several candidates, the head is dropped only when a clause, item or
                        // subitem appears somewhere in the path. The shortened path is tried
                        // inside each appendix or subdocument child in order, then in bas itself.
                        // Without such an entry the result is null.
                        if (ts.Typ == DocPartTyp.Clause || ts.Typ == DocPartTyp.Item || ts.Typ == DocPartTyp.Subitem)
                        {
                            List<DocPartBase> tmp2 = new List<DocPartBase>(tmp);
                            tmp2.RemoveAt(0);
                            foreach (DocPart ch in bas.Children)
                            {
                                if (ch.Typ == DocPartTyp.Appendix || ch.Typ == DocPartTyp.Subdocument)
                                {
                                    DocPart res = _find(ch, tmp2, localTyp);
                                    if (res != null)
                                        return res;
                                }
                            }
                            return _find(bas, tmp2, localTyp);
                        }
                    }
                    return null;
                }
            }
            else if (tmp[0].Typ == DocPartTyp.Preamble)
            {
                // The first preamble child is returned even if more path entries follow. When
                // there is none and the first child is a subdocument, the same path is retried
                // inside it.
                foreach (DocPart ch in bas.Children)
                {
                    if (ch.Typ == DocPartTyp.Preamble)
                        return ch;
                }
                if (bas.Children.Count > 0 && bas.Children[0].Typ == DocPartTyp.Subdocument)
                    return _find(bas.Children[0], tmp, localTyp);
                return null;
            }
            else
            {
                // A clause anywhere in the path takes precedence. Entries before the first clause
                // are ignored, the clause is searched in the whole subtree of bas, and only the
                // entries after it are resolved inside the found clause. An unnumbered clause, or
                // one that is not found, ends the search with null.
                for (int i = 0; i < tmp.Count; i++)
                {
                    if (tmp[i].Typ == DocPartTyp.Clause)
                    {
                        if (tmp[i].Number == null)
                            return null;
                        DocPart res0 = _find(bas, tmp[i]);
                        if (res0 == null)
                            return null;
                        if (i == tmp.Count - 1)
                            return res0;
                        List<DocPartBase> li = new List<DocPartBase>(tmp);
                        li.RemoveRange(0, i + 1);
                        return _find(res0, li, localTyp);
                    }
                }
                // A section, subsection or chapter head is searched across the whole subtree, not
                // only among direct children.
                if (tmp[0].Typ == DocPartTyp.Section || tmp[0].Typ == DocPartTyp.Subsection || tmp[0].Typ == DocPartTyp.Chapter)
                {
                    DocPart ch0 = _find(bas, tmp[0]);
                    if (ch0 == null)
                    {
                        // A numbered section that is not found falls back to the first direct
                        // chapter or clause child with the same number string.
                        if (tmp[0].Typ == DocPartTyp.Section && tmp[0].Number != null)
                        {
                            foreach (DocPart soc in bas.Children)
                            {
                                if (soc.Typ == DocPartTyp.Chapter || soc.Typ == DocPartTyp.Clause)
                                {
                                    if (soc.Number == tmp[0].Number)
                                    {
                                        ch0 = soc;
                                        break;
                                    }
                                }
                            }
                        }
                        if (ch0 == null)
                            return null;
                    }
                    if (tmp.Count == 1)
                        return ch0;
                    else
                    {
                        List<DocPartBase> tmp0 = new List<DocPartBase>(tmp);
                        tmp0.RemoveAt(0);
                        return _find(ch0, tmp0, localTyp);
                    }
                }
                else
                {
                    // For other heads, the first direct child that CanBeEqual accepts is taken.
                    // Its result is returned even when the rest of the path fails below it, so
                    // later matching children are not tried.
                    foreach (DocPart ch in bas.Children)
                    {
                        if (ch.CanBeEqual(tmp[0]))
                        {
                            if (tmp.Count == 1)
                                return ch;
                            List<DocPartBase> tmp1 = new List<DocPartBase>(tmp);
                            tmp1.RemoveAt(0);
                            return _find(ch, tmp1, localTyp);
                        }
                    }
                    // The cases below apply only when the head is the last entry and no direct
                    // child matched it.
                    if (tmp.Count == 1)
                    {
                        if (tmp[0].Typ == DocPartTyp.Part)
                        {
                            foreach (DocPart ch in bas.Children)
                            {
                                if (ch.Typ == DocPartTyp.Indention && tmp[0].Number == ch.Number)
                                    return ch;
                            }
                        }
                        if (tmp[0].Typ == DocPartTyp.Indention)
                        {
                            bool hasParts = false;
                            foreach (DocPart ch in bas.Children)
                            {
                                if (ch.Typ == DocPartTyp.Part && ch.Children.Count > 0)
                                {
                                    hasParts = true;
                                    break;
                                }
                            }
                            // An indention may match a part with the same number, but only when no
                            // part child has children of its own.
                            if (!hasParts)
                            {
                                foreach (DocPart ch in bas.Children)
                                {
                                    if (ch.Typ == DocPartTyp.Part && tmp[0].Number == ch.Number)
                                        return ch;
                                }
                            }
                            int nn = 0;
                            // Indentions in a clause may be numbered straight through all its
                            // parts. cou counts indentions directly under the clause and inside
                            // parts, and cou2 counts childless parts; any other child type sets
                            // cou to -1 and stops the count. Example: parts holding 2 and 3
                            // indentions followed by one childless part give cou 5 and cou2 1, so
                            // number 6 walks the same order and returns the childless part.
                            if (tmp[0].Typ == DocPartTyp.Indention && bas.Typ == DocPartTyp.Clause && int.TryParse(tmp[0].Number ?? "", out nn))
                            {
                                // бывает, что позиции перечисления считаются последовательно
                                int cou = 0;
                                int cou2 = 0;
                                foreach (DocPart ch in bas.Children)
                                {
                                    if (ch.Typ == DocPartTyp.Part)
                                    {
                                        if (ch.Children.Count == 0)
                                            cou2++;
                                        else
                                        {
                                            foreach (DocPart dd in ch.Children)
                                            {
                                                if (dd.Typ == DocPartTyp.Indention)
                                                    cou++;
                                                else
                                                {
                                                    cou = -1;
                                                    break;
                                                }
                                            }
                                        }
                                        if (cou < 0)
                                        {
                                            break;
                                        }
                                    }
                                    else if (ch.Typ == DocPartTyp.Indention)
                                        cou++;
                                    else
                                    {
                                        cou = -1;
                                        break;
                                    }
                                }
                                if (cou > 0 && nn <= cou + cou2)
                                {
                                    foreach (DocPart ch in bas.Children)
                                    {
                                        if (ch.Typ == DocPartTyp.Part)
                                        {
                                            if (ch.Children.Count == 0)
                                            {
                                                if (--nn == 0)
                                                    return ch;
                                            }
                                            else
                                            {
                                                foreach (DocPart dd in ch.Children)
                                                {
                                                    if (--nn == 0)
                                                        return dd;
                                                }
                                            }
                                        }
                                        else if (ch.Typ == DocPartTyp.Indention)
                                        {
                                            if (--nn == 0)
                                                return ch;
                                        }
                                    }
                                }
                            }
                        }
                        // A clause without children stands for its own first indention or part.
                        if (tmp[0].Number == "1" && bas.Children.Count == 0 && bas.Typ == DocPartTyp.Clause && (tmp[0].Typ == DocPartTyp.Indention || tmp[0].Typ == DocPartTyp.Part))
                            return bas;
                    }
                    else if (tmp[0].Typ == DocPartTyp.Part && bas.Typ == DocPartTyp.Clause && tmp[0].Number == "1" && bas.Children.Count > 0)
                    {
                        List<DocPartBase> tmp_0 = new List<DocPartBase>(tmp);
                        tmp_0.RemoveAt(0);
                        return _find(bas, tmp_0, localTyp);
                    }
                    // An item under a clause is first looked for among the children of the
                    // clause's first part, when that part is unnumbered or auto-numbered. After
                    // that it is matched against part children with the same number.
                    if (tmp[0].Typ == DocPartTyp.Item && bas.Typ == DocPartTyp.Clause && tmp[0].Number != null)
                    {
                        if (bas.Children.Count > 0 && bas.Children[0].Typ == DocPartTyp.Part && (bas.Children[0].Number == null || bas.Children[0].IsNumberAuto))
                        {
                            foreach (DocPart ch in bas.Children[0].Children)
                            {
                                if (ch.Typ == DocPartTyp.Item && ch.Number == tmp[0].Number)
                                {
                                    if (tmp.Count == 1)
                                        return ch;
                                    List<DocPartBase> tmp_0 = new List<DocPartBase>(tmp);
                                    tmp_0.RemoveAt(0);
                                    return _find(ch, tmp_0, localTyp);
                                }
                            }
                        }
                        foreach (DocPart ch in bas.Children)
                        {
                            if (ch.Typ == DocPartTyp.Part && ch.Number == tmp[0].Number)
                            {
                                if (tmp.Count == 1)
                                    return ch;
                                List<DocPartBase> tmp_0 = new List<DocPartBase>(tmp);
                                tmp_0.RemoveAt(0);
                                return _find(ch, tmp_0, localTyp);
                            }
                        }
                    }
                    // Under a part, a subitem is matched against item children with the same
                    // number.
                    if (tmp[0].Typ == DocPartTyp.Subitem && bas.Typ == DocPartTyp.Part && tmp[0].Number != null)
                    {
                        foreach (DocPart ch in bas.Children)
                        {
                            if (ch.Typ == DocPartTyp.Item && ch.Number == tmp[0].Number)
                            {
                                if (tmp.Count == 1)
                                    return ch;
                                List<DocPartBase> tmp_0 = new List<DocPartBase>(tmp);
                                tmp_0.RemoveAt(0);
                                return _find(ch, tmp_0, localTyp);
                            }
                        }
                    }
                    // Indention 1 alone resolves to bas itself when bas has no children, or to its
                    // first child when that child is an indention.
                    if (tmp[0].Typ == DocPartTyp.Indention && tmp[0].Number == "1" && tmp.Count == 1)
                    {
                        if (bas.Children.Count == 0)
                            return bas;
                        if (bas.Children[0].Typ == DocPartTyp.Indention)
                            return bas.Children[0];
                    }
                    // Past this point only items, and subitems with a dot after the first
                    // character of their number, are handled; any other head ends with null.
                    if (tmp[0].Typ != DocPartTyp.Item)
                    {
                        if (tmp[0].Typ == DocPartTyp.Subitem && tmp[0].Number.IndexOf('.') > 0)
                        {
                        }
                        else
                            return null;
                    }
                    // The head is searched in the subtree, then the rest of the path inside it. A
                    // failing subitem continuation is retried with a number composed from both:
                    // Item 3 followed by Subitem 2 becomes Subitem 3.2.
                    DocPart it = _find(bas, tmp[0]);
                    if (it != null)
                    {
                        if (tmp.Count == 1)
                            return it;
                        List<DocPartBase> li = new List<DocPartBase>(tmp);
                        li.RemoveAt(0);
                        DocPart res = _find(it, li, localTyp);
                        if (res != null)
                            return res;
                        if (li[0].Typ == DocPartTyp.Subitem && li[0].Number != null)
                        {
                            DocPartBase bas1 = new DocPartBase() { Typ = li[0].Typ };
                            bas1.Number = string.Format("{0}.{1}", tmp[0].Number ?? "", li[0].Number);
                            li[0] = bas1;
                            res = _find(it, li, localTyp);
                        }
                        if (res != null)
                            return res;
                    }
                    // A dotted number without a Tag can be split. A subitem is first tried as an
                    // item with the same number; its Typ is switched on the path entry itself, an
                    // object shared with the caller, and set back right after the search. The
                    // number is then split at the last dot, so 4.2.1 is looked up as Item 4.2 and
                    // then as Subitem 1 inside it, and a missing subitem ends the search.
                    if (tmp[0].Number != null && tmp[0].Number.IndexOf('.') > 0 && tmp[0].Tag == null)
                    {
                        // можно разбить на пункт и подпункт
                        if (tmp[0].Typ == DocPartTyp.Subitem)
                        {
                            tmp[0].Typ = DocPartTyp.Item;
                            DocPart res = _find(bas, tmp[0]);
                            tmp[0].Typ = DocPartTyp.Subitem;
                            if (res != null)
                            {
                                if (tmp.Count == 1)
                                    return res;
                                List<DocPartBase> li = new List<DocPartBase>(tmp);
                                li.RemoveAt(0);
                                return _find(res, li, localTyp);
                            }
                        }
                        int i0 = tmp[0].Number.LastIndexOf('.');
                        string s1 = tmp[0].Number.Substring(i0 + 1);
                        DocPartBase bas0 = new DocPartBase() { Typ = DocPartTyp.Item, Number = tmp[0].Number.Substring(0, i0) };
                        it = _find(bas, bas0);
                        if (it != null)
                        {
                            bas0.Number = s1;
                            bas0.Typ = DocPartTyp.Subitem;
                            DocPart res = _find(it, bas0);
                            if (res == null)
                                return null;
                            if (tmp.Count == 1)
                                return res;
                            List<DocPartBase> li = new List<DocPartBase>(tmp);
                            li.RemoveAt(0);
                            return _find(res, li, localTyp);
                        }
                    }
                    // An item followed by a subitem may exist as a single item with the joined
                    // number: Item 5 and Subitem 1 are tried as Item 5.1, and a hit consumes both
                    // entries.
                    if (tmp[0].Typ == DocPartTyp.Item && tmp.Count > 1 && tmp[1].Typ == DocPartTyp.Subitem)
                    {
                        // возможно, это перенесено
                        DocPartBase bas0 = new DocPartBase()
                        {
                            Typ = DocPartTyp.Item,
                            Number = string.Format("{0}.{1}", tmp[0].Number, tmp[1].Number),
                            Tag = "1"
                        };
                        DocPart res = _find(bas, bas0);
                        if (res != null)
                        {
                            if (tmp.Count == 2)
                                return res;
                            else
                            {
                                List<DocPartBase> tmp0 = new List<DocPartBase>(tmp);
                                tmp0.RemoveRange(0, 2);
                                return _find(res, tmp0, localTyp);
                            }
                        }
                    }
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns bas itself when CanBeEqual accepts it, without looking deeper; otherwise it
        /// collects the distinct matches found in each child's subtree. When several remain, they
        /// are narrowed to those of exactly eq's type if any exist, then to those whose non-null
        /// SourceNumber equals eq's if any exist. The first survivor in child order is returned.
        /// Example: a Chapter and an Item that both match an Item query leave only the Item.
        /// </summary>
        static DocPart _find(DocPart bas, DocPartBase eq)
        {
            if (bas.CanBeEqual(eq))
                return bas;
            List<DocPart> ras = null;
            for (int i = 0; i < bas.Children.Count; i++)
            {
                DocPart ch = bas.Children[i];
                DocPart re = _find(ch, eq);
                if (re != null)
                {
                    if (ras == null)
                        ras = new List<DocPart>();
                    if (!ras.Contains(re))
                        ras.Add(re);
                }
            }
            if (ras == null)
                return null;
            if (ras.Count > 1)
            {
                // если есть единственный такой же тип, то оставить его
                for (int i = ras.Count - 1; i >= 0; i--)
                {
                    if (ras[i].Typ == eq.Typ)
                    {
                        for (int j = ras.Count - 1; j >= 0; j--)
                        {
                            if (ras[j].Typ != eq.Typ)
                                ras.RemoveAt(j);
                        }
                        break;
                    }
                }
            }
            if (ras.Count > 1)
            {
                // если есть единственный такой же номер, то оставить его
                for (int i = ras.Count - 1; i >= 0; i--)
                {
                    if (ras[i].SourceNumber != null && ras[i].SourceNumber == eq.SourceNumber)
                    {
                        for (int j = ras.Count - 1; j >= 0; j--)
                        {
                            if (ras[j].SourceNumber == null || ras[j].SourceNumber != eq.SourceNumber)
                                ras.RemoveAt(j);
                        }
                        break;
                    }
                }
            }
            return ras[0];
        }
        /// <summary>
        /// Returns the outermost element enclosing textPos, inclusive at both ends, whose type name
        /// from TypToRusString(typ, false) equals localTyp ignoring case. bas is checked before its
        /// children and children are checked in order, so the first enclosing match wins.
        /// </summary>
        static DocPart _find(DocPart bas, string localTyp, int textPos)
        {
            if (textPos < bas.BeginChar)
                return null;
            if (textPos > bas.EndChar)
                return null;
            string typ = DocPartBase.TypToRusString(bas.Typ, false);
            if (string.Compare(localTyp, typ, true) == 0)
                return bas;
            foreach (DocPart ch in bas.Children)
            {
                DocPart res = _find(ch, localTyp, textPos);
                if (res != null)
                    return res;
            }
            return null;
        }
    }
}
