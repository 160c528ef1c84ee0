/*
 * Holds a predicate taken from a law or rule: its spelling, formal verb and alternative verb,
 * properties, modality, negation, actants and conditions. CreateFromReferent fills it from a
 * LawPredicateReferent produced by the processor and merges actants that ask the same question.
 * Clone, IsEquals and the XML pair copy, compare and store it, and OutHtml renders it as the rows
 * of a four-column table whose header LawSentence writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Dratalix.Ner.Law;
using Dratalix.Ner.Core;
using Dratalix.Ner;
using Dratalix.Morph;
using Dratalix.Util;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Представление предиката правил и законов
    /// </summary>
    public class LawPredicate
    {
        /// <summary>
        /// Нормализованное выражение
        /// </summary>
        public string Spelling;

        /// <summary>
        /// Формализованный глагол, инфинитив ()
        /// </summary>
        public string FormalVerb;

        /// <summary>
        /// Альтернативный глагол (для устойчивых и прилагательных)
        /// </summary>
        public string FormalVerbAlt;

        /// <summary>
        /// Формализованные приглагательные
        /// </summary>
        public List<string> FormalProps = new List<string>();

        /// <summary>
        /// Формально-логическая модальность
        /// </summary>
        public LawModal Modal = LawModal.Undefined;

        /// <summary>
        /// Модальная негативность
        /// </summary>
        public bool FormalNot;

        /// <summary>
        /// Актанты предиката (глаголы и перехдные предлоги)
        /// </summary>
        public List<LawActant> Actants = new List<LawActant>();

        /// <summary>
        /// Условия
        /// </summary>
        public List<string> Conds = new List<string>();

        /// <summary>
        /// Written as the "sid" attribute only when not null.
        /// </summary>
        public string StorageId;
        /// <summary>
        /// Written as the "id" attribute only when greater than zero.
        /// </summary>
        public int Id;

        public override string ToString()
        {
            return this.Spelling;
        }

        /// <summary>
        /// Actants are deep-copied through LawActant.Clone, while the string lists are copied into
        /// the new object's own lists.
        /// </summary>
        public LawPredicate Clone()
        {
            LawPredicate res = new LawPredicate();
            res.Spelling = this.Spelling;
            res.Modal = this.Modal;
            res.Id = this.Id;
            res.FormalNot = this.FormalNot;
            res.FormalVerb = this.FormalVerb;
            res.FormalVerbAlt = this.FormalVerbAlt;
            res.FormalProps.AddRange(this.FormalProps);
            foreach (LawActant a in this.Actants)
            {
                res.Actants.Add(a.Clone());
            }
            res.Conds.AddRange(this.Conds);
            res.Id = this.Id;
            res.StorageId = this.StorageId;
            return res;
        }
        /// <summary>
        /// Compares the spelling, the actants pairwise by position, and the conditions by count and
        /// membership in any order. Modality, negation, verbs and properties are not compared.
        /// </summary>
        public bool IsEquals(LawPredicate n)
        {
            if (n.Spelling != this.Spelling) return false;
            if (this.Actants.Count != n.Actants.Count) return false;
            for (int i = 0; i < this.Actants.Count; i++)
            {
                if (!this.Actants[i].IsEquals(n.Actants[i])) return false;
            }
            if (this.Conds.Count != n.Conds.Count) return false;
            for (int i = 0; i < this.Conds.Count; i++)
            {
                if (!n.Conds.Contains(this.Conds[i])) return false;
            }
            return true;
        }
        public void Serialize(XmlWriter xml, string tag = null)
        {
            xml.WriteStartElement(tag ?? "predicate");
            xml.WriteAttributeString("name", this.Spelling);
            if (this.Id > 0) xml.WriteAttributeString("id", this.Id.ToString());
            if (this.StorageId != null) xml.WriteAttributeString("sid", this.StorageId);
            // The modality is written in lower case, e.g. "def", and read back case-insensitively.
            if (this.Modal != LawModal.Undefined) xml.WriteAttributeString("modal", this.Modal.ToString().ToLower());
            if (this.FormalNot) xml.WriteAttributeString("not", "true");
            if (this.FormalVerb != null) xml.WriteAttributeString("verb", this.FormalVerb);
            if (this.FormalVerbAlt != null) xml.WriteAttributeString("alt", this.FormalVerbAlt);
            foreach (string p in this.FormalProps)
            {
                xml.WriteElementString("prop", p);
            }
            foreach (LawActant a in this.Actants)
            {
                a.Serialize(xml);
            }
            foreach (string c in this.Conds)
            {
                xml.WriteElementString("cond", c);
            }
            xml.WriteEndElement();
        }
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.LocalName == "name") this.Spelling = a.Value;
                else if (a.LocalName == "id") this.Id = int.Parse(a.Value);
                else if (a.LocalName == "sid") this.StorageId = a.Value;
                else if (a.LocalName == "modal")
                {
                    // An unknown modal value is ignored and leaves Modal unchanged, Undefined on a
                    // new object.
                    try
                    {
                        this.Modal = (LawModal)Enum.Parse(typeof(LawModal), a.Value, true);
                    }
                    catch(Exception)
                    {
                    }
                }
                else if (a.LocalName == "not") this.FormalNot = a.Value == "true";
                else if (a.LocalName == "verb") this.FormalVerb = a.Value;
                else if (a.LocalName == "alt") this.FormalVerbAlt = a.Value;
            }
            // Conditions, properties and actants are appended to the existing lists.
            foreach (XmlNode ch in xml.ChildNodes)
            {
                if (ch.LocalName == "cond") this.Conds.Add(ch.InnerText);
                else if (ch.LocalName == "prop") this.FormalProps.Add(ch.InnerText);
                else if (ch.LocalName == "actant")
                {
                    LawActant ac = new LawActant();
                    ac.Deserialize(ch);
                    this.Actants.Add(ac);
                }
            }
        }
        /// <summary>
        /// Walks the referent's slots in order: actant referents become actants, object referents
        /// and string slots become conditions, verbs, modality or properties, and actants with the
        /// same question and agent flag are merged at the end.
        /// </summary>
        internal void CreateFromReferent(LawPredicateReferent r)
        {
            this.Spelling = r.ToString();
            this.FormalNot = r.Not;
            foreach (var s in r.Slots)
            {
                if (s.Value is LawActantReferent)
                {
                    LawActantReferent ar = s.Value as LawActantReferent;
                    LawActant fa = new LawActant() { Question = ar.Question, IsAgent = ar.IsAgent };
                    foreach (LawObjectReferent o in ar.Objects)
                    {
                        LawObject ob = new LawObject();
                        _createObjFromReferent(ob, o);
                        // Objects under the question "в чём/когда" are turned into conditions
                        // holding their full spelling instead of actant objects.
                        if (fa.Question == "в чём/когда") this.Conds.Add(_getFullSpelling(o));
                        else fa.Objs.Add(ob); 
                    }
                    // An actant whose objects all went to the conditions is dropped.
                    if (fa.Objs.Count > 0) this.Actants.Add(fa);
                }
                else if (s.Value is LawObjectReferent) this.Conds.Add(_getFullSpelling(s.Value as LawObjectReferent));
                else if (s.Value is string)
                {
                    string v = s.Value as string;
                    if (s.TypeName == "KEYWORD")
                    {
                        // The first keyword becomes the formal verb and later ones go to the
                        // alternative verb, so with three keywords the third overwrites the
                        // second.
                        if (this.FormalVerb == null) this.FormalVerb = v.ToUpper();
                        else this.FormalVerbAlt = v.ToUpper();
                    }
                    else if (s.TypeName == "MODAL")
                    {
                        // An unknown modality is ignored.
                        try
                        {
                            this.Modal = (LawModal)Enum.Parse(typeof(LawModal), v, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (s.TypeName == "PROPERTY") 
                        this.FormalProps.Add(v);
                }
            }
            // Merges actants that share a question and agent flag into the first one. For example,
            // [agent "кто", "что", "что"] becomes [agent "кто", "что"] with the objects of both
            // "что" actants.
            for (int i = 0; i < this.Actants.Count; i++)
            {
                for (int j = i + 1; j < this.Actants.Count; j++)
                {
                    if (this.Actants[i].Question == this.Actants[j].Question && this.Actants[i].IsAgent == this.Actants[j].IsAgent)
                    {
                        this.Actants[i].Objs.AddRange(this.Actants[j].Objs);
                        this.Actants.RemoveAt(j);
                        // After removal the next actant has moved to index j, so j is stepped back
                        // to check it too.
                        j--;
                    }
                }
            }
        }
        /// <summary>
        /// Copies the doubt flag, spellings, formal items and nested conditions from an object
        /// referent into an existing object.
        /// </summary>
        static void _createObjFromReferent(LawObject res, LawObjectReferent r)
        {
            if (r.IsDoubt) res.IsDoubt = true;
            List<string> sps = r.GetStringValues("SPELLING");
            if (sps.Count > 0)
            {
                // Only the first two spelling values are used: the first as Spelling, the second
                // as AltSpelling.
                res.Spelling = sps[0];
                if (sps.Count > 1) res.AltSpelling = sps[1];
            }
            string fo = r.Formal;
            if (fo != null)
            {
                // The formal string is a ';'-separated list; an entry like "[В]дом" becomes Prep
                // "в" and Word "дом", and an entry without brackets keeps its whole text as Word.
                foreach (string v in fo.Split(';'))
                {
                    FormalItem fi = new FormalItem() { Word = v };
                    if (v.Length > 0 && v[0] == '[')
                    {
                        int i = v.IndexOf(']');
                        if (i > 0)
                        {
                            fi.Word = v.Substring(i + 1);
                            fi.Prep = v.Substring(1, i - 1).ToLower();
                        }
                    }
                    res.Formal.Add(fi);
                }
            }
            // Nested object referents become conditions of the object, each with its full
            // spelling.
            foreach (var s in r.Slots)
            {
                if (s.Value is LawObjectReferent)
                    res.Conds.Add(_getFullSpelling(s.Value as LawObjectReferent));
            }
        }
        /// <summary>
        /// Appends the spellings of nested object referents recursively, depth first, joined by ",
        /// ". For A holding B, which holds C, the result is "A, B, C".
        /// </summary>
        static string _getFullSpelling(LawObjectReferent r)
        {
            string res = r.ToString();
            foreach (var s in r.Slots)
            {
                if (s.Value is LawObjectReferent)
                    res = string.Format("{0}, {1}", res, _getFullSpelling(s.Value as LawObjectReferent));
            }
            return res;
        }

        /// <summary>
        /// Writes one or more table rows: agent, predicate with its conditions, then question and
        /// objects for each non-agent actant. Only the first actant marked as agent goes into the
        /// agent cell.
        /// </summary>
        public void OutHtml(StringBuilder res)
        {
            res.Append("\r\n<tr><td");
            LawActant ag = null;
            // cou counts the non-agent actants, and the first two cells span that many rows. For
            // example, an agent and two other actants give rowspan 2: row one holds agent,
            // predicate, question 1 and objects 1, and row two holds question 2 and objects 2.
            int cou = this.Actants.Count;
            foreach (var a in this.Actants)
            {
                if (a.IsAgent)
                {
                    ag = a;
                    cou--;
                    break;
                }
            }
            if (cou > 1) res.AppendFormat(" rowspan=\"{0}\"", cou);
            res.Append(">");
            if (ag == null) res.Append("&nbsp;");
            else this._outHtmlObjs(ag, res);
            res.Append("</td><td style=\"background:lightyellow\"");
            if (cou > 1) res.AppendFormat(" rowspan=\"{0}\"", cou);
            res.Append(">");
            Dratalix.Util.MiscHelper.CorrectHtmlValue(res, this.Spelling, false, false);
            if (this.Conds.Count > 0)
            {
                res.Append(" <span style=\"background:lightgray;font-style:italic\">");
                foreach (string c in this.Conds)
                {
                    res.Append("(");
                    Dratalix.Util.MiscHelper.CorrectHtmlValue(res, c, false, false);
                    res.Append(")");
                }
                res.Append("</span>");
            }
            res.Append("</td><td>");
            // With no non-agent actants the question and object cells are filled with non-breaking
            // spaces so the row keeps four cells.
            if (cou == 0) res.Append("&nbsp;</td><td>&nbsp;");
            else
            {
                bool f = true;
                foreach (var a in this.Actants)
                {
                    if (a != ag)
                    {
                        // Every non-agent actant after the first starts a new row, filling only
                        // the question and object columns under the spanned cells.
                        if (f) f = false;
                        else res.Append("</td></tr><tr><td>");
                        Dratalix.Util.MiscHelper.CorrectHtmlValue(res, a.Question, false, false);
                        res.Append("</td><td>");
                        this._outHtmlObjs(a, res);
                    }
                }
            }
            res.Append("</td></tr>");
        }

        /// <summary>
        /// Lists an actant's objects in one cell, separated by horizontal rules. Doubtful objects
        /// are shown on a gray background with a leading "?", and conditions follow in gray italics
        /// in parentheses.
        /// </summary>
        void _outHtmlObjs(LawActant a, StringBuilder res)
        {
            foreach (LawObject o in a.Objs)
            {
                // The rule is skipped only for the object that is the same reference as the first
                // list entry.
                if (o != a.Objs[0]) res.Append("<hr/>");
                if (o.IsDoubt) res.Append("<span style=\"background:lightgray\">?");
                Dratalix.Util.MiscHelper.CorrectHtmlValue(res, o.Spelling, false, false);
                if (o.AltSpelling != null) Dratalix.Util.MiscHelper.CorrectHtmlValue(res, " / " + o.AltSpelling, false, false);
                if (o.IsDoubt) res.Append("</span>");                
                if (o.Conds.Count > 0)
                {
                    res.Append(" <span style=\"background:lightgray;font-style:italic\">");
                    foreach (string c in o.Conds)
                    {
                        res.Append("(");
                        Dratalix.Util.MiscHelper.CorrectHtmlValue(res, c, false, false);
                        res.Append(")");
                    }
                    res.Append("</span>");
                }
            }
        }
    }
}
