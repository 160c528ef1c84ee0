using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace MILENEX.Rule
{
    /// <summary>
    /// Интерфейс главного класса движка, который создает документы, управляет
    /// правилами и тому подобное.
    /// </summary>
    public interface IMilenexEngine
    {
        /// <summary>
        /// Версия движка.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Инициализация движка.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Создает документы из файла.
        /// </summary>
        /// <param name="fileName">Путь, для определения типа документа.</param>
        /// <param name="fileContent">содержимое файла</param>
        /// <param name="level">Уровень анализа.</param>
        /// <param name="progress">Информация о процентах выполнения.</param>
        /// <param name="splitFile">если true заставляет объединить список документов в 1 (в конце)</param>
        /// <returns>Созданные документы.</returns>
        List<IDocument> CreateDocuments(string fileName, byte[] fileContent = null,
            AnalysisLevel level = AnalysisLevel.Full,
            ProgressChangedEventHandler progress = null, bool splitFile = false);

        /// <summary>
        /// Создает документ из текста.
        /// </summary>
        /// <param name="text">Текст, который нужно проанализировать.</param>
        /// <param name="level">Уровень анализа.</param>
        /// <param name="progress">Информация о процентах выполнения.</param>
        /// <returns>Созданный документ.</returns>
        IDocument CreateDocumentFromText(string text,
            AnalysisLevel level = AnalysisLevel.Full,
            ProgressChangedEventHandler progress = null);

        /// <summary>
        /// Зарегистрировать фабрику правил.
        /// </summary>
        void RegisterRuleFactory(IRuleFactory factory);

        /// <summary>
        /// Возвращает все зарегистрированные фабрики.
        /// </summary>
        IEnumerable<IRuleFactory> RuleFactories { get; }

        /// <summary>
        /// Создать правило из Xml (из конфигурации).
        /// </summary>
        RuleBase CreateRule(XmlNode xml);
        /// <summary>
        /// Создать правило из сохраненных данных (сериализованных через SerializeRule)
        /// </summary>
        RuleBase CreateRule(byte[] data);
        /// <summary>
        /// Сериализовать правило
        /// </summary>
        byte[] SerializeRule(RuleBase rule);
    }
}
