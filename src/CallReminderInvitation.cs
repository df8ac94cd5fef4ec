/*
 * Guards a reminder prompt so the start action runs only from a visible prompt, at most once at a
 * time, after canStart is checked again.
 */
namespace Calrobex;

sealed class CallReminderInvitation
{
    bool visible, starting;
    public CallReminderInvitation(Func<bool> canStart,Func<Task> start)
    {
        canStartCore=canStart;
        startCore=start;
    }
    readonly Func<bool> canStartCore;
    readonly Func<Task> startCore;
    public bool TryShow()
    {
        if(visible||starting||!canStartCore())return false;
        visible=true;
        return true;
    }
    public void Dismiss()=>visible=false;
    public async Task<bool> StartFromUserGesture()
    {
        if(!visible||starting)return false;
        // Hidden before the recheck, so a refused start still closes the prompt.
        visible=false;
        if(!canStartCore())return false;
        starting=true;
        try{await startCore();return true;}
        finally{starting=false;}
    }
}
