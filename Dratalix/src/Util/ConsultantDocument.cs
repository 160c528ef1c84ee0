using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace Dratalix.Util
{
    /// <summary>
    /// Вспомогательная внутренняя информация Consultant
    /// </summary>
    public class ConsultantDocument
    {
        /// <summary>
        /// Latest date among attributes whose key starts with the ДАТА prefix, compared ordinally
        /// ignoring case. Returns null when Attrs is empty or no such value parses.
        /// </summary>
        public System.DateTime? MaxDate
        {
            get
            {
                DateTime? res = null;
                foreach (var kp in Attrs)
                {
                    if (kp.Key.StartsWith("ДАТА", StringComparison.OrdinalIgnoreCase))
                    {
                        // A value that fails to parse is skipped, so one bad attribute does not
                        // hide the others.
                        var d = MiscHelper.TryParseDateTime(kp.Value);
                        if (d != null)
                        {
                            if (res == null || res.Value < d.Value) 
                                res = d;
                        }
                    }
                }
                return res;
            }
        }
        /// <summary>
        /// Содержимое в формате RTF
        /// </summary>
        public byte[] Rtf;
        /// <summary>
        /// Наименование
        /// </summary>
        public string Name;
        /// <summary>
        /// Кем издан
        /// </summary>
        public string Source;
        /// <summary>
        /// Атрибуты
        /// </summary>
        public Dictionary<string, string> Attrs = new Dictionary<string, string>();
        /// <summary>
        /// Имя файла с текстом
        /// </summary>
        public string FileName;
        /// <summary>
        /// Номер документа в ntf-файле
        /// </summary>
        public int DocIndex;

        public override string ToString()
        {
            // Falls back to "Doc" only when Name is null; an empty Name is returned as is.
            return Name ?? "Doc";
        }
    }
}
