/*
 * Holds one argument slot of a predicate: the question it answers, whether it is the agent, and
 * the objects that fill it. Clone, IsEquals and the XML pair give a deep copy, a structural
 * comparison and a round trip through an "actant" element whose children are "obj" elements
 * written and read by LawObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dratalix.Ner.Law;

namespace Dratalix.Npa.LawUnits
{
    /// <summary>
    /// Представление актанта - атрибута предиката
    /// </summary>
    public class LawActant
    {
        /// <summary>
        /// Спрашиваемый вопрос : кому, что делать, ...
        /// </summary>
        public string Question;

        /// <summary>
        /// Агент ?
        /// </summary>
        public bool IsAgent;

        /// <summary>
        /// Объекты-участники
        /// </summary>
        public List<LawObject> Objs = new List<LawObject>();

        public override string ToString()
        {
            return Question;
        }

        /// <summary>
        /// Each object is cloned through LawObject.Clone, so changes to the copy's objects do not
        /// reach this actant.
        /// </summary>
        public LawActant Clone()
        {
            LawActant res = new LawActant();
            res.Question = this.Question;
            res.IsAgent = this.IsAgent;
            foreach (var o in this.Objs)
            {
                res.Objs.Add(o.Clone());
            }
            return res;
        }
        /// <summary>
        /// Objects are compared pairwise by position, so the same objects in another order count as
        /// different; a null argument is not handled.
        /// </summary>
        public bool IsEquals(LawActant n)
        {
            if (n.Question != this.Question || n.IsAgent != this.IsAgent) return false;
            if (this.Objs.Count != n.Objs.Count) return false;
            for (int i = 0; i < this.Objs.Count; i++)
            {
                if (!this.Objs[i].IsEquals(n.Objs[i])) return false;
            }
            return true;
        }
        /// <summary>
        /// "agent" is written only when true, so a missing attribute reads back as false.
        /// </summary>
        public void Serialize(XmlWriter xml)
        {
            xml.WriteStartElement("actant");
            xml.WriteAttributeString("question", this.Question);
            if (this.IsAgent) xml.WriteAttributeString("agent", "true");
            foreach (var o in this.Objs)
            {
                o.Serialize(xml);
            }
            xml.WriteEndElement();
        }
        /// <summary>
        /// Unknown attributes and any child element other than "obj" are ignored; objects are
        /// appended to the existing list, so reading into an actant that already has objects keeps
        /// the old ones.
        /// </summary>
        public void Deserialize(XmlNode xml)
        {
            foreach (XmlAttribute a in xml.Attributes)
            {
                if (a.LocalName == "question") this.Question = a.Value;
                else if (a.LocalName == "agent") this.IsAgent = a.Value == "true";
            }
            foreach (XmlNode ch in xml.ChildNodes)
            {
                if (ch.LocalName == "obj")
                {
                    LawObject o = new LawObject();
                    o.Deserialize(ch);
                    this.Objs.Add(o);
                }
            }
        }
    }
}
