using System.Collections.Generic;

namespace MILENEX.Rule
{
    /// <summary>
    /// Интерфейс документа.
    /// Каждый документ получает уникальный идентификатор. По нему можно отличить
    /// один документ от другого (несмотря на то, что их содержимое может быть полностью
    /// идентичным).
    /// </summary>
    public interface IDocument
    {
        /// <summary>
        /// Имя файла документа.
        /// </summary>
        string FileName { get;}
      
        /// <summary>
        /// Текст ошибки при создании документа
        /// </summary>
        string ErrorMessage { get; } 

        /// <summary>
        /// Идентификатор документа.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Возвращает чистый текст документа (без разметки).
        /// </summary>
        string PlainText { get; }

        /// <summary>
        /// Free-form document attributes. RuleBase.CanApplyTo matches DataFilterKey and
        /// DataFilterValue against these, and null disables filtering.
        /// </summary>
        Dictionary<string, string> Datas { get; }
    }
}
