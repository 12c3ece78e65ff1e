/*
 * Writes errors and information through System.Diagnostics.Trace, so output reaches whichever
 * trace listeners are configured.
 */
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Logging;

public static class ApplicationLog
{
    public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());

    public static void WriteError(string message, string source) => Trace.TraceError($"{source}: {message}");

    public static void WriteInfo(string message) => Trace.TraceInformation(message);
}
