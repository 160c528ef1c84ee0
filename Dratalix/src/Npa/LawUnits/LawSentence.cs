/*
 * Holds one analyzed sentence of a law or rule with its source fields (document, part, character
 * range, link, rank) and the predicates found in its text. Process fills Predicates by running the
 * text through a shared law processor, optionally after LawCorrector has bracketed known terms.
 * Sentences go to and from XML, singly as strings or as lists in UTF-8 bytes, and OutHtmlTable
 * renders their predicates as an HTML table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dratalix.Ner;
using Dratalix.Ner.Law;
using Dratalix.Ner.Core;
using Dratalix.Util;
using MiscHelper = Dratalix.Util.MiscHelper;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Фомализованное представление предложения (одного или нескольких, в зависимости от того, что занято в левую часть)
    /// </summary>
    public class LawSentence
    {
        /// <summary>
        /// Исходный текст
        /// </summary>
        public string Text;

        /// <summary>
        /// Ид документа
        /// </summary>
        public int DocId;

        public string RepId;

        public string PartId;

        public string DocSpelling;
        public string DocType;

        public string PartSpelling;

        /// <summary>
        /// Written only when EndChar is greater than zero, together with EndChar.
        /// </summary>
        public int BeginChar;
        public int EndChar;

        /// <summary>
        /// Ссылка на текст, если не на весь документ
        /// </summary>
        public string Url;

        /// <summary>
        /// Выделенные логические единицы
        /// </summary>
        public List<LawPredicate> Predicates = new List<LawPredicate>();

        public int Rank;

        public object Tag;

        /// <summary>
        /// A single law-specific processor created once by the static constructor and shared by
        /// every instance.
        /// </summary>
        static Processor m_Proc;

        static LawSentence()
        {
            m_Proc = ProcessorService.CreateSpecificProcessor("LAW");
        }

        /// <summary>
        /// Predicates are cleared first, so calling Process again replaces them rather than adding
        /// to them.
        /// </summary>
        public void Process(LawCorrector corr = null)
        {
            this.Predicates.Clear();
            string txt = this.Text;
            // The corrector wraps known multi-word terms in square brackets before analysis.
            if (corr != null) txt = corr.Correct(txt);
            if (txt == null) return;
            // Long text is cut at the first whitespace at or after index 1000. For example, a
            // 1500-character text with its first space after position 1000 at index 1003 keeps
            // characters 0 to 1002. If no such whitespace exists, the full text is kept.
            if (txt.Length > 1000)
            {
                for (int i = 1000; i < txt.Length; i++)
                {
                    if (char.IsWhiteSpace(txt[i]))
                    {
                        txt = txt.Substring(0, i);
                        break;
                    }
                }
            }
            AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
            // Only predicate entities are taken; every other entity the processor finds is
            // skipped.
            foreach (var r in ar.Entities)
            {
                if (!(r is LawPredicateReferent)) continue;
                LawPredicate fp = new LawPredicate();
                fp.CreateFromReferent(r as LawPredicateReferent);
                this.Predicates.Add(fp);
            }
        }

        /// <summary>
        /// The four header columns match the cells that LawPredicate.OutHtml writes for each
        /// predicate.
        /// </summary>
        public void OutHtmlTable(StringBuilder res)
        {
            res.Append("<table width=\"100%\" border=\"1\">");
            res.Append("<tr><th>Агент</th><th>Предикат</th><th>Вопрос</th><th>Объект</th></tr>");
            foreach (var p in this.Predicates)
            {
                p.OutHtml(res);
            }
            res.Append("</table>");
        }

        /// <summary>
        /// Writes a "list" root holding one "sent" element per sentence and returns it as UTF-8
        /// bytes. A null list gives an empty root.
        /// </summary>
        public static byte[] SerializeBin(List<LawSentence> list)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("list");
                if (list != null)
                {
                    foreach (var p in list)
                    {
                        p.Serialize(xw);
                    }
                }
                xw.WriteEndElement();
            }
            MiscHelper.CorrectXmlFile(xml);
            return Encoding.UTF8.GetBytes(xml.ToString());
        }
        public static List<LawSentence> DeserializeBin(byte[] dat)
        {
            List<LawSentence> res = new List<LawSentence>();
            XmlDocument xml = new XmlDocument();
            // Data of ten bytes or fewer gives an empty list; otherwise each child of the root is
            // read as a sentence whatever its element name.
            if (dat != null && dat.Length > 10)
            {
                xml.LoadXml(Encoding.UTF8.GetString(dat));
                foreach (XmlNode ch in xml.DocumentElement.ChildNodes)
                {
                    LawSentence ob = new LawSentence();
                    ob.Deserialize(ch);
                    res.Add(ob);
                }
            }
            return res;
        }

        public string SerializeString()
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                this.Serialize(xw);
            }
            MiscHelper.CorrectXmlFile(xml);
            return xml.ToString();
        }

        public void Serialize(XmlWriter xml, string tag = null)
        {
            xml.WriteStartElement(tag ?? "sent");
            // Text is passed through CorrectXmlValue before writing; other string fields are
            // written as they are.
            xml.WriteElementString("text", MiscHelper.CorrectXmlValue(this.Text));
            if (this.DocId > 0) xml.WriteElementString("docId", this.DocId.ToString());
            if (this.RepId != null) xml.WriteElementString("repId", this.RepId);
            if (this.PartId != null) xml.WriteElementString("partId", this.PartId);
            if (this.Rank > 0) xml.WriteElementString("rank", this.Rank.ToString());
            if (this.DocSpelling != null) xml.WriteElementString("doc", this.DocSpelling);
            if (this.PartSpelling != null) xml.WriteElementString("part", this.PartSpelling);
            if (this.DocType != null) xml.WriteElementString("doctype", this.DocType);
            // The character range is stored only when EndChar is greater than zero, so a range
            // ending at 0 reads back as the defaults.
            if (this.EndChar > 0)
            {
                xml.WriteElementString("begin", this.BeginChar.ToString());
                xml.WriteElementString("end", this.EndChar.ToString());
            }
            if (this.Url != null) xml.WriteElementString("url", this.Url);
            foreach (LawPredicate p in this.Predicates)
            {
                // Predicates are always written under the "predicate" tag, which is the only name
                // Deserialize reads back as a predicate.
                p.Serialize(xml);
            }
            xml.WriteEndElement();
        }
        public void DeserializeString(string str)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(str);
            Deserialize(xml.DocumentElement);
        }
        /// <summary>
        /// Child elements are matched by name and unknown ones are ignored; int.Parse throws on
        /// non-numeric values. Predicates are appended to the existing list.
        /// </summary>
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlNode ch in xml.ChildNodes)
            {
                if (ch.LocalName == "text") this.Text = ch.InnerText;
                else if (ch.LocalName == "docId") this.DocId = int.Parse(ch.InnerText);
                else if (ch.LocalName == "rank") this.Rank = int.Parse(ch.InnerText);
                else if (ch.LocalName == "repId") this.RepId = ch.InnerText;
                else if (ch.LocalName == "partId") this.PartId = ch.InnerText;
                else if (ch.LocalName == "doc") this.DocSpelling = ch.InnerText;
                else if (ch.LocalName == "part") this.PartSpelling = ch.InnerText;
                else if (ch.LocalName == "doctype") this.DocType = ch.InnerText;
                else if (ch.LocalName == "begin") this.BeginChar = int.Parse(ch.InnerText);
                else if (ch.LocalName == "end") this.EndChar = int.Parse(ch.InnerText);
                else if (ch.LocalName == "url") this.Url = ch.InnerText;
                else if (ch.LocalName == "predicate")
                {
                    LawPredicate p = new LawPredicate();
                    p.Deserialize(ch);
                    this.Predicates.Add(p);
                }
            }
        }
    }
}
