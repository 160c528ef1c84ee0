/*
 * Describes one processed document: its id, title, message, two timings, sort date and text
 * length. It converts a list of them to and from UTF-8 XML with a LIST root holding one DOC
 * element per item, every field written as an attribute. Deserialize reads the same attribute
 * names that Serialize writes, and GetLoadedDocumentsInfo in the REST client passes server bytes
 * to it.
 */
using System;
using System.Collections.Generic;
using Dratalix.Npa.Doc;
using Dratalix.Util;
using System.Text;
using System.Xml;


namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Информация об обработанном документе (обработанная ли информация загружена в отдельное место хранения)
    /// </summary>
    public class LoadedDocInfo
    {
        public LoadedDocInfo()
        {
        }

        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id;

        /// <summary>
        /// Заголовок документа
        /// </summary>
        public string Title;

        /// <summary>
        /// Примечательная информация (может быть пустой)
        /// </summary>
        public string Message;

        /// <summary>
        /// Время обработки
        /// </summary>
        public int ProcessTime;

        /// <summary>
        /// Время сверки с правилами
        /// </summary>
        public int SaveTime;

        /// <summary>
        /// Дата/время для сортировки
        /// </summary>
        public DateTime Date;

        /// <summary>
        /// Длина текста (символьная)
        /// </summary>
        public int TextLength;

        public override string ToString()
        {
            // Gives for example "7: Title", or "7: " when Title is null.
            return string.Format("{0}: {1}", Id, Title ?? "");
        }

        /// <summary>
        /// Сериализация коллекции 
        /// </summary>
        /// <param name="list">Сериализуемая коллекция</param>
        /// <returns>Результат</returns>
        public static byte[] Serialize(List<LoadedDocInfo> list)
        {
            // A null or empty list gives null rather than an empty LIST element. Deserialize turns
            // null back into null, so an empty list does not survive a round trip as a list.
            if (list == null || list.Count == 0) return null;
            StringBuilder str = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(str))
            {
                xml.WriteStartElement("LIST");
                foreach (LoadedDocInfo d in list)
                {
                    xml.WriteStartElement("DOC");
                    // ID, TLEN, PT, ST and DT are always written, while TIT and MSG appear only
                    // when non-null, so a missing title reads back as null.
                    xml.WriteAttributeString("ID", d.Id.ToString());
                    if (d.Title != null) xml.WriteAttributeString("TIT", MiscHelper.CorrectXmlValue(d.Title));
                    if (d.Message != null) xml.WriteAttributeString("MSG", MiscHelper.CorrectXmlValue(d.Message));
                    xml.WriteAttributeString("TLEN", d.TextLength.ToString());
                    xml.WriteAttributeString("PT", d.ProcessTime.ToString());
                    xml.WriteAttributeString("ST", d.SaveTime.ToString());
                    xml.WriteAttributeString("DT", MiscHelper.OutDateTime(d.Date, false));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            // Runs only after the writer is disposed, so the builder already holds the complete
            // text.
            Document.CorrectXml(str);
            return Encoding.UTF8.GetBytes(str.ToString());
        }

        /// <summary>
        /// Десериализация коллекции 
        /// </summary>
        /// <param name="arr">Коллекция</param>
        /// <returns>Результат</returns>
        public static List<LoadedDocInfo> Deserialize(byte[] arr)
        {
            string str = arr == null ? null : Encoding.UTF8.GetString(arr);
            // Null bytes or an empty string give null; malformed XML makes LoadXml throw.
            if (string.IsNullOrEmpty(str)) return null;
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(str);
            List<LoadedDocInfo> res = new List<LoadedDocInfo>();
            foreach (XmlNode x1 in xml.DocumentElement.ChildNodes)
            {
                // Only DOC children are read; any other node under the root is ignored.
                if (x1.LocalName == "DOC")
                {
                    LoadedDocInfo lo = new LoadedDocInfo();
                    // The entry is added to the result before its attributes are read. Unknown
                    // attributes are skipped, and absent ones leave their fields at default
                    // values.
                    res.Add(lo);
                    foreach (XmlAttribute a in x1.Attributes)
                    {
                        // ID, PT, ST and TLEN go through int.Parse, so a non-integer value throws
                        // and aborts the whole list.
                        if (a.LocalName == "ID") lo.Id = int.Parse(a.Value);
                        else if (a.LocalName == "DT")
                        {
                            DateTime? dd = MiscHelper.TryParseDateTime(a.Value);
                            // An unparsable DT leaves Date at default(DateTime) instead of
                            // failing.
                            if (dd != null) lo.Date = dd.Value;
                        }
                        else if (a.LocalName == "PT") lo.ProcessTime = int.Parse(a.Value);
                        else if (a.LocalName == "ST") lo.SaveTime = int.Parse(a.Value);
                        else if (a.LocalName == "TLEN") lo.TextLength = int.Parse(a.Value);
                        else if (a.LocalName == "TIT") lo.Title = a.Value;
                        else if (a.LocalName == "MSG") lo.Message = a.Value;
                    }
                }
            }
            return res;
        }
    }
}
