namespace MILENEX.Process.Core
{
    /// <summary>
    /// What IProcess.Execute returns.
    /// </summary>
    public class ProcessResult
    {
    }
}
