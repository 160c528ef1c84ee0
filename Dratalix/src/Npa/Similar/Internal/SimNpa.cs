/*
 * A tree of decree references: the root is a decree name and Subs hold nested parts with their own
 * names. During a comparison, Analog links a node to the node with the same value in another
 * text's tree. SetAnalogs builds those links, GetAnalogs collects the deepest linked nodes, and
 * ClearAnalogs resets them before the next comparison. Serialize stores only Value and Subs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Dratalix.Npa.Similar.Internal
{
    public class SimNpa
    {
        public string Value;

        public List<SimilarHighlightingFragment> Frags;

        public List<SimNpa> Subs = new List<SimNpa>();

        public SimNpa Analog;

        public void ClearAnalogs()
        {
            Analog = null;
            foreach (SimNpa ch in Subs)
            {
                ch.ClearAnalogs();
            }
        }

        public void SetAnalogs(SimNpa other)
        {
            // Links only equal values, then pairs children by value. If the other tree has several
            // children with the same value, the last one wins.
            if (Value != other.Value)
                return;
            Analog = other;
            foreach (SimNpa ch in Subs)
            {
                foreach (SimNpa c in other.Subs)
                {
                    if (ch.Value == c.Value)
                        ch.SetAnalogs(c);
                }
            }
        }

        /// <summary>
        /// Adds this node only when none of its children matched, so a decree matched down to one
        /// part yields the part, not the decree. Returns false when this node itself has no analog.
        /// </summary>
        public bool GetAnalogs(List<SimNpa> res)
        {
            if (Analog == null) return false;
            bool hasSub = false;
            foreach (SimNpa ch in Subs)
            {
                if (ch.GetAnalogs(res)) hasSub = true;
            }
            if (!hasSub)
                res.Add(this);
            return true;
        }

        public override string ToString()
        {
            return Value;
        }

        public void Serialize(Stream s)
        {
            SimDictNode.SerializeStringEx(s, Value);
            SimDictNode.SerializeInt(s, Subs.Count);
            foreach (SimNpa ch in Subs)
            {
                ch.Serialize(s);
            }
        }
        public void Deserialize(Morph.Internal.ByteArrayWrapper b, ref int pos)
        {
            Value = b.DeserializeStringEx(ref pos);
            for (int cou = b.DeserializeInt(ref pos); cou > 0; cou--)
            {
                SimNpa ch = new SimNpa();
                ch.Deserialize(b, ref pos);
                Subs.Add(ch);
            }
        }
    }
}
