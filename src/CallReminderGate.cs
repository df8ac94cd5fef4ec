/*
 * Decides, from periodic Update calls, when to remind the user to record a call. A non-disabled
 * call app must hold the microphone for Onset, each call episode yields at most one reminder, and
 * a new episode begins only after Rearm with no call app. Episode and last-reminder state persist
 * through the preferences store.
 */
namespace Calrobex;

sealed class CallReminderGate
{
    public static readonly TimeSpan Onset=TimeSpan.FromSeconds(8);
    public static readonly TimeSpan Rearm=TimeSpan.FromMinutes(2);
    public static readonly TimeSpan Cooldown=TimeSpan.FromMinutes(15);
    DesktopPreferencesStore preferences;
    TimeSpan? activeSince,idleSince,previous;
    public CallReminderGate(DesktopPreferencesStore preferences){this.preferences=preferences;}
    public void ConsumeEpisode()
    {
        activeSince=idleSince=null;
        if(!preferences.Value.EpisodeConsumed)preferences.Save(preferences.Value with{EpisodeConsumed=true});
    }
    public CallApp? Update(TimeSpan uptime,DateTimeOffset utc,bool available,
        IReadOnlyList<CallApp> apps,bool recording)
    {
        // Uptime going backwards or jumping more than ten seconds between calls restarts both
        // timers.
        if(previous is {}last&&(uptime<last||uptime-last>TimeSpan.FromSeconds(10)))activeSince=idleSince=null;
        previous=uptime;
        if(recording){ConsumeEpisode();return null;}
        if(!available){activeSince=idleSince=null;return null;}
        if(apps.Count==0)
        {
            activeSince=null;
            idleSince??=uptime;
            if(uptime-idleSince>=Rearm&&preferences.Value.EpisodeConsumed)
                preferences.Save(preferences.Value with{EpisodeConsumed=false});
            return null;
        }
        idleSince=null;
        if(!preferences.Value.RemindersEnabled){ConsumeEpisode();return null;}
        var app=apps.FirstOrDefault(app=>!preferences.Value.DisabledApps.Contains(app.Id));
        if(app is null){activeSince=null;return null;}
        activeSince??=uptime;
        if(preferences.Value.EpisodeConsumed||uptime-activeSince<Onset)return null;
        // With a reminder at 10:00, an episode at 10:10 ends silently and one at 10:16 fires; the
        // old timestamp is kept so the cooldown is not extended.
        var coolingDown=preferences.Value.LastReminderUtc is{}lastReminder&&utc-lastReminder<Cooldown;
        preferences.Save(preferences.Value with
        {
            EpisodeConsumed=true,
            LastReminderUtc=coolingDown?preferences.Value.LastReminderUtc:utc
        });
        return coolingDown?null:app;
    }
}
