/*
 * Holds the result of processing a group of files: per-file documents, extracted positions, atoms,
 * data and stated total prices. A set is built from a folder or a file map by
 * GoodSetHelper.Process. The set checks the stated totals against the sum of its positions within
 * a tolerance of 1. It renders all documents as HTML with an optional index of their blocks, and
 * writes a price summary with the positions as XML. GoodDocument holds one file's outcome and
 * renders its error and content.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Dratalix.Ner;
using Dratalix.Ner.Core;
using System.Xml;

using Dratalix.Unitext;
using Dratalix.Goods.Internal;

namespace Dratalix.Goods
{
    public class GoodDocsSet
    {
        /// <summary>
        /// Sums price times count over positions, skipping any position whose price or count is not
        /// positive, and rounds to 2 decimals. For example, 10.5×3 and 0×5 give 31.5.
        /// </summary>
        public double CalcTotalPriceByPositions()
        {
            double tot = 0;
            foreach (GoodPosition p in Positions)
            {
                double pr = p.GetPrice();
                double cnt = p.GetCount();
                if (pr > 0 && cnt > 0)
                    tot += (pr * cnt);
            }
            tot = Math.Round(tot, 2);
            return tot;
        }

        /// <summary>
        /// Sums all stated totals and rounds to 2 decimals. When there are several totals and the
        /// first one is within 1 of the positions sum, the first alone is returned. For example,
        /// totals 100 and 18 with positions summing to 100.4 return 100.
        /// </summary>
        public double CalcTotalPriceByInfo()
        {
            double tot = 0;
            foreach (TotalPrice t in TotalPrice)
            {
                tot += t.Value;
            }
            tot = Math.Round(tot, 2);
            if (TotalPrice.Count > 1)
            {
                double tot1 = CalcTotalPriceByPositions();
                if (Math.Abs(TotalPrice[0].Value - tot1) < 1)
                    return TotalPrice[0].Value;
            }
            return tot;
        }

        /// <summary>
        /// True only when the positions sum is positive and at least one total exists, and the sum
        /// is within 1 of one of these: the first total; that total with GetNds(18) or GetNds(20)
        /// added or subtracted, tried only when RecNds is set; or, with several totals, their sum.
        /// </summary>
        public bool CheckTotalPrice()
        {
            double tot = CalcTotalPriceByPositions();
            if (tot <= 0 || TotalPrice.Count == 0)
                return false;
            if (Math.Abs(tot - TotalPrice[0].Value) < 1)
                return true;
            if (TotalPrice[0].RecNds != null)
            {
                if (Math.Abs(tot - (TotalPrice[0].Value - TotalPrice[0].GetNds(18))) < 1)
                    return true;
                if (Math.Abs(tot - (TotalPrice[0].Value + TotalPrice[0].GetNds(18))) < 1)
                    return true;
                if (Math.Abs(tot - (TotalPrice[0].Value - TotalPrice[0].GetNds(20))) < 1)
                    return true;
                if (Math.Abs(tot - (TotalPrice[0].Value + TotalPrice[0].GetNds(20))) < 1)
                    return true;
            }
            if (TotalPrice.Count > 1)
            {
                double v = 0;
                foreach (TotalPrice p in TotalPrice)
                {
                    v += p.Value;
                }
                if (Math.Abs(tot - v) < 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the files of the folder and of its direct subfolders, one level deep, mapping
        /// each path to null contents, then builds the set from that map.
        /// </summary>
        public static GoodDocsSet Create(string path, CreateParams pars = null)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            foreach (string f in Directory.GetFiles(path))
            {
                files.Add(f, null);
            }
            foreach (string dir in Directory.GetDirectories(path))
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    files.Add(f, null);
                }
            }
            return Create(files, pars);
        }

        public static GoodDocsSet Create(Dictionary<string, byte[]> files, CreateParams pars = null)
        {
            return GoodSetHelper.Process(files, pars);
        }

        public List<GoodDocument> Documents = new List<GoodDocument>();

        public List<GoodPosition> Positions = new List<GoodPosition>();

        public List<Atom> Atoms = new List<Atom>();

        public List<GoodData> Datas = new List<GoodData>();

        public List<TotalPrice> TotalPrice = new List<TotalPrice>();

        /// <summary>
        /// Appends HTML: with OutIndex on, an index of links to document blocks, then every
        /// document's content. A lone document is written without a heading.
        /// </summary>
        public void GenerateHtml(StringBuilder res, GetHtmlParams pars = null)
        {
            if (pars == null)
                pars = new GetHtmlParams();
            if (pars.OutIndex)
            {
                List<UnitextItem> all = new List<UnitextItem>();
                List<UnitextDocblock> docs = new List<UnitextDocblock>();
                foreach (GoodDocument d in Documents)
                {
                    if (d.UDoc == null)
                        continue;
                    all.Clear();
                    d.UDoc.GetAllItems(all);
                    foreach (UnitextItem a in all)
                    {
                        UnitextDocblock m = a as UnitextDocblock;
                        if (m == null)
                            continue;
                        // Blocks typed Document and blocks with a title are always indexed.
                        // Untitled blocks need both a number and the Appendix type.
                        if (string.Compare(m.Typname ?? "", "Document", true) == 0)
                        {
                        }
                        else if (m.HtmlTitle == null)
                        {
                            if (m.Number == null)
                                continue;
                            if (string.Compare(m.Typname ?? "", "Appendix", true) == 0)
                            {
                            }
                            else
                                continue;
                        }
                        docs.Add(m);
                        // The level is one more than that of the nearest ancestor block whose Tag
                        // holds an int, or 0 if there is none. Tag is overwritten with this level,
                        // and the index loop below reads it back.
                        int lev = 0;
                        for (UnitextItem p = m.Parent; p != null; p = p.Parent)
                        {
                            if (p is UnitextDocblock && p.Tag is int)
                            {
                                lev = ((int)p.Tag) + 1;
                                break;
                            }
                        }
                        m.Tag = lev;
                    }
                }
                // The index is written only when more than one block was collected.
                if (docs.Count > 1)
                {
                    int level = 0;
                    res.AppendFormat("<div style=\"border:1pt solid blue;padding-bottom:10pt\">");
                    res.Append("<UL>");
                    foreach (UnitextDocblock m in docs)
                    {
                        int lv = (int)m.Tag;
                        // Closes or opens lists until the depth matches the block's level; going
                        // from level 0 to 2 opens two lists.
                        if (lv < level)
                        {
                            for (; lv < level; level--)
                            {
                                res.Append("\r\n</UL>");
                            }
                        }
                        else if (lv > level)
                        {
                            for (; lv > level; level++)
                            {
                                res.Append("\r\n<UL>");
                            }
                        }
                        // Font size drops one point per level from 13, and the link targets the
                        // block's Id.
                        res.AppendFormat("\r\n<LI style=\"font-size:{0}pt\"><a href=\"#{1}\">", 13 - lv, m.Id ?? "?");
                        Dratalix.Npa.Doc.DocPartTyp typ = Dratalix.Npa.Doc.DocPartTyp.Undefined;
                        // Typname is parsed without regard to case. If parsing fails, typ stays
                        // Undefined and the block's ToString text is shown instead.
                        try
                        {
                            if (m.Typname != null)
                                typ = (Dratalix.Npa.Doc.DocPartTyp)Enum.Parse(typeof(Dratalix.Npa.Doc.DocPartTyp), m.Typname, true);
                        }
                        catch (Exception)
                        {
                        }
                        if (typ != Dratalix.Npa.Doc.DocPartTyp.Undefined)
                        {
                            // Document and Subdocument entries show no type word, only the number
                            // and title.
                            if (typ != Dratalix.Npa.Doc.DocPartTyp.Document && typ != Dratalix.Npa.Doc.DocPartTyp.Subdocument)
                            {
                                string ss = Dratalix.Npa.Doc.DocPartBase.TypToRusString(typ);
                                res.AppendFormat("{0} ", ss ?? "?");
                            }
                            if (m.Number != null)
                                res.AppendFormat("{0}. ", m.Number);
                            if (m.HtmlTitle != null)
                                Dratalix.Util.MiscHelper.CorrectHtmlValue(res, m.HtmlTitle, false, false);
                        }
                        else
                            Dratalix.Util.MiscHelper.CorrectHtmlValue(res, m.ToString(), false, false);
                        res.Append("</a></LI>");
                    }
                    // Closes lists still open after the last entry.
                    for (; level > 0; level--)
                    {
                        res.Append("\r\n</UL>");
                    }
                    res.Append("\r\n<br/></div><br/><br/>");
                }
            }
            if (Documents.Count == 0)
                return;
            res.Append("<div>");
            if (Documents.Count == 1)
            {
                Documents[0].GenerateHtml(res, pars);
                res.Append("</div>");
                return;
            }
            // Documents after the first are preceded by a horizontal rule. Each one is headed with
            // its source format in lower case and its file name.
            foreach (GoodDocument d in Documents)
            {
                if (d != Documents[0])
                    res.Append("\r\n\r\n<hr/>");
                res.AppendFormat("<h1>Файл {0}: ", d.UDoc == null ? "?" : d.UDoc.SourceFormat.ToString().ToLower());
                Dratalix.Util.MiscHelper.CorrectHtmlValue(res, Path.GetFileName(d.FileName ?? "?"), false, false);
                res.Append("</h1>\r\n");
                d.GenerateHtml(res, pars);
            }
            res.Append("\r\n</div>");
        }

        /// <summary>
        /// Walks up from it to the first UnitextDocument ancestor and returns the set document
        /// holding that same instance. Returns null when there is no such ancestor or no document
        /// matches.
        /// </summary>
        public GoodDocument FindDoc(UnitextItem it)
        {
            UnitextDocument doc = null;
            for (UnitextItem ii = it; ii != null; ii = ii.Parent)
            {
                if ((doc = ii as UnitextDocument) != null)
                    break;
            }
            if (doc == null)
                return null;
            foreach (GoodDocument d in Documents)
            {
                if (d.UDoc == doc)
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Writes a docset element with the first stated total, and an OK/ERROR checksum only when
        /// a total and a positive positions sum both exist. Next come the positions sum, when
        /// positive, and then each position.
        /// </summary>
        public void WriteXml(XmlWriter xml)
        {
            xml.WriteStartElement("docset");
            double pos = CalcTotalPriceByPositions();
            if (TotalPrice.Count > 0)
            {
                xml.WriteElementString("totalprice", NumberHelper.DoubleToString(TotalPrice[0].Value));
                if (pos > 0)
                    xml.WriteElementString("checksum", CheckTotalPrice() ? "OK" : "ERROR");
            }
            if (pos > 0)
                xml.WriteElementString("positionsprice", NumberHelper.DoubleToString(pos));
            foreach (GoodPosition p in Positions)
            {
                p.WriteXml(xml);
            }
            xml.WriteEndElement();
        }
    }

    /// <summary>
    /// Outcome of one input file: name, format, sizes, error text if any, parsed document and plain
    /// text.
    /// </summary>
    public class GoodDocument
    {
        public string FileName;

        public string Format;

        public int FileSize;

        public int TextLength;

        public string ErrMessage;

        public UnitextDocument UDoc;

        public string PlainText;

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2} bytes, {3} text)", FileName ?? "?", Format ?? "?", FileSize, TextLength);
        }

        /// <summary>
        /// Shows any error in a red frame, with the file name when known, then the parsed content
        /// if present; both can appear together.
        /// </summary>
        public void GenerateHtml(StringBuilder res, GetHtmlParams pars)
        {
            if (ErrMessage != null)
            {
                res.AppendFormat("<div style=\"border:2pt solid red\">");
                if (FileName != null)
                {
                    res.Append("<b>Файл '");
                    Dratalix.Util.MiscHelper.CorrectHtmlValue(res, Path.GetFileName(FileName), false, false);
                    res.Append("'</b>: ");
                }
                Dratalix.Util.MiscHelper.CorrectHtmlValue(res, ErrMessage, false, false);
                res.Append("</div>");
            }
            if (UDoc != null && UDoc.Content != null)
                UDoc.Content.GetHtml(res, new Dratalix.Unitext.GetHtmlParam());
        }

        public object Tag;
    }

    public class GetHtmlParams
    {
        /// <summary>
        /// On by default, so GenerateHtml builds the index unless this is turned off.
        /// </summary>
        public bool OutIndex = true;
    }
}
