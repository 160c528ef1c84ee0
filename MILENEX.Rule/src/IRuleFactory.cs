namespace MILENEX.Rule
{
    /// <summary>
    /// Фабрика правил.
    /// </summary>
    public interface IRuleFactory
    {
        /// <summary>
        /// Название правила.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Описание правила.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Идентификатор класса.
        /// В терминах.NET Framework - возможная реализация правила, где указывается,
        /// какой класс нужно создать для обработки правила.
        /// </summary>
        string RuleClassId { get; }

        /// <summary>
        /// Создать правило.
        /// </summary>
        RuleBase CreateRuleInstance();
    }
}
