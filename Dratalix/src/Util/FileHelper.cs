/*
 * Reads a whole file into a byte array, or only its first bytes when a positive limit is given,
 * opening it so that other processes may keep reading and writing it.
 */
using System;
using System.IO;

namespace Dratalix.Util
{
    public static class FileHelper
    {
        /// <summary>
        /// Содержимое файла
        /// </summary>
        public static byte[] LoadDataFromFile(string fileName, int maxLength)
        {
            // maxLength > 0 reads no more than that many bytes from the start
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long len = fs.Length;
                if (maxLength > 0 && len > maxLength)
                    len = maxLength;
                byte[] res = new byte[len];
                int pos = 0;
                while (pos < res.Length)
                {
                    int n = fs.Read(res, pos, res.Length - pos);
                    // A read of zero ends the loop; if the file holds fewer bytes than the Length
                    // taken earlier, the tail of the array stays zero.
                    if (n <= 0)
                        break;
                    pos += n;
                }
                return res;
            }
        }
    }
}
