/*
 * Reads and changes the CALROBEX value under the current user's Run key. StartupValueDescriptor
 * classifies the existing value against the expected command as Missing, Owned or Foreign. Enable
 * writes the value only when it is missing. Disable deletes it only when it is owned. Both throw
 * on Foreign, so another program's entry is never overwritten or removed. InstalledCommand
 * supplies the expected command, or null when the app is not eligible for autostart.
 */
using Microsoft.Win32;

namespace Calrobex;

/// <summary>Windows-only HKCU Run adapter for the autostart value.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsStartupEntry : IStartupEntry
{
    const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string Name = "CALROBEX";

    public StartupRegistration Read(string expected)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key, writable: false);
        return State(key, expected);
    }

    static StartupRegistration State(RegistryKey? key, string expected)
    {
        if (key is null) return StartupRegistration.Missing;
        // Registry value names are case-insensitive, so the lookup ignores case; an absent key or
        // value both count as Missing.
        if (!key.GetValueNames().Contains(Name, StringComparer.OrdinalIgnoreCase))
            return StartupRegistration.Missing;
        var kind = key.GetValueKind(Name) switch
        {
            RegistryValueKind.String => StartupValueKind.String,
            RegistryValueKind.ExpandString => StartupValueKind.ExpandString,
            RegistryValueKind.Binary => StartupValueKind.Binary,
            RegistryValueKind.None => StartupValueKind.None,
            _ => StartupValueKind.Unsupported,
        };
        // The raw text is read without expanding %VARIABLES%, so a value written with environment
        // variables is compared as literally stored. The mapped kind is also passed for
        // classification.
        return StartupValueDescriptor.Classify(true, kind,
            key.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), expected);
    }

    public void Enable(string expected)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key, writable: true);
        // Owned needs no change, so calling Enable twice writes only once.
        switch (State(key, expected))
        {
            case StartupRegistration.Foreign:
                throw new InvalidOperationException("Startup conflict");
            case StartupRegistration.Missing:
                key.SetValue(Name, expected, RegistryValueKind.String);
                break;
        }
    }

    public void Disable(string expected)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key, writable: true);
        var state = State(key, expected);
        if (state == StartupRegistration.Foreign) throw new InvalidOperationException("Startup conflict");
        // Owned can only come from a non-null key, because State returns Missing for null, so the
        // dereference is reached only when the key exists.
        if (state == StartupRegistration.Owned) key!.DeleteValue(Name, false);
    }

    public static string? InstalledCommand()
    {
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        var command = AutostartPolicy.InstalledCommand(Environment.ProcessPath, local, DesktopProduct.Production);
        if (command is null) return null;
        // Walks from the executable up through each parent folder, stopping at the drive root. If
        // any step is a reparse point, such as a symlink or junction, no command is returned.
        for (var path = Environment.ProcessPath; path is not null
            && !string.Equals(path, Path.GetPathRoot(path),
                StringComparison.OrdinalIgnoreCase);
            path = Path.GetDirectoryName(path))
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
        return command;
    }
}
