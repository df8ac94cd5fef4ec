using System.Buffers.Binary;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace Calrobex;

/// <summary>
/// Records the computer's sound (source 0) and the microphone (source 1) into one 16 kHz mono WAV
/// of the queue, while a desktop operation holds.
/// </summary>
sealed class DesktopRecorder(DesktopQueue queue, LocalRecordingFolder folder, RecordingLevels levels)
{
    /// <summary>The journal is written half a second behind the clock, so late buffers still land.</summary>
    const long Behind = AudioTimeline.Rate / 2;
    const int CheckpointTicks = 30;
    readonly object sync = new();
    Session? session;

    sealed class Session(string id, WaveJournal journal)
    {
        public readonly string Id = id;
        public readonly WaveJournal Journal = journal;
        public readonly AudioTimeline Timeline = new();
        public readonly Stopwatch Clock = new();
        public readonly WasapiCapture[] Captures = new WasapiCapture[2];
        public readonly WdlResampler?[] Resamplers = new WdlResampler?[2];
        public readonly long[] Next = [-1, -1];
        public readonly float[] Peaks = new float[2];
        public System.Threading.Timer? Timer;
        public int Ticks;
        public bool Interrupted;
    }

    public bool Recording { get { lock (sync) return session != null; } }

    /// <summary>False while recording already, or while the update shutdown holds the gate.</summary>
    public bool Start()
    {
        lock (sync)
        {
            if (session != null || !DesktopAuthority.TryBegin()) return false;
            string? id = null;
            WaveJournal? journal = null;
            try
            {
                id = queue.Prepare();
                journal = new WaveJournal(Path.Combine(folder.InternalDirectory, id + ".wav"));
                var current = new Session(id, journal);
                current.Captures[0] = new WasapiLoopbackCapture();
                current.Captures[1] = new WasapiCapture();
                for (var source = 0; source < 2; source++)
                {
                    var index = source;
                    var capture = current.Captures[source];
                    capture.DataAvailable += (_, e) => Receive(current, index, capture.WaveFormat, e.Buffer, e.BytesRecorded);
                    capture.RecordingStopped += (_, e) => { if (e.Exception != null) lock (sync) current.Interrupted = true; };
                }
                current.Clock.Start();
                foreach (var capture in current.Captures) capture.StartRecording();
                current.Timer = new System.Threading.Timer(_ => Tick(current), null, 100, 100);
                session = current;
                return true;
            }
            catch
            {
                journal?.Dispose();
                if (id != null) queue.Finish(id, true);
                DesktopAuthority.EndOperation();
                throw;
            }
        }
    }

    /// <summary>
    /// Turns a buffer (16-bit PCM or 32-bit float, any rate and channel count) into 16 kHz mono
    /// PCM16 and stamps it by the recording clock: a buffer ends now, unless it follows on from the
    /// previous one of its source within 200 ms.
    /// </summary>
    void Receive(Session current, int source, WaveFormat format, byte[] buffer, int count)
    {
        if (format.BitsPerSample is not (16 or 32)) throw new NotSupportedException("Capture format");
        var frames = count / format.BlockAlign;
        lock (sync)
        {
            var resampler = current.Resamplers[source];
            if (resampler is null)
            {
                current.Resamplers[source] = resampler = new WdlResampler();
                resampler.SetMode(true, 2, false);
                resampler.SetFilterParms();
                resampler.SetFeedMode(true);
                resampler.SetRates(format.SampleRate, AudioTimeline.Rate);
            }
            // NAudio 3 hands out spans where NAudio 2 hands out an array and an offset.
#if NETFRAMEWORK
            var needed = resampler.ResamplePrepare(frames, 1, out var input, out var offset);
#else
            var needed = resampler.ResamplePrepare(frames, 1, out var input);
            var offset = 0;
#endif
            for (var frame = 0; frame < needed; frame++)
            {
                float sum = 0;
                for (var channel = 0; channel < format.Channels; channel++)
                {
                    var at = frame * format.BlockAlign + channel * format.BitsPerSample / 8;
                    sum += format.BitsPerSample == 16 ? BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(at)) / 32768f
                        : BitConverter.ToSingle(buffer, at);
                }
                input[offset + frame] = sum / format.Channels;
            }
            var output = new float[needed * AudioTimeline.Rate / format.SampleRate + 64];
#if NETFRAMEWORK
            var produced = resampler.ResampleOut(output, 0, needed, output.Length, 1);
#else
            var produced = resampler.ResampleOut(output, needed, output.Length, 1);
#endif
            var pcm = new byte[produced * 2];
            for (var sample = 0; sample < produced; sample++)
            {
                var value = Math.Clamp(output[sample], -1, 1);
                current.Peaks[source] = Math.Max(current.Peaks[source], Math.Abs(value));
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(sample * 2), (short)Math.Round(value * 32767));
            }
            var start = (long)(current.Clock.Elapsed.TotalSeconds * AudioTimeline.Rate) - produced;
            if (current.Next[source] >= 0 && Math.Abs(start - current.Next[source]) < AudioTimeline.Rate / 5) start = current.Next[source];
            current.Next[source] = start + produced;
            current.Timeline.Ingest(source, start, pcm);
        }
    }

    /// <summary>Every 100 ms: the journal takes what the clock has passed, and the levels move on.</summary>
    void Tick(Session current)
    {
        lock (sync)
        {
            if (session != current) return;
            try
            {
                current.Journal.Append(current.Timeline.Drain((long)(current.Clock.Elapsed.TotalSeconds * AudioTimeline.Rate) - Behind));
                if (++current.Ticks % CheckpointTicks == 0) current.Journal.Checkpoint();
            }
            catch (Exception e) when (e is IOException or InvalidDataException) { current.Interrupted = true; }
            levels.Add(current.Peaks[0], current.Peaks[1]);
            current.Peaks[0] = current.Peaks[1] = 0;
        }
    }

    /// <summary>
    /// Stops both captures, writes the rest, finishes the journal (interrupted when a capture
    /// failed) and copies the file to the chosen folder; returns where it stands.
    /// </summary>
    public string? Stop()
    {
        Session current;
        lock (sync) current = session ?? throw new InvalidOperationException("Not recording");
        foreach (var capture in current.Captures) capture.StopRecording();
        foreach (var capture in current.Captures) capture.Dispose();
        try
        {
            lock (sync)
            {
                current.Timer?.Dispose();
                session = null;
                var end = Math.Max(current.Next[0], current.Next[1]);
                while (current.Timeline.Cursor < end) current.Journal.Append(current.Timeline.Drain(end));
            }
            current.Journal.Dispose();
            queue.Finish(current.Id, current.Interrupted);
            return folder.Export(current.Journal.Path);
        }
        finally
        {
            levels.Clear();
            DesktopAuthority.EndOperation();
        }
    }
}
