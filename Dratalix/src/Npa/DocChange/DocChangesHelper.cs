/*
 * Turns analysed text into DocChanges objects, each naming a target legal document and the edits
 * to its parts. Create(string) runs the entity processor and prefers change entities. Failing
 * those, it falls back to the first plain reference to a decree or decree part, and attaches
 * publication sources found next to the reference. CreateChanges groups change entities by target
 * document, using each referent's Tag both to mark it as handled and to link it to its result.
 * Create(DecreeChangeReferent) builds the changes for one entity through _createDocChange, and
 * SetPartIds later copies part ids into changes by matching change ids.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Dratalix.Ner;
using Dratalix.Ner.Decree;

using Dratalix.Npa.Doc;
using Dratalix.Npa.Doc.Internal;

namespace Dratalix.Npa.DocChange
{
    public static class DocChangesHelper
    {
        public static DocChanges Create(string text)
        {
            Processor proc = ProcessorService.CreateProcessor();
            AnalysisResult ar = proc.Process(new SourceOfAnalysis(text), null, null);
            // A null analysis gives an object carrying an error message, while finding nothing
            // usable further down returns null.
            if (ar == null)
                return new DocChanges() { ErrMessage = "Пустой текст" };
            foreach (Referent e in ar.Entities)
            {
                // The first change entity triggers grouping of all entities, but only the first
                // group is returned. Its publication sources are read from the first token that
                // carries that entity.
                if (e is DecreeChangeReferent)
                {
                    List<DocChanges> res = new List<DocChanges>();
                    CreateChanges(ar.Entities, res);
                    if (res.Count > 0)
                    {
                        for (Token t = ar.FirstToken; t != null; t = t.Next)
                        {
                            if (t.GetReferent() == e)
                            {
                                _getPubs(t, res[0].PubSources);
                                break;
                            }
                        }
                        return res[0];
                    }
                    return new DocChanges() { ErrMessage = "Не удалось выделить изменения из текста" };
                }
            }
            // With no change entity, the first decree or decree-part reference in token order
            // decides the result.
            for (Token t = ar.FirstToken; t != null; t = t.Next)
            {
                Referent r = t.GetReferent();
                if (r is DecreeReferent)
                {
                    // A whole-decree reference spans just its token, and publication sources are
                    // looked for from the token after it.
                    DocChanges res = new DocChanges() { BeginChar = t.BeginChar, EndChar = t.EndChar, FirstRef = true };
                    res.TargetDoc = Document.CreateDocument(r as DecreeReferent, true);
                    if (res.TargetDoc == null)
                        res.ErrMessage = "Не удалось сформировать документ для ссылки";
                    _getPubs(t.Next, res.PubSources);
                    return res;
                }
                else if (r is DecreePartReferent)
                {
                    // A part reference may cover a list of parts. Tokens up to res.EndChar are
                    // skipped, and sources are read only if the next token is '('.
                    DocChanges res = Create(t);
                    if (res != null)
                    {
                        while (t != null) 
                        {
                            if (t.EndChar <= res.EndChar)
                                t = t.Next;
                            else
                                break;
                        }
                        if (t != null && t.IsChar('('))
                            _getPubs(t, res.PubSources);
                        return res;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects publication sources from referents, starting at t. For a MetaToken it scans the
        /// inner tokens only up to that token's end. After a '(' it starts at the next token, and
        /// otherwise it starts at t with no end limit (last stays 0). Appends to pubs and never
        /// clears it.
        /// </summary>
        static void _getPubs(Token t, List<PublicSource> pubs)
        {
            Token t0 = t;
            int last = 0;
            if (t is MetaToken)
            {
                t0 = (t as MetaToken).BeginToken;
                last = t.EndChar;
            }
            else if (t != null && t.IsChar('('))
                t0 = t.Next;
            for (Token tt = t0; tt != null; tt = tt.Next)
            {
                if (last > 0 && tt.EndChar > last)
                    break;
                if (tt.GetReferent() != null)
                {
                    PublicSource pub = DocParseHelper.CreatePublicSource(tt.GetReferent());
                    if (pub != null)
                    {
                        // A pair "A - B" of sources becomes a range through
                        // PublicSource.CreateDiap. If no range can be made, A is added alone and B
                        // is handled on the next pass.
                        if (tt.Next != null && tt.Next.IsHiphen && (tt.Next.Next is ReferentToken))
                        {
                            PublicSource pub2 = DocParseHelper.CreatePublicSource(tt.Next.Next.GetReferent());
                            if (pub2 != null)
                            {
                                List<PublicSource> dip = PublicSource.CreateDiap(pub, pub2);
                                if (dip != null)
                                {
                                    pubs.AddRange(dip);
                                    // Moves to B so that the continue resumes after the range.
                                    tt = tt.Next.Next;
                                    continue;
                                }
                            }
                        }
                        pubs.Add(pub);
                        continue;
                    }
                }
                // A meta token with no usable referent of its own is searched recursively for
                // sources inside it.
                if (tt is MetaToken)
                    _getPubs(tt, pubs);
            }
        }

        public static void CreateChanges(List<Referent> entities, List<DocChanges> res)
        {
            // Tags from an earlier run are cleared so that they do not make entities look already
            // handled.
            foreach (Referent e in entities)
            {
                if (e is DecreeChangeReferent)
                    e.Tag = null;
            }
            // Change ids are numbered from 1 across all groups of this call.
            int id = 1;
            foreach (Referent e in entities)
            {
                if (e is DecreeChangeReferent)
                {
                    DecreeChangeReferent dcr = e as DecreeChangeReferent;
                    // Create sets Tag on each child of a container that produced changes, so such
                    // children found later in the list are skipped instead of being counted twice.
                    if (dcr.Tag != null)
                        continue;
                    try
                    {
                        DocChanges ch = DocChanges.Create(dcr);
                        // Entities that give no result or an error result are dropped, and
                        // exceptions are swallowed the same way.
                        if (ch == null || ch.ErrMessage != null)
                            continue;
                        foreach (DocChange ct in ch.Changes)
                        {
                            ct.Id = id++;
                        }
                        bool equal = false;
                        foreach (DocChanges ds in res)
                        {
                            // A coefficient above 1 counts as the same target document. The
                            // changes are merged into that group, and its span is widened; a
                            // BeginChar of 0 is not treated as a start.
                            if (ds.TargetDoc.CalcEqualCoef(ch.TargetDoc, false, null) > 1)
                            {
                                equal = true;
                                ds.Changes.AddRange(ch.Changes);
                                if (ch.EndChar > ds.EndChar)
                                    ds.EndChar = ch.EndChar;
                                if (ch.BeginChar > 0 && ch.BeginChar < ds.BeginChar)
                                    ds.BeginChar = ch.BeginChar;
                                ch = ds;
                                break;
                            }
                        }
                        if (!equal)
                            res.Add(ch);
                        // The entity is linked to the group that finally holds its changes,
                        // whether merged or new.
                        dcr.Tag = ch;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks the part tree recursively. For each part with a positive Id, every change id in
        /// ChangesIds sets that part's Id as SourcePartId on the first change with that id in any
        /// group. Parts with Id 0 or less are skipped, but their children are still visited.
        /// </summary>
        public static void SetPartIds(DocPart root, List<DocChanges> res)
        {
            if (root.Id > 0)
            {
                foreach (int chid in root.ChangesIds)
                {
                    foreach (DocChanges dc in res)
                    {
                        bool ok = false;
                        foreach (DocChange dch in dc.Changes)
                        {
                            if (dch.Id == chid)
                            {
                                dch.SourcePartId = root.Id;
                                ok = true;
                                break;
                            }
                        }
                        if (ok)
                            break;
                    }
                }
            }
            foreach (DocPart ch in root.Children)
            {
                DocChangesHelper.SetPartIds(ch, res);
            }
        }

        public static DocChanges Create(Token tok)
        {
            // A change entity is handed to Create(DecreeChangeReferent). A part reference yields
            // Modify changes only when it belongs to a law, and anything else gives null.
            if (tok == null)
                return null;
            if (tok.GetReferent() is DecreeChangeReferent) return Create(tok.GetReferent() as DecreeChangeReferent);
            if (tok.GetReferent() is DecreePartReferent)
            {
                DecreePartReferent dpr = tok.GetReferent() as DecreePartReferent;
                if (dpr.Owner == null)
                    return null;
                DecreeReferent dec = dpr.Owner;
                if (!dec.IsLaw)
                    return null;
                DocChanges res = new DocChanges() { FirstRef = true };
                res.TargetDoc = Document.CreateDocument(dec, true);
                if (res.TargetDoc == null)
                    return null;
                DocChange ch = new DocChange(res.TargetDoc) { Typ = DocChangeTyp.Modify };
                ch.TargetItem = new DocStructItem() { Path = Dratalix.Npa.Doc.Internal.DocPartBaseHelper.CreateDocParts(dpr) };
                if (ch.TargetItem.Path == null || ch.TargetItem.Path.Count == 0)
                    return null;
                res.Changes.Add(ch);
                Token tt = tok;
                // Takes more part references of the same decree, separated by commas or "and", one
                // Modify change each. It stops at the first other token or at a part whose path
                // cannot be built. For example, P1, ",", P2 and then a plain word give two changes
                // spanning P1 to P2.
                for (Token t = tok.Next; t != null; t = t.Next)
                {
                    if (t.IsCommaAnd)
                        continue;
                    dpr = t.GetReferent() as DecreePartReferent;
                    if (dpr == null)
                        break;
                    if (dpr.Owner != dec)
                        break;
                    ch = new DocChange(res.TargetDoc) { Typ = DocChangeTyp.Modify };
                    ch.TargetItem = new DocStructItem() { Path = Dratalix.Npa.Doc.Internal.DocPartBaseHelper.CreateDocParts(dpr) };
                    if (ch.TargetItem.Path == null || ch.TargetItem.Path.Count == 0)
                        break;
                    res.Changes.Add(ch);
                    tt = t;
                }
                // The last part taken must end with the decree referent itself; otherwise the
                // whole reference is dropped.
                if ((tt as MetaToken).EndToken.GetReferent() != dec)
                    return null;
                res.BeginChar = tok.BeginChar;
                res.EndChar = tt.EndChar;
                return res;
            }
            return null;
        }

        public static DocChanges Create(DecreeChangeReferent dcr)
        {
            if (dcr == null)
                return null;
            // The target decree comes from the first owner: either a decree, or the decree owning
            // a part.
            if (dcr.Owners.Count == 0)
                return null;
            Referent own = dcr.Owners[0];
            DecreeReferent dec = own as DecreeReferent;
            DecreePartReferent dpr = own as DecreePartReferent;
            if (dpr != null)
                dec = dpr.Owner;
            List<DecreeChangeReferent> dcrs = new List<DecreeChangeReferent>();
            // For a container, only children whose owners all point at that same decree are kept.
            if (dcr.Kind != DecreeChangeKind.Container)
                dcrs.Add(dcr);
            else
            {
                foreach (DecreeChangeReferent ch in dcr.Children)
                {
                    bool ok = true;
                    foreach (Referent r in ch.Owners)
                    {
                        if (r is DecreeReferent && r != dec)
                        {
                            ok = false;
                            break;
                        }
                        if (r is DecreePartReferent && (r as DecreePartReferent).Owner != dec)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok)
                        dcrs.Add(ch);
                }
            }
            // Having no usable entity, or no decree, gives an error object rather than null.
            if (dcrs.Count == 0 || dec == null)
                return new DocChanges() { ErrMessage = "Некорректная сущность, описывающая изменения" };
            Document tar = Document.CreateDocument(dec, true);
            if (tar == null)
                return new DocChanges() { ErrMessage = "Не удалось правильно оформить документ: " + dec };
            DocChanges res = new DocChanges() { TargetDoc = tar };
            // The group's span starts as the first occurrence of the entity in the text.
            if (dcr.Occurrence.Count > 0)
            {
                res.BeginChar = dcr.Occurrence[0].BeginChar;
                res.EndChar = dcr.Occurrence[0].EndChar;
            }
            List<DocChange> tmp = new List<DocChange>();
            foreach (DecreeChangeReferent d in dcrs)
            {
                if (d.Kind == DecreeChangeKind.Container) continue;
                // Each owner of each entity gives one change or a list of changes. An exception
                // becomes a change whose Comment is the exception message.
                foreach (Referent o in d.Owners)
                {
                    object ch = null;
                    try
                    {
                        ch = _createDocChange(res, d, o);
                    }
                    catch (Exception ex)
                    {
                        ch = new DocChange(res.TargetDoc) { Comment = ex.Message };
                    }
                    if (ch == null)
                        continue;
                    tmp.Clear();
                    if (ch is DocChange)
                        tmp.Add(ch as DocChange);
                    else if (ch is List<DocChange>)
                        tmp.AddRange(ch as List<DocChange>);
                    foreach (DocChange cch in tmp)
                    {
                        // The entity's text is appended to any Comment already there. Tag links
                        // the change to the entity, and a change without a span takes the entity's
                        // first occurrence.
                        if (cch.Comment == null)
                            cch.Comment = d.ToStringEx(true, null, 0);
                        else
                            cch.Comment = string.Format("{0}; {1}", cch.Comment, d.ToStringEx(true, null, 0));
                        cch.Tag = d;
                        if (cch.EndChar == 0 && d.Occurrence.Count > 0)
                        {
                            cch.BeginChar = d.Occurrence[0].BeginChar;
                            cch.EndChar = d.Occurrence[0].EndChar;
                        }
                        // The entity's Tag collects its own changes, and a non-null Tag also makes
                        // CreateChanges skip it.
                        List<DocChange> li = d.Tag as List<DocChange>;
                        if (li == null)
                            d.Tag = li = new List<DocChange>();
                        li.Add(cch);
                        res.Changes.Add(cch);
                    }
                }
            }
            // An entity that produced no changes gives null, not an error object.
            if (res.Changes.Count == 0)
                return null;
            // The document part named by the changes, if any, is stored on the target document
            // before CorrectDocPart runs.
            string prt = res.GetDocPart();
            if (prt != null)
                res.TargetDoc.Part = prt;
            res.CorrectDocPart();
            return res;
        }

        /// <summary>
        /// Returns one DocChange, a list of Append changes, or null when the owner's part path
        /// cannot be built. The type starts as Modify. An owner name gives Rename, Expire gives
        /// Expire, and New gives Newedit, or Modify when its value is not text. Append with new
        /// items gives the list.
        /// </summary>
        static object _createDocChange(DocChanges bas, DecreeChangeReferent dcr, Referent owner)
        {
            DocChange res = new DocChange(bas.TargetDoc) { Typ = DocChangeTyp.Modify };
            if (dcr.Occurrence.Count > 0)
            {
                res.BeginChar = dcr.Occurrence[0].BeginChar;
                res.EndChar = dcr.Occurrence[0].EndChar;
            }
            DecreePartReferent dpr = owner as DecreePartReferent;
            if (dpr != null)
            {
                List<DocPartBase> path = DocPartBaseHelper.CreateDocParts(dpr);
			    if (path == null)
                    return null;
                // The path is sorted, and a leading subdocument step is dropped when it names the
                // target document.
                path.Sort();
                if (path.Count > 0 && path[0].Typ == DocPartTyp.Subdocument)
                {
                    if (bas.TargetDoc.Names.Contains(path[0].Name))
                        path.RemoveAt(0);
                }
                if (path.Count > 0)
                    res.TargetItem = new DocStructItem() { Path = path };
            }
            if (dcr.IsOwnerName)
            {
                res.Typ = DocChangeTyp.Rename;
                return res;
            }
            DecreeChangeKind k = dcr.Kind;
            if (k == DecreeChangeKind.Expire)
            {
                res.Typ = DocChangeTyp.Expire;
                return res;
            }
            if (k == DecreeChangeKind.New)
            {
                res.Typ = DocChangeTyp.Newedit;
                if (dcr.Value != null)
                {
                    if (dcr.Value.Kind != DecreeChangeValueKind.Text)
                        res.Typ = DocChangeTyp.Modify;
                }
                return res;
            }
            if (k == DecreeChangeKind.Append)
            {
                if (dcr.Value != null && dcr.Value.NewItems.Count > 0)
                {
                    List<DocChange> li = new List<DocChange>();
                    // Each item is split at its first space into a type and a number, e.g. "X 3"
                    // gives type "X" and number "3"; an item with no space has an empty number. It
                    // must map to exactly one part with a non-negative rank.
                    foreach (string it in dcr.Value.NewItems)
                    {
                        int ii = it.IndexOf(' ');
                        string ty = it;
                        if (ii > 0)
                            ty = it.Substring(0, ii);
                        DecreePartReferent d = new DecreePartReferent();
                        string num = "";
                        if (ii > 0) num = it.Substring(ii + 1);
                        d.AddSlot(ty, num, false, 0);
                        List<DocPartBase> pts = DocPartBaseHelper.CreateDocParts(d);
                        if (pts == null || pts.Count != 1)
                            continue;
                        int r = DocPartBase._getRank(pts[0].Typ);
                        if (r < 0)
                            continue;
                        DocChange ch = new DocChange(res.TargetDoc) { Typ = DocChangeTyp.Append };
                        ch.TargetItem = new DocStructItem();
                        // The new part is added to the owner's path in one of four ways. An empty
                        // path takes the part alone. If the last step has the same type, it is
                        // replaced only when that type outranks Clause. A part with a larger rank
                        // than the last step is appended. Any other item is dropped.
                        if (res.TargetItem != null)
                            ch.TargetItem.Path.AddRange(res.TargetItem.Path);
                        if (ch.TargetItem.Path.Count == 0)
                            ch.TargetItem.Path.Add(pts[0]);
                        else if (ch.TargetItem.Path[ch.TargetItem.Path.Count - 1].Typ == pts[0].Typ)
                        {
                            if (DocPartBase._getRank(pts[0].Typ) > DocPartBase._getRank(DocPartTyp.Clause))
                                ch.TargetItem.Path[ch.TargetItem.Path.Count - 1] = pts[0];
                        }
                        else if (r > DocPartBase._getRank(ch.TargetItem.Path[ch.TargetItem.Path.Count - 1].Typ))
                            ch.TargetItem.Path.Add(pts[0]);
                        else
                            continue;
                        li.Add(ch);
                    }
                    // When no item survives, Append falls through and returns the single Modify
                    // change.
                    if (li.Count > 0)
                        return li;
                }
            }
            if (dcr.Value != null)
            {
                if (dcr.Value.Kind != DecreeChangeValueKind.Text)
                    res.Typ = DocChangeTyp.Modify;
            }
            return res;
        }
    }
}
