/*
 * Severity whose name Logger prints in upper case, such as [WARNING].
 */
namespace ZALDETOR_Service.Logging
{
    public enum TraceLevel
    {
        Debug,
        Info,
        Warning,
        Error,
    }
}
