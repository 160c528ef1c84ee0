/*
 * Holds the settings shared by every rule configuration: title, description, version, a test flag,
 * a document data filter and free string properties. Serialize writes these as child elements into
 * an element the caller has already opened. Deserialize reads the same element names back, so the
 * two must stay in step. CorrectStringValue replaces characters XML cannot carry before text is
 * written.
 */
using System.Collections.Generic;
using System.Xml;

namespace MILENEX.Rule
{
    public class RuleConfigBase
    {
        /// <summary>
        /// Название.
        /// </summary>
        public string Title;

        /// <summary>
        /// Описание.
        /// </summary>
        public string Description;

        /// <summary>
        /// Версия.
        /// </summary>
        public string Version;

        /// <summary>
        /// Свойства правила.
        /// </summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Режим отладки.
        /// </summary>
        public bool TestMode = false;

        /// <summary>
        /// Используется ли данное правило только для определенных типов документов.
        /// </summary>
        public string DataFilterKey = null;

        /// <summary>
        /// Значения типа документа для применения правила.
        /// </summary>
        private string _dataFilterValue = null;

        public RuleConfigBase() {}

        /// <summary>
        /// Copies the title and description from the rule's factory and the version from
        /// rule.Version; without a rule or a factory the fields stay null. RuleBase's default
        /// Version reads SdkGlobal.Engine, so Engine must be set first unless the rule overrides
        /// Version.
        /// </summary>
        public RuleConfigBase(RuleBase rule)
        {
            if (rule != null && rule.Factory != null)
            {
                Title = rule.Factory.Title;
                Description = rule.Factory.Description;
                Version = rule.Version;
            }
        }

        public string DataFilterValue
        {
            get { return _dataFilterValue;  }
            set { _dataFilterValue = value; }
        }

        /// <summary>
        /// Список аспектов, которые вставляет правило.
        /// </summary>
        public virtual List<string> Aspects
        {
            get
            {
                // A new empty list is built on every call, so items added to the returned list are
                // not kept; subclasses can override this.
                return new List<string>();
            }
        }

        /// <summary>
        /// Список тегов разметки, которые вставляет правило.
        /// </summary>
        public virtual List<string> Markups
        {
            get
            {
                return new List<string>();
            }
        }

        public virtual void Serialize(XmlWriter xml)
        {
            // Null or empty values produce no element, so on a fresh object they come back as
            // null. TestMode is written only when it is true.
            if (!string.IsNullOrEmpty(Version))
                xml.WriteElementString("version", Version);
            if (!string.IsNullOrEmpty(Title))
              xml.WriteElementString("title", CorrectStringValue(Title));
            if (!string.IsNullOrEmpty(Description))
                xml.WriteElementString("description", CorrectStringValue(Description));
            if (!string.IsNullOrEmpty(DataFilterKey))
                xml.WriteElementString("datafilterkey", DataFilterKey);
            if (!string.IsNullOrEmpty(DataFilterValue))
                xml.WriteElementString("datafiltervalue", DataFilterValue);
            if (TestMode)
                xml.WriteElementString("testMode", "true");

            foreach (var it in Properties)
            {
                xml.WriteStartElement("property");
                xml.WriteAttributeString("name",  CorrectStringValue(it.Key));
                // A null value is written without the value attribute and reads back as null.
                if (it.Value != null)
                    xml.WriteAttributeString("value", CorrectStringValue(it.Value));
                xml.WriteEndElement();
            }
        }

        virtual public void Deserialize(XmlNode xml)
        {
            // Elements are matched by local name only, and unknown elements are ignored. A
            // repeated title or other single field overwrites the value read before it.
            foreach (XmlNode x in xml.ChildNodes)
                if (x.LocalName == "title")
                    Title = x.InnerText;
                else if (x.LocalName == "description")
                    Description = x.InnerText;
                else if (x.LocalName == "version")
                    Version = x.InnerText;
                else if (x.LocalName == "datafilterkey")
                    DataFilterKey = x.InnerText;
                else if (x.LocalName == "datafiltervalue")
                    DataFilterValue = x.InnerText;
                else if (x.LocalName == "testMode")
                    TestMode = x.InnerText == "true";
                else if (x.LocalName == "property")
                {
                    string name = null;
                    string value = null;
                    if (x.Attributes != null)
                    {
                        foreach (XmlAttribute xa in x.Attributes)
                        {
                            if (xa.LocalName == "name")
                                name = xa.Value;
                            else if (xa.LocalName == "value")
                                value = xa.Value;
                        }

                    }
                    // With duplicate names the first value wins, and a property already present
                    // before Deserialize is kept.
                    if (name != null && !Properties.ContainsKey(name))
                        Properties.Add(name, value);
                }
        }

        /// <summary>
        /// Функция удаляет из строки управляющие символы,
        /// которые не удовлетворяют требованиям XML.
        /// </summary>
        public static string CorrectStringValue(string txt)
        {
            // Null input returns an empty string, never null.
            if (txt == null)
                return "";

            // The first pass only detects a control character other than tab, LF or CR, or a high
            // surrogate with no low surrogate after it. If it finds none, the original string is
            // returned without copying; if it finds one, "a" + U+0001 + "b" becomes "a b".
            bool correct = false;

            // быстрая проверка
            for (int i = 0; i < txt.Length; i++)
            {
                int c = (int)txt[i];
                if (c < 32 && c != 13 && c != 10 && c != 9)
                {
                    correct = true;
                    break;
                }
                else if (c >= 0xD800 && c <= 0xDBFF)
                {
                    if (i + 1 >= txt.Length)
                    {
                        correct = true;
                        break;
                    }
                    // Steps past the low surrogate of a valid pair so that it is not checked
                    // again.
                    i++;
                    c = (int)txt[i];
                    if (c < 0xDC00 || c > 0xDFFF)
                    {
                        correct = true;
                        break;
                    }
                }
            }

            // все ок
            if (!correct)
                return txt;

            var sb = new System.Text.StringBuilder(txt);

            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c < 32 && c != 13 && c != 10 && c != 9)
                    sb[i] = ' ';
                else if (c >= 0xD800 && c <= 0xDBFF)
                {
                    // A high surrogate in the last position has no partner, so it becomes a space
                    // and the loop ends: "x" followed by a lone high surrogate gives "x ".
                    if (i + 1 >= sb.Length)
                    {                
                        sb[i] = ' ';
                        break;
                    }

                    // A valid pair is skipped as a whole. Otherwise only the high surrogate
                    // becomes a space, and the next character is checked on its own, so a high
                    // surrogate followed by "a" gives " a".
                    char c1 = sb[i + 1];
                    if (c1 >= 0xDC00 && c1 <= 0xDFFF)
                        i++;
                    else
                        sb[i] = ' ';
                }
            }

            return sb.ToString();
        }
    }
}
