/*
 * Outcome of an autotest: passed, failed, or not yet run.
 */
namespace MILENEX.Rule.Autotests
{
    public enum AutotestResult
    {
        OK,
        Error,
        NotExecuted,
    }
}
