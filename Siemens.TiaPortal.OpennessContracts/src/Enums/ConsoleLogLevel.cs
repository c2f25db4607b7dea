/*
 * Four console log levels numbered 0 to 3; the default value is Verbose.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum ConsoleLogLevel
    {
        Verbose,
        Info,
        Minimal,
        Silent
    }
}
