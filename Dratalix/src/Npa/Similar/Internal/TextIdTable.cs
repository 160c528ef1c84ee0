/*
 * Maps external string identifiers to integer keys kept in a key-value repository table named
 * "ids", where each key stores the UTF-8 bytes of its string. On construction every stored string
 * is loaded into an in-memory byte trie whose end node holds the integer key. Lookups and
 * additions walk the trie; additions and deletions also write to the table and flush at once, and
 * Count tracks the number of mapped strings.
 */
using System.Collections.Generic;
using System.Text;

using Dratalix.Util;
using Dratalix.Util.Repository;

namespace Dratalix.Npa.Similar.Internal
{
    internal class TextIdTable : KeyBaseTable
    {
        /// <summary>
        /// Number of strings with an integer key; only empty stored values are not counted.
        /// </summary>
        public int Count = 0;
        Node m_Root;
        public TextIdTable(IRepository index) : base(index, "ids", null)
        {
            m_Root = new Node();
            Open(false);
            // Keys are read in ranges starting at id; setting id to the last key read lets the
            // loop's id++ continue just past it.
            int max = this.GetMaxKey() + 1;
            for (int id = 1; id < max; id++) 
            {
                Dictionary<int, byte[]> chunk = this.ReadKeysData(id, id + 1000);
                if (chunk == null) 
                    continue;
                foreach (var kp in chunk) 
                {
                    if (kp.Value == null || kp.Value.Length == 0) 
                        continue;
                    Count++;
                    Node tn = m_Root;
                    for (int i = 0; i < kp.Value.Length; i++) 
                    {
                        if (tn.Children == null) 
                            tn.Children = new Dictionary<byte, Node>();
                        byte bt = kp.Value[i];
                        Node tn0;
                        if (!tn.Children.TryGetValue(bt, out tn0)) 
                        {
                            tn0 = new Node (){ 
                                Val = kp.Value[i]};
                            tn.Children.Add(bt, tn0);
                        }
                        tn = tn0;
                    }
                    id = kp.Key;
                    // The node for the last byte of the string holds the integer key; an Id of 0
                    // marks a node where no string ends.
                    tn.Id = id;
                }
            }
        }
        /// <summary>
        /// Removes a string's mapping from the table and from the trie; nothing happens when the
        /// string has no key.
        /// </summary>
        public void DelExtId(string extStrId)
        {
            byte[] buf = Encoding.UTF8.GetBytes(extStrId);
            Node tn = m_Root;
            Node tn_prev = m_Root;
            int i = 0;
            for (; i < buf.Length; i++) 
            {
                Node tn0;
                if (tn.Children == null || !tn.Children.TryGetValue(buf[i], out tn0)) 
                {
                    break;
                }
                tn_prev = tn;
                tn = tn0;
            }
            if (i >= buf.Length) 
            {
                if (tn.Id > 0) 
                {
                    this.RemoveKeyData(tn.Id);
                    this.Flush();
                    tn.Id = 0;
                    // Only the last node is removed from its parent, and only when it has no
                    // children; nodes shared with longer strings stay, with Id 0.
                    if (tn.Children == null || tn.Children.Count == 0) 
                        tn_prev.Children.Remove(buf[buf.Length - 1]);
                    this.Count--;
                }
            }
        }
        /// <summary>
        /// Returns the integer key of a string, or 0 when it is absent and addIfNotExist is false.
        /// When adding, the trie is extended from where the walk stopped and the new key is the
        /// table's largest key plus one. For example, with "ab" stored as 1, adding "ac" matches
        /// 'a', stops at 'c', adds that node and stores key 2.
        /// </summary>
        public int GetIntIdByExtId(string extStrId, bool addIfNotExist)
        {
            byte[] buf = Encoding.UTF8.GetBytes(extStrId);
            Node tn = m_Root;
            int i = 0;
            for (; i < buf.Length; i++) 
            {
                Node tn0;
                if (tn.Children == null || !tn.Children.TryGetValue(buf[i], out tn0)) 
                {
                    break;
                }
                tn = tn0;
            }
            // A complete walk can still end on a node with Id 0, when the string is only a prefix
            // of stored ones; it is then given a new key at that node.
            if (i >= buf.Length) 
            {
                if (tn.Id > 0) 
                    return tn.Id;
            }
            if (!addIfNotExist) 
                return 0;
            int max = this.GetMaxKey() + 1;
            for (; i < buf.Length; i++) 
            {
                if (tn.Children == null) 
                    tn.Children = new Dictionary<byte, Node>();
                Node tn0;
                if (!tn.Children.TryGetValue(buf[i], out tn0)) 
                {
                    tn0 = new Node() { 
                        Val = buf[i]};
                    tn.Children.Add(buf[i], tn0);
                }
                tn = tn0;
            }
            tn.Id = max;
            this.WriteKeyData(max, buf);
            this.Flush();
            this.Count++;
            return max;
        }
        /// <summary>
        /// Returns the stored string for a key, or null when the table has no data for it.
        /// </summary>
        public string GetExtIdByIntId(int id)
        {
            byte[] buf = this.ReadKeyData(id);
            if (buf == null) 
                return null;
            return Encoding.UTF8.GetString(buf);
        }
        class Node 
        {
            public byte Val;
            public int Id;
            public Dictionary<byte, Node> Children;
        }
    }
}
