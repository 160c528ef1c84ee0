/*
 * Summarises one amended document from its list of changes. It clears each change's Printed flag,
 * builds and optimizes a GenNode tree rooted at the document structure, then scans the changes for
 * whole-document removal, all-removal, a change count and a single shared appendix or target.
 * Instances sort by their document.
 */
using System.Collections.Generic;

using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Constructor.Internal
{
    // статистика по одному закону с изменениями
    class ChangesDocStatistic : System.IComparable<ChangesDocStatistic>
    {
        public override string ToString()
        {
            return Data.ToString();
        }

        public ConstructorData Data;
        public GenNode Root;

        public bool DocExpired = false;  // весь документ отменяется

        public bool AllChangesExpired = false; // все корректировки в документе устаревают

        public int ChangesCount = 0;  // сколько внесений сделано в документ

        // если все изменения касаются одного приложения - то это приложение
        public DocPart Appendix = null;

        // если все изменения касаются одного пункта - то это он
        public DocPart Item = null;

        public ChangesDocStatistic(ConstructorData dat, GenParams pars)
        {
            Data = dat;
            Root = new GenNode() { Part = dat.Struct };
            foreach (ChangeBase d in dat.Changes)
            {
                d.Printed = false;
                GenNode.Add(Root, d);
            }
            Root.Optimize(pars);
            // Starts true and is cleared by any change that is not a fragment removal, so with
            // zero changes it stays true.
            AllChangesExpired = true;
            List<DocPart> apps = new List<DocPart>();
            List<DocPart> its = new List<DocPart>();
            foreach (ChangeBase ch in dat.Changes)
            {
                if (ch.Typ == ChangeTyp.RemoveFragment && ch.Target.Typ == DocPartTyp.Document)
                {
                    DocExpired = true;
                    // Returning here leaves ChangesCount counting only earlier changes, and
                    // Appendix and Item null.
                    return;
                }
                if (ch.Typ != ChangeTyp.RemoveFragment)
                    AllChangesExpired = false;
                if (!its.Contains(ch.Target))
                    its.Add(ch.Target);
                ChangesCount++;
                // Walks up through the parents, so a change deep inside an appendix still counts
                // for it. Targets with no appendix ancestor add nothing and do not stop Appendix
                // being set.
                for (DocPart te = ch.Target; te != null; te = te.Parent)
                {
                    if (te.Typ == DocPartTyp.Appendix)
                    {
                        if (!apps.Contains(te))
                            apps.Add(te);
                    }
                }
            }
            if (apps.Count == 1)
                Appendix = apps[0];
            if (its.Count == 1)
                Item = its[0];
        }

        public int CompareTo(ChangesDocStatistic other)
        {
            // A missing document on either side makes the pair compare as equal.
            if (Data.Doc == null || other.Data.Doc == null)
                return 0;
            return Data.Doc.CompareTo(other.Data.Doc);
        }
    }
}
