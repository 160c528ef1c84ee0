using System;
using System.Collections.Generic;
using Dratalix.Npa.Similar.Internal;

namespace Dratalix.Npa.Similar
{
    /// <summary>
    /// Поисковая система по текстам
    /// </summary>
    public class SimilarSearcher : IDisposable
    {
        /// <summary>
        /// Every instance member locks this object, so calls from several threads run one at a
        /// time.
        /// </summary>
        SimSearchReal m_Inner = new SimSearchReal();

        /// <summary>
        /// Инициализация всех внутренних процессоров. 
        /// Обязательно вначале должен быть вызван этот метод!!!
        /// </summary>
        public static void Initialize()
        {
            // The service comes first, before the analyzers. SimTerms builds its KEYWORD processor
            // from it on first use, so this must run before any text is added or searched.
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
            Ner.Keyword.KeywordAnalyzer.Initialize();
        }

        /// <summary>
        /// Название каталога для со всеми файлами поискового индекса
        /// </summary>
        public string IndexPath
        {
            get
            {
                return m_Inner.BaseDir;
            }
        }

        /// <summary>
        /// Открыть или создать поисковый индекс
        /// </summary>
        /// <param name="path">папка для индекса</param>
        public void Open(string path)
        {
            // Must precede all other calls; the directory is created if it is missing.
            lock (m_Inner)
            {
                m_Inner.Initialize(path);
            }
        }
        /// <summary>
        /// Закрытие поискового индекса
        /// </summary>
        public void Dispose()
        {
            lock (m_Inner)
            {
                // Flushes pending changes before the files are closed.
                m_Inner.Dispose();
            }
        }

        /// <summary>
        /// Текущее общее число текстов в поисковом индексе
        /// </summary>
        public int TextsCount
        {
            get
            {
                lock (m_Inner)
                {
                    return m_Inner.TextsCount;
                }
            }
        }
        /// <summary>
        /// Добавить текст в индекс (или заменить, если с таким id уже есть текст)
        /// </summary>
        /// <param name="id">идентификатор</param>
        /// <param name="text">сам текст</param>
        public void AddText(string id, string text)
        {
            lock (m_Inner)
            {
                // Any text with the same id is removed first.
                m_Inner.Add(id, text);
            }
        }
        /// <summary>
        /// Удалить из индекса текст
        /// </summary>
        /// <param name="id">идентификатор текста</param>
        public void RemoveText(string id)
        {
            lock (m_Inner)
            {
                m_Inner.Remove(id);
            }
        }
        /// <summary>
        /// Получить сам текст по его идентификатору в индексе
        /// </summary>
        /// <param name="id">идентификатор</param>
        public string GetText(string id)
        {
            lock (m_Inner)
            {
                return m_Inner.Get(id);
            }
        }

        /// <summary>
        /// Выполнить сброс накопленных изменений в бинарный индекс
        /// </summary>
        public void Flush()
        {
            lock (m_Inner)
            {
                // The trie files are rewritten only here and in Dispose.
                m_Inner.Flush();
            }
        }

        /// <summary>
        /// Выполнить поиск похожих текстов
        /// </summary>
        /// <param name="txt">исходный текст</param>
        /// <param name="maxCount">максимальное число возвращаемых</param>
        public List<SimilarSearchResult> Search(string txt, int maxCount)
        {
            lock (m_Inner)
            {
                // A maxCount of 0 or less returns every candidate.
                return m_Inner.Search(txt, maxCount);
            }
        }
    }
    /// <summary>
    /// Результат поиска похожего текста
    /// </summary>
    public class SimilarSearchResult : IComparable<SimilarSearchResult>
    {
        /// <summary>
        /// Коэффициент похожести (чем больше - тем ближе)
        /// </summary>
        public double Rank;
        /// <summary>
        /// Идентификатор найденного текста
        /// </summary>
        public string Id;
        /// <summary>
        /// Начало найденного текста
        /// </summary>
        public string StartOfText;

        public override string ToString()
        {
            return string.Format("{0}, Id={1}, {2}", Rank, Id, StartOfText);
        }

        /// <summary>
        /// Higher Rank sorts first, so List.Sort yields the best matches at the front.
        /// </summary>
        public int CompareTo(SimilarSearchResult other)
        {
            if (Rank > other.Rank) return -1;
            else if (Rank < other.Rank) return 1;
            return 0;
        }
    }
}
