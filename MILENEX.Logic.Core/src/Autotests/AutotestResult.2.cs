/*
 * Run states of an autotest, from not executed to outcome.
 */
namespace MILENEX.Rule.Autotests
{
    public enum AutotestResult
    {
        NotExecuted, Executing, OK, Error
    }
}
