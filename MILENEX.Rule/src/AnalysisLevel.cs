namespace MILENEX.Rule
{
    /// <summary>
    /// Уровень анализа.
    /// Ставится в конфигурации движка.
    /// </summary>
    public enum AnalysisLevel
    {
        /// <summary>
        /// The values 1, 3, 7 and 15 are cumulative bit masks, so each level includes the bits of
        /// the lower ones.
        /// </summary>
        OnlyText = 1,
        Morphology = 3,
        Entities = 7,
        Npa = 15,
        /// <summary>
        /// НПА с семантическим анализом.
        /// </summary>
        NpaSemantic = 31,
        Full = 0xffff
    }
}
