/*
 * Process turns a map of file names to file bytes into one GoodDocsSet: each file, or each entry
 * of an archive file, becomes a GoodDocument parsed by _processDoc, and files that fail keep only
 * an ErrMessage. The parsed documents are then deduplicated, mined for position sets and table
 * data, and reconciled against the total prices found in them. One AtomsCash instance is shared by
 * CreatePositions and AddInfoHelper across all documents, and its atoms are copied into the result
 * with fresh counts. Found locations are turned into highlighted containers in the Unitext
 * documents only after positions have been filtered, because implanting replaces the location
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratalix.Unitext;
using Dratalix.Util;
using Dratalix.Npa.Doc;

namespace Dratalix.Goods.Internal
{
    static class GoodSetHelper
    {
        /// <summary>
        /// Fills doc in place; on any failure it sets ErrMessage and may leave UDoc null, which is
        /// the signal Process uses later to skip the document. With null fileContent, FileName must
        /// be a path that exists on disk.
        /// </summary>
        static void _processDoc(GoodDocument doc, byte[] fileContent, CreateParams pars)
        {
            if (pars == null) 
                pars = new CreateParams();
            DocCreateResult doccrres;
            // FileSize is recorded before parsing because Process pairs it with FileName to detect
            // repeated documents.
            if (fileContent != null) 
                doc.FileSize = fileContent.Length;
            else
            {
                var fi = new FileInfo(doc.FileName);
                if (!fi.Exists) 
                {
                    doc.ErrMessage = "File not found";
                    return;
                }
                doc.FileSize = (int)fi.Length;
            }
            // FileName is cut to the bare name only after CreateDocument, which still needs the
            // full path when the content is null.
            if (!pars.ProcessStruct) 
            {
                doc.UDoc = Dratalix.Unitext.UnitextService.CreateDocument(doc.FileName, fileContent, null);
                doc.UDoc.GenerateIds();
                doc.PlainText = doc.UDoc.GetPlaintextString();
                if (doc.FileName != null) 
                    doc.FileName = Path.GetFileName(doc.FileName);
            } 
            else
            {
                doccrres = new Dratalix.Npa.Doc.DocCreateResult();
                // These are static properties of DocCreateResult, so setting them affects every
                // later Create call in the process, not only this one.
                Dratalix.Npa.Doc.DocCreateResult.UseThreading = false;
                Dratalix.Npa.Doc.DocCreateResult.CorrectNumberPrefix = false;
                Dratalix.Npa.Doc.DocCreateResult.CorrectBrackets = false;
                // A failed Create records an error but does not return; if it still produced a
                // Doc, its UDoc and text are used.
                if (!doccrres.Create(doc.FileName, fileContent, false, null, false)) 
                    doc.ErrMessage = doccrres.ErrDescription ?? "Ошибка формирования документа";
                if (doc.FileName != null) 
                    doc.FileName = Path.GetFileName(doc.FileName);
                if (doccrres.Doc != null) 
                {
                    doc.UDoc = doccrres.Doc.UDoc;
                    doc.PlainText = doccrres.Doc.Text;
                }
            }
        }
        
        /// <summary>
        /// Always returns a set, even when every file fails; per-file problems end up in each
        /// document's ErrMessage rather than as exceptions.
        /// </summary>
        public static GoodDocsSet Process(Dictionary<string, byte[]> files, CreateParams pars)
        {
            if (pars == null) 
                pars = new CreateParams();
            GoodDocsSet res = new GoodDocsSet();
            foreach (var kp in files) 
            {
                GoodDocument doc = new GoodDocument();
                doc.FileName = kp.Key;
                // The document is added before parsing so that a file that fails still appears in
                // the result with its error.
                res.Documents.Add(doc);
                try {
                    var ff = Dratalix.Util.FileFormatsHelper.AnalizeFileFormat(kp.Key, kp.Value);
                    if (ff == FileFormat.Unknown) 
                    {
                        doc.ErrMessage = "Unknown file format";
                        continue;
                    }
                    doc.Format = Dratalix.Util.FileFormatsHelper.GetFormatExt(ff);
                    if (Dratalix.Util.FileFormatsHelper.GetFormatClass(ff) != Dratalix.Unitext.FileFormatClass.Archive) 
                    {
                        _processDoc(doc, kp.Value, pars);
                        continue;
                    }
                    
                    // For an archive each entry becomes its own document; the archive's own
                    // document is removed only after the loop, so it stays in the result if
                    // listing returns null or an exception is thrown first.
                    var lis = ArchiveHelper.GetFileNamesFromArchive(kp.Key, kp.Value);
                    if (lis == null) 
                        continue;
                    foreach (var fn in lis) 
                    {
                        GoodDocument doc2 = new GoodDocument();
                        // Entries are named by file name alone, so entries with the same name in
                        // different folders look alike to the duplicate check below.
                        doc2.FileName = Path.GetFileName(fn.Key);
                        try {
                            var dat = ArchiveHelper.GetFileFromArchive(kp.Key, kp.Value, fn.Key);
                            // Entries whose data cannot be read are dropped without an error
                            // record.
                            if (dat == null) 
                                continue;
                            _processDoc(doc2, dat, pars);
                            if (doc2.UDoc != null) 
                            {
                                // The entry's format comes from the parsed document, since entries
                                // are not passed through AnalizeFileFormat.
                                doc2.Format = FileFormatsHelper.GetFormatExt(doc2.UDoc.SourceFormat);
                                doc2.UDoc.GenerateIds();
                            }
                        }
                        catch (Exception ex) {
                            // A failing entry is still added to the set, carrying the exception
                            // message.
                            doc2.ErrMessage = ex.Message;
                        }
                        res.Documents.Add(doc2);
                    }
                    if (res.Documents.Contains(doc)) 
                        res.Documents.Remove(doc);
                }
                catch (Exception ex) 
                {
                    doc.ErrMessage = ex.Message;
                }
            }
            AtomsCash atoms = new AtomsCash();
            List<GoodPositionsSet> positSets = new List<GoodPositionsSet>();
            for (int i = 0; i < res.Documents.Count; i++) 
            {
                var it = res.Documents[i];
                if (it.UDoc == null) 
                    continue;
                string txt = it.UDoc.GetPlaintextString();
                if (txt == null) 
                    continue;
                it.TextLength = txt.Length;
                int j;
                // A document counts as a repeat when an earlier one has the same FileName and
                // FileSize, even if the earlier one failed to parse; for example, a.pdf of 1000
                // bytes sent both directly and inside a zip is kept once. The i-- keeps the index
                // on the element that moved into slot i.
                for (j = 0; j < i; j++) 
                {
                    if (res.Documents[j].FileName == it.FileName && res.Documents[j].FileSize == it.FileSize) 
                        break;
                }
                if (j < i) 
                {
                    res.Documents.RemoveAt(i);
                    i--;
                    continue;
                }
                if (it.TextLength == 0 || it.UDoc == null || it.UDoc.Content == null) 
                    continue;
                // Position sets from all documents go into one list and are reconciled together
                // further down.
                List<GoodPositionsSet> psi = GoodService.CreatePositions(it.UDoc, atoms, null, false, true, pars.IgnoreAtomsInChars);
                if (psi != null && psi.Count > 0) 
                    positSets.AddRange(psi);
                var lii = new List<UnitextItem>();
                it.UDoc.GetAllItems(lii, 0);
                foreach (var table in lii) 
                {
                    try {
                        if (!(table is UnitextTable ut)) 
                            continue;
                        bool inTab = false;
                        // Only outermost tables are passed to AddInfoHelper; a table with any
                        // table among its ancestors is skipped.
                        for (var ppp = table.Parent; ppp != null; ppp = ppp.Parent) 
                        {
                            if (ppp is UnitextTable) 
                                inTab = true;
                        }
                        if (inTab) 
                            continue;
                        AddInfoHelper.Process(res, it, ut, atoms);
                    }
                    catch (Exception ex) 
                    {
                        // An error in one table does not stop the other tables; only the last
                        // message is kept on the document.
                        it.ErrMessage = ex.Message;
                    }
                }
            }
            foreach (var it in res.Documents) 
            {
                // This second pass runs for every document, including those without a parsed UDoc.
                AddInfoHelper.Process(res, it, atoms);
            }
            // Totals closer than 1 are merged into the earlier one and j-- rechecks the shifted
            // slot; for example, 1000.0, 1000.4 and 1001.5 become 1000.0 (with 1000.4 merged in)
            // and 1001.5.
            for (int i = 0; i < res.TotalPrice.Count - 1; i++) 
            {
                for (int j = i + 1; j < res.TotalPrice.Count; j++) 
                {
                    if (Math.Abs(res.TotalPrice[i].Value - res.TotalPrice[j].Value) < 1) 
                    {
                        res.TotalPrice[i].MergeWith(res.TotalPrice[j]);
                        res.TotalPrice.RemoveAt(j);
                        j--;
                    }
                }
            }
            if (res.TotalPrice.Count > 0) 
            {
                // Looks for the first position set whose total, taken if non-zero, is within 1 of
                // the first document total, or of that total minus GetNds(18) or GetNds(20). That
                // set absorbs all the others, becomes the only set and loses its MayBeError mark;
                // the break is required because the list has just been rebuilt.
                for (int i = 0; i < positSets.Count; i++) 
                {
                    var cnt = positSets[i].TotalPrice;
                    if (cnt == 0) 
                        continue;
                    if (Math.Abs(cnt - res.TotalPrice[0].Value) < 1) 
                    {

                    }
                    else if (Math.Abs(cnt - (res.TotalPrice[0].Value - res.TotalPrice[0].GetNds(18))) < 1) 
                    {

                    }
                    else if (Math.Abs(cnt - (res.TotalPrice[0].Value - res.TotalPrice[0].GetNds(20))) < 1) 
                    {

                    }
                    else 
                        continue;
                    var pst = positSets[i];
                    positSets.RemoveAt(i);
                    pst.MergeWith(positSets);
                    positSets.Clear();
                    positSets.Add(pst);
                    pst.MayBeError = false;
                    break;
                }
                // Each recognized total value is highlighted in yellow; a location is replaced by
                // the implanted container only when Implantate succeeds, otherwise the original
                // location is kept.
                foreach (var tp in res.TotalPrice) 
                {
                    if (tp.RecValue != null) 
                    {
                        for (int j = 0; (j < tp.RecValue.Locations.Count); j++) 
                        {
                            var doc = res.FindDoc(tp.RecValue.Locations[j]);
                            if (doc == null) 
                                continue;
                            Dratalix.Unitext.UnitextContainer cont = new Dratalix.Unitext.UnitextContainer() { BeginChar = tp.RecValue.Locations[j].BeginChar, EndChar = tp.RecValue.Locations[j].EndChar };
                            cont.Id = System.Guid.NewGuid().ToString();
                            if (!doc.UDoc.Implantate(cont, doc.PlainText)) 
                                continue;
                            tp.RecValue.Locations[j] = cont;
                            cont.HtmlStyle = string.Format("background:yellow");
                        }
                    }
                }
            }
            GoodService.CorrectPositions(positSets);
            // With several sets, numbers get a 1-based set prefix, so position "3" of the second
            // set becomes "2.3".
            if (positSets.Count > 1) 
            {
                for (int i = 0; i < positSets.Count; i++) 
                {
                    foreach (var pos in positSets[i].Positions) 
                    {
                        pos.Number = string.Format("{0}.{1}", i + 1, pos.Number);
                    }
                }
            }
            foreach (var ps in positSets) 
            {
                res.Positions.AddRange(ps.Positions);
            }
            foreach (var a in atoms.Atoms) 
            {
                // Both fields are reset here and rebuilt from the final positions below.
                a.OnlyInCharRecords = true;
                a.PositionsCount = 0;
                res.Atoms.Add(a);
            }
            List<Atom> lats = new List<Atom>();
            // PositionsCount grows once per position that uses the atom, as lats removes repeats
            // within a position; OnlyInCharRecords stays true only if every item using the atom is
            // of Chars type.
            foreach (var pos in res.Positions) 
            {
                lats.Clear();
                foreach (var it in pos.Items) 
                {
                    foreach (var ate in it.Molecule) 
                    {
                        if (!lats.Contains(ate.Atom)) 
                            lats.Add(ate.Atom);
                        if (it.Typ != GoodItemType.Chars) 
                            ate.Atom.OnlyInCharRecords = false;
                    }
                }
                foreach (var la in lats) 
                {
                    la.PositionsCount++;
                }
            }
            // When the sum over positions is within 1 of some found total, that total is moved to
            // the front, so TotalPrice[0] is the confirmed one.
            double tsum = res.CalcTotalPriceByPositions();
            bool ok = false;
            if (tsum > 0) 
            {
                for (int i = 0; i < res.TotalPrice.Count; i++) 
                {
                    if (Math.Abs(res.TotalPrice[i].Value - tsum) < 1) 
                    {
                        if (i > 0) 
                        {
                            var tp = res.TotalPrice[i];
                            res.TotalPrice.RemoveAt(i);
                            res.TotalPrice.Insert(0, tp);
                        }
                        ok = true;
                        break;
                    }
                }
            }
            if (ok) 
            {
                // Only after a confirmed total, positions with neither a positive count nor a
                // positive price are dropped; the reverse loop keeps removal from shifting indexes
                // not yet visited.
                for (int i = res.Positions.Count - 1; i >= 0; i--) 
                {
                    if (res.Positions[i].GetCount() <= 0 && res.Positions[i].GetPrice() <= 0) 
                        res.Positions.RemoveAt(i);
                }
            }
            for (int i = 0; i < res.Positions.Count; i++) 
            {
                GoodPosition pos = res.Positions[i];
                foreach (var it in pos.Items) 
                {
                    for (int j = 0; j < it.Locations.Count; j++) 
                    {
                        var doc = res.FindDoc(it.Locations[j]);
                        if (doc == null) 
                            continue;
                        Dratalix.Unitext.UnitextContainer cont = new Dratalix.Unitext.UnitextContainer() { BeginChar = it.Locations[j].BeginChar, EndChar = it.Locations[j].EndChar };
                        cont.Id = System.Guid.NewGuid().ToString();
                        if (!doc.UDoc.Implantate(cont, doc.PlainText)) 
                            continue;
                        it.Locations[j] = cont;
                        // Colors alternate by position index, lightgreen for even and lightyellow
                        // for odd, so neighbouring positions can be told apart.
                        cont.HtmlStyle = string.Format("background:{0}", ((i & 1) == 0 ? "lightgreen" : "lightyellow"));
                    }
                }
            }
            foreach (var dat in res.Datas) 
            {
                for (int j = 0; j < dat.Locations.Count; j++) 
                {
                    var doc = res.FindDoc(dat.Locations[j]);
                    if (doc == null) 
                        continue;
                    Dratalix.Unitext.UnitextContainer cont = new UnitextContainer() { BeginChar = dat.Locations[j].BeginChar, EndChar = dat.Locations[j].EndChar };
                    cont.Id = System.Guid.NewGuid().ToString();
                    if (!doc.UDoc.Implantate(cont, doc.PlainText)) 
                        continue;
                    dat.Locations[j] = cont;
                    // Data items use their own Color, or lightgreen when it is null.
                    cont.HtmlStyle = string.Format("background:{0}", dat.Color ?? "lightgreen");
                }
            }
            return res;
        }
    }
}
