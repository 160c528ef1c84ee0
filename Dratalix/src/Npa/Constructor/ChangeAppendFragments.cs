/*
 * Models a change that adds new fragments of one part type, with optional numbers and the new
 * text, to a target part of a document. Print renders it as a Russian sentence: the target in
 * accusative or the document, then "дополнить", the fragment type and numbers in instrumental, and
 * the quoted text. GenHelper supplies the word forms. SerializeInner writes only the fields that
 * are set, and Deserialize reads them back after the common fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Morph;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Constructor.Internal;
using System.Xml;
using Dratalix.Util;

namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Добавить новые фрагменты (например, пункты в статье)
    /// </summary>
    public class ChangeAppendFragments : ChangeBase
    {
        /// <summary>
        /// Text of the new fragments. When null, Print shows "?", XML omits it, and AddLen counts
        /// it as zero.
        /// </summary>
        public string AddText;
        /// <summary>
        /// Type of the new fragments. Undefined prints no type word and writes no AddTyp element;
        /// Indention prints the word for paragraph instead of a numbered list.
        /// </summary>
        public DocPartTyp AddTyp;
        /// <summary>
        /// Numbers of the new fragments, kept in the order they are printed.
        /// </summary>
        public List<string> AddNumbers = new List<string>();

        public ChangeAppendFragments(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ { get { return ChangeTyp.AppendFragments; } }

        public override int AddLen
        {
            get
            {
                // Text length plus two, e.g. a 10-character AddText gives 12, and a null one gives
                // 2.
                return (AddText == null ? 0 : AddText.Length) + 2;
            }
        }

        internal override void Print(StringBuilder res, DocPart parent, List<ChangeBase> additional, PrintParams pars)
        {
            // A target with no parent is the document itself, so the document is named in
            // accusative as the object of the change.
            if (Target != null && Target.Parent == null && pars != null && pars.Doc != null)
                GenHelper.OutDoc(res, pars.Doc, MorphCase.Accusative, pars.OutPubSource, false);
            else
            {
                // Otherwise the target's parent is named. If that parent is the part being printed
                // under, its own parent is passed as the context instead; a missing target prints
                // "?".
                if (Target != null && Target.Parent != null)
                    GenHelper.OutPart(res, Target.Parent, (Target.Parent == parent ? parent.Parent : parent), MorphCase.Accusative, null);
                else
                    res.Append("?");
                if (pars != null && pars.Doc != null)
                {
                    res.Append(" ");
                    GenHelper.OutDoc(res, pars.Doc, MorphCase.Genitive, pars.OutPubSource, false);
                }
            }
            res.Append(" дополнить ");
            if (AddTyp == DocPartTyp.Indention)
            {
                // Any newline in AddText makes the paragraph word plural, e.g. "a\nb" gives cou 1
                // and the plural form.
                int cou = 0;
                foreach(char c in AddText ?? "")
                {
                    if (c == '\n')
                        cou++;
                }
                res.Append(GenHelper.GetMorphVar("абзац", MorphCase.Instrumental, cou > 0));
            }
            else if (AddTyp != DocPartTyp.Undefined)
            {
                // The type name is lower-cased and made plural only when there are two or more
                // numbers.
                res.Append(GenHelper.GetMorphVar(DocPartBase.TypToRusString(AddTyp, false).ToLower(), MorphCase.Instrumental, AddNumbers.Count > 1));
                if (AddNumbers.Count > 0)
                {
                    res.AppendFormat(" {0}", _corrNumber(AddNumbers[0]));
                    for (int i = 1; i < AddNumbers.Count; i++)
                    {
                        // Numbers are separated by ", " except before the last, which gets " и ",
                        // e.g. ["1","2","3"] prints " 1, 2 и 3".
                        res.AppendFormat("{0}{1}", (i < AddNumbers.Count - 1 ? ", " : " и "), _corrNumber(AddNumbers[i]));
                    }
                }
            }
            res.AppendFormat(" следующего содержания: \n«{0}»", AddText ?? "?");
        }

        /// <summary>
        /// Strips one trailing '.' or ')' and trims the rest, then quotes a lone letter other than
        /// 'I' or 'V'. For example, "б)" becomes "\"б\"", "V." becomes "V", "12)" becomes "12", and
        /// null or empty becomes "?".
        /// </summary>
        static string _corrNumber(string num)
        {
            if (string.IsNullOrEmpty(num))
                return "?";
            if (num.EndsWith(".") || num.EndsWith(")"))
                num = num.Substring(0, num.Length - 1).Trim();
            if (num.Length == 1 && char.IsLetter(num[0]) && num[0] != 'I' && num[0] != 'V')
                return string.Format("\"{0}\"", num);
            return num;
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            if (AddText != null)
                xml.WriteElementString("AddText", MiscHelper.CorrectXmlValue(AddText));
            if (AddTyp != DocPartTyp.Undefined)
                xml.WriteElementString("AddTyp", AddTyp.ToString());
            // Each number becomes its own AddNumber element, so Deserialize can rebuild the list
            // in order.
            foreach (string n in AddNumbers)
            {
                xml.WriteElementString("AddNumber", MiscHelper.CorrectXmlValue(n));
            }
        }

        protected override void Deserialize(XmlNode xml)
        {
            // The common fields come first. "Text" is accepted as another name for AddText, and
            // other child elements are ignored here.
            base.DeserializeCommon(xml);
            foreach (XmlNode x in xml.ChildNodes)
            {
                switch (x.LocalName)
                {
                    case "AddText":
                    case "Text":
                        this.AddText = x.InnerText;
                        break;
                    case "AddTyp":
                        try
                        {
                            // A value that does not parse is swallowed, leaving AddTyp as it was.
                            this.AddTyp = (DocPartTyp)Enum.Parse(typeof(DocPartTyp), x.InnerText);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case "AddNumber":
                        // Numbers are appended, so reading into an object that already holds
                        // numbers adds to them.
                        this.AddNumbers.Add(x.InnerText);
                        break;
                }
            }
        }
    }
}
