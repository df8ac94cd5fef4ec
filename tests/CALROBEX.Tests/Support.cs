/*
 * Helpers shared by the tests: a cloud server process on a free loopback port, an in-memory vault,
 * a transport that logs requests and can fail one on demand, temporary folders, sine WAV files, a
 * Goertzel strength measure, and an STA thread runner that pumps messages while waiting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Calrobex.Tests;

/// <summary>The cloud stand-in of stubs/Cloud, started on a free loopback port for the tests that need it.</summary>
public sealed class StandInCloud : IDisposable
{
    public const int PairingSeconds = 4;
    readonly Process process;
    public Uri Origin { get; }

    public StandInCloud()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CALROBEX.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var project = Path.Combine(root, "stubs/Cloud");
        using (var build = Process.Start("dotnet", $"build \"{project}\" -nologo -v q")!)
            build.WaitForExit();
        var program = Path.Combine(project, "bin/Debug/net10.0/Cloud.dll");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system choose a free port; the listener stops so the server
        // can bind that port.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Origin = new Uri($"http://127.0.0.1:{port}/");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program}\" --urls {Origin} --PairingSeconds={PairingSeconds} --SessionSeconds=30")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Reads the output lines and discards them, so the redirected output pipe is drained.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        using var client = new HttpClient();
        // Polls the transfers count endpoint every 200 ms until it answers. After 30 seconds the
        // filter stops catching, so the connection error ends the constructor.
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { client.GetAsync(new Uri(Origin, "api/desktop/transfers/count")).Result.Dispose(); return; }
            catch (AggregateException) when (wait.Elapsed < TimeSpan.FromSeconds(30)) { }
        }
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

/// <summary>Keeps the vault in memory: DpapiDeviceVault refuses outside Windows by design.</summary>
sealed class MemoryVault : IDeviceVault
{
    /// <summary>
    /// Starts from an empty CloudVault and returns whatever was saved last.
    /// </summary>
    CloudVault state = new();
    public CloudVault Load() => state;
    public void Save(CloudVault value) => state = value;
}

/// <summary>The real transport, with a log of the requests and an optional fault (an overload unless set) for the next matching one.</summary>
sealed class RecordingTransport : IDesktopTransport
{
    readonly BoundedDesktopTransport inner = new();
    public List<string> Requests { get; } = [];
    public string? FailNext { get; set; }
    public NativeResponse Fault { get; set; } = new(503, "{\"code\":\"OVERLOADED\"}"u8.ToArray());

    Task<NativeResponse> IDesktopTransport.SendAsync(HttpRequestMessage request)
    {
        // Logs each request as "METHOD /path" under a lock, since requests may come from several
        // threads.
        var line = request.Method + " " + request.RequestUri!.AbsolutePath;
        lock (Requests) Requests.Add(line);
        if (FailNext is { } pattern && line.Contains(pattern))
        {
            // Clearing the pattern first means only the next matching request fails; later ones
            // reach the real transport.
            FailNext = null;
            return Task.FromResult(Fault);
        }
        return inner.SendAsync(request);
    }
}

static class Files
{
    public static string Temporary()
    {
        // Each call makes a new folder under "calrobex-tests" in the temp directory, named by a
        // fresh GUID.
        var path = Path.Combine(Path.GetTempPath(), "calrobex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A 16-bit PCM WAV of a sine tone.</summary>
    public static string Tone(string path, int rate, int channels, double frequency, double seconds)
    {
        using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(rate, 16, channels));
        // Writes rate × seconds frames at amplitude 0.5 (441000 frames for 44100 Hz over 10 s),
        // with the same sample in every channel.
        for (var i = 0; i < (int)(rate * seconds); i++)
            for (var channel = 0; channel < channels; channel++)
                writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / rate)));
        return path;
    }

    /// <summary>Relative strength of one frequency in 16 kHz PCM16 data (Goertzel).</summary>
    public static double Strength(byte[] pcm, int offset, double frequency)
    {
        // Goertzel recurrence at a fixed 16 kHz sample rate. Samples are scaled to ±1, and the
        // magnitude is divided by the sample count, so a sine of amplitude A reports about A / 2.
        double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / 16000), previous = 0, before = 0;
        var count = (pcm.Length - offset) / 2;
        for (var i = 0; i < count; i++)
        {
            var current = BitConverter.ToInt16(pcm, offset + i * 2) / 32768.0 + coefficient * previous - before;
            before = previous;
            previous = current;
        }
        return Math.Sqrt(previous * previous + before * before - coefficient * previous * before) / count;
    }
}

/// <summary>Runs window code on one STA thread of its own and pumps its messages while waiting.</summary>
static class Ui
{
    public static void Run(Action work)
    {
        Exception? failure = null;
        // The exception is caught on the worker thread and rethrown after Join, so a failed
        // assertion inside the work fails the calling test.
        var thread = new Thread(() => { try { work(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    public static bool Until(Func<bool> condition, double seconds)
    {
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(seconds); Thread.Sleep(20))
        {
            // Pumps window messages before each check, so the condition can see events that the
            // pumping delivered; returns false once the time runs out.
            Application.DoEvents();
            if (condition()) return true;
        }
        return false;
    }
}
