using System.Collections.Generic;
using System.Xml;

namespace MILENEX.Rule
{
    /// <summary>
    /// Решает две задачи:
    /// 1) позволяет выстроить цепочку из значений для разворотов разметки
    /// 2) позволяет прицепить произвольные данные к аннотации
    /// (см также Entity, а также ISourceOfAnalysis)
    /// </summary>
    public class Annotation : System.IComparable<Annotation>
    {
        #region ##### Данные аннотации #####

        /// <summary>
        /// Идентификатор аннотации.
        /// Генерируется автоматически.
        /// Нужен для связки Prev и Next (необходим для сериализации).
        /// </summary>
        public string Id;

        /// <summary>
        /// Имя правила, создавшего аннотацию.
        /// </summary>
        public string RuleTitle;

        /// <summary>
        /// Документ, к которому относится аннотация.
        /// </summary>
        public IDocument Doc;

        /// <summary>
        /// Тип аннотации.
        /// По умолчанию - Info (информация).
        /// </summary>
        public AnnotationType Typ = AnnotationType.Info;

        /// <summary>
        /// Позиция в тексте, с которой начинается фрагмент для аннотации.
        /// Счет идет с 0.
        /// </summary>
        public int BeginChar;

        /// <summary>
        /// Позиция в тексте, до которой относится аннотация
        /// (т.е. последний символ фрагмента на 1 элемент массива раньше).
        /// Считай - индекс за последним элементом аннотации.
        /// Счет идет с 0.
        /// </summary>
        public int EndChar;

        /// <summary>
        /// Если аннотация сообщает об обнаружении каких-то сущностей,
        /// то это поле должно хранить соответствующую сущность. В этом случае
        /// можно не использовать поля Tag и text.
        /// Создавать и корректировать дерево сущностей удобнее, если это контролирует
        /// Entity.
        /// </summary>
        public Entity Entity;

        /// <summary>
        /// Текущее значение фрагмента.
        /// </summary>
        public string Text;

        /// <summary>
        /// Исправленное значение фрагмента.
        /// </summary>
        public string CorrectText;

        /// <summary>
        /// Произвольное значение, которое можно сопоставить с фрагментом.
        /// </summary>
        public object Tag;

        /// <summary>
        /// Следующее значение фрагмента.
        /// </summary>
        public Annotation Next;

        /// <summary>
        /// Предыдущее значение фрагмента.
        /// </summary>
        public Annotation Prev;

        /// <summary>
        /// Идентификатор документа.
        /// </summary>
        public string DocId;

        /// <summary>
        /// Идентификатор следующей ссылки.
        /// </summary>
        public string NextId;

        /// <summary>
        /// Идентификатор предыдущей ссылки.
        /// </summary>
        public string PrevId;

        /// <summary>
        /// Идентификатор сущности.
        /// </summary>
        public string EntityId;

        /// <summary>
        /// True, если ссылка не автономная.
        /// Аннотация встраивается на существующий текст.
        /// (не рекомендуется)
        /// </summary>
        public bool Embedded;

        /// <summary>
        /// Произвольный набор переменных в аннотации.
        /// Удобно, потому что сериализуется, что не скажешь о Tag.
        /// Рекомендуется использовать Tag для быстрого доступа к важным данным и
        /// Properties - для данных, менее важных для обработки.
        /// </summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Размещение <span> у ссылки в Html.
        /// 0 - после ссылки
        /// 1 - до ссылки
        /// 2 - после открывающего тега
        /// 3 - перед закрывающим тегом
        /// </summary>
        public int HtmlIconPlace = 0;

        #endregion

        #region ##### Сопровождающие функции #####

        /// <summary>
        /// Конструктор.
        /// </summary>
        public Annotation(RuleBase rule = null,
          IDocument doc = null, string aspect = null)
        {
            // The "anno" prefix and a GUID make Ids unique. Prev and Next are serialized only by
            // Id.
            Id = "anno" + System.Guid.NewGuid().ToString();
            if (rule != null)
            {
                // Needs rule.Config to be non-null when a rule is passed.
                RuleTitle = rule.Config.Title;

                // The rule's properties are copied as defaults; keys already present are kept.
                foreach (var it in rule.Config.Properties)
                    if (!Properties.ContainsKey(it.Key))
                       Properties.Add(it.Key, it.Value);
            }

            Doc = doc;
            // Aspect lives in Properties under "aspect", so it is set after the rule's properties
            // are copied and wins over them.
            if (aspect != null)
                Aspect = aspect;
        }

        /// <summary>
        /// Возвращает произвольную строку из полей массива Properties.
        /// </summary>
        public string GetProperty(string name)
        {
            string res;
            Properties.TryGetValue(name, out res);
            return res;
        }

        /// <summary>
        /// Устанавливает произвольную строку в поля массива Properties.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            // Null removes the key, so a null value is never stored by this method.
            if (value == null)
            {
                if (Properties.ContainsKey(name))
                    Properties.Remove(name);
            }
            else if (Properties.ContainsKey(name))
                Properties[name] = value;
            else
                Properties.Add(name, value);
        }

        /// <summary>
        /// Возвращает аспект, к которому относится аннотация (одна из констант).
        /// </summary>
        public string Aspect
        {
            get { return GetProperty("aspect"); }
            set { SetProperty("aspect", value); }
        }

        /// <summary>
        /// Возвращает тэг разметки. Ссылки, которые встраиваются посреди текста,
        /// обладают этим полем - с его помощью вставляются теги
        /// (по сути, оно не является обязательным).
        /// </summary>
        public string MarkupTag
        {
            get { return GetProperty("markup"); }
            set
            {
                // Setting null is ignored; it does not clear an existing markup tag.
                if (value != null)
                    SetProperty("markup", value);
            }
        }

        /// <summary>
        /// Добавить в свойства аннотации информацию о компоненте конфигурации.
        /// </summary>
        public void AddItemInfo(RuleConfigItemBase it)
        {
            if (it == null)
                return;
            // An existing sourceid or itemid is never overwritten.
            if (it.SourceId != null)
                if (!Properties.ContainsKey("sourceid"))
                    Properties.Add("sourceid", it.SourceId);
            if (it.ItemId != null)
                if (!Properties.ContainsKey("itemid"))
                    Properties.Add("itemid", it.ItemId);
        }

        /// <summary>
        /// Функция сравнения аннотаций.
        /// Необходима для сортировки списка, чтобы эффективная работа алгоритма.
        /// </summary>
        public int CompareTo(Annotation other)
        {
            // Annotations from different documents are ordered by their whole plain text, not by
            // Id. Two documents with the same text compare as equal by text and fall through to
            // the positions.
            if (Doc != null && other.Doc != null)
            {
                if (Doc != other.Doc)
                    return string.Compare(Doc.PlainText ?? "", other.Doc.PlainText ?? "");
            }

            // Within one document the order is by BeginChar, then EndChar. For example [5,9) comes
            // before [5,12), which comes before [6,7).
            if (BeginChar < other.BeginChar)
                return -1;
            else if (BeginChar > other.BeginChar)
                return 1;
            else if (EndChar < other.EndChar)
                return -1;
            else if (EndChar > other.EndChar)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Сравнить с другой аннотацией.
        /// </summary>
        public bool IsEquals(Annotation a)
        {
            // Doc, RuleTitle and Entity are not compared.
            if (BeginChar != a.BeginChar || EndChar != a.EndChar)
                return false;
            if (Typ != a.Typ)
                return false;
            if (Text != a.Text)
                return false;
            if (CorrectText != a.CorrectText)
                return false;
            // Only this annotation's keys are checked, so extra properties on a still count as
            // equal; the check is one-sided.
            foreach (var p in Properties)
            {
                if (!a.Properties.ContainsKey(p.Key))
                    return false;
                if (a.Properties[p.Key] != p.Value)
                    return false;
            }

            return true;
        }

        public override string ToString()
        {
            return Text ?? (Entity != null ? Entity.ToString() : "?");
        }

        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("annotation");
            // Prev and Next go out as Ids only. Deserialize fills PrevId and NextId, and the
            // caller has to link the objects again.
            xml.WriteElementString("id", Id);
            if (Prev != null)
                xml.WriteElementString("prev", Prev.Id);
            if (Next != null)
                xml.WriteElementString("next", Next.Id);
            // The type is written in upper case; Deserialize parses it ignoring case.
            xml.WriteElementString("type", Typ.ToString().ToUpper());
            xml.WriteElementString("embed", Embedded ? "true" : "false");
            if (RuleTitle != null)
                xml.WriteElementString("rule", RuleTitle);
            // A live Doc takes priority over the stored DocId.
            if (Doc != null)
                xml.WriteElementString("doc", Doc.Id);
            else if (DocId != null)
                xml.WriteElementString("doc", DocId);
            xml.WriteElementString("begin", BeginChar.ToString());
            xml.WriteElementString("end", EndChar.ToString());
            if (HtmlIconPlace != 0)
                xml.WriteElementString("iconplace", HtmlIconPlace.ToString());
            if (Text != null)
                xml.WriteElementString("text",
                        RuleConfigBase.CorrectStringValue(Text));
            if (CorrectText != null)
                xml.WriteElementString("correct",
                        RuleConfigBase.CorrectStringValue(CorrectText));
            if (Entity != null)
                xml.WriteElementString("entity", Entity.Id);
            // Annotation properties hold the value as element text, while RuleConfigBase uses a
            // value attribute. The two formats are not interchangeable.
            foreach (var it in Properties)
                if (it.Key != null)
                {
                    xml.WriteStartElement("property");
                    xml.WriteAttributeString("name", RuleConfigBase.CorrectStringValue(it.Key));
                    // A null value writes an empty element, which reads back as "".
                    if (it.Value != null)
                        xml.WriteString(RuleConfigBase.CorrectStringValue(it.Value));
                    xml.WriteEndElement();
                }
            xml.WriteEndElement();
        }


        /// <summary>
        /// Entity, Prev, Next and Doc are left null. Only their Ids are restored.
        /// </summary>
        public void Deserialize(System.Xml.XmlNode xml)
        {
            foreach (XmlNode x in xml.ChildNodes)
                if (x.LocalName == "id")
                    Id = x.InnerText;
                else if (x.LocalName == "text")
                    Text = x.InnerText;
                else if (x.LocalName == "correct")
                    CorrectText = x.InnerText;
                else if (x.LocalName == "doc")
                    DocId = x.InnerText;
                else if (x.LocalName == "rule")
                    RuleTitle = x.InnerText;
                else if (x.LocalName == "next")
                    NextId = x.InnerText;
                else if (x.LocalName == "prev")
                    PrevId = x.InnerText;
                else if (x.LocalName == "embed")
                    Embedded = x.InnerText == "true";
                else if (x.LocalName == "begin")
                {
                    int v;
                    // A begin or end that cannot be parsed keeps its current value, which is 0 on
                    // a new object.
                    if (int.TryParse(x.InnerText, out v))
                        BeginChar = v;
                }
                else if (x.LocalName == "end")
                {
                    int v;
                    if (int.TryParse(x.InnerText, out v))
                        EndChar = v;
                }
                else if (x.LocalName == "iconplace")
                {
                    int v;
                    if (int.TryParse(x.InnerText, out v))
                        HtmlIconPlace = v;
                }
                else if (x.LocalName == "type")
                {
                    try
                    {
                        Typ = (AnnotationType)System.Enum.Parse(
                                typeof(AnnotationType), x.InnerText, true);
                    }
                    catch { }
                }
                else if (x.LocalName == "entity")
                    EntityId = x.InnerText;
                else if (x.LocalName == "property")
                {
                    if (x.Attributes != null && x.Attributes["name"] != null)
                    {
                        var name = x.Attributes["name"].Value;
                        // Duplicate property names: the first one wins, and properties already
                        // present, such as those copied from a rule, are not replaced.
                        if (!Properties.ContainsKey(name))
                            Properties.Add(name, x.InnerText);
                    }
                }
        }

        #endregion
    }
}
