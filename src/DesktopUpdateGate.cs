namespace Calrobex;
/// <summary>
/// Lets ordinary operations and a single update shutdown exclude each other.
/// </summary>
sealed class DesktopUpdateGate
{
    readonly object sync=new();int operations;bool reserved,closed;
    public bool Reserved{get{lock(sync)return reserved||closed;}}
    public bool TryBegin(){lock(sync){if(reserved||closed)return false;operations=checked(operations+1);return true;}}
    public void End(){lock(sync){if(operations<=0)throw new InvalidOperationException("Unbalanced desktop operation");operations--;}}
    /// <summary>
    /// A reservation succeeds only when no operation is running and no other reservation holds,
    /// and it blocks new ones from starting.
    /// </summary>
    public bool TryReserve(){lock(sync){if(operations!=0||reserved||closed)return false;reserved=true;return true;}}
    /// <summary>
    /// Once the gate is closed the reservation stays, so closing cannot be undone.
    /// </summary>
    public void CancelReservation(){lock(sync){if(!closed)reserved=false;}}
    public bool CommitShutdown(){lock(sync){if(!reserved||operations!=0||closed)return false;closed=true;return true;}}
    public void Close(){lock(sync)closed=true;}
}
