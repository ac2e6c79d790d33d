/*
 * Builds a one-line failure description from a phase label and an exception, adding the Win32
 * native error code when present and cutting the message to 1000 characters.
 */
using System.ComponentModel;

namespace ZenroRex.Services;

public static class PrintError
{
    public static string Describe(string phase, Exception exception)
    {
        var win32 = exception as Win32Exception;
        var native = win32 is null ? "" : $", Win32 {win32.NativeErrorCode}";
        var message = exception.Message;
        return $"{phase}: {exception.GetType().Name} (HResult 0x{exception.HResult:X8}{native}): " +
               message[..Math.Min(message.Length, 1000)];
    }
}
