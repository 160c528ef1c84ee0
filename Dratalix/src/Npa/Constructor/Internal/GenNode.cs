/*
 * Builds a tree that mirrors the document-part hierarchy and attaches each change to the node of
 * its target part. Add is called for each change on a shared root; Optimize then sorts, merges and
 * collapses nodes, and GetGroups or GetAllChanges walk the tree in pre-order to collect changes
 * for printing. GetAllChanges both reads and sets each change's Printed flag.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Dratalix.Util;
using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Unitext;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Constructor.Internal
{
    class GenNode : IComparable<GenNode>
    {
        public DocPart Part;
        public List<ChangeBase> Changes = new List<ChangeBase>();
        public List<GenNode> Children = new List<GenNode>();

        public override string ToString()
        {
            return string.Format("{0}({1}): {2}", Children.Count, Changes.Count, Part.ToString());
        }

        /// <summary>
        /// Collects the target's ancestors up to but excluding the root's part, then walks down
        /// from the root creating missing child nodes, so changes to one part share a node. A
        /// change with a null target lands on the root, and a target outside the root's subtree
        /// adds its whole ancestor chain below the root.
        /// </summary>
        public static GenNode Add(GenNode root, ChangeBase ch)
        {
            List<DocPart> parts = new List<DocPart>();
            for (DocPart dp = ch.Target; dp != null; dp = dp.Parent)
            {
                if (dp == root.Part)
                    break;
                parts.Add(dp);
            }
            GenNode it = root;
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                GenNode ch1 = null;
                foreach (GenNode c in it.Children)
                {
                    if (c.Part == parts[i])
                    {
                        ch1 = c;
                        break;
                    }
                }
                if (ch1 == null)
                {
                    ch1 = new GenNode() { Part = parts[i] };
                    it.Children.Add(ch1);
                }
                it = ch1;
            }
            if (it != null)
                it.Changes.Add(ch);
            return it;
        }
        /// <summary>
        /// Children are sorted and optimized first, bottom up. With MergeChanges, a later sibling
        /// holding exactly one change and no children joins an earlier sibling whose part is a
        /// direct child of this node's part, when that sibling's first change can merge with it;
        /// j-- keeps the index on the next sibling after removal.
        /// </summary>
        public void Optimize(GenParams pars)
        {
            Children.Sort();
            foreach (GenNode ch in Children)
            {
                ch.Optimize(pars);
            }
            if (pars.MergeChanges)
            {
                for (int i = 0; i < (Children.Count - 1); i++)
                {
                    for (int j = (i + 1); j < Children.Count; j++)
                    {
                        if (Children[i].Changes.Count >= 1 && Children[i].Part.Parent == Part && 
                            Children[j].Changes.Count == 1 && Children[j].Children.Count == 0)
                        {
                            if (Children[i].Changes[0].CanBeMerged(Children[j].Changes[0]))
                            {
                                Children[i].Changes.AddRange(Children[j].Changes);
                                Children.RemoveAt(j);
                                j--;
                            }
                        }
                    }
                }
            }
            // A node with no changes and one child takes over that child's part, changes and
            // children; the child has already been collapsed, so one step is enough.
            if (Children.Count == 1 && Changes.Count == 0)
            {
                List<GenNode> cur = Children[0].Children;
                Part = Children[0].Part;
                Changes = Children[0].Changes;
                Children.Clear();
                Children.AddRange(cur);
            }
        }

        /// <summary>
        /// Adds one group per node with changes, in pre-order; with several changes the first
        /// prints the text and receives the others as its third argument.
        /// </summary>
        public void GetGroups(List<GroupOfChanges> res)
        {
            if (Changes.Count > 0)
            {
                GroupOfChanges gr = new GroupOfChanges();
                gr.Changes.AddRange(Changes);
                res.Add(gr);
                StringBuilder tmp = new StringBuilder();
                if (Changes.Count == 1)
                    Changes[0].Print(tmp);
                else
                {
                    List<ChangeBase> tt = new List<ChangeBase>(Changes);
                    tt.RemoveAt(0);
                    Changes[0].Print(tmp, null, tt);
                }
                gr.GenText = tmp.ToString();
            }
            foreach (GenNode tot in Children)
            {
                tot.GetGroups(res);
            }
        }

        public int CompareTo(GenNode other)
        {
            return Part.CompareTo(other.Part);
        }

        /// <summary>
        /// Builds a map from a representative change to the changes merged with it, skipping and
        /// setting Printed, so a change enters the map only once across calls. A change that can
        /// merge with an existing key joins its list, even from another node; otherwise it becomes
        /// a new key, with a null list when nothing merged with it.
        /// </summary>
        public void GetAllChanges(Dictionary<ChangeBase, List<ChangeBase>> res)
        {
            if (Changes.Count > 0)
            {
                for (int i = 0; i < Changes.Count; i++)
                {
                    if (Changes[i].Printed)
                        continue;
                    Changes[i].Printed = true;
                    List<ChangeBase> cs = null;
                    for (int j = i + 1; j < Changes.Count; j++)
                    {
                        if (Changes[i].CanBeMerged(Changes[j]) && !Changes[j].Printed)
                        {
                            if (cs == null)
                                cs = new List<ChangeBase>();
                            cs.Add(Changes[j]);
                            Changes[j].Printed = true;
                        }
                    }
                    bool ok = false;
                    foreach (var kp in res)
                    {
                        if (kp.Key.CanBeMerged(Changes[i]))
                        {
                            if (kp.Value == null)
                                res[kp.Key] = new List<ChangeBase>();
                            res[kp.Key].Add(Changes[i]);
                            if (cs != null)
                                res[kp.Key].AddRange(cs);
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                        res.Add(Changes[i], cs);
                }
            }
            foreach (GenNode tot in Children)
            {
                tot.GetAllChanges(res);
            }
        }
    }
}
