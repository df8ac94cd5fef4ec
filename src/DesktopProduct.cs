/*
 * Fixed product constants: a display name, a data folder, a session-local mutex name and an
 * entropy string for stored credentials.
 */
namespace Calrobex;

internal static class DesktopProduct
{
    public const bool Production = true;
    public const string Name = "CALROBEX";
    public const string DataDirectoryName = Name;
    public const string MutexName = @"Local\" + Name;
    public const string CredentialEntropy = "calrobex.desktop.credentials.production.v1";
}
