/*
 * Loads XML from the given bytes, or from fileName when content is null, and stores the
 * base64-decoded text of top-level children named content or filedata in Body, a later one
 * overwriting an earlier one. Create returns true only when Body ends up non-null. A decoding
 * error returns false, but Load sits outside the try. FileName, RegNum and Date are not set here.
 */
using System;
using System.IO;
using System.Xml;

namespace Dratalix.Npa.Doc.Internal
{
    class XmlHelper
    {
        public string FileName;
        public string RegNum;
        public byte[] Body;
        public DateTime? Date;
        public bool Create(string fileName, byte[] content)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            if (content == null)
                content = Dratalix.Util.FileHelper.LoadDataFromFile(fileName, 0);
            using (MemoryStream m = new MemoryStream(content))
            {
                xml.Load(m);
                try
                {
                    foreach (XmlNode a in xml.DocumentElement.ChildNodes)
                    {
                        if (a.LocalName == "content" || a.LocalName == "filedata")
                            this.Body = Convert.FromBase64String(a.InnerText);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return this.Body != null;
        }
    }
}
