/*
 * Holds the changes that one amending text makes to a single target document, and moves them to
 * and from XML. Create builds an instance from a decree-change entity through DocChangesHelper.
 * GetDocPart and CorrectDocPart read and rewrite the Docpart entries in each change's target path,
 * so running CorrectDocPart first can change what GetDocPart returns. Serialize writes the target
 * document before the changes. Deserialize depends on that order, because each change it reads is
 * built with whatever TargetDoc holds at that moment. DeserializeList reads a whole list of them
 * back from one XML string.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dratalix.Ner.Decree;
using Dratalix.Npa.Doc;
using Dratalix.Util;

namespace Dratalix.Npa.DocChange
{
    /// <summary>
    /// Изменения, вносимые в один целевой документ
    /// </summary>
    public class DocChanges
    {
        /// <summary>
        /// Изменяемый документ
        /// </summary>
        public Document TargetDoc;
        /// <summary>
        /// Изменения
        /// </summary>
        public List<DocChange> Changes = new List<DocChange>();
        /// <summary>
        /// Источники опубликования, указанные в тексте
        /// </summary>
        public List<PublicSource> PubSources = new List<PublicSource>();
        /// <summary>
        /// Сообщение об ошибке (null, если изменения выделены)
        /// </summary>
        public string ErrMessage;
        /// <summary>
        /// Позиция начала в изменяющем тексте
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в изменяющем тексте
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Выделено по первой ссылке текста, а не по сущности изменения
        /// </summary>
        public bool FirstRef;

        /// <summary>
        /// Изменения по сущности изменения (см. DocChangesHelper.Create)
        /// </summary>
        public static DocChanges Create(DecreeChangeReferent dcr)
        {
            // DocChangesHelper does all of the extraction, and this method only passes the entity
            // on to it.
            return DocChangesHelper.Create(dcr);
        }

        /// <summary>
        /// Часть документа (Docpart), общая для всех изменений, или null
        /// </summary>
        public string GetDocPart()
        {
            // The result stays null when the change list is empty, because the loop never runs.
            // Example: Docpart numbers "1" and "1" give "1", while "1" and "2" give null.
            string res = null;
            foreach (DocChange ch in Changes)
            {
                // A change with no target item, or whose path has no numbered Docpart entry,
                // counts as sharing no part, and the whole result becomes null.
                DocPartBase p = (ch.TargetItem == null ? null : ch.TargetItem.Path.Find(x => x.Typ == DocPartTyp.Docpart));
                if (p == null || p.Number == null)
                    return null;
                // The != operator on strings compares their values, so equal numbers that come
                // from different paths still match.
                if (res == null)
                    res = p.Number;
                else if (res != p.Number)
                    return null;
            }
            return res;
        }

        /// <summary>
        /// Согласовать пути изменений с частью целевого документа: часть документа, заданная у
        /// документа (TargetDoc.Part), из путей убирается
        /// </summary>
        public void CorrectDocPart()
        {
            if (TargetDoc == null || TargetDoc.Part == null)
                return;
            foreach (DocChange ch in Changes)
            {
                // Only Docpart entries whose number equals TargetDoc.Part are removed. Example:
                // with Part "2", a path of Docpart 2 then Article 5 becomes Article 5 alone, while
                // a Docpart 3 entry would stay.
                if (ch.TargetItem != null)
                    ch.TargetItem.Path.RemoveAll(x => x.Typ == DocPartTyp.Docpart && x.Number == TargetDoc.Part);
            }
        }

        /// <summary>
        /// Сериализация в XML: элемент tag с атрибутами диапазона и ошибки, целевым документом (TARGET),
        /// источниками опубликования (PUBS) и изменениями (CHANGE с путём из элементов PART)
        /// </summary>
        public void Serialize(XmlWriter xml, string tag)
        {
            // A null tag falls back to CHANGES. Deserialize ignores the root element's name, so
            // output under any tag reads back.
            xml.WriteStartElement(tag ?? "CHANGES");
            // B and E are always written, unlike the optional attributes below.
            xml.WriteAttributeString("B", BeginChar.ToString());
            xml.WriteAttributeString("E", EndChar.ToString());
            if (FirstRef)
                xml.WriteAttributeString("FIRSTREF", "true");
            if (ErrMessage != null)
                xml.WriteAttributeString("ERR", MiscHelper.CorrectXmlValue(ErrMessage));
            // TARGET is written before every CHANGE element, because Deserialize builds each
            // change with the TargetDoc it has already read. Reordering these blocks would give
            // the changes no document.
            if (TargetDoc != null)
                TargetDoc.Serialize(xml, "TARGET");
            if (PubSources.Count > 0)
            {
                xml.WriteStartElement("PUBS");
                foreach (PublicSource ps in PubSources)
                    ps.Serialize(xml);
                xml.WriteEndElement();
            }
            foreach (DocChange ch in Changes)
            {
                xml.WriteStartElement("CHANGE");
                // TYP holds the enum member's name and is read back with Enum.Parse, so renaming a
                // DocChangeTyp member breaks the reading of XML already stored.
                xml.WriteAttributeString("ID", ch.Id.ToString());
                xml.WriteAttributeString("TYP", ch.Typ.ToString());
                xml.WriteAttributeString("B", ch.BeginChar.ToString());
                xml.WriteAttributeString("E", ch.EndChar.ToString());
                // A zero SRCPART and a zero target ID are left out, and they read back as the
                // default 0.
                if (ch.SourcePartId != 0)
                    xml.WriteAttributeString("SRCPART", ch.SourcePartId.ToString());
                if (ch.Comment != null)
                    xml.WriteAttributeString("COMMENT", MiscHelper.CorrectXmlValue(ch.Comment));
                if (ch.TargetItem != null)
                {
                    xml.WriteStartElement("TARGET");
                    if (ch.TargetItem.RealPartId != 0)
                        xml.WriteAttributeString("ID", ch.TargetItem.RealPartId.ToString());
                    // Path entries are written in list order, and Deserialize appends them in the
                    // same order, so the path order survives the round trip.
                    foreach (DocPartBase p in ch.TargetItem.Path)
                    {
                        xml.WriteStartElement("PART");
                        xml.WriteAttributeString("TYP", p.Typ.ToString());
                        if (p.Number != null) xml.WriteAttributeString("NUM", MiscHelper.CorrectXmlValue(p.Number));
                        if (p.SourceNumber != null) xml.WriteAttributeString("SNUM", MiscHelper.CorrectXmlValue(p.SourceNumber));
                        if (p.Name != null) xml.WriteAttributeString("NAM", MiscHelper.CorrectXmlValue(p.Name));
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        /// <summary>
        /// Adds to the existing PubSources and Changes instead of replacing them, so a second call
        /// on the same instance duplicates entries. DeserializeList always passes a fresh instance.
        /// Unknown attributes and elements are skipped, and a malformed number or enum name throws
        /// from int.Parse or Enum.Parse.
        /// </summary>
        public void Deserialize(XmlNode node)
        {
            foreach (XmlAttribute a in node.Attributes)
            {
                if (a.LocalName == "B") BeginChar = int.Parse(a.Value);
                else if (a.LocalName == "E") EndChar = int.Parse(a.Value);
                else if (a.LocalName == "FIRSTREF") FirstRef = a.Value == "true";
                else if (a.LocalName == "ERR") ErrMessage = a.Value;
            }
            foreach (XmlNode x in node.ChildNodes)
            {
                if (x.LocalName == "TARGET")
                {
                    // Each TARGET child creates a new Document, so when there are several, the
                    // last one is kept.
                    TargetDoc = new Document(null);
                    TargetDoc.Deserialize(x, false);
                }
                else if (x.LocalName == "PUBS")
                {
                    foreach (XmlNode xx in x.ChildNodes)
                    {
                        PublicSource ps = PublicSource.Deserialize(xx);
                        if (ps != null)
                            PubSources.Add(ps);
                    }
                }
                else if (x.LocalName == "CHANGE")
                {
                    DocChange ch = new DocChange(TargetDoc);
                    foreach (XmlAttribute a in x.Attributes)
                    {
                        if (a.LocalName == "ID") ch.Id = int.Parse(a.Value);
                        else if (a.LocalName == "TYP") ch.Typ = (DocChangeTyp)Enum.Parse(typeof(DocChangeTyp), a.Value);
                        else if (a.LocalName == "B") ch.BeginChar = int.Parse(a.Value);
                        else if (a.LocalName == "E") ch.EndChar = int.Parse(a.Value);
                        else if (a.LocalName == "SRCPART") ch.SourcePartId = int.Parse(a.Value);
                        else if (a.LocalName == "COMMENT") ch.Comment = a.Value;
                    }
                    foreach (XmlNode xt in x.ChildNodes)
                    {
                        if (xt.LocalName != "TARGET")
                            continue;
                        // Each TARGET child of a change gets a fresh DocStructItem, so only the
                        // last one read is kept. Each child node inside it becomes one path entry,
                        // in document order.
                        ch.TargetItem = new DocStructItem();
                        if (xt.Attributes["ID"] != null)
                            ch.TargetItem.RealPartId = int.Parse(xt.Attributes["ID"].Value);
                        foreach (XmlNode xp in xt.ChildNodes)
                        {
                            DocPartBase p = new DocPartBase();
                            foreach (XmlAttribute a in xp.Attributes)
                            {
                                if (a.LocalName == "TYP") p.Typ = (DocPartTyp)Enum.Parse(typeof(DocPartTyp), a.Value);
                                else if (a.LocalName == "NUM") p.Number = a.Value;
                                else if (a.LocalName == "SNUM") p.SourceNumber = a.Value;
                                else if (a.LocalName == "NAM") p.Name = a.Value;
                            }
                            ch.TargetItem.Path.Add(p);
                        }
                    }
                    Changes.Add(ch);
                }
            }
        }

        /// <summary>
        /// Восстановить список, записанный сервером документов (корневой элемент, в нём по элементу
        /// на каждый список изменений)
        /// </summary>
        public static List<DocChanges> DeserializeList(string xml)
        {
            List<DocChanges> res = new List<DocChanges>();
            // Null or empty input gives an empty list instead of a parse error. Any other text
            // that is not well-formed makes LoadXml throw.
            if (string.IsNullOrEmpty(xml))
                return res;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode x in doc.DocumentElement.ChildNodes)
            {
                // Whitespace and comment nodes between the entries are skipped. Each element
                // becomes one DocChanges, whatever its name.
                if (x.NodeType != XmlNodeType.Element)
                    continue;
                DocChanges ch = new DocChanges();
                ch.Deserialize(x);
                res.Add(ch);
            }
            return res;
        }
    }
}
