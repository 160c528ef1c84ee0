namespace Dratalix.Npa.Documentory.Internal
{
    public static class DocumentoryHelper
    {
        /// <summary>
        /// Параметр URL вида "&amp;name=value" (значение экранируется); пустая строка, если значения нет
        /// </summary>
        public static string GetUrlParam(string name, string value)
        {
            if (value == null)
                return "";
            return string.Format("&{0}={1}", name, System.Uri.EscapeDataString(value));
        }
    }
}
