using System;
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
            throw new NotImplementedException();
        }

        /// <summary>
        /// Формат по расширению файла и содержимому
        /// </summary>
        public static FileFormat AnalizeFormat(string ext, byte[] content)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Расширение файла для формата
        /// </summary>
        public static string GetFormatExt(FileFormat frm)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Класс формата (архив, текст, изображение ...)
        /// </summary>
        public static FileFormatClass GetFormatClass(FileFormat frm)
        {
            throw new NotImplementedException();
        }
    }
}
