/*
 * A node of a character trie: the path from the root spells a string, and the node reached at its
 * end holds parallel lists of text ids and coefficients. Add and Find walk one character per
 * level, while Del sweeps the whole subtree. Serialize and Deserialize write and read nodes
 * recursively, depth first. The static helpers give the little-endian integer, float and
 * length-prefixed string encodings that SimTerm and SimNpa reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Dratalix.Npa.Similar.Internal
{
    class SimDictNode
    {
        public char Char;

        public Dictionary<char, SimDictNode> Children = null;
        /// <summary>
        /// Texts and Coefs are parallel: the coefficient for Texts[i] is Coefs[i]. Both stay null
        /// until an id is added.
        /// </summary>
        public List<int> Texts = null;
        public List<float> Coefs = null;

        /// <summary>
        /// Layout: an int id count, the ids, then as many floats, then an int child count and, for
        /// each child, its 2-byte character code followed by that child's own record. A node's Char
        /// is written by its parent, so the root's Char is not stored.
        /// </summary>
        public void Serialize(Stream s)
        {
            if (Texts == null || Texts.Count == 0)
                SerializeInt(s, 0);
            else
            {
                SerializeInt(s, Texts.Count);
                for (int i = 0; i < Texts.Count; i++)
                {
                    SerializeInt(s, Texts[i]);
                }
                for (int i = 0; i < Texts.Count; i++)
                {
                    SerializeFloat(s, Coefs[i]);
                }
            }
            if (Children == null || Children.Count == 0)
                SerializeInt(s, 0);
            else
            {
                SerializeInt(s, Children.Count);
                foreach (KeyValuePair<char, SimDictNode> ch in Children)
                {
                    SerializeShort(s, (int)ch.Key);
                    ch.Value.Serialize(s);
                }
            }
        }
        /// <summary>
        /// Writes the low 16 bits, low byte first; higher bits are dropped.
        /// </summary>
        public static void SerializeShort(Stream res, int val)
        {
            res.WriteByte((byte)val);
            res.WriteByte((byte)(val >> 8));
        }
        public static void SerializeFloat(Stream res, float val)
        {
            // BitConverter uses the machine's byte order, and DeserializeFloat reads it back the
            // same way.
            res.Write(BitConverter.GetBytes(val), 0, 4);
        }
        /// <summary>
        /// Writes a little-endian 32-bit value, so 258 becomes 02 01 00 00.
        /// </summary>
        public static void SerializeInt(Stream res, int val)
        {
            res.WriteByte((byte)val);
            res.WriteByte((byte)(val >> 8));
            res.WriteByte((byte)(val >> 16));
            res.WriteByte((byte)(val >> 24));
        }
        public static void SerializeString(Stream res, string s)
        {
            // Uses a one-byte prefix: 255 marks null, 0 marks an empty string, and otherwise the
            // UTF-8 byte count cast to a byte comes before the bytes.
            if (s == null)
                res.WriteByte(255);
            else if (s.Length == 0)
                res.WriteByte(0);
            else
            {
                byte[] buf = Encoding.UTF8.GetBytes(s);
                res.WriteByte((byte)buf.Length);
                res.Write(buf, 0, buf.Length);
            }
        }
        public static void SerializeStringEx(Stream res, string s)
        {
            // Same scheme as SerializeString with a 2-byte length, so null is written as 255 255.
            if (s == null)
            {
                res.WriteByte(255);
                res.WriteByte(255);
            }
            else if (s.Length == 0)
            {
                res.WriteByte(0);
                res.WriteByte(0);
            }
            else
            {
                byte[] buf = Encoding.UTF8.GetBytes(s);
                SerializeShort(res, buf.Length);
                res.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>
        /// Reads straight from the wrapper's array and moves pos on by 4.
        /// </summary>
        public static float DeserializeFloat(Morph.Internal.ByteArrayWrapper b, ref int pos)
        {
            float v = BitConverter.ToSingle(b.m_Array, pos);
            pos += 4;
            return v;
        }

        public void Deserialize(Morph.Internal.ByteArrayWrapper b, ref int pos)
        {
            // Reads back in the same order Serialize writes. pos is shared through the recursion,
            // so each child starts where the previous one ended.
            int cou = b.DeserializeInt(ref pos);
            if (cou > 0)
            {
                Texts = new List<int>(cou);
                Coefs = new List<float>(cou);
                for (int i = 0; i < cou; i++)
                {
                    Texts.Add(b.DeserializeInt(ref pos));
                }
                for (int i = 0; i < cou; i++)
                {
                    Coefs.Add(DeserializeFloat(b, ref pos));
                }
            }
            cou = b.DeserializeInt(ref pos);
            if (cou > 0)
            {
                Children = new Dictionary<char, SimDictNode>();
                for (; cou > 0; cou--)
                {
                    char ch = (char)b.DeserializeShort(ref pos);
                    SimDictNode no = new SimDictNode() { Char = ch };
                    no.Deserialize(b, ref pos);
                    Children.Add(ch, no);
                }
            }
        }

        /// <summary>
        /// Recursive insert: i is the index of the next character, and once it reaches the end of
        /// item this node is the terminal one. An id that is already present keeps its slot and
        /// only its coefficient is replaced, so adding again makes no duplicate. An empty item
        /// stores the id on the starting node. Always returns true.
        /// </summary>
        public bool Add(int id, float coef, string item, int i)
        {
            if (i >= item.Length)
            {
                if (Texts == null) Texts = new List<int>();
                if (Coefs == null) Coefs = new List<float>();
                int ii = Texts.IndexOf(id);
                if (ii >= 0) Coefs[ii] = coef;
                else
                {
                    Texts.Add(id);
                    Coefs.Add(coef);
                }
                return true;
            }
            if (Children == null) Children = new Dictionary<char, SimDictNode>();
            SimDictNode child;
            if (!Children.TryGetValue(item[i], out child))
                Children.Add(item[i], child = new SimDictNode() { Char = item[i] });
            return child.Add(id, coef, item, i + 1);
        }
        public SimDictNode Find(string item, int i)
        {
            // Returns the node for item even when it holds no ids, so callers check Texts.
            if (i >= item.Length) return this;
            if (Children == null) return null;
            SimDictNode ch;
            if (!Children.TryGetValue(item[i], out ch)) return null;
            return ch.Find(item, i + 1);
        }

        /// <summary>
        /// Visits every node, because one id can sit under many strings. Returns true if any node
        /// held it.
        /// </summary>
        public bool Del(int id)
        {
            bool res = false;
            if (Texts != null && Texts.Contains(id))
            {
                int ii = Texts.IndexOf(id);
                Texts.RemoveAt(ii);
                Coefs.RemoveAt(ii);
                res = true;
                // Texts becomes null when emptied, while Coefs stays an empty list. The two stay
                // in step because Add creates only whichever list is missing.
                if (Texts.Count == 0) Texts = null;
            }
            if (Children != null)
            {
                foreach (KeyValuePair<char, SimDictNode> ch in Children)
                {
                    if (ch.Value.Del(id)) res = true;
                }
            }
            return res;
        }
    }
}
