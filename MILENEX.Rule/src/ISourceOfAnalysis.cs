using System.Collections.Generic;

namespace MILENEX.Rule
{
    /// <summary>
    /// Источник данных для анализа.
    /// Каждый метод добавления документов увеличивает коллекцию Documents.
    /// ISourceOfAnalysys масштабируемый - он всегда предоставляет коллекцию.
    /// </summary>
    public interface ISourceOfAnalysis
    {
        /// <summary>
        /// Коллекция документов, которые нужно проанализировать.
        /// </summary>
        List<IDocument> Documents { get; }

        /// <summary>
        /// Коллекция аннотаций.
        /// </summary>
        List<Annotation> Annotations { get; }

        /// <summary>
        /// Коллекция сущностей.
        /// </summary>
        List<Entity> Entities { get; }

        /// <summary>
        /// Произвольные атрибуты, которые характерны для группы документов.
        /// </summary>
        Dictionary<string, string> Datas { get; }

        /// <summary>
        /// Html текст, который вставляется в Html перед отдачей пользователю результатов
        /// </summary>
        string PostProcessHtml { get; set; }

        /// <summary>
        /// Вызывается до процесса анализа документа.
        /// </summary>
        void BeginProcess();

        /// <summary>
        /// Вызывается последней после окончания анализа.
        /// </summary>
        void EndProcess();

        /// <summary>
        /// Вызывается после анализа всех одиночных документов.
        /// </summary>
        /// <remarks>
        /// Этот метод предназначен для того, чтобы выполнить 
        /// правила, которые сравнивают несколько документов между собой.
        /// См. <see cref="EndProcess"/>.
        /// </remarks>
        void EndProcessNoMerge();

        /// <summary>
        /// Сериализация и десериализация.
        /// </summary>
        /// <param name="serializeDocContent">Если false, документы не вкладываются в файл.
        /// При десериализации вместо содержимого содержат ошибку "Document contents are not serialized"</param>
        byte[] SerializeBin(bool serializeDocContent = false);
        /// <summary>
        /// The serializeDocContent flag has the same meaning as in SerializeBin.
        /// </summary>
        void Serialize(System.IO.Stream stream, bool serializeDocContent = false);
        /// <summary>
        /// Without serialized content, documents come back holding only the error "Document
        /// contents are not serialized".
        /// </summary>
        void DeserializeBin(byte[] dat);
        void Deserialize(System.IO.Stream stream);
    }
}
