/*
 * Holds one goods position, a number plus a list of typed items, and derives its count and unit
 * price from those items. _getValue finds the first item of the requested type and uses its first
 * atom's numeric parameter when positive, otherwise it parses the first number in the item's
 * source text. GetPrice falls back from unit price to plain price to total divided by count.
 * WriteXml emits the position with each item's type, title, text and atoms.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dratalix.Util;

namespace Dratalix.Goods
{
    /// <summary>
    /// Товарная позиция
    /// </summary>
    public class GoodPosition
    {
        /// <summary>
        /// Номер позиции
        /// </summary>
        public string Number;
        /// <summary>
        /// Элементы описания позиции
        /// </summary>
        public List<GoodItem> Items = new List<GoodItem>();

        /// <summary>
        /// Количество (0, если не задано)
        /// </summary>
        public double GetCount()
        {
            return _getValue(GoodItemType.Count);
        }

        /// <summary>
        /// Цена за единицу (0, если не задана): цена за единицу, иначе цена, иначе общая стоимость,
        /// делённая на количество
        /// </summary>
        public double GetPrice()
        {
            double res = _getValue(GoodItemType.Unitprice);
            // Zero or negative counts as missing, so the next source is tried.
            if (res <= 0)
                res = _getValue(GoodItemType.Price);
            if (res <= 0)
            {
                double tot = _getValue(GoodItemType.Totalprice);
                double cnt = GetCount();
                // Both values must be positive; for example, a total of 1000 and a count of 3 give
                // 333.33.
                if (tot > 0 && cnt > 0)
                    res = Math.Round(tot / cnt, 2);
            }
            return res;
        }

        /// <summary>
        /// Число элемента типа typ: параметр первого атома, иначе первое число его текста
        /// ("1 200,50 руб." - 1200.5); 0, если элемента или числа нет
        /// </summary>
        double _getValue(GoodItemType typ)
        {
            // Only the first item of this type is read; later items of the same type are ignored.
            GoodItem it = Items.Find(x => x.Typ == typ);
            if (it == null)
                return 0;
            // A parameter of zero or less falls through to parsing the text.
            if (it.Molecule.Count > 0 && it.Molecule[0].NumParameter > 0)
                return it.Molecule[0].NumParameter;
            string txt = it.SourceText ?? "";
            int i = 0;
            for (; i < txt.Length && !char.IsDigit(txt[i]); i++) ;
            StringBuilder num = new StringBuilder();
            // Digits are kept, a comma or dot followed by a digit becomes a decimal point, a space
            // or no-break space followed by a digit is skipped as a group separator, and any other
            // character ends the number; "1 200,50 руб." collects "1200.50".
            for (; i < txt.Length; i++)
            {
                char ch = txt[i];
                if (char.IsDigit(ch))
                    num.Append(ch);
                else if ((ch == ',' || ch == '.') && i + 1 < txt.Length && char.IsDigit(txt[i + 1]))
                    num.Append('.');
                else if (!(ch == ' ' || ch == '\u00A0') || i + 1 >= txt.Length || !char.IsDigit(txt[i + 1]))
                    break;
            }
            double res;
            // Returns 0 when the collected characters do not parse.
            if (!MiscHelper.TryParseDouble(num.ToString(), out res))
                return 0;
            return res;
        }

        public void WriteXml(XmlWriter xml)
        {
            xml.WriteStartElement("position");
            if (Number != null)
                xml.WriteAttributeString("number", Number);
            foreach (GoodItem it in Items)
            {
                xml.WriteStartElement("item");
                // Attributes are written before the text and atom child elements, because
                // XmlWriter accepts attributes only before element content.
                xml.WriteAttributeString("type", it.Typ.ToString());
                if (it.TableTitle != null)
                    xml.WriteAttributeString("title", MiscHelper.CorrectXmlValue(it.TableTitle));
                if (it.SourceText != null)
                    xml.WriteElementString("text", MiscHelper.CorrectXmlValue(it.SourceText));
                foreach (AtomInRecord a in it.Molecule)
                    a.WriteXml(xml);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
    }
}
