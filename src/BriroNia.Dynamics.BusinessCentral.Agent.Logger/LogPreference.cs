/*
 * Verbosity settings in declaration order, Debug 0 through Error 4.
 */
namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
{
    public enum LogPreference
    {
        Debug,
        Verbose,
        Information,
        Warning,
        Error,
    }
}
