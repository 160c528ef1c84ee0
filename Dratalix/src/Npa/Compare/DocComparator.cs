/*
 * Compares the plain texts of two documents and renders the result as a two-column HTML table. The
 * constructor does all the diffing up front. It walks both texts with cursors that ignore
 * whitespace and character code 7. At each mismatch it searches ahead for the nearest common run
 * that is long enough, and records the skipped ranges in DifItems. _setMap labels each character
 * with its innermost structural part, which lets _corrMaxes keep a search inside corresponding
 * sections. GenerateHtmlTable reuses that labelling to align sections side by side after marking
 * every difference in the document content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Dratalix.Util;
using Dratalix.Npa.Doc;
using Dratalix.Unitext;

namespace Dratalix.Npa.Compare
{
    /// <summary>
    /// Класс, отвечающий за сравнение документов 
    /// </summary>
    public class DocComparator
    {
        public DocumentEx Doc1;

        /// <summary>
        /// May be null; the constructor then returns before comparing, leaving DifItems empty.
        /// </summary>
        public DocumentEx Doc2;

        /// <summary>
        /// Differences in text order. Each pair of ranges covers the characters skipped on each
        /// side before the texts line up again. An empty side has EndChar one less than BeginChar.
        /// </summary>
        public List<DocCompItem> DifItems = new List<DocCompItem>();

        public DocComparator(DocumentEx doc1, DocumentEx doc2)
        {
            Doc1 = doc1;
            Doc2 = doc2;
            string txt1 = Doc1.Text;
            string txt2 = (Doc2 == null ? null : Doc2.Text);
            // Comparison needs both texts: if either is empty, or Doc2 is null, no difference is
            // recorded even when the other side has text.
            if (string.IsNullOrEmpty(txt1) || string.IsNullOrEmpty(txt2))
                return;
            
            // разметка разделов для коррекции
            DocPart[] map1 = new DocPart[Doc1.Text.Length];
            DocPart[] map2 = new DocPart[Doc2.Text.Length];
            if (Doc1.Structure != null && Doc1.Structure.Children.Count > 0) 
            {
                foreach (DocPart p in Doc1.Structure.Children) 
                {
                    _setMap(p, map1);
                }
            }
            if (Doc2.Structure != null && Doc2.Structure.Children.Count > 0)
            {
                foreach (DocPart p in Doc2.Structure.Children)
                {
                    _setMap(p, map2);
                }
            }
            int i1 = 0;
            int i2 = 0;
            while (i1 < txt1.Length && i2 < txt2.Length) 
            {
                // Whitespace and character 7 are skipped independently on each side, so differing
                // spacing or line breaks never count as a difference.
                if (char.IsWhiteSpace(txt1[i1]) || txt1[i1] == (char)7) 
                {
                    i1++;
                    continue;
                }
                if (char.IsWhiteSpace(txt2[i2]) || txt2[i2] == (char)7) 
                {
                    i2++;
                    continue;
                }
                if (txt1[i1] == txt2[i2])
                {
                    i1++;
                    i2++;
                    continue;
                }

                // Search limits default to the text ends. When both cursors sit in corresponding
                // sections, _corrMaxes cuts the limits to those sections' ends.
                int max1 = txt1.Length;
                int max2 = txt2.Length;
                _corrMaxes(map1, map2, i1, i2, ref max1, ref max2);

                DocCompItem it0 = null;
                // j1 is the smallest combined skip found so far, and 0 means none yet. A real
                // match skips at least one character because the characters at i1 and i2 differ.
                // j2 and cnt hold the resync positions in txt2 and txt1.
                int j1 = 0;
                int j2 = 0;
                int cnt = 0;
                for (int i = i1; i < max1; i++)
                {
                    if (char.IsWhiteSpace(txt1[i]) || txt1[i] == (char)7)
                        continue;
                    if (i - i1 > 3000) 
                        break;
                    // The required common run is a tenth of the skip, clamped to 10..40. A skip of
                    // 50 needs 10 matching characters, 250 needs 25, and 600 or more needs 40.
                    int cnt0 = (i - i1) / 10;
                    if (cnt0 < 10) cnt0 = 10;
                    if (cnt0 > 40) cnt0 = 40;
                    for (int j = i2; j < max2; j++)
                    {
                        if (txt2[j] != txt1[i])
                            continue;
                        int p2 = _compTexts(txt1, i, txt2, j);
                        if (p2 < cnt0)
                        {
                            if (j - i2 > 3000) 
                                break;
                            continue;
                        }
                        // wh counts the characters skipped in both texts; the candidate with the
                        // fewest wins, and ties keep the earlier one.
                        int wh = i - i1 + j - i2;
                        if (j1 == 0 || wh < j1)
                        {
                            j1 = wh;
                            j2 = j;
                            cnt = i;
                            cnt0 = p2;
                        }
                        break;
                    }
                    // Search stops once the best match skipped more of txt1 than of txt2, or fewer
                    // than 10 characters in total.
                    if (j1 > 0 && (cnt - i1) > (j2 - i2))
                        break;
                    else if (j1 > 0 && j1 < 10)
                        break;
                }
                // If no resync is found, the rest of both texts becomes one final difference and
                // comparison ends.
                if (j1 == 0)
                {
                    it0 = new DocCompItem() {
                        BeginChar1 = i1,
                        EndChar1 = txt1.Length - 1,
                        BeginChar2 = i2,
                        EndChar2 = txt2.Length - 1
                    };
                    DifItems.Add(it0);
                    break;
                }
                else if (cnt >= i1 || j2 >= i2)
                {
                    it0 = new DocCompItem()
                    {
                        BeginChar1 = i1,
                        EndChar1 = cnt - 1,
                        BeginChar2 = i2,
                        EndChar2 = j2 - 1
                    };
                    // An empty side is moved back to the start of the whitespace before it and
                    // stays empty. With txt1 = "ab cd" and i1 = 3, BeginChar1 becomes 2 and
                    // EndChar1 becomes 1, so Text1 is "".
                    if (cnt == i1)
                    {
                        for (int i = i1 - 1; i >= 0; i--)
                        {
                            if (char.IsWhiteSpace(txt1[i]))
                            {
                                it0.BeginChar1 = i;
                                it0.EndChar1 = i - 1;
                            }
                            else
                                break;
                        }
                    }
                    if (j2 == i2)
                    {
                        for (int i = i2 - 1; i >= 0; i--)
                        {
                            if (char.IsWhiteSpace(txt2[i]))
                            {
                                it0.BeginChar2 = i;
                                it0.EndChar2 = i - 1;
                            }
                            else
                                break;
                        }
                    }
                    i1 = cnt;
                    i2 = j2;
                    DifItems.Add(it0);
                }
                else
                {
                    i1++;
                    i2++;
                    continue;
                }
                if (j1 == 0 || it0 == null)
                    break;
            }
            // Once one text is exhausted, any non-whitespace left in either tail becomes a final
            // difference. A side already at its end gets BeginChar equal to its length and an
            // empty range.
            if (i1 >= txt1.Length || i2 >= txt2.Length)
            {
                int r1 = i1;
                while (r1 < txt1.Length && (char.IsWhiteSpace(txt1[r1]) || txt1[r1] == (char)7)) r1++;
                int r2 = i2;
                while (r2 < txt2.Length && (char.IsWhiteSpace(txt2[r2]) || txt2[r2] == (char)7)) r2++;
                if (r1 < txt1.Length || r2 < txt2.Length)
                {
                    DifItems.Add(new DocCompItem()
                    {
                        BeginChar1 = i1,
                        EndChar1 = txt1.Length - 1,
                        BeginChar2 = i2,
                        EndChar2 = txt2.Length - 1
                    });
                }
            }
            // Texts are cut only after all ranges are final; an empty range yields Substring with
            // length 0.
            foreach (DocCompItem it in DifItems)
            {
                it.Text1 = txt1.Substring(it.BeginChar1, it.EndChar1 + 1 - it.BeginChar1);
                it.Text2 = txt2.Substring(it.BeginChar2, it.EndChar2 + 1 - it.BeginChar2);
            }
        }

        /// <summary>
        /// Counts the non-whitespace characters that match in sequence from both start positions.
        /// Whitespace and character 7 are skipped on each side independently, and counting stops at
        /// the first mismatch or at either end. For example, "a b c" and "abx" from 0 give 2.
        /// </summary>
        static int _compTexts(string txt1, int i1, string txt2, int i2)
        {
            int res = 0;
            while (i1 < txt1.Length && i2 < txt2.Length)
            {
                if (char.IsWhiteSpace(txt1[i1]) || txt1[i1] == (char)7)
                {
                    i1++;
                    continue;
                }
                if (char.IsWhiteSpace(txt2[i2]) || txt2[i2] == (char)7)
                {
                    i2++;
                    continue;
                }
                if (txt1[i1] == txt2[i2])
                {
                    i1++;
                    i2++;
                    res++;
                    continue;
                }
                break;
            }
            return res;
        }

        /// <summary>
        /// Lists each position's part with its ancestors, innermost first, stopping below any
        /// Document or Subdocument. It takes the first pair with equal Typ and sets the limits to
        /// those parts' inclusive EndChar plus 1, but only if CanBeEqual accepts the pair. A
        /// rejected first pair, or either position being unmapped, leaves the limits unchanged.
        /// </summary>
        static void _corrMaxes(DocPart[] map1, DocPart[] map2, int i1, int i2, ref int max1, ref int max2) 
        {
            DocPart p1 = map1[i1];
            DocPart p2 = map2[i2];
            if (p1 == null || p2 == null)
                return;
            List<DocPart> pars1 = new List<DocPart>();
            for (DocPart pp1 = p1; pp1 != null; pp1 = pp1.Parent) 
            {
                if (pp1.Typ == DocPartTyp.Document || pp1.Typ == DocPartTyp.Subdocument)
                    break;
                pars1.Add(pp1);
            }
            List<DocPart> pars2 = new List<DocPart>();
            for (DocPart pp2 = p2; pp2 != null; pp2 = pp2.Parent)
            {
                if (pp2.Typ == DocPartTyp.Document || pp2.Typ == DocPartTyp.Subdocument)
                    break;
                pars2.Add(pp2);
            }
            for (int v1 = 0; v1 < pars1.Count; v1++) 
            {
                for (int v2 = 0; v2 < pars2.Count; v2++) 
                {
                    if (pars1[v1].Typ == pars2[v2].Typ) 
                    {
                        if (pars1[v1].CanBeEqual(pars2[v2])) 
                        {
                            max1 = pars1[v1].EndChar + 1;
                            max2 = pars2[v2].EndChar + 1;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a full table to res from DifItems, implanting each difference as an inline
        /// container into both documents' content before rendering.
        /// </summary>
        public void GenerateHtmlTable(StringBuilder res)
        {
            res.Append("<table width=\"100%\"><colgroup><col width=\"50%\"/><col width=\"50%\"/></colgroup>");
            res.Append("\r\n<tr><th>");
            // When both documents share a source file and pages are known, the header shows page
            // ranges prefixed "стр." instead of the document's string form.
            MiscHelper.CorrectHtmlValue(res, (Doc1.UDoc.SourceFilePages != null && Doc1.UDoc.SourceFileName == Doc2.UDoc.SourceFileName ? string.Format("стр. {0}", Doc1.UDoc.SourceFilePages) : Doc1.UDoc.ToString()));
            res.Append("</th><th>");
            MiscHelper.CorrectHtmlValue(res, (Doc2.UDoc.SourceFilePages != null && Doc1.UDoc.SourceFileName == Doc2.UDoc.SourceFileName ? string.Format("стр. {0}", Doc2.UDoc.SourceFilePages) : Doc2.UDoc.ToString()));
            res.Append("</th></tr>");
            UnitextDocument ud1 = Doc1.UDoc;
            UnitextDocument ud2 = null;
            // Marks go into the Clone() results, not into Doc1.UDoc and Doc2.UDoc, and only when
            // there is something to mark.
            if (Doc1.UDoc.Content != null)
            {
                if (DifItems.Count > 0)
                    ud1 = ud1.Clone() as UnitextDocument;
            }
            // Section maps are built only when Doc2 has content; otherwise they stay null and no
            // section alignment is done.
            DocPart[] map1 = null;
            DocPart[] map2 = null;
            if (Doc2 != null && Doc2.UDoc.Content != null)
            {
                ud2 = Doc2.UDoc;
                if (DifItems.Count > 0)
                    ud2 = ud2.Clone() as UnitextDocument;
                // разметка разделов для коррекции
                map1 = new DocPart[Doc1.Text.Length];
                map2 = new DocPart[Doc2.Text.Length];
                if (Doc1.Structure != null && Doc1.Structure.Children.Count > 0)
                {
                    foreach (DocPart p in Doc1.Structure.Children)
                    {
                        _setMap(p, map1);
                    }
                }
                if (Doc2.Structure != null && Doc2.Structure.Children.Count > 0)
                {
                    foreach (DocPart p in Doc2.Structure.Children)
                    {
                        _setMap(p, map2);
                    }
                }

            }
            // Differences are numbered from 1. The ids diff1_N and diff2_N are also written back
            // into the item; Implantate's result is not checked.
            int cnt = 0;
            foreach (DocCompItem di in DifItems)
            {
                cnt++;
                UnitextContainer con1 = new UnitextContainer()
                {
                    BeginChar = di.BeginChar1,
                    EndChar = di.EndChar1,
                    IsInline = true,
                    Id = (di.UnitextId1 = string.Format("diff1_{0}", cnt))
                };
                if (!ud1.Implantate(con1, Doc1.Text, null))
                {
                }
                UnitextContainer con2 = new UnitextContainer()
                {
                    BeginChar = di.BeginChar2,
                    EndChar = di.EndChar2,
                    IsInline = true,
                    Id = (di.UnitextId2 = string.Format("diff2_{0}", cnt))
                };
                if (!ud2.Implantate(con2, Doc2.Text, null))
                {
                }
                // Each side's mark shows what the other side has. If the other text is empty, the
                // mark is pink strike-through with ☟. Otherwise it is yellow with a cyan ☞
                // followed by the other text.
                if (string.IsNullOrEmpty(di.Text2))
                {
                    con1.HtmlStyle = "background:lightpink;text_decoration:line-through";
                    con1.Children.Add(new Dratalix.Unitext.UnitextPlaintext() { Text = "☟" });
                }
                else
                {
                    con1.HtmlStyle = "background:yellow;";
                    Dratalix.Unitext.UnitextContainer cur = new Dratalix.Unitext.UnitextContainer() { HtmlStyle = "background:cyan;", IsInline = true };
                    cur.Children.Add(new Dratalix.Unitext.UnitextPlaintext() { Text = "☞" + di.Text2 });
                    con1.Children.Add(cur);
                }
                if (string.IsNullOrEmpty(di.Text1))
                {
                    con2.HtmlStyle = "background:lightpink;text_decoration:line-through";
                    con2.Children.Add(new Dratalix.Unitext.UnitextPlaintext() { Text = "☟" });
                }
                else
                {
                    con2.HtmlStyle = "background:yellow;";
                    Dratalix.Unitext.UnitextContainer cur = new Dratalix.Unitext.UnitextContainer() { HtmlStyle = "background:cyan;", IsInline = true };
                    cur.Children.Add(new Dratalix.Unitext.UnitextPlaintext() { Text = "☞" + di.Text1 });
                    con2.Children.Add(cur);
                }
            }
            // коррекция разрывов страниц
            List<int> brs1 = new List<int>();
            List<int> brs2 = new List<int>();
            // Pairs section starts in text 1 with section starts in text 2, where a start is a
            // position whose part differs from the previous character's. Text 1 starts are
            // considered only 50 or more characters after the last pairing. Text 2 is searched
            // forward from k0, so the pairs increase on both sides.
            if (map1 != null && map2 != null)
            {
                int j1 = 0;
                int j2 = 0;
                int k0 = 1;
                for (int j = 1; j < map1.Length; j++)
                {
                    if (j - j1 < 50)
                        continue;
                    DocPart p1 = map1[j];
                    if (p1 == null || (object)p1 == (object)map1[j - 1])
                        continue;
                    DocPart p2 = null;
                    for (int k = k0; k < map2.Length; k++)
                    {
                        if (map2[k] != null && (object)map2[k] != (object)map2[k - 1])
                        {
                            if (p1.CanBeEqual(map2[k]) || p1.Typ == DocPartTyp.Subdocument && map2[k].Typ == DocPartTyp.Subdocument)
                            {
                                p2 = map2[k];
                                k0 = k;
                                break;
                            }
                        }
                    }
                    if (p2 == null)
                        continue;
                    j1 = j;
                    j2 = k0;
                    k0++;
                    brs1.Add(j1);
                    brs2.Add(j2);
                }
            }
            // Each generator gets its own break list, consumed in order while HTML is produced.
            HtmlGenPar gen1 = new HtmlGenPar(brs1);
            HtmlGenPar gen2 = new HtmlGenPar(brs2);
            StringBuilder tmp1 = new StringBuilder();
            StringBuilder tmp2 = new StringBuilder();
            if (ud1 != null && ud1.Content != null)
                ud1.Content.GetHtml(tmp1, gen1);
            if (ud2 != null)
                ud2.Content.GetHtml(tmp2, gen2);

            List<string> parts1 = _split(tmp1.ToString(), "[[DELIM]]");
            List<string> parts2 = _split(tmp2.ToString(), "[[DELIM]]");

            // Row alignment is used only when both sides split into the same number of pieces;
            // otherwise each side fills one cell, with Нет when the second side is empty.
            if (parts1.Count == parts2.Count)
            {
                for (int v = 0; v < parts1.Count; v++)
                {
                    res.Append("\r\n<tr><td style=\"vertical-align:top\">");
                    res.Append(parts1[v]);
                    res.Append("</td><td style=\"vertical-align:top\">");
                    res.Append(parts2[v]);
                    res.Append("</td></tr>");
                }
            }
            else
            {
                res.Append("\r\n<tr><td style=\"vertical-align:top\">");
                res.Append(tmp1.ToString());
                res.Append("</td><td style=\"vertical-align:top\">");
                if (tmp2.Length > 0)
                    res.Append(tmp2.ToString());
                else
                    res.Append("Нет");
                res.Append("</td></tr>");
            }
      res.Append("\r\n</table>");
        }

        /// <summary>
        /// Marks characters of Appendix, Chapter, Clause, Paragraph, Item, Section and Subdocument
        /// parts. Children are visited after their parent, so each slot ends up holding the
        /// innermost part. A part starting at 0 or ending past the map is not marked, though its
        /// children still are. Tag is cleared on every visited part.
        /// </summary>
        static void _setMap(DocPart p, DocPart[] map) 
        {
            p.Tag = null;
            if ((p.Typ == DocPartTyp.Appendix || p.Typ == DocPartTyp.Chapter || p.Typ == DocPartTyp.Clause ||
                p.Typ == DocPartTyp.Paragraph || p.Typ == DocPartTyp.Item || p.Typ == DocPartTyp.Section) ||
                p.Typ == DocPartTyp.Subdocument)
            {
                if (p.BeginChar > 0 && p.EndChar < map.Length)
                {
                    for (int i = p.BeginChar; i <= p.EndChar; i++)
                    {
                        map[i] = p;
                    }
                }
            }
            foreach (DocPart cp in p.Children)
            {
                _setMap(cp, map);
            }
        }

        class HtmlGenPar : GetHtmlParam
        {
            List<int> m_Pos;

            public HtmlGenPar(List<int> pos)
            {
                m_Pos = new List<int>(pos);
            }

            /// <summary>
            /// Images return false without any marker or base call. An item at the next pending
            /// position gets one marker. An item at the position after next gets two markers around
            /// a blank piece and consumes both positions, which keeps piece counts comparable.
            /// </summary>
            public override bool CallBefore(UnitextItem it, StringBuilder res)
            {
                if (it is UnitextImage)
                    return false;
                if (m_Pos.Count > 0 && it.BeginChar == m_Pos[0])
                {
                    res.Append("[[DELIM]]");
                    m_Pos.RemoveAt(0);
                }
                else if (m_Pos.Count > 1 && it.BeginChar == m_Pos[1])
                {
                    res.Append("[[DELIM]]  [[DELIM]]");
                    m_Pos.RemoveAt(0);
                    m_Pos.RemoveAt(0);
                }
                return base.CallBefore(it, res);
            }
        }

        /// <summary>
        /// A leading empty piece is kept but an empty tail is dropped: "[[DELIM]]B" gives "" and
        /// "B", while "A[[DELIM]]" gives only "A".
        /// </summary>
        static List<string> _split(string txt, string split)
        {
            List<string> res = new List<string>();
            for (; ; )
            {
                int i = txt.IndexOf(split);
                if (i < 0)
                    break;
                res.Add(txt.Substring(0, i));
                txt = txt.Substring(i + split.Length);
            }
            if (!string.IsNullOrEmpty(txt))
                res.Add(txt);
            return res;
        }
    }
}
