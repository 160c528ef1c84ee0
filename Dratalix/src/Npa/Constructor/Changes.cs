/*
 * Defines the kinds of amendment change that a constructor applies to a document structure. Each
 * change points at a DocPart and sorts by character span. Each prints itself as Russian amendment
 * wording through GenHelper and round-trips through XML. Serialize writes the tag, Typ, the Target
 * id and IsAuto, then the subclass elements. CreateFromXml reads Typ to pick the concrete class,
 * whose Deserialize resolves the target through ConstrData.Struct. ChangeReplaceWords expands a
 * text-wide substitution into per-occurrence ChangeNewEditionWords subchanges found in the plain
 * text, and tags their unitext containers with its own id.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace Dratalix.Npa.Constructor
{
    /*
     * Разные типы изменений
     */
    public abstract class ChangeBase : IComparable<ChangeBase>
    {
        /// <summary>
        /// Shared constructor state: Struct resolves target ids when reading XML, PlainText
        /// supplies the words being printed or searched, and UniDoc holds the unitext items these
        /// changes add and remove.
        /// </summary>
        public ConstructorData ConstrData;

        /// <summary>
        /// Part the change applies to; Serialize reads Target.Id directly, so it must be set before
        /// a change is written.
        /// </summary>
        public Dratalix.Npa.Doc.DocPart Target;

        /// <summary>
        /// Written only when true, and read back as true only for the exact text "true".
        /// </summary>
        public bool IsAuto;

        internal bool Printed;

        protected ChangeBase(ConstructorData dat)
        {
            this.ConstrData = dat;
        }

        public virtual Dratalix.Npa.Constructor.ChangeTyp Typ
        {
            get { return ChangeTyp.Undefined; }
        }

        /// <summary>
        /// The base span is the whole target, and the setters discard their value; only
        /// ChangeWordsBase subclasses keep offsets of their own.
        /// </summary>
        public virtual int BeginChar { get { return Target.BeginChar; } set { } }

        public virtual int EndChar { get { return Target.EndChar; } set { } }

        /// <summary>
        /// Дополнительное количество сиволов для старой кодировки
        /// </summary>
        public virtual int AddLen
        {
            get { return 0; }
        }

        /// <summary>
        /// Orders by BeginChar, then by EndChar: spans (10,20) and (10,15) sort with (10,15) first,
        /// and equal spans compare as 0 whatever the change type.
        /// </summary>
        public int CompareTo(ChangeBase other)
        {
            if (BeginChar < other.BeginChar)
                return -1;
            else if (BeginChar > other.BeginChar)
                return 1;
            if (EndChar < other.EndChar)
                return -1;
            else if (EndChar > other.EndChar)
                return 1;
            return 0;
        }

        /// <summary>
        /// By default no change merges with another; overrides decide which changes can share one
        /// printed clause, passed to Print as additional.
        /// </summary>
        internal virtual bool CanBeMerged(ChangeBase ch)
        {
            return false;
        }

        /// <summary>
        /// Drops any edited text held by the target; overrides call this first and then remove
        /// their own unitext items.
        /// </summary>
        internal virtual void BeforeRemoving()
        {
            if (Target != null && Target.EditedText != null)
                Target.EditedText = null;
        }

        /// <summary>
        /// With no params, OutOnlyPureChange is off, so subclasses print the target description as
        /// well as the change itself.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            Print(tmp, null, null, null);
            return tmp.ToString();
        }

        /// <summary>
        /// parent is the part relative to which the target is named, additional carries changes
        /// merged into this one, and pars can suppress the target prefix (OutOnlyPureChange) and
        /// supply the amended document to name.
        /// </summary>
        internal virtual void Print(StringBuilder tmp, Dratalix.Npa.Doc.DocPart parent = null, List<ChangeBase> additional = null, Npa.Constructor.Internal.PrintParams pars = null)
        {
            tmp.Append("???");
        }

        /// <summary>
        /// Writes subclass elements inside the element that Serialize has already opened and will
        /// close.
        /// </summary>
        protected abstract void SerializeInner(XmlWriter xml);

        internal void Serialize(XmlWriter xml, string tagName)
        {
            // A null tagName gives "Change"; nested subchanges are written under "SubChange".
            xml.WriteStartElement(tagName ?? "Change");
            xml.WriteElementString("Typ", Typ.ToString());
            xml.WriteElementString("Target", Target.Id.ToString());
            if (IsAuto)
                xml.WriteElementString("IsAuto", "true");
            SerializeInner(xml);
            xml.WriteEndElement();
        }

        protected abstract void Deserialize(XmlNode xml);

        /// <summary>
        /// Reads only Target and IsAuto; a Target text that is not an integer is skipped, leaving
        /// Target unchanged, and the continue moves on to the next child node.
        /// </summary>
        protected void DeserializeCommon(XmlNode xml)
        {
            foreach (XmlNode n in xml.ChildNodes)
            {
                switch (n.LocalName)
                {
                    case "Target":
                        int id;
                        if (!int.TryParse(n.InnerText, out id))
                            continue;
                        this.Target = ConstrData.Struct.Find(id);
                        break;
                    case "IsAuto":
                        IsAuto = n.InnerText == "true";
                        break;
                }
            }
        }

        /// <summary>
        /// Only the first Typ element counts, parsed ignoring case, so "removewords" works too.
        /// Text that is no ChangeTyp name makes Enum.Parse throw and yields null. A missing Typ
        /// stays Undefined, matches no case, and also yields null.
        /// </summary>
        internal static ChangeBase CreateFromXml(XmlNode xml, ConstructorData cdat)
        {
            ChangeTyp typ = ChangeTyp.Undefined;
            try
            {
                foreach (XmlNode n in xml.ChildNodes)
                {
                    if (n.LocalName == "Typ")
                    {
                        typ = (ChangeTyp)Enum.Parse(typeof(ChangeTyp), n.InnerText, true);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            ChangeBase ch = null;
            switch (typ)
            {
                case ChangeTyp.AppendWords: ch = new ChangeAppendWords(cdat); break;
                case ChangeTyp.AppendFragments: ch = new ChangeAppendFragments(cdat); break;
                case ChangeTyp.NewEditionFragment: ch = new ChangeNewEditionFragment(cdat); break;
                case ChangeTyp.NewEditionWords: ch = new ChangeNewEditionWords(cdat); break;
                case ChangeTyp.RemoveFragment: ch = new ChangeRemoveFragment(cdat); break;
                case ChangeTyp.RemoveWords: ch = new ChangeRemoveWords(cdat); break;
                case ChangeTyp.ReplaceWords: ch = new ChangeReplaceWords(cdat); break;
                case ChangeTyp.InsertFootnote: ch = new ChangeInsertFootnote(cdat); break;
        
            }
            // Deserialize runs only after the concrete type is known, so each class reads its own
            // elements.
            if (ch != null)
                ch.Deserialize(xml);
            return ch;
        }

        /// <summary>
        /// Id of the target's unitext item, or null when there is no target or it has no item;
        /// word-level and replace changes build their own ids instead.
        /// </summary>
        public virtual string UnitextId
        {
            get { return (Target == null || Target.UniItem == null ? null : Target.UniItem.Id); }
        }
    }

    /// <summary>
    /// Дополнить параграф сноской
    /// </summary>
    public class ChangeInsertFootnote : ChangeAppendWords
    {
        /// <summary>
        /// Keeps the inherited AfterText and AddText data of word appending and differs only in its
        /// type and printed wording.
        /// </summary>
        public ChangeInsertFootnote(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.InsertFootnote; }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional, Npa.Constructor.Internal.PrintParams pars)
        {
            // The empty branch leaves out the target name when only the bare change is wanted.
            if (pars != null && pars.OutOnlyPureChange) { }
            else
                Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Accusative, null);
            if (pars != null && pars.Doc != null)
            {
                res.Append(" ");
                Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
            }
            // The "после" clause appears only when AfterText is set; a null AddText prints as
            // empty quotes.
            if (AfterText != null)
                res.AppendFormat(" после {0}", AfterText);
            res.AppendFormat(" дополнить сноской следующего содержания: «{0}»", AddText ?? "");
        }
    }

    /// <summary>
    /// Новая редакция текста фрагмента
    /// </summary>
    public class ChangeNewEditionFragment : ChangeBase
    {
        /// <summary>
        /// Whole replacement text of the target; its length is what AddLen reports.
        /// </summary>
        public string NewText;

        public ChangeNewEditionFragment(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.NewEditionFragment; }
        }

        public override int AddLen
        {
            // For example, NewText "abc" gives 3 and null gives 0.
            get { return NewText == null ? 0 : NewText.Length; }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional = null, Npa.Constructor.Internal.PrintParams pars = null)
        {
            if (pars != null && pars.OutOnlyPureChange) { }
            else if (Target != null)
                Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Accusative, null);
            else
                res.Append("?");
            if (pars != null && pars.Doc != null)
            {
                res.Append(" ");
                Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
            }
            res.AppendFormat(" изложить в следующей редакции: \n«{0}»", NewText ?? "?");
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            // Omitted when null, so a round trip keeps it null; the value is passed through
            // CorrectXmlValue before writing.
            if (NewText != null)
                xml.WriteElementString("NewText", Dratalix.Util.MiscHelper.CorrectXmlValue(NewText));
        }

        protected override void Deserialize(XmlNode xml)
        {
            DeserializeCommon(xml);
            foreach (XmlNode n in xml.ChildNodes)
            {
                switch (n.Name)
                {
                    case "NewText":
                        NewText = n.InnerText;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Новая редакция текста
    /// </summary>
    public class ChangeNewEditionWords : ChangeWordsBase
    {
        /// <summary>
        /// Text that replaces the span; null or empty prints as deletion of the words.
        /// </summary>
        public string NewText;

        /// <summary>
        /// Replace-words change that generated this one. Only its presence is written, as HasOwner,
        /// and it is never read back here; ChangeReplaceWords.Deserialize sets it again when it
        /// rebuilds its subchanges.
        /// </summary>
        public ChangeReplaceWords Owner;

        public ChangeNewEditionWords(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.NewEditionWords; }
        }

        public override int AddLen
        {
            get { return NewText == null ? 0 : NewText.Length; }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional, Npa.Constructor.Internal.PrintParams pars)
        {
            if (pars != null && pars.OutOnlyPureChange) { }
            else
            {
                res.Append("в ");
                if (Target != null)
                    Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Prepositional, null);
                else
                    res.Append("?");
                if (pars != null && pars.Doc != null)
                {
                    res.Append(" ");
                    Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
                }
                res.Append(" ");
            }
            // The old words are cut from ConstrData.PlainText between BeginChar and EndChar and
            // put in the accusative case.
            Npa.Constructor.Internal.GenHelper.OutWords(res, Target, parent, ConstrData.PlainText, BeginChar, EndChar, Dratalix.Morph.MorphCase.Accusative);
            if (string.IsNullOrEmpty(NewText))
                res.Append(" удалить");
            else
            {
                res.AppendFormat(" заменить ");
                Npa.Constructor.Internal.GenHelper.OutWords(res, NewText, Dratalix.Morph.MorphCase.Instrumental);
            }
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            if (NewText != null)
                xml.WriteElementString("NewText", Dratalix.Util.MiscHelper.CorrectXmlValue(NewText));
            if (Owner != null)
                xml.WriteElementString("HasOwner", "true");
            // The base call comes after NewText and HasOwner, so the offsets are written last.
            base.SerializeInner(xml);
        }

        protected override void Deserialize(XmlNode xml)
        {
            // The base call reads Target, IsAuto and both offsets; this loop only adds NewText.
            base.Deserialize(xml);
            foreach (XmlNode n in xml.ChildNodes)
            {
                switch (n.LocalName)
                {
                    case "NewText":
                        NewText = n.InnerText;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Исключить часть документа
    /// </summary>
    public class ChangeRemoveFragment : ChangeBase
    {
        public ChangeRemoveFragment(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.RemoveFragment; }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional, Npa.Constructor.Internal.PrintParams pars)
        {
            // A target with no parent is the root, so the document itself is named instead of a
            // part.
            if (pars != null && pars.OutOnlyPureChange) { }
            else if (Target != null && Target.Parent == null)
            {
                if (pars != null && pars.Doc != null)
                    Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Accusative, pars.OutPubSource, false);
                else
                    res.Append("Документ");
            }
            else
            {
                // Merged changes contribute only their targets, so one phrase names all the
                // removed parts together.
                if (additional != null && additional.Count > 0)
                {
                    List<Dratalix.Npa.Doc.DocPart> all = new List<Dratalix.Npa.Doc.DocPart>();
                    foreach (ChangeBase a in additional)
                    {
                        all.Add(a.Target);
                    }
                    Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Accusative, all);
                }
                else
                    Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Accusative, null);
                if (pars != null && pars.Doc != null)
                {
                    res.Append(" ");
                    Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
                }
            }
            // Footnotes and indentions are simply excluded; other parts are declared to have lost
            // force, with a participle that agrees.
            if (Target.Typ == Dratalix.Npa.Doc.DocPartTyp.Footnote || Target.Typ == Dratalix.Npa.Doc.DocPartTyp.Indention)
                res.Append(" исключить");
            else
            {
                // The gender comes from the morphology of the part type's Russian name. Merged
                // changes take the plural "утратившими", a feminine noun takes "утратившей", and
                // any other noun takes "утратившим".
                Dratalix.Morph.MorphWordForm inf = Dratalix.Morph.MorphologyService.GetWordBaseInfo(Dratalix.Npa.Doc.DocPartBase.TypToRusString(Target.Typ, false), null, false, false);
                string sutr = (additional != null && additional.Count > 0 ? "утратившими" : (inf.Gender == Dratalix.Morph.MorphGender.Feminie ? "утратившей" : "утратившим"));
                res.AppendFormat(" признать {0} силу", sutr);
            }
        }

        /// <summary>
        /// Merges only with another fragment removal whose target has the same parent and the same
        /// part type, such as two points of one article.
        /// </summary>
        internal override bool CanBeMerged(ChangeBase ch)
        {
            ChangeRemoveFragment f = ch as ChangeRemoveFragment;
            if (f == null)
                return false;
            if (f.Target.Parent == this.Target.Parent)
            {
                if (f.Target.Typ == this.Target.Typ)
                    return true;
            }
            return false;
        }

        protected override void SerializeInner(XmlWriter xml)
        {
        }

        /// <summary>
        /// Nothing beyond Target and IsAuto is stored for this type.
        /// </summary>
        protected override void Deserialize(XmlNode xml)
        {
            DeserializeCommon(xml);
        }
    }

    public class ChangeRemoveWords : ChangeWordsBase
    {
        public ChangeRemoveWords(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.RemoveWords; }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional, Npa.Constructor.Internal.PrintParams pars)
        {
            if (pars != null && pars.OutOnlyPureChange) { }
            else
            {
                if (Target != null)
                {
                    // The "в ..." prefix is dropped when the target is the same part as the parent
                    // passed in.
                    if (Target != parent)
                    {
                        res.Append("в ");
                        Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Prepositional, null);
                    }
                }
                else
                    res.Append("?");
                if (pars != null && pars.Doc != null)
                {
                    res.Append(" ");
                    Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
                }
                res.Append(" ");
            }
            Npa.Constructor.Internal.GenHelper.OutWords(res, Target, parent, ConstrData.PlainText, BeginChar, EndChar, Dratalix.Morph.MorphCase.Accusative);
            res.Append(" исключить");
            // Each merged change follows a comma and is printed with this target as its parent and
            // no params; a merged ChangeRemoveWords on the same target therefore also drops its
            // prefix.
            if (additional != null)
            {
                foreach (ChangeBase ch in additional)
                {
                    res.Append(", ");
                    ch.Print(res, Target, null, null);
                }
            }
        }

        /// <summary>
        /// Merges only with changes on the same target that remove or append words, including
        /// footnote insertions, which derive from ChangeAppendWords.
        /// </summary>
        internal override bool CanBeMerged(ChangeBase ch)
        {
            if (ch.Target != this.Target)
                return false;
            if (ch is ChangeRemoveWords || ch is ChangeAppendWords)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Заменить слова
    /// </summary>
    public class ChangeReplaceWords : ChangeBase
    {
        /// <summary>
        /// Words to look for in the text; RefreshSubchanges does nothing when this is null or
        /// empty.
        /// </summary>
        public string OldText;

        /// <summary>
        /// Replacement for OldText; null or empty prints as deletion.
        /// </summary>
        public string NewText;

        /// <summary>
        /// When either flag is set, matches in other grammatical forms are accepted and the
        /// replacement is inflected to match. With both off, only matches in the canonical form
        /// count.
        /// </summary>
        public bool WithCase;
        public bool WithNumber;

        /// <summary>
        /// One word-level edit per occurrence found, rebuilt by RefreshSubchanges and serialized
        /// nested inside this change.
        /// </summary>
        public List<ChangeNewEditionWords> SubChanges = new List<ChangeNewEditionWords>();

        public ChangeReplaceWords(ConstructorData dat) : base(dat)
        {
        }

        public override ChangeTyp Typ
        {
            get { return ChangeTyp.ReplaceWords; }
        }

        public override int AddLen
        {
            get 
            {
                return 0;
            }
        }

        public override string UnitextId
        {
            get
            {
                // The id depends only on the two texts, not on the target or span. It is the same
                // id that RefreshSubchanges gives every container it implants and that removal
                // passes to RemoveItemById.
                return string.Format("subst_{0}_{1}", Dratalix.Util.MiscHelper.GetStringHashCode(OldText), Dratalix.Util.MiscHelper.GetStringHashCode(NewText));
            }
        }

        internal override void Print(StringBuilder res, Dratalix.Npa.Doc.DocPart parent, List<ChangeBase> additional, Npa.Constructor.Internal.PrintParams pars)
        {
            if (pars != null && pars.OutOnlyPureChange) { }
            else
            {
                res.Append("в ");
                // A root target prints as "в тексте" with no document name.
                if (Target != null && Target.Parent == null)
                    res.Append("тексте");
                else
                {
                    if (Target != null)
                        Npa.Constructor.Internal.GenHelper.OutPart(res, Target, parent, Dratalix.Morph.MorphCase.Prepositional, null);
                    else
                        res.Append("?");
                    if (pars != null && pars.Doc != null)
                    {
                        res.Append(" ");
                        Npa.Constructor.Internal.GenHelper.OutDoc(res, pars.Doc, Dratalix.Morph.MorphCase.Genitive, pars.OutPubSource, false);
                    }
                }
                res.Append(" ");
            }
            Npa.Constructor.Internal.GenHelper.OutWords(res, OldText ?? "?", Dratalix.Morph.MorphCase.Accusative);
            // The number/case qualifier is printed after the old words and, when there is a
            // replacement, again after the new words.
            if (WithNumber && WithCase)
                res.Append(" в соответствущем числе и падеже");
            else if (WithNumber)
                res.Append(" в соответствущем числе");
            else if (WithCase)
                res.Append(" в соответствущем падеже");
            if (string.IsNullOrEmpty(NewText)) 
                res.Append(" удалить");
            else
            {
                res.AppendFormat(" заменить ");
                Npa.Constructor.Internal.GenHelper.OutWords(res, NewText ?? "?", Dratalix.Morph.MorphCase.Instrumental);
                if (WithNumber && WithCase)
                    res.Append(" в соответствущем числе и падеже");
                else if (WithNumber)
                    res.Append(" в соответствущем числе");
                else if (WithCase)
                    res.Append(" в соответствущем падеже");
            }
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            if (OldText != null)
                xml.WriteElementString("OldText", Dratalix.Util.MiscHelper.CorrectXmlValue(OldText));
            if (NewText != null)
                xml.WriteElementString("NewText", Dratalix.Util.MiscHelper.CorrectXmlValue(NewText));
            if (WithCase)
                xml.WriteElementString("WithCase", "true");
            if (WithNumber)
                xml.WriteElementString("WithNumber", "true");
            // Subchanges are written in full, so loading restores them as saved without searching
            // the text again.
            foreach (ChangeNewEditionWords uu in SubChanges)
            {
                uu.Serialize(xml, "SubChange");
            }
        }

        protected override void Deserialize(XmlNode xml)
        {
            DeserializeCommon(xml);
            foreach (XmlNode n in xml.ChildNodes)
            {
                switch (n.LocalName)
                {
                    case "OldText":
                        OldText = n.InnerText;
                        break;
                    case "NewText":
                        NewText = n.InnerText;
                        break;
                    case "WithCase":
                        WithCase = n.InnerText == "true";
                        break;
                    case "WithNumber":
                        WithNumber = n.InnerText == "true";
                        break;
                    case "SubChange":
                        // Nested elements go through CreateFromXml; any result that is not a
                        // ChangeNewEditionWords is dropped, and Owner is restored here because
                        // only the HasOwner flag was stored.
                        ChangeNewEditionWords uu = CreateFromXml(n, ConstrData) as ChangeNewEditionWords;
                        if (uu != null)
                        {
                            uu.Owner = this;
                            SubChanges.Add(uu);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// After the base clears edited text, the implanted unitext containers and the subchange
        /// list are discarded.
        /// </summary>
        internal override void BeforeRemoving()
        {
            base.BeforeRemoving();
            ConstrData.UniDoc.RemoveItemById(UnitextId);
            SubChanges.Clear();
        }

        /// <summary>
        /// Clears the previous subchanges and their unitext items first, so a false return still
        /// leaves none behind. It then matches a termin built from OldText against the tokens of
        /// the analysed text. It returns true after the scan even when nothing was found.
        /// </summary>
        internal bool RefreshSubchanges()
        {
            ConstrData.UniDoc.RemoveItemById(UnitextId);
            SubChanges.Clear();
            if (string.IsNullOrEmpty(OldText))
                return false;
            if (Target == null)
                return false;
            Dratalix.Ner.Processor proc = Dratalix.Ner.ProcessorService.CreateEmptyProcessor();
            Dratalix.Ner.Core.TerminCollection tc = new Ner.Core.TerminCollection();
            Ner.Core.Termin term = new Ner.Core.Termin(OldText, null, false);
            tc.Add(term);
            // The canonical form without spaces is the reference for the canonical-form-only check
            // below.
            string cantext = term.CanonicText.Replace(" ", "");
            string txt = ConstrData.PlainText;
            int delta = 0;
            // The search is limited to the span of the target's parent, and delta maps substring
            // offsets back to plain-text offsets. For example, a parent spanning 100..199 gives a
            // 100-character substring, and a token at 5 maps to 105. A root target searches the
            // whole text with delta 0.
            if (Target != null && Target.Parent != null)
            {
                delta = Target.Parent.BeginChar;
                // A negative parent start or a parent end past the text makes the whole refresh
                // fail instead of taking an out-of-range substring.
                if (delta < 0 || Target.Parent.EndChar >= txt.Length)
                    return false;
                txt = txt.Substring(delta, Target.Parent.EndChar + 1 - delta);
            }
            Ner.AnalysisResult ar = proc.Process(new Ner.SourceOfAnalysis(txt));
            if (ar == null)
                return false;
            for (Ner.Token t = ar.FirstToken; t != null; t = t.Next)
            {
                // Tries to match the termin starting at token t; a null result means no occurrence
                // starts here.
                Ner.Core.TerminToken tok = tc.TryParse(t);
                if (tok == null)
                    continue;
                // Compared ignoring spaces, so a match spread across spaces differently from
                // OldText's canonical form still counts.
                if (!WithNumber && !WithCase)
                {
                    // только на каноническую форму
                    string v = Ner.Core.MiscHelper.GetTextValueOfMetaToken(tok, Ner.Core.GetTextAttr.KeepQuotes);
                    if (v != null && v.Replace(" ", "") != cantext)
                        continue;
                }
                ChangeNewEditionWords ch = new ChangeNewEditionWords(ConstrData);
                // The subchange goes to the part containing the match start; matches with no part,
                // or resolving to this change's own target, are skipped.
                ch.Target = Target.FindByPos(t.BeginChar + delta);
                if (ch.Target == null || ch.Target == this.Target)
                    continue;
                ch.BeginChar = t.BeginChar + delta;
                // The end offset is taken from the match, which may span several tokens past t.
                ch.EndChar = tok.EndChar + delta;
                // The replacement is inflected from the first matched token when WithCase or
                // WithNumber is set; whether OldText begins in lower case is passed too. OldText
                // is non-empty here, so OldText[0] exists.
                ch.NewText = Dratalix.Ner.Core.MiscHelper.GetTextMorphVarBySample(NewText, tok.BeginToken, WithCase || WithNumber, char.IsLower(OldText[0]));
                ch.Owner = this;
                this.SubChanges.Add(ch);
                // Jumping to the match's last token makes the loop's t.Next resume after the
                // match, so occurrences never overlap.
                t = tok.EndToken;
                // Marks the occurrence in the unitext document under this change's shared id, so
                // one RemoveItemById call can address all of them.
                Dratalix.Unitext.UnitextContainer su = new Dratalix.Unitext.UnitextContainer() { BeginChar = ch.BeginChar, EndChar = ch.EndChar };
                su.Id = this.UnitextId;
                ConstrData.UniDoc.Implantate(su, ConstrData.PlainText);
            }
            return true;
        }
    }
}
