namespace MILENEX.Rule
{
    /// <summary>
    /// Глобальные данные SDK.
    /// </summary>
    public static class SdkGlobal
    {
        /// <summary>
        /// Движок.
        /// </summary>
        static public IMilenexEngine Engine;
    }
}
