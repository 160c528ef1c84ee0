/*
 * Holds one word or punctuation item of split text: its shown and lowercase forms, links to a Word
 * and a Termin, its page and the whitespace before it. Write and Read store an item as one XML
 * element with short attribute names, linking words and termins by canonical Id and resolving them
 * back through the containers. GetCorrText produces the text for a token, recursing through meta
 * tokens.
 */
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;

using System.Xml;

namespace Dratalix.Compare
{
    /// <summary>
    /// Описание одного элемента разбитого на слова текста
    /// </summary>
    public class TextItem
    {
        /// <summary>
        /// Как отображается в тексте
        /// </summary>
        public string Term;

        /// <summary>
        /// Содержимое для поиска (в нижнем регистре)
        /// </summary>
        public string Normal;

        /// <summary>
        /// Ссылка на соответствующий объект Word (или null для знаков препинания)
        /// </summary>
        public Word Word;

        /// <summary>
        /// Ссылка на термин из словаря, если он нашёлся здесь
        /// </summary>
        public Termin Termin;

        /// <summary>
        /// Номер страницы, если > 0
        /// </summary>
        public int Page;

        /// <summary>
        /// Как отображается разделение перед - пробел, 2 пробела и т.п.
        /// </summary>
        public WhitespacesBefore Before;

        /// <summary>
        /// Это элемент цветовой гаммы (цитата и пр.)
        /// </summary>
        public bool IsCitation;

        /// <summary>
        /// для внутреннего использования
        /// </summary>
        public object Tag;

        /// <summary>
        /// Normal is shown only when it differs from Term; a linked Word is expected to have at
        /// least one normal form.
        /// </summary>
        public override string ToString()
        {
            StringBuilder res = new StringBuilder();
            if (IsCitation) 
                res.Append("! ");
            res.Append(Term);
            if (Normal != Term) 
                res.AppendFormat(" / {0}", Normal);
            if (Word != null) 
                res.AppendFormat(" [{0}]", Word.Normals[0]);
            if (Termin != null) 
                res.AppendFormat(" <{0}>", Termin.ToString());
            return res.ToString();
        }

        /// <summary>
        /// Позиция в plain-text-представлении
        /// </summary>
        internal int PlainTextPos;

        /// <summary>
        /// Attributes are T term, N normal, W and TT canonical word and termin Ids, C citation, B
        /// whitespace and P page; Ids of 0 or less, page 0 and Space whitespace are omitted, and
        /// Read leaves the matching fields at their defaults.
        /// </summary>
        internal void Write(XmlWriter xml, string tag)
        {
            xml.WriteStartElement(tag ?? "I");
            if (Term != null) 
                xml.WriteAttributeString("T", Term);
            if (Normal != null) 
                xml.WriteAttributeString("N", Normal);
            if (Word != null && Word.LastReal.Id > 0) 
                xml.WriteAttributeString("W", Word.LastReal.Id.ToString());
            if (Termin != null && Termin.LastReal.Id > 0) 
                xml.WriteAttributeString("TT", Termin.LastReal.Id.ToString());
            if (IsCitation) 
                xml.WriteAttributeString("C", "true");
            // Only Newline and No are written; any other value that is not Space gets no attribute
            // and reads back as Space.
            if (Before != WhitespacesBefore.Space) 
            {
                if (Before == WhitespacesBefore.Newline) 
                    xml.WriteAttributeString("B", "cr");
                else if (Before == WhitespacesBefore.No) 
                    xml.WriteAttributeString("B", "no");
            }
            if (Page > 0) 
                xml.WriteAttributeString("P", Page.ToString());
            xml.WriteEndElement();
        }

        internal void Read(XmlNode nod, WordsContainer words, TerminsContainer termins)
        {
            // Space is the default because Write omits B for it.
            Before = WhitespacesBefore.Space;
            foreach (XmlAttribute a in nod.Attributes)
            {
                if (a.Name == "T") 
                    Term = a.Value;
                else if (a.Name == "N") 
                    Normal = a.Value;
                else if (a.Name == "W") 
                {
                    // Unparseable numbers leave the link unset.
                    int w;
                    if (int.TryParse(a.Value, out w)) 
                        Word = words.Find(w);
                }
                else if (a.Name == "TT") 
                {
                    int tt;
                    if (int.TryParse(a.Value, out tt)) 
                        Termin = termins.Find(tt);
                }
                else if (a.Name == "C") 
                    IsCitation = a.Value == "true";
                else if (a.Name == "B") 
                {
                    if (a.Value == "cr") 
                        Before = WhitespacesBefore.Newline;
                    else if (a.Value == "no") 
                        Before = WhitespacesBefore.No;
                    else 
                        Before = WhitespacesBefore.Space;
                }
                else if (a.Name == "P") 
                {
                    int p;
                    if (int.TryParse(a.Value, out p)) 
                        Page = p;
                }
            }
        }

        /// <summary>
        /// A null token gives "", a number its value, a letter token its text with case kept,
        /// another text token its term, and a meta token the joined text of the tokens in its span,
        /// with one space wherever a token after the first had whitespace before it; any other
        /// token falls back to its source text.
        /// </summary>
        internal static string GetCorrText(Token t)
        {
            if (t == null) 
                return "";
            else if (t is NumberToken) 
                return (t as NumberToken).Value.ToString();
            else if (t is TextToken) 
            {
                if ((t.Chars).IsLetter) 
                    return MiscHelper.GetTextValue(t, t, GetTextAttr.KeepRegister);
                else 
                    return (t as TextToken).Term;
            }
            else if (t is MetaToken) 
            {
                StringBuilder tmp = new StringBuilder();
                for (Token tt = (t as MetaToken).BeginToken; tt != null && tt.EndChar <= t.EndChar; tt = tt.Next) 
                {
                    if (tt.IsWhitespaceBefore && tt.BeginChar != t.BeginChar) 
                        tmp.Append(' ');
                    tmp.Append(GetCorrText(tt));
                }
                return tmp.ToString();
            }
            else 
                return t.GetSourceText();
        }
    }
}
