/*
 * Internal log levels with implicit values from Verbose (0) up to Fatal (5).
 */
namespace norlaLio.Services.ServiceConsole.Serilog
{
    internal enum SerilogLogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
