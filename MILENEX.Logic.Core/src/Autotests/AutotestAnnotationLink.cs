/*
 * Pairs an expected (Etalon) annotation with the one actually produced (Real), where either side
 * may be absent. IsOK says whether the pair matches, and CompareTo sorts links by text position.
 * ToString gives a one-line status, and ErrorDescription gives a full report of what differs.
 */
using System.Collections.Generic;
using System.Text;

namespace MILENEX.Rule.Autotests
{
    public class AutotestAnnotationLink : System.IComparable<AutotestAnnotationLink>
    {
        /// <summary>
        /// A null Etalon marks Real as an extra annotation with no expected counterpart.
        /// </summary>
        public Annotation Etalon;
        /// <summary>
        /// A null Real marks Etalon as expected but not found.
        /// </summary>
        public Annotation Real;
        public bool IsOK
        {
            get
            {
                // A link with a missing side never counts as OK, so the members below check for
                // null sides before they read IsOK.
                if (Etalon == null || Real == null) return false;
                return Etalon.IsEquals(Real);
            }
        }
        public override string ToString()
        {
            if (Etalon == null) return "Лишний: " + Real.ToString();
            if (Real == null) return "Не выделен: " + Etalon.ToString();
            if (IsOK) return "OK: " + Etalon.ToString();
            return string.Format("ERROR: {0} != {1}", Etalon, Real);
        }
        public int CompareTo(AutotestAnnotationLink other)
        {
            // The sort key is Etalon's span if present, else Real's; for example, spans [5..9] and
            // [5..12] tie on begin, so the end decides and [5..9] comes first.
            int e1 = Etalon == null ? Real.BeginChar : Etalon.BeginChar;
            int e2 = other.Etalon == null ? other.Real.BeginChar : other.Etalon.BeginChar;
            if (e1 < e2) return -1;
            if (e1 > e2) return 1;
            e1 = Etalon == null ? Real.EndChar : Etalon.EndChar;
            e2 = other.Etalon == null ? other.Real.EndChar : other.Etalon.EndChar;
            if (e1 < e2) return -1;
            if (e1 > e2) return 1;
            return 0;
        }
        public string ErrorDescription
        {
            get
            {
                StringBuilder res = new StringBuilder();
                if (Etalon == null)
                {
                    res.Append("Лишняя аннотация, отсутствует среди эталонов:\n\n");
                    res.AppendFormat("{0}: {1}", Real.Typ, Real.ToString());
                }
                else if (Real == null)
                {
                    res.Append("Эталонная аннотация не выделена:\n\n");
                    res.AppendFormat("{0}: {1}", Etalon.Typ, Etalon.ToString());
                }
                else if (IsOK) res.Append("Эквивалентны");
                else
                {
                    // Each mismatch appends its own section, so a pair that differs in both range
                    // and type reports both.
                    if (Etalon.BeginChar != Real.BeginChar || Etalon.EndChar != Real.EndChar)
                        res.AppendFormat("Диапазон [{0}..{1}] эталона не совпадает с реальным [{2}..{3}]\n", Etalon.BeginChar, Etalon.EndChar, Real.BeginChar, Real.EndChar);
                    if (Etalon.Text != Real.Text)
                        res.AppendFormat("Тексты не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.Text ?? "", Real.Text ?? "");
                    if (Etalon.Typ != Real.Typ)
                        res.AppendFormat("Типы не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.Typ, Real.Typ);
                    if (Etalon.CorrectText != Real.CorrectText)
                        res.AppendFormat("Корректуры не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", Etalon.CorrectText ?? "", Real.CorrectText ?? "");
                    if (Etalon != null && Real != null)
                    {
                        // Properties are compared in both directions: keys missing from Real or
                        // with a different value first, then keys present only in Real.
                        foreach (KeyValuePair<string, string> kp in Etalon.Properties)
                        {
                            string val = null;
                            if (!Real.Properties.TryGetValue(kp.Key, out val)) res.AppendFormat("Значение {0}='{1}' не выделено\n", kp.Key, kp.Value);
                            else if (kp.Value != val) res.AppendFormat("Значения {2} не совпадают:\nЭталон: '{0}'\nРеальн: '{1}'\n", kp.Value ?? "", val ?? "", kp.Key);
                        }
                        foreach (KeyValuePair<string, string> kp in Real.Properties)
                            if (!Etalon.Properties.ContainsKey(kp.Key)) res.AppendFormat("Значение {0}='{1}' отсутствует в эталоне\n", kp.Key, kp.Value);
                    }
                }
                return res.ToString();
            }
        }
    }
}
