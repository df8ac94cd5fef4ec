/*
 * Runs the tray application as a single instance, telling it whether "--background" was passed.
 */
namespace Calrobex;
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var mutex = new Mutex(true, DesktopProduct.MutexName, out var created);
        try
        {
            // Another process already owns the named mutex, so this launch exits without showing
            // anything.
            if (!created) return;
            ApplicationConfiguration.Initialize();
            using TrayApplication context = new(args.Contains("--background", StringComparer.Ordinal));
            Application.Run(context);
        }
        finally { mutex.Dispose(); }
    }
}
