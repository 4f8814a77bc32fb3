using System;
using System.Linq;
using Microsoft.Win32;

namespace Norvaro.Client.Installation;

/// <summary>
/// The client's command-line switches, and its start at Windows login through the per-user Run key.
/// </summary>
public static class ClientInstallationManager
{
    public const string InstallArgument = "--install";
    public const string UninstallArgument = "--uninstall";
    public const string BackgroundArgument = "--background";
    public const string SilentArgument = "--silent";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "NORVARO Client";

    /// <summary>
    /// Element 0 of GetCommandLineArgs is the program path, so the search starts at 1.
    /// </summary>
    public static bool HasArgument(string argument)
        => Environment.GetCommandLineArgs()
            .Skip(1)
            .Any(value => value.Equals(argument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The login start runs the same executable in the background, straight to the tray.
    /// </summary>
    public static void Install()
    {
        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Não foi possível identificar o executável do NORVARO Client.");

        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        runKey.SetValue(RunValueName, $"\"{executablePath}\" {BackgroundArgument}");
    }

    /// <summary>
    /// Removing a value that is already gone is harmless.
    /// </summary>
    public static void Uninstall()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        runKey?.DeleteValue(RunValueName, throwOnMissingValue: false);
    }
}
