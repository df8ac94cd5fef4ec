/// <summary>
/// Sets process-wide Windows Forms defaults: visual styles, compatible text rendering off, and
/// per-monitor DPI awareness version 2.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        global::System.Windows.Forms.Application.EnableVisualStyles();
        global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        global::System.Windows.Forms.Application.SetHighDpiMode(global::System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
