/*
 * Compresses and decompresses byte arrays with GZip, and reads zip archives held in memory or
 * loaded from a file. Both archive readers open the data through _openZip, which returns null for
 * data that does not start with the PK signature. Callers therefore get null rather than an
 * exception for input that is not a zip archive.
 */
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
                // The GZipStream must be disposed before ToArray so that it writes its final block
                // and trailer. MemoryStream.ToArray still works after the GZip stream has closed
                // it.
                using (GZipStream zip = new GZipStream(res, CompressionMode.Compress))
                    zip.Write(dat, 0, dat.Length);
                return res.ToArray();
            }
        }

        public static byte[] DecompressGZip(byte[] zip)
        {
            using (MemoryStream res = new MemoryStream())
            {
                // Data that is not valid GZip makes the read throw InvalidDataException.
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
            // Zip archives, given by content or, without it, by file name; null if it is not one
            using (ZipArchive zip = _openZip(fileName, content))
            {
                if (zip == null)
                    return null;
                Dictionary<string, int> res = new Dictionary<string, int>();
                // When two entries share a full name, the first one is kept. Each size is the
                // entry's uncompressed length cast to int.
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Directories are entries with an empty name
                    if (!string.IsNullOrEmpty(e.Name) && !res.ContainsKey(e.FullName))
                        res.Add(e.FullName, (int)e.Length);
                }
                return res;
            }
        }

        /// <summary>
        /// Содержимое файла архива
        /// </summary>
        public static byte[] GetFileFromArchive(string fileName, byte[] content, string entry)
        {
            using (ZipArchive zip = _openZip(fileName, content))
            {
                // GetEntry matches the full entry name exactly. A missing entry gives null, just
                // as input that is not a zip archive does.
                ZipArchiveEntry e = (zip == null ? null : zip.GetEntry(entry));
                if (e == null)
                    return null;
                using (Stream s = e.Open())
                using (MemoryStream res = new MemoryStream())
                {
                    s.CopyTo(res);
                    return res.ToArray();
                }
            }
        }

        static ZipArchive _openZip(string fileName, byte[] content)
        {
            // Content given by the caller takes precedence, and the file is read only when no
            // content is passed.
            if (content == null)
                content = FileHelper.LoadDataFromFile(fileName, 0);
            // Data shorter than four bytes, or without the leading "PK" bytes, is treated as not a
            // zip archive.
            if (content.Length < 4 || content[0] != 'P' || content[1] != 'K')
                return null;
            return new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        }
    }
}
