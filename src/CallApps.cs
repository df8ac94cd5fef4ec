/*
 * Recognizes which known calling application holds an active microphone session by mapping its
 * process name to an entry of a fixed catalog.
 */
namespace Calrobex;

sealed record CallApp(string Id,string Name,bool Browser);
sealed record MicrophoneSession(int ProcessId,string ProcessName,string ProductName,bool Active);

static class CallApps
{
    public static readonly CallApp[] All=
    [
        new("zoom","Zoom",false),
        new("telemost","Телемост",false),
        new("yandex","Яндекс Браузер",true),
        new("chrome","Chrome",true),
        new("edge","Edge",true)
    ];
    public static CallApp? Identify(MicrophoneSession session,int ownPid)
    {
        // Inactive sessions, non-positive ids and this process itself are never identified.
        if(!session.Active||session.ProcessId<=0||session.ProcessId==ownPid)return null;
        // A process named browser counts as the Yandex browser only when its product name matches
        // one of the listed spellings.
        return (session.ProcessName.ToLowerInvariant()switch
        {
            "zoom" => "zoom",
            "telemost" or "yandextelemost" => "telemost",
            "browser" when session.ProductName is "Yandex"or"Yandex Browser"or"Яндекс Браузер" => "yandex",
            "chrome" => "chrome",
            "msedge" => "edge",
            _ => null
        }) is { } id?All.FirstOrDefault(app=>app.Id==id):null;
    }
}
