/*
 * A character trie maps strings to pairs of text id and coefficient and is kept in one file;
 * FileName must be set before Load or Save.
 */
using System.IO;

namespace Dratalix.Npa.Similar.Internal
{
    class SimDict
    {
        public SimDictNode Root = new SimDictNode();
        public string FileName;

        public bool AddItem(string item, int id, float coef)
        {
            return Root.Add(id, coef, item, 0);
        }
        public bool Del(int id)
        {
            return Root.Del(id);
        }
        public SimDictNode Find(string item)
        {
            return Root.Find(item, 0);
        }

        public void Load()
        {
            // Root is reset first, so a missing file leaves an empty dictionary instead of keeping
            // earlier entries.
            Root = new SimDictNode();
            if (!File.Exists(FileName)) return;
            byte[] buf = Util.FileHelper.LoadDataFromFile(FileName, 0);
            Morph.Internal.ByteArrayWrapper wr = new Morph.Internal.ByteArrayWrapper(buf);
            int pos = 0;
            Root.Deserialize(wr, ref pos);
        }
        public void Save()
        {
            // FileMode.Create replaces the whole file with the current trie.
            using (FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write))
            {
                Root.Serialize(fs);
            }
        }
    }
}
