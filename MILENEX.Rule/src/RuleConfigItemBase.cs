using System.Xml;

namespace MILENEX.Rule
{
    /// <summary>
    /// Базовый тип для компонентов конфигурации правила.
    /// В конфигурации правило используется, когда нужно указать параметры
    /// неизвестного набора.
    /// </summary>
    public class RuleConfigItemBase
    {
        /// <summary>
        /// Источник данных о том, откуда появился этот объект.
        /// </summary>
        public virtual string SourceId { get; set; }

        /// <summary>
        /// Идентификатор объекта, о котором есть данные.
        /// </summary>
        public virtual string ItemId { get; set; }
    }

    /// <summary>
    /// Строка в конфигурации правила.
    /// </summary>
    public class RuleConfigItemString : RuleConfigItemBase
    {
        /// <summary>
        /// Значение.
        /// </summary>
        public string Value;

        public RuleConfigItemString() { }

        /// <summary>
        /// Because v has a default, a call with no arguments picks the parameterless constructor.
        /// </summary>
        public RuleConfigItemString(string v = null)
        {
            Value = v;
        }

        public override string ToString()
        {
            return Value;
        }

        public void Deserialize(XmlNode x)
        {
            // x.Attributes is not checked for null, so this needs an element node.
            foreach (XmlAttribute xa in x.Attributes)
                if (xa.LocalName == "itemid")
                    ItemId = xa.Value;
                else if (xa.LocalName == "sourceid")
                    SourceId = xa.Value;
            Value = x.InnerText;
        }

        /// <summary>
        /// Same parsing as Deserialize, but it returns a new object.
        /// </summary>
        public static RuleConfigItemString DeserialiseStat(XmlNode x)
        {
            var s = new RuleConfigItemString();
            foreach (XmlAttribute xa in x.Attributes)
                if (xa.LocalName == "itemid")
                    s.ItemId = xa.Value;
                else if (xa.LocalName == "sourceid")
                    s.SourceId = xa.Value;
            s.Value = x.InnerText;
            return s;
        }

        /// <summary>
        /// Запись в xml.
        /// </summary>
        public void Serialize(XmlWriter xml, string itName)
        {
            xml.WriteStartElement(itName);
            if (!string.IsNullOrEmpty(ItemId))
                xml.WriteAttributeString("itemid", ItemId);
            if (!string.IsNullOrEmpty(SourceId))
                xml.WriteAttributeString("sourceid", SourceId);
            // An empty or null Value writes an empty element, which reads back as "", not null.
            if (!string.IsNullOrEmpty(Value))
                xml.WriteString(Value);
            xml.WriteEndElement();
        }
    }
}
