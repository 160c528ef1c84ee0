/*
 * Stores atoms without duplicates, using a map from lookup keys to the atoms under them to find
 * existing equals. Add consults FindEquals: a single best match absorbs the new atom, and a new
 * atom is indexed and stored. When the store is global, new atoms are also registered as
 * good-attribute referents in its own ontology. Remove and Clear keep the list and the key map
 * together, and Clear also replaces the ontology.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Goods;

namespace Dratalix.Goods
{
    public class AtomsCash
    {
        /// <summary>
        /// When set, Add also registers each newly stored atom in Onto.
        /// </summary>
        public bool IsGlobal;

        public int AtomsCount { get { return m_Atoms.Count; } }

        public IEnumerable<Atom> Atoms { get { return m_Atoms; } }

        internal ExtOntology Onto = new ExtOntology();

        List<Atom> m_Atoms = new List<Atom>();

        public void Clear()
        {
            m_Atoms.Clear();
            m_Hash.Clear();
            Onto = new ExtOntology();
        }

        /// <summary>
        /// Returns the atom that now stands for the argument: the single best existing match, or
        /// the argument itself once stored. It returns null and stores nothing when several
        /// existing atoms tie as the best match.
        /// </summary>
        public Atom Add(Atom atom)
        {
            List<Atom> ATOMS = FindEquals(atom);
            if (ATOMS != null)
            {
                if (ATOMS.Count > 1)
                    return null;
                // If merging changed the stored atom, its keys are indexed again so its new forms
                // can be found. Keys it had before stay in place.
                if (ATOMS[0].MergeWith(atom))
                    _uploadHash(ATOMS[0]);
                return ATOMS[0];
            }
            else
            {
                _uploadHash(atom);
                m_Atoms.Add(atom);
                if (IsGlobal)
                {
                    // The checks run in order: noun wins over adjective, and adjective wins over
                    // name or org.
                    GoodAttrType typ = GoodAttrType.Undefined;
                    if (atom.Attrs.Contains("noun"))
                        typ = GoodAttrType.Keyword;
                    else if (atom.Attrs.Contains("adjective"))
                        typ = GoodAttrType.Character;
                    else if (atom.Attrs.Contains("name") || atom.Attrs.Contains("org"))
                        typ = GoodAttrType.Proper;
                    // Atoms with none of these attributes, or with no normal forms, get no
                    // ontology entry.
                    if (typ != GoodAttrType.Undefined && atom.Normals.Count > 0)
                    {
                        GoodAttributeReferent g = new GoodAttributeReferent() { Typ = typ };
                        foreach (string ss in atom.Normals)
                        {
                            // Each normal form becomes a VALUE slot and each variant an ALTVALUE
                            // slot on the referent.
                            g.AddSlot("VALUE", ss, false, 0);
                        }
                        foreach (string ss in atom.NormalVars)
                        {
                            g.AddSlot("ALTVALUE", ss, false, 0);
                        }
                        ExtOntologyItem oo = Onto.AddReferent(atom, g);
                    }
                }
                return atom;
            }
        }

        /// <summary>
        /// Removes the atom from the list and from the bucket of each key it has now, dropping any
        /// bucket left empty.
        /// </summary>
        public void Remove(Atom atom)
        {
            if (m_Atoms.Contains(atom))
                m_Atoms.Remove(atom);
            foreach (string f in _getHasVars(atom))
            {
                List<Atom> li;
                if (!m_Hash.TryGetValue(f, out li))
                    continue;
                if (li.Contains(atom))
                    li.Remove(atom);
                if (li.Count == 0)
                    m_Hash.Remove(f);
            }
        }

        /// <summary>
        /// Looks through the buckets of every key of a and keeps only the candidates with the
        /// highest non-negative CanBeEquals score. Returns null if no candidate scores 0 or more.
        /// For example, scores 1, 2 and 2 leave the two atoms scored 2; an atom found under several
        /// keys is listed once.
        /// </summary>
        public List<Atom> FindEquals(Atom a)
        {
            List<Atom> res = null;
            int coef = -1;
            foreach (string f in _getHasVars(a))
            {
                List<Atom> li;
                if (!m_Hash.TryGetValue(f, out li))
                    continue;
                foreach (Atom f1 in li)
                {
                    int c = f1.CanBeEquals(a);
                    if (c < 0)
                        continue;
                    if (res == null)
                    {
                        res = new List<Atom>();
                        res.Add(f1);
                        coef = c;
                    }
                    else
                    {
                        if (c < coef)
                            continue;
                        if (c > coef)
                            res.Clear();
                        coef = c;
                        if (!res.Contains(f1))
                            res.Add(f1);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Adds a to the bucket of each of its keys, creating buckets as needed and skipping an
        /// atom already present.
        /// </summary>
        void _uploadHash(Atom a)
        {
            foreach (string f in _getHasVars(a))
            {
                List<Atom> li;
                if (!m_Hash.TryGetValue(f, out li))
                    m_Hash.Add(f, li = new List<Atom>());
                if (!li.Contains(a))
                    li.Add(a);
            }
        }

        /// <summary>
        /// Builds the lookup keys from all normal forms, their variants, and Additional if set.
        /// Attributes become a key only when there are no normal forms or Additional is set. A
        /// single attribute is used as is, and several are joined with '+', so noun and name give
        /// "noun+name".
        /// </summary>
        static List<string> _getHasVars(Atom a)
        {
            List<string> res = new List<string>();
            res.AddRange(a.Normals);
            res.AddRange(a.NormalVars);
            if (a.Additional != null)
                res.Add(a.Additional);
            if (a.Normals.Count == 0 || a.Additional != null)
            {
                if (a.Attrs.Count > 0)
                {
                    if (a.Attrs.Count == 1)
                        res.Add(a.Attrs[0]);
                    else
                    {
                        StringBuilder tmp = new StringBuilder();
                        foreach (string f in a.Attrs)
                        {
                            if (tmp.Length > 0)
                                tmp.Append('+');
                            tmp.Append(f);
                        }
                        res.Add(tmp.ToString());
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Maps each lookup key to the atoms indexed under it; Add, Remove and Clear update it.
        /// </summary>
        Dictionary<string, List<Atom>> m_Hash = new Dictionary<string, List<Atom>>();
    }
}
