/*
 * Sets up the text-analysis engine once and builds ConstructorData from a file, then maps a user's
 * selection in that document onto its normalized plain text and structure.
 * ConstructorService.Initialize must run before Create. Create turns a file name and bytes into a
 * document and wraps it. Selection converts document positions into text positions, trims them and
 * attaches them to the smallest enclosing DocPart. It then offers button titles, hints and full
 * titles per ChangeTyp, depending on whether it covers that part exactly. GenParams carries
 * numbering and output options, and GroupOfChanges bundles changes with their generated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Вспомогательный класс-сипглтон, предназначенный для инициализации движка для генерации НПА, а также
    ///  для создания объектов ConstructorData. До использования этого сервиса необходио инициализировать процессор Dratalix.Ner.ProcessorService
    ///  с помощью метода Initialize.
    /// </summary>
    public static class ConstructorService
    {
        /// <summary>
        /// Используемая версия
        /// </summary>
        public static string Version { get { return "1.82"; } }
        /// <summary>
        /// Uses double-checked locking so that concurrent callers run the setup block at most once.
        /// The processor service is initialized first, followed by each analyzer in a fixed order.
        /// </summary>
        public static void Initialize()
        {
            // This fast path avoids taking the lock once initialization has completed.
            if (m_Inited) return;
            lock (m_Lock)
            {
                // The flag is checked again under the lock because another thread may have
                // finished initializing while this one was waiting.
                if (!m_Inited)
                {
                    Ner.ProcessorService.Initialize(null);
                    Ner.Money.MoneyAnalyzer.Initialize();
                    Ner.Uri.UriAnalyzer.Initialize();
                    Ner.Phone.PhoneAnalyzer.Initialize();
                    Ner.Date.DateAnalyzer.Initialize();
                    Ner.Geo.GeoAnalyzer.Initialize();
                    Ner.Address.AddressAnalyzer.Initialize();
                    Ner.Org.OrganizationAnalyzer.Initialize();
                    Ner.Person.PersonAnalyzer.Initialize();
                    Ner.Decree.DecreeAnalyzer.Initialize();
                    Ner.Instrument.InstrumentAnalyzer.Initialize();
                    Ner.Doc.DocAnalyzer.Initialize();
                    Ner.Law.LawAnalyzer.Initialize();
                    Ner.Keyword.KeywordAnalyzer.Initialize();
                    // The flag is set only after every Initialize call has returned. If any of
                    // them throws, the flag stays false and the next call repeats the whole
                    // sequence.
                    m_Inited = true;
                }
            }
        }

        /// <summary>
        /// Создать объект с данными, на были создания дельт для документа
        /// </summary>
        /// <param name="fileName">имя файла (может быть просто имя без пути, но с расширением, чтобы определить тип файла) или null</param>
        /// <param name="content">содержимое или null</param>
        /// <returns></returns>
        public static ConstructorData Create(string fileName, byte[] content)
        {
            // Builds the document through DocCreateResult and then applies two checks. A missing
            // Doc or UDoc throws with the result's ErrDescription. A UDoc without Content throws
            // with the UDoc's own ErrorMessage.
            Doc.DocCreateResult docRes = new Doc.DocCreateResult();
            docRes.Create(fileName, content, false, null, false);
            if (docRes.Doc == null || docRes.Doc.UDoc == null) throw new Exception(string.Format("Не удалось создать документ: {0}", docRes.ErrDescription));
            if (docRes.Doc.UDoc.Content == null) throw new Exception(string.Format("Не удалось создать документ: {0}", docRes.Doc.UDoc.ErrorMessage));
            // The returned ConstructorData receives the document with its Body reference cleared.
            docRes.Doc.Body = null;
            return new ConstructorData(docRes.Doc, false);
        }
        /// <summary>
        /// Shared by every caller in the process and guarded by m_Lock during setup.
        /// </summary>
        static bool m_Inited = false;
        static object m_Lock = new object();
    }

    /// <summary>
    /// Параметры формирования дельт
    /// </summary>
    public class GenParams
    {
        public string NumPrefix = null;
        public string Level1 = "{0}.";
        public string Level2 = "{0}.";
        public bool Level2AddNumber = true;

        /// <summary>
        /// Replaces every "{0}" in Level1 with the number and prepends NumPrefix when it is
        /// non-empty. With the defaults, num 3 gives "3.", and with NumPrefix "п" it gives "п3.".
        /// </summary>
        public string GetNumLevel1(int num)
        {
            string s = Level1.Replace("{0}", num.ToString());
            if (!string.IsNullOrEmpty(NumPrefix)) return NumPrefix + s;
            else return s;
        }
        /// <summary>
        /// Formats Level2 in the same way and, when Level2AddNumber is set, puts lev1 in front of
        /// it. For example, num 2 with lev1 "3." gives "3.2.". NumPrefix is then prepended to the
        /// whole string when it is non-empty.
        /// </summary>
        public string GetNumLevel2(int num, string lev1)
        {
            string s = Level2.Replace("{0}", num.ToString());
            if (Level2AddNumber) s = lev1 + s;
            if (!string.IsNullOrEmpty(NumPrefix)) return NumPrefix + s;
            else return s;
        }

        /// <summary>
        /// Выводить ли преамбулу
        /// </summary>
        public bool OutPreamble = true;

        /// <summary>
        /// Выводить ли ссылки на опубликования
        /// </summary>
        public bool OutPublicSources = true;

        /// <summary>
        /// Объединять ли дельты одного дата
        /// </summary>
        public bool MergeChanges = true;

        /// <summary>
        /// Шаблон оформления даты принятия/подписания
        /// </summary>
        public string NpaDateTemplate = "D month YYYY года";

        /// <summary>
        /// Символ переноса строки
        /// </summary>
        public string Newline = "\n";

        public GenParams() { }

        internal bool MultiRegime = false;
    }
    /// <summary>
    /// Группа изменений (внутри одного документа)
    /// </summary>
    public class GroupOfChanges
    {
        /// <summary>
        /// Изменения
        /// </summary>
        public List<ChangeBase> Changes = new List<ChangeBase>();
        /// <summary>
        /// ToString reads this text.
        /// </summary>
        public string GenText;
        /// <summary>
        /// Produces a single-line preview. Text longer than 200 characters is cut to its first 200
        /// plus "...", and each CR or LF becomes a space. A null GenText yields an empty string.
        /// </summary>
        public override string ToString()
        {
            string str = GenText ?? "";
            if (str.Length > 200)
                str = str.Substring(0, 200) + "...";
            str = str.Replace('\r', ' ').Replace('\n', ' ');
            return str;
        }
    }
    /// <summary>
    /// Представление выделения в документе
    /// </summary>
    public class Selection
    {
        /// <summary>
        /// Выделенный фрагмент
        /// </summary>
        public Doc.DocPart Part;
        /// <summary>
        /// Выделенный фрагмент целиком
        /// </summary>
        public bool IsWhole { get { return Part != null && Part.BeginChar == BeginChar && Part.EndChar == EndChar; } }
        /// <summary>
        /// Символ начала выделения
        /// </summary>
        public int BeginChar;
        /// <summary>
        /// Символ конца выделения
        /// </summary>
        public int EndChar;

        public override string ToString()
        {
            // A leading "! " marks a whole-part selection.
            return string.Format("{0}[{1}..{2}] {3}", IsWhole ? "! " : "", BeginChar, EndChar, Part == null ? "" : Part.ToString());
        }

        public Selection() { }

        /// <summary>
        /// Создать выделенный фрагмент в терминах нормализованного текcта
        /// </summary>
        /// <param name="cdata">данные конструктора</param>
        /// <param name="docSelPosStart">начальная позиция в документе</param>
        /// <param name="docSelPosLength">длина выделения в документе</param>
        public Selection(ConstructorData cdata, int docSelPosStart, int docSelPosLength)
        {
            if (cdata == null || docSelPosStart < 0) return;
            BeginChar = cdata.ConvertDocPosToTextPos(docSelPosStart);
            if (docSelPosLength == 0) EndChar = BeginChar;
            else EndChar = cdata.ConvertDocPosToTextPos(docSelPosStart + docSelPosLength - 1);

            // Trims trailing whitespace but never moves EndChar below BeginChar. For example, with
            // Begin 5, End 9 and whitespace at positions 8 and 9, End becomes 7.
            for (int i = EndChar; i > BeginChar; i--)
            {
                if (char.IsWhiteSpace(cdata.PlainText[i])) EndChar = i - 1;
                else break;
            }
            // Trims leading whitespace, and BeginChar never passes EndChar. A range made entirely
            // of whitespace therefore shrinks to a single position rather than inverting.
            for (int i = BeginChar; i < EndChar; i++)
            {
                if (char.IsWhiteSpace(cdata.PlainText[i])) BeginChar = i + 1;
                else break;
            }

            if (cdata.Struct == null)
                return;

            // Starts from the part found at the first selected character.
            Doc.DocPart part = cdata.Struct.FindByPos(BeginChar);
            if (part == null)
                return;
            // Climbs toward the root until it finds a part that contains the whole trimmed range.
            // That ancestor becomes Part, which makes it the smallest such part on this chain.
            for (; part != null; part = part.Parent)
            {
                if (part.BeginChar <= BeginChar && EndChar <= part.EndChar)
                {
                    Part = part;
                    // Only a root with children expands the range to cover the whole document from
                    // position 0. A childless root keeps the trimmed range.
                    if (part.Parent == null)
                    {
                        if (part.Children.Count > 0)
                        {
                            // выделен весь документ
                            BeginChar = 0;
                            EndChar = part.EndChar;
                        }
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Создать выделенный фрагмент из фрагмента документа
        /// </summary>
        /// <param name="part"></param>
        public Selection(Doc.DocPart part)
        {
            // A null part leaves both bounds at 0.
            Part = part;
            if (part != null)
            {
                BeginChar = part.BeginChar;
                EndChar = part.EndChar;
            }
        }

        public Selection(ChangeBase ch)
        {
            // The change must not be null, since it is dereferenced directly. Its target and range
            // are copied as they stand.
            Part = ch.Target;
            BeginChar = ch.BeginChar;
            EndChar = ch.EndChar;
        }

        /// <summary>
        /// Walks up from the item to the first ancestor whose ExtData is a DocPart and takes that
        /// part's full range. If no ancestor has one, Part stays null with bounds 0..0.
        /// </summary>
        public Selection(Unitext.UnitextItem item)
        {
            if (item == null)
                return;
            for ( ; item != null; item = item.Parent)
            {
                if (item.ExtData is Doc.DocPart)
                {
                    Part = item.ExtData as Doc.DocPart;
                    BeginChar = Part.BeginChar;
                    EndChar = Part.EndChar;
                    break;
                }
            }
        }

        /// <summary>
        /// Получить заголовок кнопки дельты
        /// </summary>
        /// <param name="typ"></param>
        /// <returns></returns>
        public string GetButtonTitle(ChangeTyp typ)
        {
            switch (typ)
            {
                case ChangeTyp.RemoveWords: return (!IsWhole ? "Исключение слов" : null);
                case ChangeTyp.RemoveFragment: return (IsWhole ? "Утрата силы" : null);
                case ChangeTyp.NewEditionFragment: return (IsWhole ? "Новая редакция" : null);
                case ChangeTyp.NewEditionWords: return (!IsWhole ? "Замена слов" : null);
                case ChangeTyp.AppendFragments: return (IsWhole ? "Дополнение фрагментами" : null);
                case ChangeTyp.AppendWords: return (!IsWhole ? "Дополнение словами" : null);
                case ChangeTyp.ReplaceWords: return (IsWhole ? "Заменить" : null);
                default: return "?";
            }
        }
        /// <summary>
        /// Получить подсказку для кнопки дельты
        /// </summary>
        /// <param name="typ"></param>
        /// <returns></returns>
        public string GetButtonHint(ChangeTyp typ)
        {
            switch (typ)
            {
                case ChangeTyp.RemoveWords: return (!IsWhole ? "Исключение слов из фрагмента" : null);
                case ChangeTyp.RemoveFragment: return (IsWhole ? "Признание фрагмента утратившим силу" : null);
                case ChangeTyp.NewEditionFragment: return (IsWhole ? "Новая редакция фрагмента" : null);
                case ChangeTyp.NewEditionWords: return (!IsWhole ? "Замена слов в фрагменте" : null);
                case ChangeTyp.AppendWords: return (!IsWhole ? "Дополнение словами в фрагменте" : null);
                case ChangeTyp.AppendFragments: return(IsWhole ? "Дополнение фрагмента другими фрагментами" : null);
                case ChangeTyp.ReplaceWords: return (IsWhole ? "Замена одних слов другими по тексту" : null);
                default: return "Неизвестная операция";
            }
        }
        /// <summary>
        /// Получить полный заголовок результирующей дельты
        /// </summary>
        /// <param name="typ"></param>
        /// <returns></returns>
        public string GetFullTitle(ChangeTyp typ)
        {
            StringBuilder tmp = new StringBuilder();
            if (typ == ChangeTyp.NewEditionWords || typ == ChangeTyp.ReplaceWords)
            {
                tmp.Append("Заменить слова в ");
                Internal.GenHelper.OutPart(tmp, Part, null, Morph.MorphCase.Prepositional, null);
                return tmp.ToString();
            }
            else if (typ == ChangeTyp.NewEditionFragment)
            {
                tmp.Append("Новая редакция ");
                Internal.GenHelper.OutPart(tmp, Part, null, Morph.MorphCase.Genitive, null);
                return tmp.ToString();
            }
            else if (typ == ChangeTyp.RemoveWords)
            {
                tmp.Append("Удалить слова в ");
                Internal.GenHelper.OutPart(tmp, Part, null, Morph.MorphCase.Prepositional, null);
                return tmp.ToString();
            }
            else if (typ == ChangeTyp.RemoveFragment)
            {
                tmp.Append("Утрата силы ");
                Internal.GenHelper.OutPart(tmp, Part, null, Morph.MorphCase.Genitive, null);
                return tmp.ToString();
            }
            else if (typ == ChangeTyp.AppendFragments)
            {
                tmp.Append("Дополнить ");
                // This case names the parent of the selected part rather than the part itself, so
                // Part must not be null here.
                Internal.GenHelper.OutPart(tmp, Part.Parent, null, Morph.MorphCase.Accusative, null);
                return tmp.ToString();
            }
            else if (typ == ChangeTyp.AppendWords)
            {
                tmp.Append("Дополнить ");
                Internal.GenHelper.OutPart(tmp, Part, null, Morph.MorphCase.Accusative, null);
                tmp.Append(" словами");
                return tmp.ToString();
            }
            else
                return null;
        }
    }
}
