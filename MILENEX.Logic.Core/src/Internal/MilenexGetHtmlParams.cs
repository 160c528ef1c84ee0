/*
 * Customises unitext HTML output so that containers carrying an Annotation in UserData are drawn
 * with annotation markup. CallBefore wraps the container's children in a span, an anchor or
 * nothing, depending on the annotation type, adds optional previous/next arrows and correction
 * text, then returns false after writing the children itself; other items go to the base handler.
 * The Info, Warning, Error and Manual icons come from embedded PNG resources read once in the
 * static constructor and are inlined as data URIs by _outIcon.
 */
using System;
using System.Text;
using System.Reflection;

using Dratalix.Unitext;
using Dratalix.Util;

namespace MILENEX.Rule.Internal
{
    class MilenexGetHtmlParams : GetHtmlParam
    {
        static byte[] m_WarningImage;
        
        static byte[] m_ErrorImage;

        static byte[] m_InfoImage;

        static byte[] m_ManualImage;
       
        /// <summary>
        /// Runs once per process, so every instance shares the same four image byte arrays.
        /// </summary>
        static MilenexGetHtmlParams()
        {
            m_ErrorImage = ResourceHelper.GetBytes("error.png");
            m_WarningImage = ResourceHelper.GetBytes("warning.png");
            m_InfoImage = ResourceHelper.GetBytes("info.png");
            m_ManualImage = ResourceHelper.GetBytes("manual.png");
        }

        public MilenexGetHtmlParams()
        {
            this.Footnotes = GetHtmlParamFootnoteOutType.InTooltip;
            this.OutBeginEndChars = true;
            this.MaxImageSize = 500000;
        }

        public override bool CallBefore(UnitextItem it, StringBuilder res)
        {
            UnitextContainer cont = it as UnitextContainer;
            if (cont == null || !(cont.UserData is Annotation)) 
                return base.CallBefore(it, res);
            Annotation a = cont.UserData as Annotation;
            bool isHref = false;
            int k = 0;
            // Looks at no more than 10 ancestors for a hyperlink that has an Href; if one is
            // found, neither arrow link is written.
            for (UnitextItem p = it.Parent; p != null && k < 10; p = p.Parent, k++)
            {
                if (p is UnitextHyperlink && (p as UnitextHyperlink).Href != null)
                {
                    isHref = true;
                    break;
                }
            }
            bool outNextArrows = false;
            bool outEntities = false;
            // Arrows and entity highlighting are enabled only when Tag holds a SofaGetHtmlParams
            // carrying those options.
            if (this.Tag is SofaGetHtmlParams)
            {
                outNextArrows = (this.Tag as SofaGetHtmlParams).OutEntitiesPrevNextArrows;
                outEntities = (this.Tag as SofaGetHtmlParams).OutEntities;
            }
            // Url annotations get no "previous" arrow because they render as an anchor
            // themselves.
            if (outNextArrows && a.Prev != null && !isHref && a.Typ != AnnotationType.Url) 
                res.AppendFormat("<a href=\"#{0}\" title=\"Предыдущее вхождение\">&#x2191;</a>", _attrValue(a.Prev.Id));
            bool isSpan = false;
            bool isDiv = false;
            bool isHyper = false;
            // Message-type annotations open a span that gets a background colour, italics, a
            // strikethrough when a correction exists, optional text colour, bold and italic
            // properties, and the annotation Id.
            if (a.Typ == AnnotationType.Info || a.Typ == AnnotationType.Error || a.Typ == AnnotationType.Warning || a.Typ == AnnotationType.Manual)
            {
                isSpan = true;
                // Default backgrounds are Manual aqua, Error lightpink, Warning yellow and Info
                // palegreen. A "color" property overrides the default.
                string color = a.GetProperty("color") ?? (a.Typ == AnnotationType.Manual ? "aqua" : (a.Typ == AnnotationType.Error ? "lightpink" : (a.Typ == AnnotationType.Warning ? "yellow" : "palegreen")));
                res.AppendFormat("<{0} style=\"background:{1};{2}font-variant:italic;",
                    (isSpan ? "span" : "div"), 
                    _attrValue(color), 
                    (a.CorrectText == null ? "" : "text-decoration:line-through;"));
                string tcolor = a.GetProperty("textcolor");
                if (tcolor != null) res.AppendFormat("color:{0};", _attrValue(tcolor));
                // Bold and italic are applied only when the property value is exactly "true".
                if (a.GetProperty("bold") == "true") res.Append("font-weight:bold;");
                if (a.GetProperty("italic") == "true") res.Append("font-style:italic;");
                res.AppendFormat("\" id=\"{0}\" annotationid=\"{0}\"", _attrValue(a.Id));
                res.Append(">");
                // A negative HtmlIconPlace puts the icon before the content, a positive one puts
                // it after (see below), and zero shows no icon.
                if (a.HtmlIconPlace < 0) _outIcon(res, a);
            }
            else if (a.Typ == AnnotationType.Entity & outEntities)
            {
                // Entity annotations are highlighted only when the entity option is on. The
                // tooltip shows "Typ: Value", falling back to Spelling, or the annotation's own
                // string when it has no entity.
                string colorh = a.GetProperty("color") ?? "lightyellow";
                isSpan = true;
                res.AppendFormat("<{0} style=\"background:{1};text-decoration: underline overline\" title=\"", 
                    (isSpan ? "span" : "div"), 
                    _attrValue(colorh));
                if (a.Entity != null) MiscHelper.CorrectHtmlValue(res, string.Format("{0}: {1}", a.Entity.Typ ?? "", a.Entity.Value ?? a.Entity.Spelling ?? ""), true, false);
                else MiscHelper.CorrectHtmlValue(res, a.ToString(), true, false);
                res.Append("\"");
                res.AppendFormat(" id=\"{0}\" annotationid=\"{0}\"", _attrValue(a.Id));
                res.Append(">");
            }
            else if (a.Typ == AnnotationType.Url)
            {
                // A Url annotation becomes an anchor whose href is the annotation text and which
                // opens in a new window.
                res.AppendFormat("<a href=\"{0}\" id=\"{1}\" annotationid=\"{1}\" target=\"_blank\">", _attrValue(a.Text), _attrValue(a.Id));
                isHyper = true;
            }
            else if (a.Id != null)
            {
                // Any other annotation with an Id still gets a span so that arrow links can target
                // it; without an Id, its children are written unwrapped.
                res.AppendFormat("<span id=\"{0}\" annotationid=\"{0}\">", _attrValue(a.Id));
                isSpan = true;
            }
            foreach (UnitextItem i in cont.Children) 
                i.GetHtml(res, this);
            if (a.HtmlIconPlace > 0)
            {
                if (a.Typ == AnnotationType.Warning || a.Typ == AnnotationType.Info || a.Typ == AnnotationType.Error || a.Typ == AnnotationType.Manual) _outIcon(res, a);
            }
            if (isSpan) res.Append("</span>");
            else if (isDiv) res.Append("</div>");
            else if (isHyper) res.Append("</a>");
            if (a.CorrectText != null)
            {
                // The correction is shown after the closed annotation element, in a separate green
                // span.
                res.AppendFormat("\r\n<span style=\"background:lightgreen;font-variant:italic\" title=\"Правильный вариант\">");
                MiscHelper.CorrectHtmlValue(res, a.CorrectText, false, false);
                res.Append("</span>");
            }
            if (outNextArrows && a.Next != null && !isHref) 
                res.AppendFormat("<a href=\"#{0}\" title=\"Следующее вхождение\">&#x2193;</a>", _attrValue(a.Next.Id));
            return false;
        }

        string _attrValue(string val)
        {
            // Null becomes an empty string; other values are escaped through
            // MiscHelper.CorrectHtmlValue with the flags used for titles.
            if (val == null) return "";
            StringBuilder tmp = new StringBuilder();
            MiscHelper.CorrectHtmlValue(tmp, val, true, false);
            return tmp.ToString();
        }

        void _outIcon(StringBuilder res, Annotation a)
        {
            StringBuilder ti = new StringBuilder();
            // Error is the default image, used when the type is none of Warning, Info or Manual.
            byte[] img = m_ErrorImage;
            if (a.Typ == AnnotationType.Warning) img = m_WarningImage;
            else if (a.Typ == AnnotationType.Info) img = m_InfoImage;
            else if (a.Typ == AnnotationType.Manual) img = m_ManualImage;
            string str = string.Format("data:{0};base64,", "image/png") + Convert.ToBase64String(img);
            ti.AppendFormat("\r\n<img title=\"");
            // The tooltip is the annotation's string, followed after a blank line by its "title"
            // property when that is non-empty.
            MiscHelper.CorrectHtmlValue(ti, a.ToString(), true, false);
            if (!string.IsNullOrEmpty(a.GetProperty("title")))
            {
                ti.Append("\r\n\r\n");
                MiscHelper.CorrectHtmlValue(ti, a.GetProperty("title"), true, false);
            }
            ti.AppendFormat("\" src=\"{0}\" />\r\n", str);
            // For an icon placed after the content, the scan walks back from the end over
            // whitespace and closing span, div, li, ul and ol tags and <BR/>. If a <BR/> was
            // passed, the icon is inserted right after the last visible character; otherwise it is
            // appended. Example: for output ending "abc<BR/></span>", the scan skips "</span>" and
            // "<BR/>", stops at "c", and inserts the icon between "c" and "<BR/>".
            if (a.HtmlIconPlace > 0)
            {
                bool isBr = false;
                for (int i = res.Length - 1; i > 0; i--)
                {
                    if (char.IsWhiteSpace(res[i])) { }
                    else if (_contains(res, i - 4, "<BR/>")) { i -= 4; isBr = true; }
                    else if (_contains(res, i - 6, "</span>")) { i -= 6; }
                    else if (_contains(res, i - 5, "</div>")) { i -= 5; }
                    else if (_contains(res, i - 4, "</li>")) { i -= 4; }
                    else if (_contains(res, i - 4, "</ul>")) { i -= 4; }
                    else if (_contains(res, i - 4, "</ol>")) { i -= 4; }
                    else
                    {
                        if (isBr)
                        {
                            // вставим в res значек после найденного i
                            res.Insert(i + 1, ti.ToString());
                            return;
                        }
                        break;
                    }
                }
            }
            res.Append(ti.ToString());
        }

        bool _contains(StringBuilder txt, int i, string sub)
        {
            // True only when the whole of sub lies in the text starting at i; a negative start or
            // a match cut off by the end of the text gives false.
            if (i < 0) return false;
            int j = 0;
            for (; j < sub.Length && (j + i) < txt.Length; j++)
                if (sub[j] != txt[i + j]) return false;
            return j >= sub.Length;
        }
    }
}
