/*
 * Declares the seams the desktop app uses to load and save vault state, to read, enable or disable
 * a startup registration against an expected command, and to send HTTP requests, plus the enums
 * that classify a startup entry.
 */
namespace Calrobex;

internal interface IDeviceVault
{
    CloudVault Load();
    void Save(CloudVault state);
}

internal interface IStartupEntry
{
    StartupRegistration Read(string expected);
    void Enable(string expected);
    void Disable(string expected);
}

internal interface IDesktopTransport
{
    Task<NativeResponse> SendAsync(HttpRequestMessage request);
}

internal enum StartupRegistration { Missing, Owned, Foreign }
internal enum StartupValueKind { Unsupported, String, ExpandString, Binary, None }
