/*
 * Represents changes that act on a character span inside their target rather than the whole
 * target. It keeps its own begin and end offsets instead of reading them from the target. The
 * offsets are written as BeginChar and EndChar elements after the shared fields and read back
 * after them. Its unitext id adds the begin offset to the target item's id, and removal also
 * deletes that item from the unitext document.
 */
using System.Xml;

namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Промежуточный базовый класс для изменений, ссылающихся на конкретные слова.
    /// </summary>
    public abstract class ChangeWordsBase : ChangeBase
    {
        int m_BeginChar;
        int m_EndChar;

        protected ChangeWordsBase(ConstructorData cdata)
            : base(cdata)
        {
        }

        public override int BeginChar
        {
            get { return m_BeginChar; }
            set { m_BeginChar = value; }
        }

        public override int EndChar
        {
            get { return m_EndChar; }
            set { m_EndChar = value; }
        }

        protected override void SerializeInner(XmlWriter xml)
        {
            xml.WriteElementString("BeginChar", m_BeginChar.ToString());
            xml.WriteElementString("EndChar", m_EndChar.ToString());
        }

        protected override void Deserialize(XmlNode xml)
        {
            DeserializeCommon(xml);
            foreach (XmlNode n in xml.ChildNodes)
            {
                if (n.LocalName == "BeginChar")
                    m_BeginChar = int.Parse(n.InnerText);
                else if (n.LocalName == "EndChar")
                    m_EndChar = int.Parse(n.InnerText);
            }
        }

        public override string UnitextId
        {
            get 
            {
                string id = base.UnitextId;
                if (id == null)
                    return null;
                // For example, a target item id "p5" with BeginChar 120 gives "p5_120", so word
                // changes in one part differ when they start at different offsets; no target item
                // means no id.
                return string.Format("{0}_{1}", id, BeginChar);
            }
        }

        internal override void BeforeRemoving()
        {
            base.BeforeRemoving();
            this.ConstrData.UniDoc.RemoveItemById(UnitextId); 
        }
    }
}
