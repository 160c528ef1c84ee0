/*
 * Reads resources embedded in this assembly by name suffix. GetBytes returns the first readable
 * resource whose manifest name ends with the given name, ignoring case, or null when none is
 * found. GetString decodes the result as UTF-8, dropping a leading UTF-8 byte-order mark.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace MILENEX.Rule.Internal
{
    static class ResourceHelper
    {
        public static byte[] GetBytes(string name)
        {
            Assembly asm = typeof(ResourceHelper).GetTypeInfo().Assembly;
            string[] aa = asm.GetManifestResourceNames();
            foreach (string a in aa)
            {
                // A suffix match lets a short file name such as "error.png" find a resource whose
                // manifest name carries a namespace prefix.
                if (a.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var inf = asm.GetManifestResourceInfo(a);
                        if (inf == null)
                            continue;
                        using (Stream str = asm.GetManifestResourceStream(a))
                        {
                            byte[] buf = new byte[(int)str.Length];
                            // The whole resource is read in one call into a buffer sized from the
                            // stream length.
                            str.Read(buf, 0, buf.Length);
                            return buf;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return null;
        }

        public static string GetString(string name)
        {
            byte[] data = GetBytes(name);
            if (data == null) return null;
            // The check requires more than three bytes, so data consisting only of the three BOM
            // bytes is decoded whole.
            if (data.Length > 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            return Encoding.UTF8.GetString(data);
        }
    }
}
