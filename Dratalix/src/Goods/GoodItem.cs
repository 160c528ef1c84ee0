/*
 * Represents one goods item as a typed list of atoms with its source text, table title and text
 * locations, and scores how well two items match.
 */
using System;
using System.Collections.Generic;

using Dratalix.Unitext;

namespace Dratalix.Goods
{
    public class GoodItem
    {
        public GoodItemType Typ = GoodItemType.Undefined;

        public List<AtomInRecord> Molecule = new List<AtomInRecord>();

        public List<UnitextItem> Locations = new List<UnitextItem>();

        public string SourceText;

        public string TableTitle;

        public override string ToString()
        {
            if (SourceText == null)
                return "?";
            // Source texts longer than 100 characters are cut to their first 100 and marked with
            // an ellipsis.
            return string.Format("{0}: {1}", Typ, SourceText.Length > 100 ? SourceText.Substring(0, 100) + "..." : SourceText);
        }

        public object Tag;

        /// <summary>
        /// For each atom of this item, checks whether any atom of the other can be equal, counting
        /// at most one hit per atom. Returns -1 if the types differ or nothing matched, 1 if the
        /// count equals both molecule sizes, and 0 otherwise. For example, 2 of 3 atoms matched
        /// against a 2-atom item gives 0.
        /// </summary>
        public int CalcEqualCoef(GoodItem it)
        {
            if (Typ != it.Typ)
                return -1;
            int n = 0;
            foreach (AtomInRecord a in Molecule)
            {
                foreach (AtomInRecord aa in it.Molecule)
                {
                    if (a.CanBeEquals(aa))
                    {
                        n++;
                        break;
                    }
                }
            }
            if (n == 0)
                return -1;
            if (n == Molecule.Count && n == it.Molecule.Count)
                return 1;
            if (n == Molecule.Count || n == it.Molecule.Count)
                return 0;
            return 0;
        }
    }
}
