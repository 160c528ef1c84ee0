using System;

namespace Dratalix.Util
{
    public static class FileHelper
    {
        /// <summary>
        /// Содержимое файла
        /// </summary>
        public static byte[] LoadDataFromFile(string fileName, int maxLength)
        {
            throw new NotImplementedException();
        }
    }
}
