// Compatibility for the net48 build under Mono: the few newer members the code uses that neither
// .NET Framework, Mono's WinForms nor the Polyfill package provide. Not compiled for Windows.
#if NETFRAMEWORK
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    static class FrameworkFormsCompat
    {
        /// <summary>Mono has no DPI modes, so none is set.</summary>
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        /// <summary>Mono's WinForms draws at 96 DPI.</summary>
        extension(Control control)
        {
            public int DeviceDpi => 96;
        }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>Native libraries are not loaded here: WinSparkle is a Windows DLL.</summary>
    static class NativeLibrary
    {
        public static nint Load(string libraryPath, Assembly assembly, DllImportSearchPath? searchPath) =>
            throw new DllNotFoundException(libraryPath);

        public static void SetDllImportResolver(Assembly assembly, Func<string, Assembly, DllImportSearchPath?, nint> resolver) { }
    }
}

namespace Calrobex
{
    static class MathF
    {
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
    }

    static class FrameworkCompat
    {
        extension(Path)
        {
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length > 2 && (path[1] == ':' && path[2] is '\\' or '/' || path[0] is '\\' or '/' && path[1] is '\\' or '/');
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }
    }
}
#endif
