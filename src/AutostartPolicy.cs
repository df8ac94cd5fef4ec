namespace Calrobex;

internal sealed class AutostartPolicy(DesktopPreferencesStore preferences, IStartupEntry entry, string? command)
{
    public bool Eligible => command != null;
    public StartupRegistration? Registration => command is null ? null : entry.Read(command);

    public void SetRequested(bool enabled) {
        if (command is null) {
            throw new InvalidOperationException("Production installation required");
        }

        // A startup entry owned by something else is left untouched rather than overwritten.
        if (entry.Read(command) == StartupRegistration.Foreign) {
            throw new InvalidOperationException("Startup conflict");
        }

        // The preference is saved before the entry changes, so a failing Enable or Disable still
        // leaves the user's choice recorded.
        preferences.Save(preferences.Value with { AutostartRequested = enabled });
        if (enabled) {
            entry.Enable(command);
        } else {
            entry.Disable(command);
        }
    }

    /// <summary>
    /// Runs at every start: a first start by the user records the default, on; a saved choice
    /// brings a missing or own entry in line with it, and a foreign entry is left alone.
    /// </summary>
    public void Initialize(bool background) {
        if (command is null) {
            return;
        }

        if (preferences.Value.AutostartRequested is not { } requested) {
            if (!background) {
                SetRequested(true);
            }
            return;
        }

        var registration = entry.Read(command);
        if (requested && registration == StartupRegistration.Missing) {
            entry.Enable(command);
        } else if (!requested && registration == StartupRegistration.Owned) {
            entry.Disable(command);
        }
    }

    /// <summary>
    /// Returns null unless this is the production build running from the per-user install path,
    /// e.g. LocalAppData\Programs\CALROBEX\CALROBEX.Windows.exe; path comparison ignores case.
    /// </summary>
    public static string? InstalledCommand(string? executable, string localAppData, bool production) {
        if (!production || executable is null || string.IsNullOrWhiteSpace(localAppData)) {
            return null;
        }

        var root = Path.GetFullPath(Path.Combine(localAppData, "Programs", "CALROBEX", "CALROBEX.Windows.exe"));
        // A quote inside the path would break the quoted command line, so such paths are refused.
        if (!string.Equals(Path.GetFullPath(executable), root, StringComparison.OrdinalIgnoreCase) || root.Contains('"')) {
            return null;
        }

        var command = "\"" + root + "\" --background";
        // Commands longer than 260 characters yield null, so autostart becomes ineligible.
        return command.Length <= 260 ? command : null;
    }
}
