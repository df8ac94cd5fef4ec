/*
 * Holds user preferences as an immutable record, loaded and saved through caller-supplied read and
 * write delegates; no stored data yields defaults, and Save replaces the whole record.
 */
using System.Text.Json;

namespace Calrobex;

sealed record DesktopPreferences
{
    public int Schema{get;init;}=1;
    public bool RemindersEnabled{get;init;}=true;
    public string[] DisabledApps{get;init;}=[];
    public bool EpisodeConsumed{get;init;}
    public DateTimeOffset? LastReminderUtc{get;init;}
    public bool? AutostartRequested{get;init;}
}

sealed class DesktopPreferencesStore
{
    readonly Action<byte[]> write;
    public DesktopPreferences Value{get;private set;}
    public DesktopPreferencesStore(Func<byte[]?> read,Action<byte[]> write)
    {
        this.write=write;
        byte[]?raw=read();
        if(raw is not null)
        {
            if(raw.Length>16384)throw new InvalidDataException("Preferences size");
            Value=JsonSerializer.Deserialize<DesktopPreferences>(raw)??throw new InvalidDataException("Preferences");
        }
        else Value=new();
        // Rejects other schemas, a null list, and duplicate or unknown app ids by throwing instead
        // of falling back to defaults.
        if(Value.Schema!=1||Value.DisabledApps is null||Value.DisabledApps.Length>CallApps.All.Length||
            Value.DisabledApps.Distinct().Count()!=Value.DisabledApps.Length||
            Value.DisabledApps.Any(id=>!CallApps.All.Any(app=>app.Id==id)))
            throw new InvalidDataException("Preferences schema");
    }
    public void Save(DesktopPreferences value)
    {
        // Writes before updating Value, so a failing write leaves the previous preferences in
        // memory.
        write(JsonSerializer.SerializeToUtf8Bytes(value));
        Value=value;
    }
}
