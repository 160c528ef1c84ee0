/*
 * Maps a DocChanges found in text onto the stored copy of its target document from an IDocumentory
 * store. Create looks up the target and loads its structure. It groups the changes already
 * recorded on its parts by editing document, then converts each incoming change with
 * _createChangingEx. That method finds the change path in the stored structure and moves the
 * target and type up to the clause level. NormalizeChange does a similar lift on a DocChange that
 * has no stored structure.
 */
using System.Collections.Generic;

using Dratalix.Npa.Doc;
using Dratalix.Npa.Documentory;

namespace Dratalix.Npa.DocChange.Internal
{
	internal class DocChangesExHelper
    {
        public static DocChangesEx Create(DocChanges src, IDocumentory rep)
        {
            List<DocumentInfo> docs = new List<DocumentInfo>() { new DocumentInfo(src.TargetDoc) };
            // The store fills in Target for each DocumentInfo it finds. bas is a separate
            // DocumentEx rebuilt from the serialized target, with the structure fetched by Id and
            // RepId.
            rep.GetDocumentsInfo(docs);
            DocumentEx bas = null;
            if (docs[0].Target != null)
            {
                bas = new DocumentEx();
                bas.Deserialize(docs[0].Target.Serialize(), false);
                bas.Structure = rep.GetDocumentStructure(docs[0].Target.Id, docs[0].Target.RepId);
            }
            DocChangesEx res = new DocChangesEx() { TargetDoc = bas };
            // An unknown target gives a result with only an error message and no changes.
            if (bas == null)
            {
                res.ErrMessage = "В базе не найден документ " + src.TargetDoc.ToString(true);
                return res;
            }
            // The documents that changed the parts, one per act, with a change of each part they
            // changed (the root part stands for the whole document), then looked up in the store.
            List<DocPart> parts = new List<DocPart>();
            DocChangesExHelper._getChangedParts(bas.Structure, parts);
            docs.Clear();
            foreach (DocPart p in parts)
            {
                foreach (Document d in p.EditDocs)
                {
                    // Any coefficient of 0 or more counts as the same editing document, so each
                    // document gets one entry that gathers all the parts it edited.
                    DocumentInfo di = docs.Find(x => x.Source.CalcEqualCoef(d, false) >= 0);
                    if (di == null)
                        docs.Add(di = new DocumentInfo(d) { Tag = new DocSourceChangingEx() { SourceDoc = d } });
                    DocSourceChangingEx dsx = di.Tag as DocSourceChangingEx;
                    dsx.Changes.Add(new DocChangeEx() { Source = dsx, TargetItem = (p == bas.Structure ? null : p), Typ = DocChangeTyp.Modify });
                }
            }
            // The second lookup swaps in the stored copy of each editing document when one is
            // found, before the list is sorted.
            rep.GetDocumentsInfo(docs);
            foreach (DocumentInfo di in docs)
            {
                DocSourceChangingEx dsx = di.Tag as DocSourceChangingEx;
                if (di.Target != null)
                    dsx.SourceDoc = di.Target;
                res.AllChangeDocs.Add(dsx);
            }
            res.AllChangeDocs.Sort();
            foreach (DocChange ch in src.Changes)
                res.Changes.Add(DocChangesExHelper._createChangingEx(ch, bas));
            return res;
        }

        static void _getChangedParts(DocPart dp, List<DocPart> res)
        {
            if (dp.EditDocs.Count > 0)
                res.Add(dp);
            foreach (DocPart c in dp.Children)
            {
                DocChangesExHelper._getChangedParts(c, res);
            }
        }

        static DocChangeEx _createChangingEx(DocChange src, DocumentEx doc)
        {
            // Works on a copy of the path. A leading Docpart step equal to the document's Part is
            // removed, because the stored structure starts below it.
            DocChangeEx res = new DocChangeEx() { Comment = src.Comment };
            List<DocPartBase> path = new List<DocPartBase>();
            if (src.TargetItem != null)
                path.AddRange(src.TargetItem.Path);
            if (path.Count > 0 && doc.Part != null && path[0].Typ == DocPartTyp.Docpart && path[0].Number == doc.Part)
                path.RemoveAt(0);
            // An empty path means the whole document. In that case Rename becomes ModifyInternal,
            // and Expire, Newedit and other types map to themselves or to Modify.
            if (path.Count == 0)
            {
                if (src.Typ == DocChangeTyp.Expire)
                    res.Typ = DocChangeTyp.Expire;
                else if (src.Typ == DocChangeTyp.Newedit)
                    res.Typ = DocChangeTyp.Newedit;
                else if (src.Typ == DocChangeTyp.Rename)
                    res.Typ = DocChangeTyp.ModifyInternal;
                else
                    res.Typ = DocChangeTyp.Modify;
                return res;
            }
            res.TargetItem = doc.Structure.Find(path, null, 0);
            // Expire and Rename need an exact match; otherwise the result is an Error carrying the
            // source comment.
            if (src.Typ == DocChangeTyp.Expire)
            {
                res.Typ = DocChangeTyp.Expire;
                if (res.TargetItem == null)
                {
                    res.Typ = DocChangeTyp.Error;
                    res.Comment = string.Format("Элемент не найден! {0}", src.Comment);
                }
                return res;
            }
            if (src.Typ == DocChangeTyp.Rename)
            {
                res.Typ = DocChangeTyp.ModifyInternal;
                if (res.TargetItem == null)
                {
                    res.Typ = DocChangeTyp.Error;
                    res.Comment = string.Format("Элемент не найден! {0}", src.Comment);
                }
                return res;
            }
            DocChangeTyp cha = src.Typ;
            // When the path is not found and its last step outranks Clause, that step is dropped
            // and the search retried, and the type becomes Undefined. For Append, the parent the
            // new part would sit under is looked up instead.
            while (res.TargetItem == null && path.Count > 0)
            {
                DocPartBase last = path[path.Count - 1];
                if (DocPartBase._getRank(last.Typ) > DocPartBase._getRank(DocPartTyp.Clause))
                {
                    path.RemoveAt(path.Count - 1);
                    res.TargetItem = doc.Structure.Find(path, null, 0);
                    cha = DocChangeTyp.Undefined;
                    continue;
                }
                if (cha == DocChangeTyp.Append)
                {
                    res.TargetItem = doc.Structure.FindParent(last);
                    if (res.TargetItem != null)
                        cha = DocChangeTyp.Undefined;
                }
                break;
            }
            if (res.TargetItem == null)
            {
                res.Typ = DocChangeTyp.Error;
                res.Comment = string.Format("Элемент не найден! {0}", src.Comment);
                return res;
            }
            // An Append that matched an existing part targets its container, and skips one more
            // level when the container has the same type.
            if (cha == DocChangeTyp.Append)
            {
                DocPartTyp typ = res.TargetItem.Typ;
                res.TargetItem = res.TargetItem.Parent;
                if (res.TargetItem != null && res.TargetItem.Typ == typ)
                    res.TargetItem = res.TargetItem.Parent;
                cha = DocChangeTyp.Undefined;
            }
            // Climbs from the target while parts outrank Clause and have a parent, so the result
            // sits at Clause rank or above; any such move clears the type.
            for (DocPart p = res.TargetItem; p != null; p = p.Parent)
            {
                if (DocPartBase._getRank(p.Typ) <= DocPartBase._getRank(DocPartTyp.Clause))
                    break;
                if (p.Parent != null)
                {
                    res.TargetItem = p.Parent;
                    cha = DocChangeTyp.Undefined;
                }
            }
            // Only an unchanged Modify or Newedit keeps its type, and everything else becomes
            // ModifyInternal.
            if (cha == DocChangeTyp.Modify)
                res.Typ = DocChangeTyp.Modify;
            else if (cha == DocChangeTyp.Newedit)
                res.Typ = DocChangeTyp.Newedit;
            else
                res.Typ = DocChangeTyp.ModifyInternal;
            return res;
        }

        /// <summary>
        /// Lifts a change in place. Errors and expirations are left as they are, and a change
        /// without a target only turns Rename into ModifyInternal.
        /// </summary>
        public static void NormalizeChange(DocChange ch)
        {
            if (ch.Typ == DocChangeTyp.Error || ch.Typ == DocChangeTyp.Expire)
                return;
            if (ch.TargetItem == null)
            {
                if (ch.Typ == DocChangeTyp.Rename)
                    ch.Typ = DocChangeTyp.ModifyInternal;
                return;
            }
            if (ch.Typ == DocChangeTyp.Expire)
                return;
            int i = DocPartBase._getRank(ch.TargetItem.Typ);
            // A target finer than Clause is cut back to the first Clause step in its path and
            // marked ModifyInternal.
            if (i > DocPartBase._getRank(DocPartTyp.Clause) && ch.Typ != DocChangeTyp.Expire)
            {
                for (i = 0; i < ch.TargetItem.Path.Count; i++)
                {
                    if (ch.TargetItem.Path[i].Typ == DocPartTyp.Clause)
                    {
                        ch.Typ = DocChangeTyp.ModifyInternal;
                        if (i < ch.TargetItem.Path.Count - 1)
                            ch.TargetItem.Path.RemoveRange(i + 1, ch.TargetItem.Path.Count - i - 1);
                        break;
                    }
                }
            }
            if (ch.Typ == DocChangeTyp.Rename)
            {
                ch.Typ = DocChangeTyp.ModifyInternal;
                return;
            }
            // An Append or Remove with more than one step is moved to its container by dropping
            // the last step. For example, a two-step path keeps only its first step and becomes
            // ModifyInternal.
            if (ch.Typ == DocChangeTyp.Append || ch.Typ == DocChangeTyp.Remove)
            {
                if (ch.TargetItem.Path.Count > 1)
                {
                    ch.TargetItem.Path.RemoveAt(ch.TargetItem.Path.Count - 1);
                    ch.Typ = DocChangeTyp.ModifyInternal;
                }
            }

        }
    }
}
