using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dratalix.Unitext;
using Dratalix.Util;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Элемент структуры документа, привязанный к его тексту
    /// </summary>
    public class DocPart : DocPartBase, IComparable<DocPart>
    {
        /// <summary>
        /// Идентификатор внутри документа (больше 0)
        /// </summary>
        public int Id;
        /// <summary>
        /// Позиция начала в тексте документа
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Позиция конца в тексте документа (включительно)
        /// </summary>
        public int EndChar;
        /// <summary>
        /// Фрагменты текста, относящиеся непосредственно к элементу
        /// </summary>
        public List<TextPeace> TextPeaces = new List<TextPeace>();
        /// <summary>
        /// Дочерние элементы
        /// </summary>
        public List<DocPart> Children = new List<DocPart>();
        /// <summary>
        /// Вышестоящий элемент
        /// </summary>
        public DocPart Parent;
        /// <summary>
        /// Номер присвоен автоматически (в тексте его нет)
        /// </summary>
        public bool IsNumberAuto;
        /// <summary>
        /// Утратил силу
        /// </summary>
        public bool IsExpired;
        /// <summary>
        /// Наименование, как оно записано в тексте
        /// </summary>
        public string SourceName;
        /// <summary>
        /// Документы, изменявшие элемент
        /// </summary>
        public List<Document> EditDocs = new List<Document>();
        /// <summary>
        /// Идентификаторы изменений (DocChange.Id), относящихся к элементу
        /// </summary>
        public List<int> ChangesIds = new List<int>();
        /// <summary>
        /// Отредактированный текст элемента (конструктор изменений)
        /// </summary>
        public string EditedText;
        /// <summary>
        /// Соответствующий элемент Unitext
        /// </summary>
        public UnitextItem UniItem;
        /// <summary>
        /// Идентификатор соответствующего элемента Unitext (якорь)
        /// </summary>
        public string ExtAnchor;

        /// <summary>
        /// Длина собственного текста элемента (сумма длин фрагментов TextPeaces)
        /// </summary>
        public int TextLength
        {
            get
            {
                int res = 0;
                foreach (TextPeace p in TextPeaces)
                    res += (p.EndChar - p.BeginChar) + 1;
                return res;
            }
        }

        /// <summary>
        /// Извлечь текст элемента (его фрагменты и фрагменты всех вложенных элементов в порядке
        /// текста) из текста документа, фрагменты разделяются separator
        /// </summary>
        public string ExtractText(string text, string separator)
        {
            if (text == null)
                return null;
            List<TextPeace> peaces = new List<TextPeace>();
            _getAllPeaces(peaces);
            peaces.Sort();
            StringBuilder res = new StringBuilder();
            foreach (TextPeace p in peaces)
            {
                int b = Math.Max(p.BeginChar, 0);
                int e = Math.Min(p.EndChar, text.Length - 1);
                if (b > e)
                    continue;
                if (res.Length > 0 && separator != null)
                    res.Append(separator);
                res.Append(text, b, (e + 1) - b);
            }
            return res.ToString();
        }

        void _getAllPeaces(List<TextPeace> res)
        {
            res.AddRange(TextPeaces);
            foreach (DocPart ch in Children)
                ch._getAllPeaces(res);
        }

        /// <summary>
        /// Найти элемент по идентификатору (в том числе этот)
        /// </summary>
        public DocPart Find(int id)
        {
            if (Id == id)
                return this;
            foreach (DocPart ch in Children)
            {
                DocPart res = ch.Find(id);
                if (res != null)
                    return res;
            }
            return null;
        }

        /// <summary>
        /// Найти элемент по пути
        /// </summary>
        public DocPart Find(List<DocPartBase> path, string localTyp, int textPos)
        {
            return Internal.DocPartSearchHelper.Find(this, path, localTyp, textPos);
        }

        /// <summary>
        /// Найти самый вложенный элемент, содержащий позицию текста (null, если позиция вне элемента)
        /// </summary>
        public DocPart FindByPos(int pos)
        {
            if (pos < BeginChar || pos > EndChar)
                return null;
            foreach (DocPart ch in Children)
            {
                DocPart res = ch.FindByPos(pos);
                if (res != null)
                    return res;
            }
            return this;
        }

        /// <summary>
        /// Найти элемент по якорю
        /// </summary>
        public DocPart FindByExtAnchor(string extAnchor)
        {
            if (extAnchor == null)
                return null;
            if (ExtAnchor == extAnchor)
                return this;
            foreach (DocPart ch in Children)
            {
                DocPart res = ch.FindByExtAnchor(extAnchor);
                if (res != null)
                    return res;
            }
            return null;
        }

        /// <summary>
        /// Найти элемент, в который входит элемент, заданный part (которого в структуре ещё нет):
        /// тот, у которого есть дочерний элемент того же типа, за которым part может следовать по номеру
        /// </summary>
        public DocPart FindParent(DocPartBase part)
        {
            foreach (DocPart ch in Children)
            {
                if (ch.Typ == part.Typ && Internal.DocPartHelper.CanBeSeqByNums(ch, part))
                    return this;
            }
            foreach (DocPart ch in Children)
            {
                DocPart res = ch.FindParent(part);
                if (res != null)
                    return res;
            }
            return null;
        }

        /// <summary>
        /// Сериализация всего поддерева (XML, элемент PART на каждый элемент)
        /// </summary>
        public string Serialize()
        {
            StringBuilder tmp = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(tmp, new XmlWriterSettings() { OmitXmlDeclaration = true }))
            {
                _serialize(xml);
            }
            return tmp.ToString();
        }

        void _serialize(XmlWriter xml)
        {
            xml.WriteStartElement("PART");
            xml.WriteAttributeString("TYP", Typ.ToString());
            if (Id != 0) xml.WriteAttributeString("ID", Id.ToString());
            xml.WriteAttributeString("B", BeginChar.ToString());
            xml.WriteAttributeString("E", EndChar.ToString());
            if (Number != null) xml.WriteAttributeString("NUM", MiscHelper.CorrectXmlValue(Number));
            if (SourceNumber != null) xml.WriteAttributeString("SNUM", MiscHelper.CorrectXmlValue(SourceNumber));
            if (Name != null) xml.WriteAttributeString("NAM", MiscHelper.CorrectXmlValue(Name));
            if (SourceName != null) xml.WriteAttributeString("SNAM", MiscHelper.CorrectXmlValue(SourceName));
            if (IsNumberAuto) xml.WriteAttributeString("AUTO", "true");
            if (IsExpired) xml.WriteAttributeString("EXP", "true");
            if (ExtAnchor != null) xml.WriteAttributeString("ANC", ExtAnchor);
            if (ChangesIds.Count > 0) xml.WriteAttributeString("CHS", string.Join(",", ChangesIds));
            if (EditedText != null) xml.WriteElementString("EDITED", MiscHelper.CorrectXmlValue(EditedText));
            foreach (TextPeace p in TextPeaces)
            {
                xml.WriteStartElement("TP");
                xml.WriteAttributeString("B", p.BeginChar.ToString());
                xml.WriteAttributeString("E", p.EndChar.ToString());
                xml.WriteEndElement();
            }
            foreach (Document d in EditDocs)
                d.Serialize(xml, "EDIT");
            foreach (DocPart ch in Children)
                ch._serialize(xml);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Восстановление поддерева из результата Serialize
        /// </summary>
        public void Deserialize(string str)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(str);
            _deserialize(xml.DocumentElement);
        }

        void _deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                switch (a.LocalName)
                {
                    case "TYP": Typ = (DocPartTyp)Enum.Parse(typeof(DocPartTyp), a.Value); break;
                    case "ID": Id = int.Parse(a.Value); break;
                    case "B": BeginChar = int.Parse(a.Value); break;
                    case "E": EndChar = int.Parse(a.Value); break;
                    case "NUM": Number = a.Value; break;
                    case "SNUM": SourceNumber = a.Value; break;
                    case "NAM": Name = a.Value; break;
                    case "SNAM": SourceName = a.Value; break;
                    case "AUTO": IsNumberAuto = a.Value == "true"; break;
                    case "EXP": IsExpired = a.Value == "true"; break;
                    case "ANC": ExtAnchor = a.Value; break;
                    case "CHS":
                        foreach (string v in a.Value.Split(','))
                            ChangesIds.Add(int.Parse(v));
                        break;
                }
            }
            foreach (XmlNode x in xml.ChildNodes)
            {
                if (x.LocalName == "EDITED")
                    EditedText = x.InnerText;
                else if (x.LocalName == "TP")
                    TextPeaces.Add(new TextPeace() { BeginChar = int.Parse(x.Attributes["B"].Value), EndChar = int.Parse(x.Attributes["E"].Value) });
                else if (x.LocalName == "EDIT")
                {
                    Document d = new Document(null);
                    d.Deserialize(x, false);
                    EditDocs.Add(d);
                }
                else if (x.LocalName == "PART")
                {
                    DocPart ch = new DocPart() { Parent = this };
                    ch._deserialize(x);
                    Children.Add(ch);
                }
            }
        }

        /// <summary>
        /// Упорядочивание по положению в тексте: по началу, при равном начале объемлющий раньше
        /// </summary>
        public int CompareTo(DocPart other)
        {
            if (BeginChar != other.BeginChar)
                return BeginChar.CompareTo(other.BeginChar);
            return other.EndChar.CompareTo(EndChar);
        }
    }
}
