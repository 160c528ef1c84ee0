/*
 * Reads goods tables whose header titles and cell texts are tokenized with the empty NER
 * processor. Keyword tests on a title's tokens pick a GoodItemType, and GoodTableColumn.Parse then
 * reads unit, currency and VAT details from the same title. A GoodTableRow collects cells keyed by
 * their source UnitextItem; AddCell parses each new cell at once, and that parse reads Column.Typ
 * and Column.Unit, so columns must be typed and parsed before their cells are added.
 * CreatePosition turns a row into a GoodPosition of GoodItems, and TotalPrice holds a total
 * GoodItem plus an optional VAT GoodItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Measure;
using Dratalix.Ner.Measure.Internal;
using Dratalix.Ner.Org;
using Dratalix.Unitext;

namespace Dratalix.Goods
{
    /// <summary>
    /// One cell of a goods row, bound to its column, with the raw text and, for numeric columns, a
    /// parsed number and unit.
    /// </summary>
    public class GoodTableCell
    {
        public GoodTableColumn Column;

        public string Text;

        /// <summary>
        /// Stays 0 when the column is not numeric or no number was found, so 0 also means "no
        /// value".
        /// </summary>
        public double RealValue;

        public string Unit;

        /// <summary>
        /// Source items the cell was built from; GoodTableRow.AddCell searches these to avoid
        /// creating a second cell for the same item.
        /// </summary>
        public List<UnitextItem> Locs = new List<UnitextItem>();

        public override string ToString()
        {
            // A real value of exactly 0 cannot be told apart from "unparsed", so such a cell
            // prints as column and text only.
            if (RealValue == 0) 
                return string.Format("{0}: {1}", Column, Text);
            else 
                return string.Format("{0}: {1} ({2})", Column, RealValue, Text);
        }
        /// <summary>
        /// Tokenizes Text, reads a real number from the first token, skips one comma after it, and
        /// looks for a unit in this order: exactly one unit token, then a money postfix whose
        /// parameter becomes Unit, then RUR or Р, which become RUB.
        /// </summary>
        internal void Parse()
        {
            // Cells of every other column type keep RealValue 0 and Unit null.
            if (Column.Typ != GoodItemType.Totalprice && Column.Typ != GoodItemType.Unitprice && Column.Typ != GoodItemType.Nds && Column.Typ != GoodItemType.Count && Column.Typ != GoodItemType.Price && Column.Typ != GoodItemType.MiddlePrice)
                return;
            AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(Text), null, null);
            NumberToken num = NumberHelper.TryParseRealNumber(ar.FirstToken, false, false);
            if (num == null) 
                return;
            RealValue = num.RealValue;
            Token t = num.EndToken.Next;
            if (t != null && t.IsComma) 
                t = t.Next;
            // Only a single recognized unit is taken; a list of several falls through to the money
            // check.
            List<UnitToken> uts = UnitToken.TryParseList(t, null, false);
            if (uts != null && uts.Count == 1)
            {
                uts[0].IsDoubt = false;
                Unit = uts[0].ToString();
            }
            else if (t != null)
            {
                Dratalix.Ner.Core.NumberExToken mon = NumberHelper.TryParsePostfixOnly(t);
                if (mon != null && mon.ExTyp == NumberExType.Money) 
                    Unit = mon.ExTypParam;
                else if (t.IsValue("RUR", null) || t.IsValue("Р", null)) 
                    Unit = "RUB";
            }
            // A count cell with no unit in its own text inherits the unit that
            // GoodTableColumn.Parse found in the column title.
            if (Unit == null)
            {
                if (Column.Typ == GoodItemType.Count) 
                    Unit = Column.Unit;
            }
        }
    }

    /// <summary>
    /// A table column header; the static _canBe tests judge a tokenized title from a given token
    /// onwards, and Parse fills Unit, Currency and the VAT fields from Title.
    /// </summary>
    public class GoodTableColumn
    {
        public string Title;

        public int ColumnIndex;

        public string Unit;

        public GoodItemType Typ = GoodItemType.Undefined;

        public string Currency;

        /// <summary>
        /// 1 when VAT is preceded by С, C or ВКЛЮЧАЯ, -1 when preceded by БЕЗ or ИСКЛЮЧАЯ,
        /// otherwise 0.
        /// </summary>
        public int HasNds;

        /// <summary>
        /// 0 until Parse finds a percentage after the VAT token.
        /// </summary>
        public int NdsPercent;

        public int Coef;

        public override string ToString()
        {
            // The type appears in parentheses only when Typ is not the zero value of the enum.
            return string.Format("{0}{1}: {2}", ColumnIndex, Typ == 0 ? "" : string.Format(" ({0})", Typ), Title ?? "?");
        }

        /// <summary>
        /// Accepts only a text token: a number-column word, or П followed by a slash, backslash or
        /// hyphen and another П.
        /// </summary>
        public static bool _canBeNumberTitle(Token t)
        {
            if (!(t is TextToken)) 
                return false;
            string str = (t as TextToken).Term;
            if (str == "№" || str == "ПП" || str == "N" || str == "НОМЕР" || str == "НОМ" || str == "ПОРЯДКОВЫЙ") 
                return true;
            if (str == "П" && t.Next != null && (t.Next.IsCharOf("\\/") || t.Next.IsHiphen) && t.Next.Next != null && t.Next.Next.IsValue("П", null)) 
                return true;
            return false;
        }

        /// <summary>
        /// Checks run in order: fixed name words, ОБЪЕКТ with a genitive or no next token,
        /// ПРЕДЛАГАЕМЫЙ plus a goods word, then a name word that is not qualified by a following
        /// manufacturer or section word.
        /// </summary>
        public static bool _canBeNameTitle(Token t)
        {
            if (t == null) 
                return false;
            if (t.IsValue("МНН", null) || t.IsValue("ТОВАР", null)) 
                return true;
            if (t.IsValue("ОБЪЕКТ", null) && (t.Next == null || t.Next.Morph.Case.IsGenitive))
                return true;
            if (t.IsValue("ПРЕДЛАГАЕМЫЙ", null) && t.Next != null) 
            {
                if (t.Next.IsValue("ПРОДУКЦИЯ", null) || t.Next.IsValue("ТОВАР", null)) 
                    return true;
            }
            // A leading adjective is skipped, so it does not stop the name-word match; the later
            // scans also start from the token after it.
            if (t.GetMorphClassInDictionary().IsAdjective && t.Next != null) 
                t = t.Next;
            if (t.IsValue("НАИМЕНОВАНИЕ", null) || t.IsValue("НАИМЕН", null) || t.IsValue("НАЗВАНИЕ", null) || t.IsValue("НАЗВ", null)) 
            {
                if (t.Next != null) 
                {
                    // The next token already names a manufacturer-type column, so the title
                    // belongs to that column instead.
                    if (GoodTableColumn._canBeManufactor(t.Next)) 
                        return false;
                    if (t.Next.IsValue("ПОКАЗАТЕЛЬ", null) || t.Next.IsValue("ПОЯСНЕНИЕ", null) || t.Next.IsValue("ПУНКТ", null) || t.Next.IsValue("РАЗДЕЛ", null) || t.Next.IsValue("УЧАСТНИК", null) || t.Next.IsValue("ЗАКАЗЧИК", null) || t.Next.IsValue("УСЛОВИЕ", null) || t.Next.IsValue("КРИТЕРИЙ", null)) 
                        return false;
                }
                return true;
            }
            // A title that merely ends with НАИМЕНОВАНИЕ also counts.
            for (Token tt = t.Next; tt != null; tt = tt.Next) 
            {
                if (tt.IsValue("НАИМЕНОВАНИЕ", null) && tt.Next == null) 
                    return true;
            }
            if (t.IsValue("ИНФОРМАЦИЯ", null)) 
            {
                if (t.Next != null && t.Next.IsValue("О", null)) 
                {
                    // For ИНФОРМАЦИЯ О the rest of the title is tested recursively; a null rest
                    // returns false through the null check.
                    if (GoodTableColumn._canBeNameTitle(t.Next.Next)) 
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Narrower name test: a name title that, somewhere after its first token, also mentions a
        /// registration certificate, with an optional dot after the abbreviation.
        /// </summary>
        public static bool _canBeNameTitle2(Token t)
        {
            if (!GoodTableColumn._canBeNameTitle(t)) 
                return false;
            for (Token tt = t.Next; tt != null; tt = tt.Next) 
            {
                if (tt.IsValue("РЕГИСТРАЦИОННЫЙ", null) || tt.IsValue("РЕГ", null) || tt.IsValue("РЕГИСТР", null)) 
                {
                    Token t2 = tt.Next;
                    if (t2 != null && t2.IsChar('.')) 
                        t2 = t2.Next;
                    if (t2 != null && t2.IsValue("УДОСТОВЕРЕНИЕ", null)) 
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// t must be non-null; t itself is not tested, and one word from each of the two groups
        /// must appear after it, in any order.
        /// </summary>
        public static bool _canBeParamValue(Token t)
        {
            bool v1 = false;
            bool v2 = false;
            for (Token tt = t.Next; tt != null; tt = tt.Next) 
            {
                if (tt.IsValue("НАЛИЧИЕ", null) || tt.IsValue("ЗНАЧЕНИЕ", null)) 
                    v1 = true;
                else if (tt.IsValue("ПАРАМЕТР", null) || tt.IsValue("ФУНКЦИЯ", null)) 
                    v2 = true;
            }
            return v1 && v2;
        }

        public static bool _canBeGroupTitle(Token t)
        {
            if (t.IsValue("ФАРМАКОЛОГИЧЕСКИЙ", null) && t.Next != null) 
                t = t.Next;
            if (t.IsValue("ГРУППА", null)) 
                return true;
            return false;
        }

        /// <summary>
        /// НАИМЕНОВАНИЕ or НАЗВАНИЕ is skipped only when another token follows, so a lone
        /// НАИМЕНОВАНИЕ is not a manufacturer title.
        /// </summary>
        public static bool _canBeManufactor(Token t)
        {
            if (t.Next != null) 
            {
                if (t.IsValue("НАИМЕНОВАНИЕ", null) || t.IsValue("НАЗВАНИЕ", null)) 
                    t = t.Next;
            }
            if (t.IsValue("СТРАНА", null)) 
                return true;
            if (t.IsValue("ПРОИЗВОДИТЕЛЬ", null) || t.IsValue("ИЗГОТОВИТЕЛЬ", null) || t.IsValue("ФИРМА", null)) 
                return true;
            if (t.IsValue("ТОРГОВЫЙ", null) && t.Next != null) 
            {
                if (t.Next.IsValue("МАРКА", null)) 
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ОПИСАНИЕ at t matches at once; otherwise an optional ОСНОВНОЙ or ОСН. prefix is dropped
        /// and every remaining token is checked for a description keyword.
        /// </summary>
        public static bool _canBeDscTitle(Token t)
        {
            if (t.IsValue("ОПИСАНИЕ", null)) 
                return true;
            Token tt0 = t;
            if (t.IsValue("ОСНОВНОЙ", null)) 
                t = t.Next;
            else if (t.IsValue("ОСН", null)) 
            {
                t = t.Next;
                if (t != null && t.IsChar('.')) 
                    t = t.Next;
            }
            // A title consisting only of the prefix is not a description.
            if (t == null) 
                return false;
            for (; t != null; t = t.Next) 
            {
                if (t.IsValue("ХАРАКТЕРИСТИКА", null) || t.IsValue("ПОКАЗАТЕЛЬ", null)) 
                {
                    // i counts tokens after the keyword from 0, so the unit-of-measure check
                    // covers only the next five tokens; КРИТЕРИЙ anywhere later rejects unless
                    // followed by ЭКВИВАЛЕНТНОСТЬ.
                    int i = 0;
                    for (Token tt = t.Next; tt != null; tt = tt.Next,i++) 
                    {
                        if (i < 5 && tt.IsValue("ЕДИНИЦА", null) && tt.Next != null && tt.Next.IsValue("ИЗМЕРЕНИЕ", null)) 
                            return false;
                        if (tt.IsValue("КРИТЕРИЙ", null)) 
                        {
                            if (tt.Next != null && tt.Next.IsValue("ЭКВИВАЛЕНТНОСТЬ", null)) 
                            {
                            }
                            else 
                                return false;
                        }
                    }
                    return true;
                }
                if (t.IsValue("СПЕЦИФИКАЦИЯ", null) || t.IsValue("ТРЕБОВАНИЕ", null)) 
                    return true;
                // Matches the abbreviation ХАР, then a non-letter token, then КА or КИ.
                if (t.IsValue("ХАР", null) && t.Next != null && !t.Next.Chars.IsLetter && t.Next.Next != null && (t.Next.Next.IsValue("КА", null) || t.Next.Next.IsValue("КИ", null))) 
                    return true;
                if (t.IsValue("ТЕХНИЧЕСКИЙ", null) && t.Next != null && t.Next.IsValue("ЗАДАНИЕ", null)) 
                    return true;
                if (t.IsValue("ТЕХ", null) && t.Next != null) 
                {
                    Token tt = t.Next;
                    if (tt.IsChar('.') && tt.Next != null) 
                        tt = tt.Next;
                    if (tt.IsValue("ЗАДАНИЕ", null)) 
                        return true;
                }
                if (t.IsValue("ЗНАЧЕНИЕ", null) && t.Next != null && t.Next.IsValue("ПОКАЗАТЕЛЬ", null)) 
                    return true;
                if (t.IsValue("ДОЗИРОВКА", null)) 
                    return true;
                if (t.IsValue("ФОРМА", null) && t.Next != null && t.Next.IsValue("ВЫПУСК", null)) 
                {
                    // Uses tt0, the token before any prefix was skipped, so a form-of-issue title
                    // that also reads as a count title is left to the count test.
                    if (GoodTableColumn._canBeCountTitle(tt0, 0)) 
                        return false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops an ОБЩИЙ-type prefix (abbreviations only when a dot follows), then accepts words
        /// starting with КОЛ unless ЗНАЧЕНИЕ follows, or К or Latin K followed by a hyphen or ВО.
        /// </summary>
        public static bool _canBeCountTitle(Token t, int lev = 0)
        {
            if (t.IsValue("ОБЩИЙ", null) || t.IsValue("НЕОБХОДИМЫЙ", null) || t.IsValue("ВСЕГО", null)) 
                t = t.Next;
            else if (t.IsValue("ОБ", null) || t.IsValue("ОБЩ", null) || t.IsValue("НЕОБХ", null)) 
            {
                if (t.Next != null && t.Next.IsChar('.')) 
                    t = t.Next.Next;
            }
            if (t == null) 
                return false;
            if (t is TextToken) 
            {
                if ((t as TextToken).Term.StartsWith("КОЛ")) 
                {
                    t = t.Next;
                    for (; t != null; t = t.Next) 
                    {
                        if (t.IsValue("ЗНАЧЕНИЕ", null)) 
                            return false;
                    }
                    return true;
                }
                if ((t as TextToken).Term == "К" || (t as TextToken).Term == "K") 
                {
                    if (t.Next is TextToken) 
                    {
                        if (t.Next.IsHiphen || (t.Next as TextToken).Term == "ВО") 
                            return true;
                    }
                }
            }
            // Combined unit-and-count titles: if t is a unit title, each later token is tried as a
            // count title with lev raised by one, so at most three such nested levels run. For
            // ЕДИНИЦА ИЗМЕРЕНИЯ КОЛИЧЕСТВО, ИЗМЕРЕНИЯ fails and КОЛИЧЕСТВО matches by its КОЛ
            // prefix.
            if (lev < 3 && GoodTableColumn._canBeUnitTitle(t)) 
            {
                for (Token tt = t.Next; tt != null; tt = tt.Next) 
                {
                    if (GoodTableColumn._canBeCountTitle(tt, lev + 1)) 
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A unit word at t matches before any price check; only the later ЕДИНИЦА ИЗМЕРЕНИЕ form
        /// is rejected when the whole title also reads as a price.
        /// </summary>
        public static bool _canBeUnitTitle(Token t)
        {
            if (t.IsValue("ЕДИНИЦА", null) || t.IsValue("ЕДИН", null) || t.IsValue("ЕД", null) || t.IsValue("ЕИ", null)) 
                return true;
            for (Token tt = t.Next; tt != null; tt = tt.Next) 
            {
                if (tt.IsValue("ЕДИНИЦА", null)) 
                {
                    if (tt.Next != null && tt.Next.IsValue("ИЗМЕРЕНИЕ", null)) 
                    {
                        if (GoodTableColumn._canBePriceTitle(t) > 0) 
                            return false;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The scan includes t itself, so ОКПД may appear anywhere from t onwards.
        /// </summary>
        public static bool _canBeOkpd2(Token t)
        {
            for (; t != null; t = t.Next) 
            {
                if (t.IsValue("ОКПД", null)) 
                    return true;
            }
            return false;
        }

        public static bool _canBeGost(Token t)
        {
            if (t.IsValue("ГОСТ", null)) 
                return true;
            return false;
        }

        public static bool _canBeTu(Token t)
        {
            if (t.IsValue("ТУ", null)) 
                return true;
            return false;
        }

        public static bool _canBeModel(Token t)
        {
            if (t.IsValue("МОДЕЛЬ", null) || t.IsValue("АРТИКУЛ", null)) 
                return true;
            return false;
        }

        /// <summary>
        /// Like the ОКПД test, this scans from t itself to the end of the title.
        /// </summary>
        public static bool _canBePacking(Token t)
        {
            for (; t != null; t = t.Next) 
            {
                if (t.IsValue("УПАКОВКА", null) || t.IsValue("ФАСОВКА", null)) 
                    return true;
            }
            return false;
        }

        public static bool _canBeNdsTitle(Token t)
        {
            if (t == null) 
                return false;
            if (t.IsValue("НДС", null)) 
                return true;
            if (t.IsValue("СУММА", null) && t.Next != null && t.Next.IsValue("НДС", null)) 
                return true;
            return false;
        }

        /// <summary>
        /// Sets flags from every token from t to the end, then ranks them: MiddlePrice over
        /// Totalprice over Unitprice over Price. For СТОИМОСТЬ ЗА ЕД, v2 and units are set, v1
        /// follows, nothing ranks higher, and the result is Unitprice.
        /// </summary>
        public static GoodItemType _canBePriceTitle(Token t)
        {
            bool v1 = false;
            bool v2 = false;
            bool units = false;
            bool middle = false;
            bool totalprice = false;
            bool aprx = false;
            Token t0 = t;
            for (; t != null; t = t.Next) 
            {
                if (t.IsValue("ЦЕНА", null)) 
                    v1 = true;
                else if (t.IsValue("СТОИМОСТЬ", null)) 
                    v2 = true;
                else if (t.IsValue("СУММА", null)) 
                {
                    v2 = true;
                    totalprice = true;
                    // СУММА followed by НДС is a VAT amount column, so the test stops with
                    // Undefined.
                    if (t.Next != null && t.Next.IsValue("НДС", null)) 
                        return GoodItemType.Undefined;
                }
                else if (t.IsValue("СРЕДНИЙ", null) || t.IsValue("СРЕДН", null) || t.IsValue("СРЕД", null) || t.IsValue("СР", null) || t.IsValue("CP", null) || t.IsValue("СРЕДНЕ", null)) 
                    middle = true;
                else if (t.IsValue("АРИФМЕТИЧЕСКИЙ", null) || t.IsValue("АРИФ", null) || t.IsValue("АРИФМ", null) || t.IsValue("РЫНОЧНЫЙ", null)) 
                    aprx = true;
                else if (t.IsValue("СРЕДНЕРЫНОЧНЫЙ", null) || t.IsValue("СРЕДНЕАРИФМЕТИЧЕСКИЙ", null)) 
                    middle = aprx = true;
                else if (t.IsValue("ОБЩИЙ", null) || t.IsValue("ОБЩ", null) || t.IsValue("СУММАРНЫЙ", null)) 
                    totalprice = true;
                else if (t.IsValue("ЕД", null) || t.IsValue("ЕДИНИЦА", null)) 
                    units = true;
                else if (t.IsValue("ПРОЦЕНТ", null) || t.IsChar('%')) 
                {
                }
            }
            // A cost word alone needs a unit, average or total qualifier to count as a price, and
            // an average word together with a market or arithmetic word counts without one.
            if (v2 && ((units || middle) | totalprice)) 
                v1 = true;
            else if (middle && aprx) 
                v1 = true;
            // A title made only of an average word, such as СР, is an average price even without
            // ЦЕНА.
            if (middle && t0.Next == null) 
                return GoodItemType.MiddlePrice;
            if (!v1 && !v2) 
                return GoodItemType.Undefined;
            if (middle) 
                return GoodItemType.MiddlePrice;
            if (totalprice) 
                return GoodItemType.Totalprice;
            if (units) 
                return GoodItemType.Unitprice;
            return GoodItemType.Price;
        }

        /// <summary>
        /// Walks the title tokens once; after the VAT token is seen, numbers are read as its rate,
        /// and unit and currency tokens set Unit and Currency.
        /// </summary>
        internal void Parse()
        {
            AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new SourceOfAnalysis(Title), null, null);
            bool percent = false;
            for (Token t = ar.FirstToken; t != null; t = t.Next) 
            {
                if (t.IsValue("НДС", null)) 
                {
                    if (t.Previous != null) 
                    {
                        if (t.Previous.IsValue("C", null) || t.Previous.IsValue("С", null) || t.Previous.IsValue("ВКЛЮЧАЯ", null)) 
                            HasNds = 1;
                        else if (t.Previous.IsValue("БЕЗ", null) || t.Previous.IsValue("ИСКЛЮЧАЯ", null)) 
                            HasNds = -1;
                    }
                    // This stays true for the rest of the title, so any later number can be taken
                    // as the rate.
                    percent = true;
                }
                else 
                {
                    if (t is NumberToken && percent && (t as NumberToken).IntValue != null) 
                    {
                        // A number followed by % always sets the rate, so with several the last
                        // wins; a bare number is taken only while no rate is set and only from 16
                        // to 49. For С НДС 20 % this gives HasNds 1 and NdsPercent 20.
                        if (t.Next != null && t.Next.IsChar('%'))
                            NdsPercent = (t as NumberToken).IntValue.Value;
                        else if (NdsPercent == 0 && (t as NumberToken).IntValue.Value > 15 && (t as NumberToken).IntValue.Value < 50)
                            NdsPercent = (t as NumberToken).IntValue.Value;
                    }
                    // At the first token and after a slash, backslash, comma or ЗА, the following
                    // tokens are tried as exactly one unit.
                    if ((t.IsCharOf("\\/,") || t.IsValue("ЗА", null)) || t == ar.FirstToken) 
                    {
                        List<UnitToken> uts = UnitToken.TryParseList(t.Next, null, false);
                        if (uts != null && uts.Count == 1) 
                        {
                            uts[0].IsDoubt = false;
                            Unit = uts[0].ToString();
                            // Only one token is skipped, so the loop still visits any further
                            // tokens of a multi-token unit.
                            t = t.Next;
                            // A plain price column with a per-unit title becomes a unit-price
                            // column; other types are kept.
                            if (Typ == GoodItemType.Price) 
                                Typ = GoodItemType.Unitprice;
                            continue;
                        }
                    }
                    Dratalix.Ner.Core.NumberExToken mon = NumberHelper.TryParsePostfixOnly(t);
                    if (mon != null && mon.ExTyp == NumberExType.Money) 
                        Currency = mon.ExTypParam;
                    if (t.IsValue("RUR", null)) 
                        Currency = "RUB";
                }
            }
        }
    }

    /// <summary>
    /// A table row holding one cell per source item, able to build a goods position from its cells.
    /// </summary>
    public class GoodTableRow
    {
        private string m_Number;

        /// <summary>
        /// Taken lazily from the first Number-typed cell and cached; when no such cell exists null
        /// is returned and the search runs again on every read.
        /// </summary>
        public string Number
        {
            get
            {
                if (m_Number != null) 
                    return m_Number;
                foreach (GoodTableCell c in Cells) 
                {
                    if (c.Column.Typ == GoodItemType.Number) 
                        return (m_Number = c.Text);
                }
                return null;
            }
            set
            {
                m_Number = value;
            }
        }

        public List<GoodTableCell> Cells = new List<GoodTableCell>();

        /// <summary>
        /// Matches by column reference and returns the first such cell.
        /// </summary>
        public GoodTableCell GetCell(GoodTableColumn col)
        {
            foreach (GoodTableCell c in Cells) 
            {
                if (c.Column == col) 
                    return c;
            }
            return null;
        }
        public GoodTableCell GetCell(GoodItemType typ)
        {
            foreach (GoodTableCell c in Cells) 
            {
                if (c.Column.Typ == typ) 
                    return c;
            }
            return null;
        }
        /// <summary>
        /// When a cell already holds uni, that cell is returned as is, and col and txt are ignored.
        /// </summary>
        internal GoodTableCell AddCell(GoodTableColumn col, string txt, UnitextItem uni)
        {
            foreach (GoodTableCell c in Cells) 
            {
                if (c.Locs.Count > 0 && c.Locs.Contains(uni)) 
                    return c;
            }
            GoodTableCell cell = new GoodTableCell() { Column = col, Text = txt };
            // Parsing happens here, so the column's Typ and Unit must already be final.
            cell.Parse();
            cell.Locs.Add(uni);
            Cells.Add(cell);
            return cell;
        }
        /// <summary>
        /// Because the number prefix already makes the builder non-empty, a numbered row also gets
        /// a separator before its first cell.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            if (Number != null) 
                tmp.AppendFormat("{0}) ", Number);
            foreach (GoodTableCell c in Cells) 
            {
                if (tmp.Length > 0) 
                    tmp.Append(";  ");
                tmp.Append(c.Text);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// A row needs a Name or Chars cell to become a position; number, unit and untyped cells
        /// add no items, and the unit cell is folded into the count item.
        /// </summary>
        public GoodPosition CreatePosition()
        {
            if (GetCell(GoodItemType.Name) == null && GetCell(GoodItemType.Chars) == null) 
                return null;
            GoodPosition pos = new GoodPosition() { Number = Number };
            for (int cit = 0; cit < Cells.Count; cit++)
            {
                GoodTableCell cell = Cells[cit];
                if ((cell.Column.Typ == GoodItemType.Number || cell.Column.Typ == GoodItemType.Unit) || cell.Column.Typ == GoodItemType.Undefined) 
                    continue;
                // A total price is dropped when unit price and count cells are both present.
                if (cell.Column.Typ == GoodItemType.Totalprice && (GetCell(GoodItemType.Unitprice) != null && GetCell(GoodItemType.Count) != null)) 
                    continue;
                GoodItem it = new GoodItem() { Typ = cell.Column.Typ, TableTitle = cell.Column.Title, SourceText = cell.Text };
                it.Locations.AddRange(cell.Locs);
                pos.Items.Add(it);
                if (cell.Column.Typ == GoodItemType.Count) 
                {
                    GoodTableCell gte = GetCell(GoodItemType.Unit);
                    if (gte != null) 
                    {
                        // Both texts must be non-empty here. A unit starting with a digit is put
                        // before a count starting with a letter; a unit starting with a non-digit
                        // is appended; when both start with digits, the unit's text from its first
                        // non-digit is appended, so count 10 and unit 5кг give 10кг.
                        if (char.IsDigit(gte.Text[0]) && char.IsLetter(it.SourceText[0])) 
                            it.SourceText = gte.Text + it.SourceText;
                        else if (!char.IsDigit(gte.Text[0])) 
                            it.SourceText += gte.Text;
                        else 
                        {
                            for (int i = 1; i < gte.Text.Length; i++) 
                            {
                                if (!char.IsDigit(gte.Text[i])) 
                                {
                                    it.SourceText += gte.Text.Substring(i);
                                    break;
                                }
                            }
                        }
                        // Trim removes the stray space left when one of the titles is empty or
                        // null.
                        it.TableTitle = string.Format("{0} {1}", cell.Column.Title, gte.Column.Title).Trim();
                        it.Locations.AddRange(gte.Locs);
                    }
                }
            }
            if (pos.Items.Count == 0) 
                return null;
            return pos;
        }
    }

    /// <summary>
    /// A total amount with an optional VAT item; a value set directly takes precedence over the one
    /// recognized in RecValue.
    /// </summary>
    public class TotalPrice
    {
        private double m_Value;

        public double Value
        {
            get
            {
                if (m_Value > 0) 
                    return m_Value;
                // Falls back to the first molecule's number, truncated to an integer, so 1234.56
                // becomes 1234; a set value of 0 or less also falls back.
                return (RecValue == null || RecValue.Molecule.Count == 0 ? 0 : (int)RecValue.Molecule[0].NumParameter);
            }
            set
            {
                m_Value = value;
            }
        }

        public GoodItem RecValue;

        public GoodItem RecNds;

        /// <summary>
        /// Prefers the recognized VAT amount; otherwise extracts VAT from a VAT-inclusive total, so
        /// 1180 at 18 percent gives 1180 * 18 / 118 = 180.
        /// </summary>
        public double GetNds(double percent = 18)
        {
            if (RecNds != null && RecNds.Molecule.Count > 0) 
                return RecNds.Molecule[0].NumParameter;
            if (this.Value > 0) 
                return this.Value * percent / (100 + percent);
            return 0;
        }
        /// <summary>
        /// Reads RecValue directly, so it needs RecValue with at least one molecule and ignores a
        /// value set through Value.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}руб", Dratalix.Util.MiscHelper.OutDouble(RecValue.Molecule[0].NumParameter));
        }
        /// <summary>
        /// Both RecValue items must be non-null; their locations are joined, a missing VAT item is
        /// taken from pr, and VAT locations are joined only when both VAT amounts are equal,
        /// otherwise this object's VAT is kept.
        /// </summary>
        public void MergeWith(TotalPrice pr)
        {
            this.RecValue.Locations.AddRange(pr.RecValue.Locations);
            if (this.RecNds == null) 
                this.RecNds = pr.RecNds;
            else if (pr.RecNds != null && pr.RecNds.Molecule[0].NumParameter == this.RecNds.Molecule[0].NumParameter) 
                this.RecNds.Locations.AddRange(pr.RecNds.Locations);
        }
    }
}
