// Stand-in for the WASAPI part of NAudio.Wasapi (Windows audio devices), for the net48 build under
// Mono. It holds only the members CALROBEX calls, in NAudio's namespaces and shapes. Its devices
// are set by environment:
//   CALROBEX_LOOPBACK_WAV / CALROBEX_MICROPHONE_WAV: a 16-bit PCM WAV that the loopback or the
//     microphone capture delivers in real time, in 100 ms buffers of that file's own format, then
//     silence; silence alone when unset.
//   CALROBEX_MICROPHONE_PIDS: comma-separated process ids holding an active session on the one
//     capture device.
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState { AudioSessionStateInactive, AudioSessionStateActive, AudioSessionStateExpired }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            new(dataFlow != DataFlow.Render && stateMask.HasFlag(DeviceState.Active) ? [new MMDevice()] : []);
        public void Dispose() { }
    }

    public class MMDeviceCollection(MMDevice[] devices) : IDisposable
    {
        public int Count => devices.Length;
        public MMDevice this[int index] => devices[index];
        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        public AudioSessionManager AudioSessionManager { get; } = new();
        public void Dispose() { }
    }

    public class AudioSessionManager
    {
        public SessionCollection Sessions { get; private set; } = new([]);

        public void RefreshSessions() => Sessions = new(
            (Environment.GetEnvironmentVariable("CALROBEX_MICROPHONE_PIDS") ?? "")
                .Split([','], StringSplitOptions.RemoveEmptyEntries)
                .Select(pid => new AudioSessionControl(uint.Parse(pid.Trim()))).ToArray());
    }

    public class SessionCollection(AudioSessionControl[] sessions)
    {
        public int Count => sessions.Length;
        public AudioSessionControl this[int index] => sessions[index];
    }

    public class AudioSessionControl(uint processId) : IDisposable
    {
        public AudioSessionState State => AudioSessionState.AudioSessionStateActive;
        public bool IsSystemSoundsSession => false;
        public uint GetProcessID => processId;
        public void Dispose() { }
    }

    /// <summary>Delivers the WAV named by CALROBEX_MICROPHONE_WAV as the microphone.</summary>
    public class WasapiCapture : IDisposable
    {
        readonly WaveFileReader? source;
        Thread? thread;
        volatile bool running;

        public WasapiCapture() : this("CALROBEX_MICROPHONE_WAV") { }

        protected WasapiCapture(string setting)
        {
            var path = Environment.GetEnvironmentVariable(setting);
            if (!string.IsNullOrEmpty(path)) source = new WaveFileReader(path);
            WaveFormat = source?.WaveFormat ?? new WaveFormat(48000, 16, 2);
            if (WaveFormat.Encoding != WaveFormatEncoding.Pcm || WaveFormat.BitsPerSample != 16)
                throw new NotSupportedException("The stand-in plays 16-bit PCM WAV files only");
        }

        public WaveFormat WaveFormat { get; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            running = true;
            thread = new Thread(Deliver) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording() => running = false;

        void Deliver()
        {
            Exception? failure = null;
            try
            {
                // One buffer of 100 ms of audio at each 100 ms of wall-clock time.
                var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (var sent = 1; running; sent++)
                {
                    var read = source?.Read(buffer, 0, buffer.Length) ?? 0;
                    Array.Clear(buffer, read, buffer.Length - read);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    var wait = sent * 100 - (int)clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            catch (Exception error) { failure = error; }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
        }

        public void Dispose()
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
            source?.Dispose();
        }
    }
}

namespace NAudio.Wave
{
    /// <summary>Delivers the WAV named by CALROBEX_LOOPBACK_WAV as the computer's sound.</summary>
    public class WasapiLoopbackCapture() : NAudio.CoreAudioApi.WasapiCapture("CALROBEX_LOOPBACK_WAV");
}
