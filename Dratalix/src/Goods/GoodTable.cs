/*
 * Finds a list of goods inside a parsed table and then renders it. Create first searches the top
 * rows for a header. It sorts each header cell into a column kind using the GoodTableColumn title
 * checks. It then walks the data rows, grouping merged or continuation rows into one GoodTableRow,
 * and sends rows to Rows or to Totals depending on where a total marker was found. After that,
 * _correctPrices and, when ignoreUnknownColumns is set, further pruning compare price columns with
 * counts and with each other to settle their types and VAT flags. CreateSet, ImplantateCells and
 * OutHtml work on the finished object. OutHtml links cells to the ids that ImplantateCells gives
 * to each location it implants.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Util;

using Dratalix.Unitext;

namespace Dratalix.Goods
{
    /// <summary>
    /// Идентифицированная таблица со списком товаров
    /// </summary>
    public class GoodTable
    {
        /// <summary>
        /// The table this object was built from; Create sets it, and CreateSet reads its
        /// MayHasError flag, so it must be non-null before CreateSet is called.
        /// </summary>
        public UnitextTable Source;

        /// <summary>
        /// Returns the column count, the row count and the titles. The builder is never empty once
        /// the size prefix is written, so the separator also goes before the first title: two
        /// columns titled A and B over 3 rows give "2X3: ; A; B".
        /// </summary>
        public override string ToString()
        {
            StringBuilder res = new StringBuilder();
            res.AppendFormat("{0}X{1}: ", Columns.Count, Rows.Count);
            foreach (GoodTableColumn i in Columns)
            {
                if (res.Length > 0)
                    res.Append("; ");
                res.Append(i.Title);
            }
            return res.ToString();
        }

        /// <summary>
        /// A single static processor, shared by every table and every call, that analyses all cell
        /// texts in Create.
        /// </summary>
        static Processor m_Proc = ProcessorService.CreateProcessor();

        /// <summary>
        /// The recognised columns. When ignoreUnknownColumns is false, Create sorts them by
        /// ColumnIndex. The number column is kept here only if some data row has text in it.
        /// </summary>
        public List<GoodTableColumn> Columns = new List<GoodTableColumn>();

        /// <summary>
        /// Goods rows found before the total area starts; Create returns null when this ends up
        /// empty.
        /// </summary>
        public List<GoodTableRow> Rows = new List<GoodTableRow>();

        /// <summary>
        /// Rows found after the total area started. They are rendered and highlighted apart from
        /// Rows and are ignored by CreateSet and price correction.
        /// </summary>
        public List<GoodTableRow> Totals = new List<GoodTableRow>();

        /// <summary>
        /// Turns rows into positions and skips rows whose CreatePosition returns null. The first
        /// accepted position sets a size bar: a later position is dropped when it has more than one
        /// item fewer. For example, if the first has 5 items, a position with 3 items is skipped (5
        /// &gt; 4) and one with 4 is kept. Returns null when nothing is accepted.
        /// </summary>
        public GoodPositionsSet CreateSet()
        {
            GoodPositionsSet res = new GoodPositionsSet() { MayBeError = Source.MayHasError };
            foreach (GoodTableRow r in Rows)
            {
                GoodPosition p = r.CreatePosition();
                if (p == null)
                    continue;
                if (res.Positions.Count > 0)
                {
                    if (res.Positions[0].Items.Count > (p.Items.Count + 1))
                        continue;
                }
                res.Positions.Add(p);
            }
            if (res.Positions.Count == 0)
                return null;
            return res;
        }

        /// <summary>
        /// Returns null for tables with fewer than 3 columns or 2 rows, for tables with no
        /// acceptable header (depending on ignoreUnknownColumns), and for tables that yield no
        /// goods row.
        /// </summary>
        public static GoodTable Create(UnitextTable tab, bool ignoreUnknownColumns)
        {
            if (tab.ColsCount < 3 || tab.RowsCount < 2)
                return null;

            int i;

            // Row index that starts as the first data row under the header. During the data walk
            // it becomes the last row taken up by the current position.
            int ii0 = 0;
            GoodTableColumn gtcNumb = null;
            GoodTableColumn gtcName = null;
            GoodTableColumn gtcName2 = null;
            GoodTableColumn gtcGroup = null;
            GoodTableColumn gtcCnt = null;
            GoodTableColumn gtcUnit = null;
            GoodTableColumn gtcManu = null;
            GoodTableColumn gtcPar = null;
            GoodTableColumn gtcOkpd2 = null;
            GoodTableColumn gtcGost = null;
            GoodTableColumn gtcTu = null;
            GoodTableColumn gtcModel = null;
            GoodTableColumn gtcPack = null;
            GoodTableColumn gtcNds = null;
            List<GoodTableColumn> gtcPri = null;
            List<GoodTableColumn> gtcDscs = null;
            // Becomes true only when some candidate header row yields a name or description column
            // plus at least one other recognised kind; the search stops at that row.
            bool hasUnknown = false;
            // Each row except the last is tried as the top of the header. All column variables are
            // reset per try, so only the accepted row's results survive. If no row is accepted,
            // they keep whatever the last try left.
            for (i = 0; i < tab.RowsCount - 1; i++)
            {
                gtcPack = null;
                gtcModel = null;
                gtcTu = null;
                gtcGost = null;
                gtcNds = null;
                gtcPar = null;
                gtcOkpd2 = null;
                gtcManu = null;
                gtcName = null;
                gtcUnit = null;
                gtcCnt = null;
                gtcName2 = null;
                gtcGroup = null;
                gtcNumb = null;
                gtcPri = null;
                gtcDscs = null;
                ii0 = -1;
                // The first-column cell decides whether column 0 is a numbering column for this
                // candidate header.
                UnitextTablecell cell = tab.GetCell(i, 0);
                if (cell == null)
                    continue;
                String txt = _getCellText(cell);
                AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
                // When the first cell reads as a number title, the first non-empty cell below it
                // in column 0 is checked. If that cell starts with '1', its row becomes the first
                // data row; otherwise ii0 stays -1 and is set later.
                if (GoodTableColumn._canBeNumberTitle(ar.FirstToken))
                {
                    gtcNumb = new GoodTableColumn() { Typ = GoodItemType.Number, ColumnIndex = 0, Title = txt };
                    for (int ii = cell.RowEnd + 1; ii < tab.RowsCount; ii++)
                    {
                        String txt1 = _getCellText(tab.GetCell(ii, gtcNumb.ColumnIndex));
                        if (txt1 == null)
                            continue;
                        if (txt1[0] == '1')
                            ii0 = ii;
                        break;
                    }
                }
                else if (ar == null || ar.FirstToken == null)
                {
                    String txt1 = _getCellText(tab.GetCell(i + 1, 0));
                    if (string.IsNullOrEmpty(txt1) || txt1[0] != '1')
                        continue;
                    else
                        gtcNumb = new GoodTableColumn() { Typ = GoodItemType.Number, ColumnIndex = 0, Title = txt };
                }
                // By default the header is the single row i, with data from i + 1.
                if (ii0 < 0)
                    ii0 = i + 1;
                // Scans every header row. The bound ii0 can grow inside the loop: a header cell
                // spanning rows 0–1 sets ii0 to 2, so row 1 is scanned as well.
                for (int ii = i; ii < ii0; ii++)
                {
                    for (int jj = 0; jj < tab.ColsCount; jj++)
                    {
                        cell = tab.GetCell(ii, jj);
                        if (cell == null)
                            continue;
                        if (cell.RowEnd + 1 > ii0)
                            ii0 = cell.RowEnd + 1;
                        // Positions covered by a merged cell that starts further left or higher up
                        // are skipped, so each merged cell is classified once.
                        if (cell.ColBegin < jj || cell.RowBegin < ii || cell.ColBegin < jj)
                            continue;
                        txt = _getCellText(cell);
                        if (txt == null)
                            continue;
                        // Texts longer than 400 characters are not treated as column titles.
                        if (txt.Length > 400)
                            continue;
                        ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
                        if (ar == null || ar.FirstToken == null)
                            continue;
                        if (GoodTableColumn._canBeNumberTitle(ar.FirstToken))
                            continue;
                        // A column that already holds the name is not classified again.
                        if (gtcName != null && gtcName.ColumnIndex == jj)
                            continue;

                        // The checks are tried in this fixed order, so a title accepted by several
                        // checks gets the first matching kind. The first title accepted by
                        // _canBeNameTitle2 fills gtcName2 and the second fills gtcName; the
                        // _canBeNameTitle branch fills them the other way round.
                        if (GoodTableColumn._canBeNameTitle2(ar.FirstToken))
                        {
                            if (gtcName2 == null)
                                gtcName2 = new GoodTableColumn() { Typ = GoodItemType.Name, ColumnIndex = jj, Title = txt };
                            else if (gtcName == null)
                                gtcName = new GoodTableColumn() { Typ = GoodItemType.Name, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeNameTitle(ar.FirstToken))
                        {
                            if (gtcName == null)
                                gtcName = new GoodTableColumn() { Typ = GoodItemType.Name, ColumnIndex = jj, Title = txt };
                            else if (gtcName2 == null)
                                gtcName2 = new GoodTableColumn() { Typ = GoodItemType.Chars, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeDscTitle(ar.FirstToken))
                        {
                            // Every description-like title is collected, so a table can have
                            // several description columns.
                            if (gtcDscs == null)
                                gtcDscs = new List<GoodTableColumn>();
                            gtcDscs.Add(new GoodTableColumn() { Typ = GoodItemType.Chars, ColumnIndex = jj, Title = txt });
                        }
                        else if (GoodTableColumn._canBeCountTitle(ar.FirstToken))
                        {
                            // Only the first count title is used. When its header cell spans
                            // several columns, the column moves to the cell's last column if the
                            // cell just below that column passes _checkTotal.
                            if (gtcCnt == null)
                            {
                                gtcCnt = new GoodTableColumn() { Typ = GoodItemType.Count, ColumnIndex = jj, Title = txt };
                                gtcCnt.Parse();
                                if (cell.ColEnd > cell.ColBegin)
                                {
                                    UnitextTablecell tmpCell = tab.GetCell(cell.RowEnd + 1, cell.ColEnd);
                                    String tmpTxt = _getCellText(tmpCell);
                                    if (_checkTotal(tmpTxt))
                                        gtcCnt.ColumnIndex = cell.ColEnd;
                                }
                            }
                        }
                        else if (GoodTableColumn._canBeUnitTitle(ar.FirstToken))
                        {
                            if (gtcUnit == null)
                                gtcUnit = new GoodTableColumn() { Typ = GoodItemType.Unit, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeGroupTitle(ar.FirstToken))
                        {
                            if (gtcGroup == null)
                                gtcGroup = new GoodTableColumn() { Typ = GoodItemType.Group, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeManufactor(ar.FirstToken))
                        {
                            if (gtcManu == null)
                                gtcManu = new GoodTableColumn() { Typ = GoodItemType.Manufactor, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeParamValue(ar.FirstToken))
                        {
                            if (gtcPar == null)
                                gtcPar = new GoodTableColumn() { Typ = GoodItemType.Chars, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeOkpd2(ar.FirstToken))
                        {
                            if (gtcOkpd2 == null)
                                gtcOkpd2 = new GoodTableColumn() { Typ = GoodItemType.Okpd, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeGost(ar.FirstToken))
                        {
                            if (gtcGost == null)
                                gtcGost = new GoodTableColumn() { Typ = GoodItemType.Gost, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeTu(ar.FirstToken))
                        {
                            if (gtcTu == null)
                                gtcTu = new GoodTableColumn() { Typ = GoodItemType.Tu, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeModel(ar.FirstToken))
                        {
                            if (gtcModel == null)
                                gtcModel = new GoodTableColumn() { Typ = GoodItemType.Model, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBePacking(ar.FirstToken))
                        {
                            if (gtcPack == null)
                                gtcPack = new GoodTableColumn() { Typ = GoodItemType.Packing, ColumnIndex = jj, Title = txt };
                        }
                        else if (GoodTableColumn._canBeNdsTitle(ar.FirstToken))
                        {
                            if (gtcNds == null)
                            {
                                gtcNds = new GoodTableColumn() { Typ = GoodItemType.Nds, ColumnIndex = jj, Title = txt };
                                gtcNds.Parse();
                            }
                        }
                        else
                        {
                            // Any title not caught by an earlier check may still be a price;
                            // _canBePriceTitle returns the price kind or Undefined.
                            GoodItemType ty = GoodTableColumn._canBePriceTitle(ar.FirstToken);
                            if (ty != GoodItemType.Undefined)
                            {
                                // With ignoreUnknownColumns, price titles seen before any name or
                                // description column are ignored.
                                if (gtcName == null && gtcName2 == null && gtcDscs == null && ignoreUnknownColumns)
                                    continue;
                                if (gtcPri == null)
                                    gtcPri = new List<GoodTableColumn>();
                                GoodTableColumn g = new GoodTableColumn() { Typ = ty, ColumnIndex = jj, Title = txt };
                                g.Parse();
                                // Coef ranks price columns for the pruning near the end of Create:
                                // unit prices get 1, total prices 3, and other kinds keep whatever
                                // Parse left.
                                if (ty == GoodItemType.Unitprice)
                                    g.Coef = 1;
                                else if (ty == GoodItemType.Totalprice)
                                    g.Coef = 3;
                                // When the first price column is a plain Price titled "ЦЕНА…", a
                                // later unit-price column titled "СТОИМОСТЬ…" is retyped as a
                                // total price.
                                if (g.Typ == GoodItemType.Unitprice && gtcPri.Count > 0 && gtcPri[0].Typ == GoodItemType.Price && gtcPri[0].Title.StartsWith("ЦЕНА", StringComparison.OrdinalIgnoreCase) && g.Title.StartsWith("СТОИМОСТЬ", StringComparison.OrdinalIgnoreCase))
                                    g.Typ = GoodItemType.Totalprice;
                                gtcPri.Add(g);
                            }
                            else if (ii0 == (i + 1) && cell.ColBegin < cell.ColEnd)
                            {
                                txt = _getCellText(tab.GetCell(ii + 1, jj));
                                if (txt == null)
                                    continue;
                                if (txt.Length > 300)
                                    continue;
                                ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
                                if (ar == null || ar.FirstToken == null)
                                    continue;
                                if (gtcCnt == null && GoodTableColumn._canBeCountTitle(ar.FirstToken))
                                    ii0 = i + 2;
                                else if (gtcPri == null && GoodTableColumn._canBePriceTitle(ar.FirstToken) > GoodItemType.Undefined)
                                    ii0 = i + 2;
                                else if (gtcUnit == null && GoodTableColumn._canBeUnitTitle(ar.FirstToken))
                                    ii0 = i + 2;
                            }
                        }
                    }
                }
                // A lone second name becomes the name.
                if (gtcName == null && gtcName2 != null)
                {
                    gtcName = gtcName2;
                    gtcName2 = null;
                }
                // A second name left over becomes the only description column.
                if (gtcDscs == null && gtcName2 != null)
                {
                    gtcDscs = new List<GoodTableColumn>();
                    gtcDscs.Add(gtcName2);
                    gtcName2 = null;
                }
                // The parameter-value column is kept only as an extra description; if there are no
                // descriptions it is not added anywhere.
                if (gtcDscs != null && gtcPar != null)
                    gtcDscs.Add(gtcPar);
                // A header is accepted only with a name or description column and at least one of
                // the listed other kinds. NDS and group titles alone do not count.
                if ((gtcName == null && gtcDscs == null))
                    continue;
                if ((gtcPri == null && gtcCnt == null && gtcManu == null && gtcUnit == null && gtcOkpd2 == null && gtcGost == null && gtcTu == null && gtcModel == null && gtcPack == null))
                    continue;
                hasUnknown = true;
                break;
            }
            GoodTable res = new GoodTable() { Source = tab };
            // The number column is kept only if some row from ii0 down has text in it. Otherwise
            // gtcNumb becomes null and rows are numbered from their name text.
            if (gtcNumb != null)
            {
                for (i = ii0; i < tab.RowsCount; i++)
                {
                    String txt = _getCellText(tab.GetCell(i, gtcNumb.ColumnIndex));
                    if (string.IsNullOrEmpty(txt))
                        continue;
                    res.Columns.Add(gtcNumb);
                    break;
                }
                if (i >= tab.RowsCount)
                    gtcNumb = null;
            }
            // Counts the recognised columns apart from name and number. Without an accepted
            // header, at least 2 are needed.
            int count = 0;
            if (gtcName != null)
                res.Columns.Add(gtcName);
            if (gtcName2 != null)
            {
                res.Columns.Add(gtcName2);
                count++;
            }
            if (gtcDscs != null)
            {
                res.Columns.AddRange(gtcDscs);
                count += gtcDscs.Count;
            }
            if (gtcCnt != null)
            {
                res.Columns.Add(gtcCnt);
                count++;
            }
            if (gtcUnit != null)
            {
                res.Columns.Add(gtcUnit);
                count++;
            }
            if (gtcManu != null)
            {
                res.Columns.Add(gtcManu);
                count++;
            }
            if (gtcOkpd2 != null)
            {
                res.Columns.Add(gtcOkpd2);
                count++;
            }
            if (gtcPri != null)
            {
                res.Columns.AddRange(gtcPri);
                count += gtcPri.Count;
            }
            if (gtcGost != null)
            {
                res.Columns.Add(gtcGost);
                count++;
            }
            if (gtcTu != null)
            {
                res.Columns.Add(gtcTu);
                count++;
            }
            if (gtcModel != null)
            {
                res.Columns.Add(gtcModel);
                count++;
            }
            if (gtcPack != null)
            {
                res.Columns.Add(gtcPack);
                count++;
            }
            if (gtcNds != null)
            {
                res.Columns.Add(gtcNds);
                count++;
            }
            GoodTableColumn gtcMax = null;
            // With ignoreUnknownColumns, only an accepted header is enough. Without it, untyped
            // columns are added and the columns are sorted.
            if (ignoreUnknownColumns)
            {
                if (!hasUnknown)
                    return null;
            }
            else if (!ignoreUnknownColumns)
            {
                if (!hasUnknown)
                {
                    if (count < 2)
                        return null;
                }
                // ColumnIndex values of the columns already taken, used to find the table columns
                // still free.
                List<int> col = new List<int>();
                foreach (GoodTableColumn t in res.Columns)
                {
                    col.Add(t.ColumnIndex);
                }
                for (int j = 0; j < tab.ColsCount; j++)
                {
                    if (col.IndexOf(j) < 0)
                    {
                        int nn = 0;
                        int nn1 = 0;
                        for (int ii = ii0; ii < tab.RowsCount; ii++)
                        {
                            UnitextTablecell cel = tab.GetCell(ii, j);
                            String txt = _getCellText(cel);
                            if (txt == null)
                                nn1++;
                            else
                                nn++;
                        }
                        // A free column gets an untyped entry only if its data rows have at most
                        // four filled cells and no more filled than empty cells. For example, 10
                        // data rows with 3 filled pass; with 5 filled they do not.
                        if (nn > 4 || nn > nn1)
                            continue;

                        // The title is the nearest non-empty header text above the data. Bare
                        // integers such as "3" and short labels such as "3." are skipped; if
                        // nothing remains, no column is added.
                        for (int kk = ii0 - 1; kk >= 0; kk--)
                        {
                            UnitextTablecell txt0 = tab.GetCell(kk, j);
                            String txt1 = _getCellText(txt0);
                            if (string.IsNullOrEmpty(txt1))
                                continue;
                            if (char.IsDigit(txt1[0]))
                            {
                                int valInt;
                                if (int.TryParse(txt1, out valInt))
                                    continue;
                                if (txt1.EndsWith(".") && txt1.Length < 3)
                                    continue;
                            }

                            GoodTableColumn t = new GoodTableColumn() { Title = txt1, ColumnIndex = j };
                            res.Columns.Add(t);
                            break;
                        }
                    }
                }
                // Bubble sort by ColumnIndex; Columns.Count passes of adjacent swaps are enough to
                // order the list fully.
                for (int jj = 0; jj < res.Columns.Count; jj++)
                {
                    for (int kk = 0; kk < res.Columns.Count - 1; kk++)
                    {
                        if (res.Columns[kk].ColumnIndex > res.Columns[kk + 1].ColumnIndex)
                        {
                            GoodTableColumn tmp = res.Columns[kk];
                            res.Columns[kk] = res.Columns[kk + 1];
                            res.Columns[kk + 1] = tmp;
                        }
                    }
                }
                // The first non-number column after sorting. It is the name fallback when gtcName2
                // is null, and it can stop description gathering.
                if (res.Columns[0].Typ != GoodItemType.Number)
                    gtcMax = res.Columns[0];
                else if (res.Columns.Count > 1)
                    gtcMax = res.Columns[1];
            }
            // Scans upward from the bottom to the row after ii0 and overwrites totLev at each row
            // with a total cell. It ends on the highest such row: totals at rows 20 and 22 give
            // 20. The value stays -1 if there are none.
            int totLev = -1;
            for (i = tab.RowsCount - 1; i > ii0; i--)
            {
                for (int j = 0; j < tab.ColsCount; j++)
                {
                    UnitextTablecell cell = tab.GetCell(i, j);
                    if (cell == null)
                        continue;
                    String txt = _getCellText(cell);
                    if (txt == null)
                        continue;
                    if (_checkTotal(txt))
                        totLev = i;
                }
            }
            // Once row i reaches totLev, every later row goes to Totals.
            bool isTotalStarted = false;
            for (i = ii0; i < tab.RowsCount; i++)
            {
                if (totLev > 0 && i >= totLev)
                    isTotalStarted = true;

                // Before the first goods row, rows whose non-empty cells all start with a digit
                // are skipped, such as a "1 2 3 4" column-numbering line. Fully empty rows are
                // skipped too. The first cell starting with a non-digit ends the check and the row
                // is used as data.
                if (res.Rows.Count == 0)
                {
                    int j;
                    for (j = 0; j < tab.ColsCount; j++)
                    {
                        String txt = _getCellText(tab.GetCell(i, j));
                        if (string.IsNullOrEmpty(txt))
                            continue;
                        if (!char.IsDigit(txt[0]))
                            break;
                        if (txt == "2" || txt == "1")
                            continue;
                    }
                    if (j >= tab.ColsCount)
                    {
                        ii0 = i;
                        continue;
                    }
                }

                // From here on, ii0 marks the last row that belongs to the current position.
                ii0 = i;
                GoodTableRow r = new GoodTableRow();
                r.Number = null;
                UnitextTablecell cellN = null;
                // With a number column, a number cell spanning several rows extends the position
                // unless it reaches past totLev. Rows whose number cell is empty, longer than 20
                // characters, or not starting with a number token are skipped.
                if (gtcNumb != null && !isTotalStarted)
                {
                    cellN = tab.GetCell(i, gtcNumb.ColumnIndex);
                    if (cellN != null && cellN.RowEnd > ii0)
                    {
                        if (totLev > 0 && cellN.RowEnd > totLev)
                        {
                        }
                        else
                            ii0 = cellN.RowEnd;
                    }
                    String txtN = _getCellText(cellN);
                    if (txtN == null || txtN.Length > 20)
                        continue;
                    AnalysisResult arN = m_Proc.Process(new SourceOfAnalysis(txtN), null, null);
                    if (arN == null || arN.FirstToken == null)
                        continue;
                    if (!(arN.FirstToken is NumberToken))
                        continue;
                    // The number is the first number token, extended by adjacent ".N" pairs with
                    // no whitespace. "1.2.3" gives "1.2.3", and "1. Bolt" gives "1" because
                    // whitespace follows the dot.
                    r.Number = arN.FirstToken.GetSourceText();
                    for (Token t = arN.FirstToken.Next; t != null; )
                    {
                        if (t.IsWhitespaceBefore || t.IsWhitespaceAfter || t.Next == null)
                            break;
                        if (t.IsChar('.') && t.Next is NumberToken)
                        {
                            r.Number = new MetaToken(arN.FirstToken, t.Next).GetSourceText();
                            t = t.Next.Next;
                        }
                        else
                            break;
                    }
                }
                // Two passes: the first reads the name column, the second reads gtcName2 or,
                // failing that, gtcMax.
                int jj;
                for (jj = 0; jj < 2; jj++)
                {
                    GoodTableColumn g = (jj == 0 ? gtcName : gtcName2 ?? gtcMax);
                    if (g != null)
                    {
                        UnitextTablecell cell = tab.GetCell(i, g.ColumnIndex);
                        // Only without a number column does the name cell set the row span. ii0
                        // becomes its RowEnd whether or not it passes totLev.
                        if (gtcNumb != null)
                        {
                        }
                        else if (cell != null && cell.RowEnd > ii0)
                        {
                            ii0 = cell.RowEnd;
                            if (totLev > 0 && cell.RowEnd > totLev)
                            {
                            }
                            else
                                ii0 = cell.RowEnd;
                        }
                        String txt = _getCellText(cell);
                        if (txt == null)
                            continue;
                        // The cell is added before the filters below, so it stays in the row even
                        // when the rest of the pass is skipped.
                        GoodTableCell cel = r.AddCell(g, txt, cell.Content);
                        string tmp = txt.ToUpper();
                        // Texts containing the listed uppercase fragments, or numberless rows in
                        // ignoreUnknownColumns mode, are analysed again. If the text starts with
                        // an organisation or person referent, this pass stops without numbering
                        // the row.
                        if (tmp.Contains("ПОЛИКЛИНИК") || tmp.Contains("БОЛЬНИЦ") || tmp.Contains("ОТДЕЛЕНИ") || (r.Number == null && ignoreUnknownColumns))
                        {
                            AnalysisResult org = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
                            if (org != null && org.FirstToken is ReferentToken && ((org.FirstToken.GetReferent() is Dratalix.Ner.Org.OrganizationReferent || org.FirstToken.GetReferent() is Dratalix.Ner.Person.PersonReferent)))
                                continue;
                        }

                        // Rows without a number get one here, unless they read as a total or start
                        // with "ПОСТАВКА". In that case ignoreUnknownColumns mode abandons the
                        // row, and otherwise the total area starts.
                        if (r.Number == null)
                        {
                            if (_checkTotal(txt) || txt.StartsWith("ПОСТАВКА", StringComparison.OrdinalIgnoreCase))
                            {
                                if (ignoreUnknownColumns)
                                    break;
                                isTotalStarted = true;
                            }
                            if (!isTotalStarted)
                            {
                                // A numberless row after the first must have a name cell with
                                // exactly the same column span as the cell above; otherwise it
                                // stays unnumbered and is dropped.
                                if (res.Rows.Count > 0)
                                {
                                    UnitextTablecell c1 = tab.GetCell(i - 1, g.ColumnIndex);
                                    if (c1 == null || c1.ColBegin != cell.ColBegin || c1.ColEnd != cell.ColEnd)
                                        break;
                                }
                                AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(txt), null, null);
                                if (ar == null || ar.FirstToken == null)
                                    continue;
                                // Text not starting with a number gets the next sequential number,
                                // Rows.Count + 1.
                                if (!(ar.FirstToken is NumberToken))
                                    r.Number = (res.Rows.Count + 1).ToString();
                                else
                                {
                                    // Leading numbers are taken as the row number only if they
                                    // continue the sequence. With 2 rows so far, "3. Bolt" gives
                                    // number "3" and the text is cut to "Bolt". "7 Bolt" fails the
                                    // check and gets "3" with the text unchanged. A number above
                                    // Rows.Count × 10 counts as part of the name, so on the first
                                    // row any positive leading number gives "1".
                                    for (Token t = ar.FirstToken; t != null; t = t.Next)
                                    {
                                        if (t is NumberToken && (t as NumberToken).IntValue != null)
                                        {
                                            if ((t as NumberToken).IntValue > (res.Rows.Count * 10))
                                            {
                                                r.Number = (res.Rows.Count + 1).ToString();
                                                break;
                                            }
                                            if (r.Number == null)
                                            {
                                                if ((t as NumberToken).IntValue - 1 == res.Rows.Count)
                                                    r.Number = t.GetSourceText();
                                                else
                                                    break;
                                            }
                                            else
                                                r.Number = string.Format("{0}.{1}", r.Number, t.GetSourceText());
                                        }
                                        else
                                        {
                                            // A dot followed by a number stops the walk. A lone
                                            // dot is stepped over so that the cut text starts
                                            // after it.
                                            if (t.IsChar('.') && t.Next is NumberToken)
                                                break;
                                            if (t.IsChar('.'))
                                                t = t.Next;
                                            if (t != null)
                                                cel.Text = txt.Substring(t.BeginChar);
                                            break;
                                        }
                                    }
                                    if (r.Number == null)
                                        r.Number = (res.Rows.Count + 1).ToString();
                                }
                            }
                        }
                    }
                }
                // Numberless rows are dropped unless the total area has started.
                if (r.Number == null && !isTotalStarted)
                    continue;
                // Following rows with an empty number cell belong to this position: with item 1 on
                // row 5 and rows 6–7 empty there, ii0 becomes 7. Absorption stops at totLev.
                if (gtcNumb != null)
                {
                    for (int j = ii0 + 1; j < tab.RowsCount; j++)
                    {
                        if (totLev > 0 && j >= totLev)
                            break;

                        if (_getCellText(tab.GetCell(j, gtcNumb.ColumnIndex)) != null)
                            break;
                        ii0 = j;
                    }
                }
                // Joins the description block for the position's rows into one cell. The text of
                // the first description column is taken from the first row that has it. Texts from
                // every table column after it, up to the rightmost description column, are
                // appended with " \r\n " separators. Rows with an empty first description cell add
                // nothing, and a total text ends the gathering.
                if (gtcDscs != null)
                {
                    GoodTableCell last = null;
                    int indFrom = gtcDscs[0].ColumnIndex;
                    int indTo = gtcDscs[0].ColumnIndex;
                    foreach (GoodTableColumn d in gtcDscs)
                    {
                        if (d.ColumnIndex > indTo)
                            indTo = d.ColumnIndex;
                    }
                    for (int rr = i; rr <= ii0; rr++)
                    {
                        // Nothing is gathered when the fallback column gtcMax is the rightmost
                        // description column.
                        if (gtcMax != null && gtcMax.ColumnIndex == indTo)
                            break;

                        UnitextTablecell cell = tab.GetCell(rr, gtcDscs[0].ColumnIndex);
                        String txt = _getCellText(cell);
                        if (txt == null)
                            continue;
                        if (_checkTotal(txt))
                            break;
                        if (last == null)
                            last = r.AddCell(gtcDscs[0], txt, cell.Content);
                        for (int kk = indFrom + 1; kk <= indTo; kk++)
                        {
                            cell = tab.GetCell(rr, kk);
                            txt = _getCellText(cell);
                            if (txt == null)
                                continue;
                            last.Locs.Add(cell.Content);
                            last.Text = string.Format("{0} \r\n {1}", last.Text, txt);
                        }
                    }
                }
                // Every other column still without a cell takes the first non-empty text among the
                // position's rows. In ignoreUnknownColumns mode, untyped, name and characteristic
                // columns are left out.
                for (jj = 0; jj < res.Columns.Count; jj++)
                {
                    GoodTableColumn g = res.Columns[jj];
                    if (g.Typ == GoodItemType.Number)
                        continue;
                    if (r.GetCell(g) != null)
                        continue;

                    if (ignoreUnknownColumns && (g.Typ == GoodItemType.Undefined || g.Typ == GoodItemType.Name || g.Typ == GoodItemType.Chars || g.Typ == GoodItemType.Number))
                        continue;
                    for (int ii = i; ii <= ii0; ii++)
                    {
                        UnitextTablecell cell = tab.GetCell(ii, g.ColumnIndex);
                        String txt = _getCellText(cell);
                        if (txt == null)
                            continue;
                        r.AddCell(g, txt, cell.Content);
                        break;
                    }
                }
                // A row with no cells is not kept anywhere.
                if (r.Cells.Count > 0)
                {
                    if (isTotalStarted)
                        res.Totals.Add(r);
                    else
                        res.Rows.Add(r);
                }
                // Jumps to the last consumed row; the loop increment then moves on to the row
                // after it.
                if (ii0 > i)
                    i = ii0;
            }
            if (res.Rows.Count == 0)
                return null;

            // Price correction runs in both modes; without ignoreUnknownColumns the result is
            // returned right after it.
            res._correctPrices();
            if (!ignoreUnknownColumns)
                return res;

            // Walks the price columns from last to first, so that RemoveAt does not shift entries
            // not yet visited. A column is retyped Undefined and dropped from gtcPri, while
            // staying in Columns, when the first row has no cell for it or that cell does not
            // parse into any unit-price value.
            if (gtcPri != null && gtcPri.Count > 1 && ignoreUnknownColumns)
            {
                for (int ii = gtcPri.Count - 1; ii >= 0; ii--)
                {
                    GoodItem ges = null;
                    foreach (GoodTableCell c in res.Rows[0].Cells)
                    {
                        if (c.Column == gtcPri[ii])
                        {
                            ges = new GoodItem() { Typ = GoodItemType.Unitprice, SourceText = c.Text };
                            break;
                        }
                    }
                    if (ges == null)
                    {
                        gtcPri[ii].Typ = GoodItemType.Undefined;
                        gtcPri.RemoveAt(ii);
                        continue;
                    }
                    else
                    {
                        Internal.RecordHelper.Process(ges, null, null);
                        if (ges.Molecule.Count == 0)
                        {
                            gtcPri[ii].Typ = GoodItemType.Undefined;
                            gtcPri.RemoveAt(ii);
                            continue;
                        }
                    }
                }
            }
            // For up to the first four rows, reads the first parsable count value and stores
            // parsed unit-price values in RealValue. A row without a position records count 0.
            if ((gtcPri != null && gtcCnt != null && gtcPri.Count > 1 && ignoreUnknownColumns))
            {
                List<double> counts = new List<double>();
                for (int ii = 0; ii < res.Rows.Count && ii < 4; ii++)
                {
                    GoodPosition p = res.Rows[ii].CreatePosition();
                    if (p == null)
                    {
                        counts.Add(0);
                        continue;
                    }
                    double cnt = 0;
                    foreach (GoodItem it in p.Items)
                    {
                        if (it.Typ == GoodItemType.Count)
                        {
                            Internal.RecordHelper.Process(it, null, null);
                            if (it.Molecule.Count > 0)
                            {
                                if (MiscHelper.TryParseDouble(it.Molecule[0].Parameter, out cnt))
                                    break;
                            }
                        }
                    }
                    counts.Add(cnt);
                    foreach (GoodTableCell c in res.Rows[ii].Cells)
                    {
                        if (c.Column.Typ == GoodItemType.Unitprice)
                        {
                            GoodItem it = new GoodItem() { SourceText = c.Text, Typ = GoodItemType.Unitprice };
                            Internal.RecordHelper.Process(it, null, null);
                            if (it.Molecule.Count > 0)
                            {
                                double v;
                                if (MiscHelper.TryParseDouble(it.Molecule[0].Parameter, out v))
                                    c.RealValue = v;
                            }
                        }
                    }
                }
                // Compares each pair of price columns, but only when the first row has a positive
                // count. Each sampled row with a count of at least 2 votes +1 when unit × count
                // matches the other column within 3%, and −1 otherwise. For example, unit 100 ×
                // count 5 against 500 gives +1, while against 480 the 4.2% gap gives −1. A
                // positive total retypes the second column as Totalprice and removes it; jj--
                // keeps the next column from being skipped.
                if (counts.Count > 0 && counts[0] > 0)
                {
                    for (int ii = 0; ii < gtcPri.Count - 1; ii++)
                    {
                        for (int jj = ii + 1; jj < gtcPri.Count; jj++)
                        {
                            int d = 0;
                            for (int kk = 0; kk < res.Rows.Count && kk < 4; kk++)
                            {
                                if (counts[kk] < 2)
                                    continue;
                                GoodTableCell c1 = res.Rows[kk].GetCell(gtcPri[ii]);
                                GoodTableCell c2 = res.Rows[kk].GetCell(gtcPri[jj]);
                                if (c1 == null || c1.RealValue == 0 || c2 == null || c2.RealValue == 0)
                                    continue;
                                double v = c1.RealValue * counts[kk] - c2.RealValue;
                                if (v < 0)
                                    v = -v;
                                v /= c2.RealValue;
                                if (v < 0.03)
                                    d++;
                                else
                                    d--;
                            }
                            if (d > 0)
                            {
                                gtcPri[jj].Typ = GoodItemType.Totalprice;
                                gtcPri.RemoveAt(jj);
                                jj--;
                            }
                        }
                    }
                }
            }
            // A total-price column that directly follows a unit-price column at the end of the
            // list is removed but keeps its type. Any remaining column whose Coef is below the
            // highest Coef becomes Undefined.
            if (gtcPri != null && gtcPri.Count > 1)
            {
                if (gtcPri[gtcPri.Count - 1].Typ == GoodItemType.Totalprice && gtcPri[gtcPri.Count - 2].Typ == GoodItemType.Unitprice)
                    gtcPri.RemoveAt(gtcPri.Count - 1);
                int max = 0;
                foreach (GoodTableColumn p in gtcPri)
                {
                    if (p.Coef > max)
                        max = p.Coef;
                }
                for (int ii = gtcPri.Count - 1; ii >= 0; ii--)
                {
                    if (gtcPri[ii].Coef < max)
                    {
                        gtcPri[ii].Typ = GoodItemType.Undefined;
                        gtcPri.RemoveAt(ii);
                    }
                }
            }
            // When several price columns still remain, only the last one keeps its type.
            if (gtcPri != null && gtcPri.Count > 1)
            {
                for (int ii = 0; ii < gtcPri.Count - 1; ii++)
                {
                    gtcPri[ii].Typ = GoodItemType.Undefined;
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the trimmed and normalised plain text of a cell, or null for a missing cell,
        /// missing content or empty result. Callers therefore treat null as empty and can index
        /// txt[0] on any non-null text.
        /// </summary>
        static String _getCellText(UnitextTablecell cel)
        {
            if (cel == null || cel.Content == null)
                return null;
            String txt = (cel.Content.GetPlaintextString() ?? "").Trim();
            txt = Internal.RecordHelper._correctText(txt);
            if (string.IsNullOrEmpty(txt))
                return null;
            return txt;
        }

        /// <summary>
        /// Collects one value per row for a column, in row order. Returns null as soon as a row has
        /// no cell for it or a value of zero or less, so any two non-null results line up row by
        /// row.
        /// </summary>
        List<double> _getAllColVals(GoodTableColumn col)
        {
            List<double> res = new List<double>();
            foreach (GoodTableRow r in Rows)
            {
                GoodTableCell c = r.GetCell(col);
                if (c == null)
                    return null;
                if (c.RealValue <= 0)
                    return null;
                res.Add(c.RealValue);
            }
            return res;
        }

        /// <summary>
        /// Reclassifies plain Price columns against the unit-price and total-price columns in
        /// Columns order. The first decisive match ends the search for that Price column. A
        /// comparison column without a full set of values also ends it.
        /// </summary>
        void _correctPrices()
        {
            // Counts come from the first Count column only, and stay null if any row lacks a
            // positive count.
            List<double> cnts = null;
            foreach (GoodTableColumn c in Columns)
            {
                if (c.Typ == GoodItemType.Count)
                {
                    cnts = _getAllColVals(c);
                    break;
                }
            }
            foreach (GoodTableColumn c in Columns)
            {
                if (c.Typ == GoodItemType.Price)
                {
                    List<double> prs = _getAllColVals(c);
                    if (prs == null)
                        continue;
                    foreach (GoodTableColumn cc in Columns)
                    {
                        if (cc.Typ == GoodItemType.Unitprice)
                        {
                            List<double> uns = _getAllColVals(cc);
                            if (uns == null)
                                break;
                            int i;
                            // When price ≈ unit × count within 1 on every row, the Price column is
                            // a total. For example, unit 10, count 3 and price 30.5 match. An
                            // unset HasNds is copied from the unit column.
                            if (cnts != null)
                            {
                                for (i = 0; i < prs.Count; i++)
                                {
                                    if (Math.Abs(prs[i] - uns[i] * cnts[i]) > 1)
                                        break;
                                }
                                if (i >= prs.Count)
                                {
                                    c.Typ = GoodItemType.Totalprice;
                                    if (c.HasNds == 0)
                                        c.HasNds = cc.HasNds;
                                    break;
                                }
                            }
                            // Otherwise, if the VAT percentage from GoodService.CalcNdsPercent is
                            // positive on every row and the same single value between 18 and 49,
                            // the pair differs by VAT. HasNds marks which column OutHtml labels as
                            // with VAT (1) and which as without (−1). The second check below tries
                            // the pair the other way round.
                            List<int> ndss = new List<int>();
                            for (i = 0; i < prs.Count; i++)
                            {
                                int nds = (int)GoodService.CalcNdsPercent(prs[i], uns[i]);
                                if (nds <= 0)
                                    break;
                                if (!ndss.Contains(nds))
                                    ndss.Add(nds);
                            }
                            if (i >= prs.Count && ndss.Count == 1 && ndss[0] >= 18 && ndss[0] < 50)
                            {
                                c.Typ = GoodItemType.Unitprice;
                                c.HasNds = -1;
                                cc.HasNds = 1;
                                break;
                            }
                            ndss.Clear();
                            for (i = 0; i < prs.Count; i++)
                            {
                                int nds = (int)GoodService.CalcNdsPercent(uns[i], prs[i]);
                                if (nds <= 0)
                                    break;
                                if (!ndss.Contains(nds))
                                    ndss.Add(nds);
                            }
                            if (i >= prs.Count && ndss.Count == 1 && ndss[0] >= 18 && ndss[0] < 50)
                            {
                                c.Typ = GoodItemType.Unitprice;
                                c.HasNds = 1;
                                cc.HasNds = -1;
                                break;
                            }
                        }
                        else if (cc.Typ == GoodItemType.Totalprice)
                        {
                            List<double> uns = _getAllColVals(cc);
                            if (uns == null)
                                break;

                            // When price × count ≈ total within 1 on every row, the Price column
                            // is a unit price.
                            if (cnts != null)
                            {
                                int i;
                                for (i = 0; i < prs.Count; i++)
                                {
                                    if (Math.Abs(prs[i] * cnts[i] - uns[i]) > 1)
                                        break;
                                }
                                if (i >= prs.Count)
                                {
                                    c.Typ = GoodItemType.Unitprice;
                                    if (c.HasNds == 0)
                                        c.HasNds = cc.HasNds;
                                    break;
                                }
                            }
                            List<int> ndss = new List<int>();
                            int i1;
                            for (i1 = 0; i1 < prs.Count; i1++)
                            {
                                int nds = (int)GoodService.CalcNdsPercent(prs[i1], uns[i1]);
                                if (nds <= 0)
                                    break;
                                if (!ndss.Contains(nds))
                                    ndss.Add(nds);
                            }
                            // Two distinct percentages one apart, such as 19 and 20, are merged by
                            // dropping the first. The lower limit here is 17, against 18 in the
                            // reverse check.
                            if (ndss.Count > 1 && Math.Abs(ndss[0] - ndss[1]) == 1)
                                ndss.RemoveAt(0);
                            if (i1 >= prs.Count && ndss.Count == 1 && ndss[0] >= 17 && ndss[0] < 50)
                            {
                                c.Typ = GoodItemType.Totalprice;
                                c.HasNds = -1;
                                cc.HasNds = 1;
                                break;
                            }
                            ndss.Clear();
                            for (i1 = 0; i1 < prs.Count; i1++)
                            {
                                int nds = (int)GoodService.CalcNdsPercent(uns[i1], prs[i1]);
                                if (nds <= 0)
                                    break;
                                if (!ndss.Contains(nds))
                                    ndss.Add(nds);
                            }
                            if (i1 >= prs.Count && ndss.Count == 1 && ndss[0] >= 18 && ndss[0] < 50)
                            {
                                c.Typ = GoodItemType.Totalprice;
                                c.HasNds = 1;
                                cc.HasNds = -1;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when a total word (ИТОГО, ВСЕГО, СУММА, or ОБЩИЙ/ИТОГОВЫЙ followed by СУММА)
        /// appears before the first token that is longer than one character and not a number. That
        /// first such token is itself tested. So "5. Всего" and "Итого:" pass, but a word followed
        /// by "итого" does not.
        /// </summary>
        static bool _checkTotal(String txt)
        {
            if (string.IsNullOrEmpty(txt))
                return false;
            AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(txt), null, null);
            for (Token t = ar.FirstToken; t != null; t = t.Next)
            {
                if (t.IsValue("ИТОГО", null) || t.IsValue("ВСЕГО", null) || t.IsValue("СУММА", null))
                    return true;
                if ((t.IsValue("ОБЩИЙ", null) || t.IsValue("ИТОГОВЫЙ", null)) && t.Next != null && t.Next.IsValue("СУММА", null))
                    return true;
                if (t.LengthChar != 1 && !(t is NumberToken))
                    break;
            }
            return false;
        }

        /// <summary>
        /// Wraps every recorded location of each row and total cell in a new container over the
        /// same character range. When doc.Implantate returns true, the location is replaced by the
        /// container, whose Id OutHtml uses as the link target.
        /// </summary>
        public void ImplantateCells(UnitextDocument doc, string plainText)
        {
            for (int ii = 0; ii < Rows.Count; ii++)
            {
                foreach (GoodTableCell c in Rows[ii].Cells)
                {
                    if (c.Locs.Count > 0)
                    {
                        for (int jj = 0; jj < c.Locs.Count; jj++)
                        {
                            UnitextItem ci = c.Locs[jj];
                            UnitextContainer co = new UnitextContainer() { BeginChar = ci.BeginChar, EndChar = ci.EndChar };
                            // The id holds the 1-based row and location numbers plus a fresh GUID,
                            // so ids stay distinct.
                            co.Id = string.Format("cell{0}_{1}_{2}", ii + 1, jj + 1, Guid.NewGuid());
                            // Rows alternate backgrounds: the first row (index 0) is light green,
                            // the second light yellow, and so on.
                            co.HtmlStyle = string.Format("background:{0}", ((ii & 1) == 0 ? "lightgreen" : "lightyellow"));
                            if (doc.Implantate(co, plainText))
                                c.Locs[jj] = co;
                        }
                    }
                }
            }
            for (int ii = 0; ii < Totals.Count; ii++)
            {
                foreach (GoodTableCell c in Totals[ii].Cells)
                {
                    if (c.Locs.Count > 0)
                    {
                        for (int jj = 0; jj < c.Locs.Count; jj++)
                        {
                            UnitextItem ci = c.Locs[jj];
                            UnitextContainer co = new UnitextContainer() { BeginChar = ci.BeginChar, EndChar = ci.EndChar };
                            co.Id = string.Format("total{0}_{1}_{2}", ii + 1, jj + 1, Guid.NewGuid());
                            // All total cells share one light blue background, and their ids start
                            // with "total".
                            co.HtmlStyle = string.Format("background:{0}", ("lightblue"));
                            if (doc.Implantate(co, plainText))
                                c.Locs[jj] = co;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes an HTML table. The first header row holds the titles, the second header row holds
        /// each column's type, VAT, percentage, currency and unit, and the body holds Rows followed
        /// by Totals. The number column is never a body column; the leading "№" cell shows each
        /// row's Number instead.
        /// </summary>
        public void OutHtml(StringBuilder res)
        {
            res.Append("<br/>\r\n<table border=\"1pt\"><tr><th>№</th>");
            foreach (GoodTableColumn c in Columns)
            {
                if (c.Typ == GoodItemType.Number)
                    continue;
                String txt = c.Title;
                // Titles over 30 characters are cut to 30 and followed by "...".
                if (txt.Length > 30)
                    txt = txt.Substring(0, 30) + "...";
                res.Append("<th>");
                MiscHelper.CorrectHtmlValue(res, txt, false, false);
                res.Append("</th>");
            }
            res.Append("</tr>\r\n<tr><th>&nbsp;</th>");
            foreach (GoodTableColumn c in Columns)
            {
                if (c.Typ == GoodItemType.Number)
                    continue;
                res.Append("<th>");
                bool added = false;
                if (c.Typ != GoodItemType.Undefined)
                {
                    res.AppendFormat("{0}; ", c.Typ);
                    added = true;
                }
                // HasNds above zero prints the with-VAT label and below zero the without-VAT
                // label; zero prints neither.
                if (c.HasNds != 0)
                {
                    res.Append(c.HasNds > 0 ? "с НДС; " : "без НДС;");
                    added = true;
                }
                if (c.NdsPercent > 0)
                {
                    res.AppendFormat("{0}%; ", c.NdsPercent);
                    added = true;
                }
                if (c.Currency != null)
                {
                    res.AppendFormat("{0}; ", c.Currency);
                    added = true;
                }
                if (c.Unit != null)
                {
                    res.AppendFormat("{0}; ", c.Unit);
                    added = true;
                }
                if (!added)
                    res.Append("&nbsp;");
                res.Append("</th>");
            }
            // Pass 0 writes Rows as ordinary cells with their numbers. Pass 1 writes Totals with
            // an empty number cell and header-style cells.
            for (int pass = 0; pass < 2; pass++)
            {
                List<GoodTableRow> rows = (pass == 0 ? Rows : Totals);
                for (int i = 0; i < rows.Count; i++)
                {
                    res.Append("\r\n<tr><td>");
                    if (pass == 0)
                        res.Append(rows[i].Number ?? "&nbsp;");
                    else
                        res.Append("&nbsp;");
                    res.Append("</td>");
                    for (int j = 0; j < Columns.Count; j++)
                    {
                        if (Columns[j].Typ == GoodItemType.Number)
                            continue;
                        GoodTableCell c1 = null;
                        // Finds the row's cell for this column by reference to the column object;
                        // the first match is used.
                        foreach (GoodTableCell c in rows[i].Cells)
                        {
                            if (c.Column == Columns[j])
                            {
                                c1 = c;
                                break;
                            }
                        }
                        res.Append(pass == 0 ? "<td>" : "<th>");
                        // A cell with locations links to the Id of its first location.
                        if (c1 != null && c1.Locs.Count > 0)
                            res.AppendFormat("<a href=\"{0}\">", c1.Locs[0].Id);
                        // A positive RealValue is printed as a number with its unit. Otherwise the
                        // escaped text is printed, or a non-breaking space when there is nothing.
                        if (c1 == null)
                            res.Append("&nbsp;");
                        else if (c1.RealValue > 0)
                        {
                            res.Append(MiscHelper.OutDouble(c1.RealValue));
                            if (c1.Unit != null)
                                res.AppendFormat(" {0}", c1.Unit);
                        }
                        else if (c1.Text != null)
                            MiscHelper.CorrectHtmlValue(res, c1.Text, false, false);
                        else
                            res.Append("&nbsp;");
                        if (c1 != null && c1.Locs.Count > 0)
                            res.Append("</a>");
                        res.Append(pass == 0 ? "</td>" : "</th>");
                    }
                    res.Append("</tr>");
                }
            }
            res.Append("\r\n</table>");
        }
    }
}
