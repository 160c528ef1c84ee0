namespace MILENEX.Rule
{
    /// <summary>
    /// Тип правила.
    /// </summary>
    public enum RuleType
    {
        /// <summary>
        /// Обычный тип правила.
        /// </summary>
        Common,

        /// <summary>
        /// Предобработка (не используется - задумка была, потом отменена).
        /// </summary>
        PreProcess,

        /// <summary>
        /// Постобработка. Запускается после основных процессов анализа.
        /// </summary>
        PostProcess,

        /// <summary>
        /// Правило без предобработки (функционал предобработки устарел).
        /// </summary>
        NotProcessed
    }
}
