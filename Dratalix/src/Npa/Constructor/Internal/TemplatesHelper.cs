/*
 * Fills HTML and MHT templates with values. A field is written as [NAME] and may be broken up by
 * HTML tags; TryParse finds each field and its range. A НОМЕР field marks a table row, which is
 * repeated once per entry of tableRowSubsts. GenerateHtml edits from the end backward, removes
 * references ending in .files/header.htm, and can rewrite the charset. GenerateMht decodes the
 * first MIME body of the template bytes, runs GenerateHtml on it, and splices the re-encoded
 * result back between the untouched bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;



using Dratalix.Util;
using Dratalix.Unitext;

namespace Dratalix.Npa.Constructor.Internal
{
    public static class TemplatesHelper
    {

        public static string GenerateHtml(string templ, Dictionary<string, string> substs, List<Dictionary<string, string>> tableRowSubsts = null, bool dontCorrCharset = false)
        {
            List<TemplBase> parts = new List<TemplBase>();
            // After each hit, i jumps to the field's EndChar so text inside a field is not parsed
            // again.
            for (int i = 0; i < templ.Length; i++)
            {
                TemplPart p = TryParse(templ, i);
                if (p == null)
                    continue;
                parts.Add(p);
                i = p.EndChar;
            }

            // A НОМЕР field turns its enclosing row into a TemplRow holding every part within the
            // row's range. i first walks back over parts that do not end before the row. Those
            // parts are then replaced by the row in the list.
            for (int i = 0; i < parts.Count; i++) 
            {
                if (parts[i] is TemplPart && (parts[i] as TemplPart).Name == "НОМЕР") 
                {
                    TemplRow tr = TryParseRow(templ, parts[i].BeginChar);
                    if (tr != null) 
                    {
                        tr.SourceRow = templ.Substring(tr.BeginChar, tr.EndChar + 1 - tr.BeginChar);
                        int j;
                        for (j = i - 1; j >= 0; j--) 
                        {
                            if (parts[j].EndChar < tr.BeginChar)
                                break;
                            else
                                i = j;
                        }
                        for (j = i; j < parts.Count; j++) 
                        {
                            if (parts[j].BeginChar > tr.EndChar)
                                break;
                            else
                                tr.Parts.Add(parts[j]);
                        }
                        parts.RemoveRange(i, tr.Parts.Count);
                        parts.Insert(i, tr);
                    }
                }
            }

            StringBuilder res = new StringBuilder(templ);
            StringBuilder tmp = new StringBuilder();
            // Editing from last to first means replacing a later range never shifts the offsets of
            // earlier ones.
            for (int i = parts.Count - 1; i >= 0; i--) 
            {
                TemplPart p = parts[i] as TemplPart;
                TemplRow r = parts[i] as TemplRow;
                if (r != null) 
                {
                    // The template row is always removed. With no row substitutions it simply
                    // disappears; otherwise one copy per dictionary is inserted, joined by CRLF.
                    res.Remove(r.BeginChar, r.EndChar + 1 - r.BeginChar);
                    if (tableRowSubsts == null || tableRowSubsts.Count == 0)
                        continue;
                    StringBuilder bufRow = new StringBuilder();
                    StringBuilder allRows = new StringBuilder();
                    for (int j = 0; j < tableRowSubsts.Count; j++) 
                    {
                        bufRow.Length = 0;
                        bufRow.Append(r.SourceRow);
                        // Offsets are made relative to the row start and applied last to first. A
                        // key missing from a row's dictionary leaves that field's source text
                        // unchanged.
                        for (int k = r.Parts.Count - 1; k >= 0; k--) 
                        {
                            p = (r.Parts[k] as TemplPart);
                            if (p == null) 
                                continue;
                            int b = p.BeginChar - r.BeginChar;
                            int e = p.EndChar - r.BeginChar;
                            string sss = null;
                            if (p.Name == "НОМЕР")
                                sss = string.Format("{0}", j + 1);
                            else
                                tableRowSubsts[j].TryGetValue(p.Name, out sss);
                            if (sss == null)
                                continue;
                            bufRow.Remove(b, e + 1 - b);
                            tmp.Length = 0;
                            // НОМЕР keeps its span tag. Other fields turn it into a div by
                            // dropping five characters, so "<span class=x>" becomes "<div
                            // class=x>".
                            if (p.Name == "НОМЕР" && p.Span != null)
                                tmp.Append(p.Span);
                            else if (p.Span != null)
                                tmp.AppendFormat("<div{0}", p.Span.Substring(5));
                            MiscHelper.CorrectHtmlValue(tmp, sss);
                            if (p.Name == "НОМЕР" && p.Span != null)
                                tmp.Append("</span>");
                            else if (p.Span != null)
                                tmp.Append("</div>");
                            bufRow.Insert(b, tmp.ToString());
                        }
                        if (allRows.Length > 0)
                            allRows.Append("\r\n");
                        allRows.Append(bufRow.ToString());
                    }
                    res.Insert(r.BeginChar, allRows.ToString());
                    continue;
                }
                if (p == null)
                    continue;
                string val;
                // A field with no value in substs is left as written.
                if (!substs.TryGetValue(p.Name, out val))
                    continue;
                res.Remove(p.BeginChar, p.EndChar + 1 - p.BeginChar);
                tmp.Length = 0;
                if (p.Span != null)
                    tmp.AppendFormat("<div{0}", p.Span.Substring(5));
                MiscHelper.CorrectHtmlValue(tmp, val);
                if (p.Span != null)
                    tmp.Append("</div>");
                res.Insert(p.BeginChar, tmp.ToString());
            }
            // убираем картинки из шапки
            string HD = ".files/header.htm";
            // Removes text between a preceding (" and the end of the match, so
            // ("a.files/header.htm becomes (". Starting 20 from the end keeps reads within range
            // for the 17-character pattern.
            for (int i = res.Length - 20; i > 0; i--) 
            {
                int j;
                for (j = 0; j < HD.Length; j++) 
                {
                    if (res[i + j] != HD[j])
                        break;
                }
                if (j < HD.Length)
                    continue;
                int b;
                for (b = i - 1; b > 0; b--) 
                {
                    if (res[b] == '"' && res[b - 1] == '(') 
                        break;
                }
                if (b > 0)
                    res.Remove(b + 1, i + HD.Length - (b + 1));
                i = b;
            }
            string res0 = res.ToString();
            // GenerateMht opts out of this rewrite because it re-encodes the result in the body's
            // own charset.
            if (res0.Contains("charset=windows-1251") && !dontCorrCharset)
                res0 = res0.Replace("charset=windows-1251", "charset=utf-8");
            return res0;
        }

        class TemplBase 
        {
            public int BeginChar;
            public int EndChar;
        }

        /// <summary>
        /// Name is the upper-cased bracket text without tags or whitespace. Span is the
        /// &lt;sp...&gt; tag directly before the name, or null.
        /// </summary>
        class TemplPart : TemplBase 
        {
            public string Name;
            public string Source;
            public string Span;
            public override string ToString()
            {
                return string.Format("{0}: {1}", Name, Source);
            }
        }

        class TemplRow : TemplBase 
        {
            public string SourceRow;
            public List<TemplBase> Parts = new List<TemplBase>();
        }

        /// <summary>
        /// Returns null unless a field starts at the [ at pos. Brackets followed by "if", "end" or
        /// a digit, or within 10 characters of the end, are rejected. For
        /// "[&lt;span&gt;AB&lt;/span&gt;]" the part runs from [ to ], with Name "AB" and Span
        /// "&lt;span&gt;".
        /// </summary>
        static TemplPart TryParse(string str, int pos) 
        {
            if (pos >= str.Length - 10 || str[pos] != '[')
                return null;
            if (str[pos + 1] == 'i' && str[pos + 2] == 'f')
                return null;
            if (str[pos + 1] == 'e' && str[pos + 2] == 'n' && str[pos + 3] == 'd')
                return null;
            if (char.IsDigit(str[pos + 1]))
                return null;
            int beg = pos;
            int end = pos;
            int level = 0;
            // A bracket followed by a closing tag lies inside an element. The field then starts at
            // that element's opening tag, found by walking back and counting closing tags as
            // nesting.
            if (str[pos + 1] == '<' && str[pos + 2] == '/') 
            {
                for (int i = pos - 1; i >= 0; i--) 
                {
                    if (str[i] == '<') 
                    {
                        if (str[i + 1] == '/')
                            level++;
                        else if (--level < 0) 
                        {
                            beg = i;
                            break;
                        }
                    }
                }
                if (beg == pos)
                    return null;
                for (; pos < str.Length; pos++) 
                {
                    if (str[pos] == '>') 
                    {
                        pos++;
                        break;
                    }
                }
            }
            else
                pos++;
            if (pos >= str.Length - 10)
                return null;
            StringBuilder res = new StringBuilder();
            level = 0;
            bool closed = false;
            string span = null;
            // Tags are skipped but change the nesting level. A ] at level 0 ends the field.
            // Otherwise the field ends at the closing tag that brings the level back to 0.
            for (int i = pos; i < str.Length; i++) 
            {
                if (str[i] == '<') 
                {
                    if (str[i + 1] == '/')
                    {
                        level--;
                        if (level == 0 & closed)
                        {
                            end = i + 2;
                            for (; end < str.Length - 1; end++)
                            {
                                if (str[end] == '>')
                                    break;
                            }
                            break;
                        }
                    }
                    else
                        level++;
                    for (; i < str.Length; i++)
                    {
                        if (str[i] == '>')
                            break;
                    }
                    continue;
                }
                if (str[i] == ']') 
                {
                    end = i;
                    closed = true;
                    if (level == 0)
                        break;
                    continue;
                }
                if (char.IsWhiteSpace(str[i]))
                    continue;
                if (res.Length == 0 && str[i - 1] == '>')
                {
                    for (int j = i - 1; j > 0; j--)
                    {
                        if (str[j] == '<')
                        {
                            if (str[j + 1] == 's' && str[j + 2] == 'p')
                                span = str.Substring(j, i - j);
                            break;
                        }
                    }
                }
                res.Append(str[i]);
            }
            // If there is no closing bracket, end stays at beg; this, or an empty name, gives
            // null.
            if (end == beg || res.Length == 0)
                return null;
            TemplPart part = new TemplPart()
            {
                BeginChar = beg,
                EndChar = end,
                Span = span
            };
            part.Name = res.ToString().ToUpper();
            part.Source = str.Substring(beg, end + 1 - beg);
            return part;
        }

        /// <summary>
        /// Takes the nearest "&lt;tr " or "&lt;tr&gt;" at or before pos and the first "&lt;/tr&gt;"
        /// after it, ending on that tag's &gt;. Returns null if either is missing or pos is near
        /// the edges.
        /// </summary>
        static TemplRow TryParseRow(string str, int pos) 
        {
            if (pos < 5 || pos + 10 >= str.Length)
                return null;
            for (int i = pos; i >= 0; i--) 
            {
                if (str[i] == '<' && str[i + 1] == 't' && str[i + 2] == 'r' && (str[i + 3] == ' ' || str[i + 3] == '>')) 
                {
                    for (int j = pos; j + 5 < str.Length; j++) 
                    {
                        if (str[j] == '<' && str[j + 1] == '/' && str[j + 2] == 't' && str[j + 3] == 'r' && str[j + 4] == '>') 
                        {
                            return new TemplRow()
                            {
                                BeginChar = i,
                                EndChar = j + 4
                            };
                        }
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null if no "---" line follows a CR or LF. The body runs from that line to the
        /// next one found at least 10 bytes later, or to the end.
        /// </summary>
        public static byte[] GenerateMht(byte[] templ, Dictionary<string, string> substs, List<Dictionary<string, string>> tableRowSubsts = null)
        {
            int mhtBodyBeg = -1;
            for (int i = 0; i < templ.Length - 4; i++)
            {
                if (templ[i] == (byte)13 || templ[i] == (byte)10)
                {
                    if (templ[i + 1] == (byte)'-' && templ[i + 2] == (byte)'-' && templ[i + 3] == (byte)'-')
                    {
                        mhtBodyBeg = i + 1;
                        break;
                    }
                }
            }
            if (mhtBodyBeg < 0)
                return null;
            int mhtBodyEnd = -1;
            for (int i = mhtBodyBeg + 10; i < templ.Length - 4; i++)
            {
                if (templ[i] == (byte)13 || templ[i] == (byte)10)
                {
                    if (templ[i + 1] == (byte)'-' && templ[i + 2] == (byte)'-' && templ[i + 3] == (byte)'-')
                    {
                        mhtBodyEnd = i + 1;
                        break;
                    }
                }
            }
            if (mhtBodyEnd < 0)
                mhtBodyEnd = templ.Length;
            // Decoding as windows-1251 first only serves to read the charset= name, which is at
            // least 3 characters and ends at whitespace. Any other encoding triggers a second
            // decode.
            string mhtBody = MiscHelper.DecodeString1251(templ, mhtBodyBeg, mhtBodyEnd - mhtBodyBeg);
            int ii = mhtBody.IndexOf("charset=");
            EncodingWrapper code = null;
            if (ii > 0)
            {
                ii += 8;
                for (int i = ii + 3; i < ii + 40 && i < mhtBody.Length; i++)
                {
                    if (char.IsWhiteSpace(mhtBody[i]))
                    {
                        string enc = Dratalix.Unitext.Internal.Html.MhtHelper._corrString(mhtBody.Substring(ii, i - ii).Trim());
                        code = new EncodingWrapper(EncodingStandard.Undefined, enc);
                        break;
                    }
                }
                if (code != null && code.StdTyp != EncodingStandard.CP1251)
                    mhtBody = code.GetString(templ, mhtBodyBeg, mhtBodyEnd - mhtBodyBeg);
            }
            int pos = 0;
            // The part's header text before StringDataPos is put back in front of the generated
            // HTML.
            Unitext.Internal.Html.EmlPart part = Unitext.Internal.Html.EmlPart.TryParse(mhtBody, ref pos);
            string tmp = GenerateHtml(part.StringData, substs, tableRowSubsts, dontCorrCharset: true);
            tmp = Dratalix.Unitext.Internal.Html.MhtHelper._encodeString(tmp);

            if (part.StringDataPos > 0)
                tmp = mhtBody.Substring(0, part.StringDataPos) + tmp;

            if (code == null)
                code = new EncodingWrapper(EncodingStandard.CP1251);
            byte[] res0 = code.GetBytes(tmp);
            // The old body length is swapped for the new one: a 1000-byte template whose 600-byte
            // body becomes 700 bytes gives 1100.
            byte[] res = new byte[templ.Length + res0.Length - (mhtBodyEnd - mhtBodyBeg)];
            int k = 0;
            for (int i = 0; i < mhtBodyBeg; i++, k++)
            {
                res[k] = templ[i];
            }
            for (int i = 0; i < res0.Length; i++, k++)
            {
                res[k] = res0[i];
            }
            for (int i = mhtBodyEnd; i < templ.Length; i++, k++)
            {
                res[k] = templ[i];
            }
            return res;
        }
    }
}
