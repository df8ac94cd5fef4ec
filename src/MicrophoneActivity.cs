/*
 * Reports which known call apps are using a microphone right now by walking, through NAudio, the
 * active sessions of every active capture endpoint. Each session's process goes to
 * CallApps.Identify, and matches are kept once per app id and ordered as in CallApps.All. A
 * failure on one device or session marks the snapshot unavailable but the scan goes on; a failure
 * of the whole enumeration returns unavailable with no apps.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Calrobex;

static class MicrophoneActivity
{
    public static CallActivitySnapshot Read()
    {
        var found=new Dictionary<string,CallApp>();var available=true;
        try
        {
            using var enumerator=new MMDeviceEnumerator();
            using var devices=enumerator.EnumerateAudioEndPoints(DataFlow.Capture,DeviceState.Active);
            for(var deviceIndex=0;deviceIndex<devices.Count;deviceIndex++)
            {
                using var device=devices[deviceIndex];
                try
                {
                    var manager=device.AudioSessionManager;manager.RefreshSessions();var sessions=manager.Sessions;
                    for(var index=0;index<sessions.Count;index++)
                    {
                        using var session=sessions[index];
                        try
                        {
                            if(session.State!=AudioSessionState.AudioSessionStateActive||session.IsSystemSoundsSession)continue;
                            // Process id 0, ids beyond int range and this process itself are
                            // skipped.
                            var pid=session.GetProcessID;if(pid==0||pid>int.MaxValue||pid==(uint)Environment.ProcessId)continue;
                            using var process=Process.GetProcessById((int)pid);
                            var executable=process.ProcessName;
                            // Only a process named browser gets a product name, read from its
                            // executable's version info.
                            var product=executable.Equals("browser",StringComparison.OrdinalIgnoreCase)?process.MainModule?.FileName is {} path?FileVersionInfo.GetVersionInfo(path).ProductName:null:null;
                            if(CallApps.Identify(new MicrophoneSession((int)pid,executable,product,true),Environment.ProcessId) is {} app)found[app.Id]=app;
                        }
                        catch{available=false;}
                    }
                }
                catch{available=false;}
            }
            // An app missing from CallApps.All gets index -1 and sorts first.
            return new(available,found.Values.OrderBy(app=>Array.FindIndex(CallApps.All,item=>item.Id==app.Id)).ToArray());
        }
        catch{return new(false,[]);}
    }
}
