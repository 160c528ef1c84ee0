/*
 * Bundles several ConstructorData instances into one binary blob and back, and collects their
 * change groups into one list in Datas order.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Множество ConstructorData (несколько распарсенных документов)
    /// </summary>
    public class ConstructorMultiData
    {
        /// <summary>
        /// Сериализация
        /// </summary>
        public byte[] Serialize()
        {
            // Layout: 'M', 'D', a 4-byte count, then for each document a 4-byte length and its
            // "CD" blob from ConstructorData.Serialize. Example: blobs of 100 and 50 bytes give
            // 2+4+(4+100)+(4+50) = 164 bytes; len plus 6 is exactly that, so it sets the list's
            // starting capacity.
            List<byte[]> tmp = new List<byte[]>();
            int len = 0;
            foreach (ConstructorData it in Datas)
            {
                byte[] cur = it.Serialize();
                tmp.Add(cur);
                len += cur.Length + 4;
            }
            List<byte> res = new List<byte>(len + 6);
            res.Add(Convert.ToByte('M'));
            res.Add(Convert.ToByte('D'));
            res.AddRange(BitConverter.GetBytes(this.Datas.Count));
            foreach (byte[] dat in tmp)
            {
                res.AddRange(BitConverter.GetBytes(dat.Length));
                res.AddRange(dat);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Десериализация
        /// </summary>
        public void Deserialize(byte[] dat)
        {
            this.Datas.Clear();
            // Clears Datas first, then accepts either one bare "CD" blob or an "MD" bundle; any
            // other header throws "Bad data".
            if (dat[0] == Convert.ToByte('C') && dat[1] == Convert.ToByte('D'))
            {
                ConstructorData one = new ConstructorData();
                one.Deserialize(dat);
                this.Datas.Add(one);
            }
            else if (dat[0] == Convert.ToByte('M') && dat[1] == Convert.ToByte('D'))
            {
                int cou = BitConverter.ToInt32(dat, 2);
                int offs = 6;
                for (int i = 0; i < cou; i++)
                {
                    // Each length prefix and each body is bounds-checked against the remaining
                    // bytes before copying, and offs advances past each body in the copy loop.
                    if (offs < 0 || offs > dat.Length - 4)
                        throw new Exception("Bad data");
                    int len = BitConverter.ToInt32(dat, offs);
                    offs += 4;
                    if (len < 0 || len > dat.Length - offs)
                        throw new Exception("Bad data");
                    byte[] tmp = new byte[len];
                    for (int j = 0; j < len; j++,offs++)
                        tmp[j] = dat[offs];
                    ConstructorData one = new ConstructorData();
                    one.Deserialize(tmp);
                    this.Datas.Add(one);
                }
            }
            else
                throw new Exception("Bad data");
        }

        /// <summary>
        /// Документы
        /// </summary>
        public List<ConstructorData> Datas = new List<ConstructorData>();

        /// <summary>
        /// Список групп изменений по всем документам
        /// </summary>
        public List<GroupOfChanges> GetGroupsOfChanges()
        {
            // Groups keep the order of Datas, then each document's own group order.
            List<GroupOfChanges> res = new List<GroupOfChanges>();
            foreach (ConstructorData cd in Datas)
            {
                List<GroupOfChanges> gr = cd.GetGroupsOfChanges();
                res.AddRange(gr);
            }
            return res;
        }
    }
}
