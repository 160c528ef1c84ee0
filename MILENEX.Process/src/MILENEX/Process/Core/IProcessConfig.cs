namespace MILENEX.Process.Core
{
    /// <summary>
    /// Settings handed to IProcess.Init; null when a process has none.
    /// </summary>
    public interface IProcessConfig
    {
    }
}
