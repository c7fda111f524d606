/*
 * Registers and removes a per-user URL scheme under HKEY_CURRENT_USER\Software\Classes, so the
 * shell launches this program with the URL as its argument. The launch command depends on the
 * host: under dotnet.exe the assembly path is added after the host, otherwise the executable is
 * launched directly. GetDebugInfo builds the same command without writing anything. Register and
 * Unregister wrap any failure in InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Quavimex.Utilities;

public static class ProtocolRegistration
{
    private const string ProtocolName = "quavimex";
    private const string ProtocolDescription = "Quavimex Protocol";

    public static bool IsProtocolRegistered()
    {
        try
        {
            // Only the existence of the key is checked; its command value is not compared against
            // the current executable.
            using var protocolKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProtocolName}");
            return protocolKey != null;
        }
        catch
        {
            // Any registry error reads as not registered.
            return false;
        }
    }

    public static string GetDebugInfo()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        var dllPath = Assembly.GetExecutingAssembly().Location;

        string command;
        if (exePath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The host needs the assembly path as its first argument, e.g. "dotnet.exe" "app.dll"
            // "%1".
            command = $"\"{exePath}\" \"{dllPath}\" \"%1\"";
        }
        else
        {
            command = $"\"{exePath}\" \"%1\"";
        }

        return $"EXE: {exePath}\nDLL: {dllPath}\nCommand: {command}";
    }

    public static void RegisterProtocol()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";

            // If running via dotnet.exe, we need to specify the DLL path
            if (exePath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                var dllPath = Assembly.GetExecutingAssembly().Location;
                // From here on, exePath holds the quoted command prefix rather than a bare path,
                // and both the icon and the command values are built from it.
                exePath = $"\"{exePath}\" \"{dllPath}\"";
            }
            else
            {
                exePath = $"\"{exePath}\"";
            }

            // Register the protocol
            using var protocolKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolName}");
            protocolKey.SetValue("", "URL:Quavimex Protocol");
            // The empty "URL Protocol" value is what marks this class key as a URL scheme for the
            // shell.
            protocolKey.SetValue("URL Protocol", "");

            // Add the default icon
            using var iconKey = protocolKey.CreateSubKey("DefaultIcon");
            iconKey.SetValue("", $"{exePath},0");

            // Add the command to execute
            using var commandKey = protocolKey.CreateSubKey("shell\\open\\command");
            // The shell replaces %1 with the full URL that was opened; the quotes keep URLs
            // containing spaces as a single argument.
            commandKey.SetValue("", $"{exePath} \"%1\"");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to register quavimex protocol", ex);
        }
    }

    public static void UnregisterProtocol()
    {
        try
        {
            // Passing false means a missing key is not an error, so unregistering twice succeeds.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProtocolName}", false);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to unregister quavimex protocol", ex);
        }
    }
}
