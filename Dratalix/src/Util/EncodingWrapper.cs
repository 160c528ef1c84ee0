/*
 * Resolves a text encoding from a standard type or a charset name, and converts between bytes and
 * strings with it. It falls back to UTF-8 when neither gives an encoding.
 */
using System;
using System.Text;

namespace Dratalix.Util
{
    /// <summary>
    /// Стандартные кодировки
    /// </summary>
    public enum EncodingStandard
    {
        Undefined,
        /// <summary>
        /// windows-1251
        /// </summary>
        CP1251,
    }

    /// <summary>
    /// Кодировка, заданная стандартным типом или именем (charset)
    /// </summary>
    public class EncodingWrapper
    {
        /// <summary>
        /// Registers the code-page provider so that code page 1251 and other legacy code pages can
        /// be resolved on .NET Core and later.
        /// </summary>
        static EncodingWrapper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Стандартный тип (CP1251 и для кодировки, заданной именем windows-1251)
        /// </summary>
        public EncodingStandard StdTyp;
        Encoding m_Encoding;

        public EncodingWrapper(EncodingStandard typ, string name = null)
        {
            StdTyp = typ;
            // CP1251 takes priority over any name given. Example: (Undefined, "windows-1251")
            // resolves to code page 1251 and also sets StdTyp to CP1251. An unknown name is caught
            // and leaves UTF-8.
            if (typ == EncodingStandard.CP1251)
                m_Encoding = Encoding.GetEncoding(1251);
            else if (name != null)
            {
                try
                {
                    m_Encoding = Encoding.GetEncoding(name);
                }
                catch (ArgumentException)
                {
                }
                if (m_Encoding != null && m_Encoding.CodePage == 1251)
                    StdTyp = EncodingStandard.CP1251;
            }
            if (m_Encoding == null)
                m_Encoding = Encoding.UTF8;
        }

        public string GetString(byte[] dat, int pos, int len)
        {
            return m_Encoding.GetString(dat, pos, len);
        }

        public byte[] GetBytes(string str)
        {
            return m_Encoding.GetBytes(str);
        }
    }
}
