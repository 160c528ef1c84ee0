using System;
using System.IO;
using System.Text;
using Dratalix.Unitext;

namespace Dratalix.Util
{
    /// <summary>
    /// Определение формата файла
    /// </summary>
    public static class FileFormatsHelper
    {
        /// <summary>
        /// Формат файла по его имени и содержимому
        /// </summary>
        public static FileFormat AnalizeFileFormat(string fileName, byte[] content)
        {
            return AnalizeFormat(fileName == null ? null : Path.GetExtension(fileName), content);
        }

        /// <summary>
        /// Формат по расширению файла и содержимому
        /// </summary>
        public static FileFormat AnalizeFormat(string ext, byte[] content)
        {
            // An XML declaration or an .xml extension gives Xml; a .txt file, or content without
            // zero bytes near its start, is text (Unicode); anything else is Unknown
            string ex = (ext ?? "").TrimStart('.').ToLowerInvariant();
            if (content != null)
            {
                int i = 0;
                if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
                    i = 3;
                if (content.Length >= i + 5 && Encoding.ASCII.GetString(content, i, 5) == "<?xml")
                    return FileFormat.Xml;
            }
            if (ex == "xml")
                return FileFormat.Xml;
            if (ex == "txt")
                return FileFormat.Unicode;
            if (content == null || content.Length == 0)
                return FileFormat.Unknown;
            if (content.Length >= 2 && ((content[0] == 0xFF && content[1] == 0xFE) || (content[0] == 0xFE && content[1] == 0xFF)))
                return FileFormat.Unicode;
            for (int i = 0; i < content.Length && i < 1000; i++)
            {
                if (content[i] == 0)
                    return FileFormat.Unknown;
            }
            return FileFormat.Unicode;
        }

        /// <summary>
        /// Расширение файла для формата
        /// </summary>
        public static string GetFormatExt(FileFormat frm)
        {
            if (frm == FileFormat.Unicode)
                return "txt";
            if (frm == FileFormat.Xml)
                return "xml";
            return null;
        }

        /// <summary>
        /// Класс формата (архив, текст, изображение ...)
        /// </summary>
        public static FileFormatClass GetFormatClass(FileFormat frm)
        {
            // Of the formats known here none is an archive
            return FileFormatClass.Undefined;
        }
    }
}
