namespace Calrobex;

/// <summary>
/// The one update gate of the process: recordings and uploads run as operations, the updater
/// reserves the shutdown.
/// </summary>
static class DesktopAuthority
{
    static readonly DesktopUpdateGate Gate=new();
    public static bool TryBegin()=>Gate.TryBegin();
    public static void EndOperation()=>Gate.End();
    public static bool TryReserve()=>Gate.TryReserve();
    public static void CancelReservation()=>Gate.CancelReservation();
    public static bool CommitShutdown()=>Gate.CommitShutdown();
}
