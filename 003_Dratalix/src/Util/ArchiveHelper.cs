using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Dratalix.Util
{
    /// <summary>
    /// Сжатие GZip и чтение архивов
    /// </summary>
    public static class ArchiveHelper
    {
        public static byte[] CompressGZip(byte[] dat)
        {
            using (MemoryStream res = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(res, CompressionMode.Compress))
                    zip.Write(dat, 0, dat.Length);
                return res.ToArray();
            }
        }

        public static byte[] DecompressGZip(byte[] zip)
        {
            using (MemoryStream res = new MemoryStream())
            {
                using (GZipStream unz = new GZipStream(new MemoryStream(zip), CompressionMode.Decompress))
                    unz.CopyTo(res);
                return res.ToArray();
            }
        }

        /// <summary>
        /// Имена файлов архива с их размерами
        /// </summary>
        public static Dictionary<string, int> GetFileNamesFromArchive(string fileName, byte[] content)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Содержимое файла архива
        /// </summary>
        public static byte[] GetFileFromArchive(string fileName, byte[] content, string entry)
        {
            throw new NotImplementedException();
        }
    }
}
