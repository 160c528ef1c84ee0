/*
 * Models a change that adds words to the end of a target part, optionally after a given text.
 * Print renders it as the part, the document in genitive, an optional "после" clause and
 * "дополнить" with the words in instrumental. Serialization stores AddText and AfterText next to
 * the fields handled by ChangeWordsBase.
 */
using System.Collections.Generic;
using System.Text;

using Dratalix.Npa.Doc;
using Dratalix.Morph;
using Dratalix.Npa.Constructor.Internal;
using System.Xml;
using Dratalix.Util;

namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Добавить новые слова в конец части, дополнить словами
    /// </summary>
    public class ChangeAppendWords : ChangeWordsBase
    {
        /// <summary>
        /// Words to append. AddLen is their length plus two, or 2 when null.
        /// </summary>
        public string AddText;
        /// <summary>
        /// Optional text after which the words go; when null the "после" clause is left out.
        /// </summary>
        public string AfterText;

        public ChangeAppendWords(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ { get { return ChangeTyp.AppendWords; } }

        public override int AddLen
        {
            get
            {
                return (AddText == null ? 0 : AddText.Length) + 2;
            }
        }

        internal override void Print(StringBuilder res, DocPart parent, List<ChangeBase> additional, PrintParams pars)
        {
            // With OutOnlyPureChange the part name is not printed, so the output starts with the
            // document or the change itself.
            if (pars != null && pars.OutOnlyPureChange)
            { }
            else
                GenHelper.OutPart(res, this.Target, parent, MorphCase.Accusative, null);
            if (pars != null && pars.Doc != null)
            {
                res.Append(" ");
                GenHelper.OutDoc(res, pars.Doc, MorphCase.Genitive, pars.OutPubSource, false);
            }
            if (AfterText != null)
                res.AppendFormat(" после {0}", AfterText);
            res.Append(" дополнить ");
            GenHelper.OutWords(res, AddText, MorphCase.Instrumental);
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            if (AddText != null)
                xml.WriteElementString("AddText", MiscHelper.CorrectXmlValue(AddText));
            if (AfterText != null)
                xml.WriteElementString("AfterText", MiscHelper.CorrectXmlValue(AfterText));
            // The own elements are written before those of the base class.
            base.SerializeInner(xml);
        }

        protected override void Deserialize(XmlNode xml)
        {
            // The base reads its own fields first; this loop picks out only AddText and AfterText
            // and ignores the rest.
            base.Deserialize(xml);
            foreach (XmlNode x in xml.ChildNodes)
            {
                switch (x.LocalName)
                {
                    case "AddText":
                        this.AddText = x.InnerText;
                        break;
                    case "AfterText":
                        this.AfterText = x.InnerText;
                        break;
                }
            }
        }

    }
}
