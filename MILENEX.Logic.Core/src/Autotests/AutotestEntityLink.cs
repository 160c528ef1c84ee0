/*
 * Compares an expected entity with the one actually found, and turns the pair into a status line
 * and a detailed mismatch report. IsOK gives the verdict: it is false when either side is absent
 * and otherwise defers to Entity.IsEquals. ToString picks one of four prefixes from the same
 * checks and also serves as the sort key for CompareTo, so rewording it changes the ordering.
 * ErrorDescription repeats the null checks in the same order, then lists differences field by
 * field.
 */
using System.Collections.Generic;
using System.Text;

namespace MILENEX.Rule.Autotests
{
    /// <summary>
    /// Pairs an expected entity with the one found; as with annotation links, only one side may be
    /// null.
    /// </summary>
    public class AutotestEntityLink : System.IComparable<AutotestEntityLink>
    {
        public Entity Etalon;
        public Entity Real;
        public bool IsOK
        {
            get
            {
                // A missing side returns here, so IsEquals is only called when both entities are
                // present.
                if (Etalon == null || Real == null) return false;
                return Etalon.IsEquals(Real);
            }
        }
        public override string ToString()
        {
            // The one-sided cases are checked before IsOK so that they get their own prefixes
            // instead of falling through to ERROR.
            if (Etalon == null) return "Лишняя: " + Real.ToString();
            if (Real == null) return "Не выделена: " + Etalon.ToString();
            if (IsOK) return "OK: " + Etalon.ToString();
            return string.Format("ERROR: {0} != {1}", Etalon, Real);
        }
        /// <summary>
        /// Entities have no position, so links are sorted by their ToString text. This puts all
        /// "Лишняя" links together, then "Не выделена", then "OK" and "ERROR", each group sorted by
        /// entity text.
        /// </summary>
        public int CompareTo(AutotestEntityLink other)
        {
            return string.Compare(this.ToString(), other.ToString());
        }
        public string ErrorDescription
        {
            get
            {
                StringBuilder res = new StringBuilder();
                if (Etalon == null)
                {
                    res.Append("Лишняя сущность, отсутствует среди эталонов:\n\n");
                    res.AppendFormat("{0}: {1}", Real.Typ, Real.ToString());
                }
                else if (Real == null)
                {
                    res.Append("Эталонная сущность не выделена:\n\n");
                    res.AppendFormat("{0}: {1}", Etalon.Typ, Etalon.ToString());
                }
                else if (IsOK)
                {
                    // On a match only the reference side is printed, since both sides are equal. A
                    // null Typ, Spelling or Value is left out rather than printed empty.
                    res.Append("Эквивалентны:\n");
                    if (Etalon.Typ != null) res.AppendFormat("\nType: {0}", Etalon.Typ);
                    if (Etalon.Spelling != null) res.AppendFormat("\nSpelling: {0}", Etalon.Spelling);
                    if (Etalon.Value != null) res.AppendFormat("\nValue: {0}", Etalon.Value);
                    foreach (KeyValuePair<string, string> kp in Etalon.Properties)
                        res.AppendFormat("\n{0}: {1}", kp.Key, kp.Value);
                }
                else
                {
                    // Each field is checked on its own, so one link may report several mismatches
                    // at once. Null strings are shown as empty quotes.
                    if (Etalon.Spelling != Real.Spelling)
                        res.AppendFormat("Тексты (Spelling) не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.Spelling ?? "", Real.Spelling ?? "");
                    if (Etalon.Typ != Real.Typ)
                        res.AppendFormat("Типы не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.Typ, Real.Typ);
                    if (Etalon.Value != Real.Value)
                        res.AppendFormat("Значения (Value) не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.Value ?? "", Real.Value ?? "");
                    // Always true here; the properties are compared in both directions, as for
                    // annotations.
                    if (Etalon != null && Real != null)
                    {
                        foreach (KeyValuePair<string, string> kp in Etalon.Properties)
                        {
                            string val = null;
                            // A key the found entity lacks is reported as not extracted. A key it
                            // has with another value is reported as differing.
                            if (!Real.Properties.TryGetValue(kp.Key, out val)) res.AppendFormat("Значение {0}='{1}' не выделено\n", kp.Key, kp.Value);
                            else if (kp.Value != val) res.AppendFormat("Значения {2} не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", kp.Value ?? "", val ?? "", kp.Key);
                        }
                        // This pass reports only keys the reference lacks, so keys that both sides
                        // share are not reported twice.
                        foreach (KeyValuePair<string, string> kp in Real.Properties)
                            if (!Etalon.Properties.ContainsKey(kp.Key)) res.AppendFormat("Значение {0}='{1}' отсутствует в эталоне\n", kp.Key, kp.Value);
                    }
                }
                return res.ToString();
            }
        }
    }
}
