/*
 * Turns launching at Windows sign-in on or off for the current user by writing or removing a value
 * under the per-user Run registry key.
 */
using System;
using Microsoft.Win32;

namespace FolderSpaceDetective.Services;

public static class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FolderSpaceDetective";

    public static void Apply(bool enabled)
    {
        // CreateSubKey opens the key, creating it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Could not open the current user's Windows startup registry key.");

        if (!enabled)
        {
            // Removing an absent value is not an error, so disabling twice is harmless.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            // Falls back to the main module's file name when ProcessPath is empty.
            executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("Could not determine the Folder Space Detective executable path.");
        }

        // The path is quoted so spaces in it don't split the command line; --minimized is passed
        // at startup.
        key.SetValue(ValueName, $"\"{executablePath}\" --minimized", RegistryValueKind.String);
    }
}
