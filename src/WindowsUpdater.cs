/*
 * Loads the bundled WinSparkle native library and wires its C callbacks to actions supplied by the
 * caller. Before loading, Initialize requires an installed command, a valid embedded EdDSA public
 * key, no reparse points on the library path, and a SHA-256 digest of the DLL equal to one stored
 * in assembly metadata. It then routes the DllImport name to the loaded handle, configures
 * language, feed, app details, registry path and key, registers the callbacks, and calls
 * win_sparkle_init. Install works only after a successful Initialize and before Dispose. The
 * callback delegates live in fields so they outlast every native call that may invoke them.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Calrobex;

/// <summary>Adapter around WinSparkle's C ABI.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsUpdater : IDisposable
{
    const string Library = "CALROBEX.WinSparkle";
    /// <summary>
    /// Process-wide handle. Only the first successful Initialize loads the library and installs the
    /// import resolver; later instances reuse them.
    /// </summary>
    static IntPtr library;
    /// <summary>
    /// Kept as fields because native code holds only function pointers, and a collected delegate
    /// would leave those pointers dangling.
    /// </summary>
    readonly NativeCallback found;
    readonly NativeCallback none;
    readonly NativeCallback error;
    readonly NativeCallback cancelled;
    readonly NativeCallback dismissed;
    readonly NativeCallback shutdown;
    readonly CanShutdownCallback canShutdown;
    bool initialized;
    bool disposed;

    /// <summary>
    /// This import name is not a file on disk. Calls resolve only through the resolver set in
    /// Initialize, which maps the name to the handle loaded from WinSparkle.dll.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_init();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_cleanup();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern void win_sparkle_set_lang(string language);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern void win_sparkle_set_appcast_url(string url);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    static extern void win_sparkle_set_app_details(string company, string app, string version);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern void win_sparkle_set_registry_path(string path);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern int win_sparkle_set_eddsa_public_key(string key);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_automatic_check_for_updates(int enabled);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_update_check_interval(int seconds);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_check_update_with_ui_and_install();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_did_find_update_callback(NativeCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_did_not_find_update_callback(NativeCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_error_callback(NativeCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_update_cancelled_callback(NativeCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_update_dismissed_callback(NativeCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_shutdown_request_callback(NativeCallback callback);

    public static string Version
    {
        get
        {
            var value = typeof(WindowsUpdater).Assembly.GetName().Version;
            return value is null ? "0.0.0" : $"{value.Major}.{value.Minor}.{value.Build}";
        }
    }

    /// <summary>
    /// When no update is found, available(false) is reported and then finished. Cancel and dismiss
    /// report only finished. canShutdown turns reserve into 1 or 0, and any exception becomes 0,
    /// which refuses shutdown.
    /// </summary>
    public WindowsUpdater(Action<bool> available, Action failed, Func<bool> reserve, Action quit,
        Action finished)
    {
        found = () => Safe(() => available(true));
        none = () => Safe(() =>
        {
            available(false);
            finished();
        });
        error = () => Safe(failed);
        cancelled = () => Safe(finished);
        dismissed = () => Safe(finished);
        canShutdown = () =>
        {
            try { return reserve() ? 1 : 0; }
            catch { return 0; }
        };
        shutdown = () => Safe(quit);
    }

    /// <summary>
    /// Swallows every exception so that none unwinds from a managed callback into the native
    /// caller.
    /// </summary>
    static void Safe(Action work)
    {
        try { work(); } catch { }
    }

    /// <summary>
    /// Returns true again after a success, and false once disposed. It also returns false when not
    /// installed or when any listed check or load error occurs. Other exception types propagate.
    /// </summary>
    public bool Initialize()
    {
        if (initialized) return true;
        if (disposed) return false;
        try
        {
            if (WindowsStartupEntry.InstalledCommand() is null) return false;
            var assembly = typeof(WindowsUpdater).Assembly;
            using var keyStream = assembly.GetManifestResourceStream("CALROBEX.UpdatePublicKey")
                ?? throw new InvalidDataException("Update key missing");
            using var reader = new StreamReader(keyStream);
            var key = reader.ReadToEnd().Trim();
            if (!DesktopUpdaterPolicy.ValidPublicKey(key))
                throw new InvalidDataException("Update key invalid");
            var path = Path.Combine(AppContext.BaseDirectory, "WinSparkle.dll");
            // Checks the DLL itself and each parent folder up to the root, so a linked file or
            // folder anywhere on the path is refused.
            for (string? link = path; link is not null; link = Path.GetDirectoryName(link))
                if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked updater library");
            // The digest must be stored as lowercase hex, because the comparison is ordinal
            // against the lowercase hash of the file.
            var digest = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .SingleOrDefault(value => value.Key == "WinSparkleSha256")?.Value;
            using (var native = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (digest is null || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(native)), digest,
                    StringComparison.Ordinal))
                    throw new InvalidDataException("Updater library digest");
            if (library == IntPtr.Zero)
            {
                // Searches the DLL directory and System32 for the library's own dependencies.
                library = NativeLibrary.Load(path, assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
                // SetDllImportResolver can be registered only once per assembly, which is why it
                // sits inside the first-load branch. Other import names return 0 and fall back to
                // default probing.
                NativeLibrary.SetDllImportResolver(assembly, (name, source, _) =>
                    name == Library ? library : 0);
            }
            win_sparkle_set_lang("ru");
            win_sparkle_set_appcast_url(DesktopUpdaterPolicy.Feed.AbsoluteUri);
            win_sparkle_set_app_details("CALROBEX", "CALROBEX", Version);
            win_sparkle_set_registry_path("Software\\CALROBEX\\Updates");
            // The native side must accept the same key with a return of 1, or setup stops before
            // init.
            if (win_sparkle_set_eddsa_public_key(key) != 1) throw new InvalidDataException("Native update key rejected");
            // Background checks are turned off, although an interval of 21600 seconds (six hours)
            // is still set.
            win_sparkle_set_automatic_check_for_updates(0);
            win_sparkle_set_update_check_interval(21600);
            win_sparkle_set_did_find_update_callback(found);
            win_sparkle_set_did_not_find_update_callback(none);
            win_sparkle_set_error_callback(error);
            win_sparkle_set_update_cancelled_callback(cancelled);
            win_sparkle_set_update_dismissed_callback(dismissed);
            win_sparkle_set_can_shutdown_callback(canShutdown);
            win_sparkle_set_shutdown_request_callback(shutdown);
            // Runs last, so every callback and setting is in place before WinSparkle starts.
            win_sparkle_init();
            initialized = true;
            return true;
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException
            or InvalidDataException or DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts WinSparkle's interactive check-and-install. The result only reports whether the call
    /// was made; the outcome arrives later through the callbacks.
    /// </summary>
    public bool Install()
    {
        if (!initialized || disposed) return false;
        try
        {
            win_sparkle_check_update_with_ui_and_install();
            return true;
        }
        catch (Exception cause) when (cause is DllNotFoundException or EntryPointNotFoundException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cleans up native state only if init ran; the loaded library handle stays in the static
    /// field. KeepAlive keeps this object, and with it the callback delegates, reachable until
    /// cleanup returns.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (initialized)
        {
            win_sparkle_cleanup();
            initialized = false;
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Both delegate types use Cdecl to match the C ABI. The shutdown query returns an int, where 1
    /// allows shutdown and 0 refuses it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void NativeCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CanShutdownCallback();
}
