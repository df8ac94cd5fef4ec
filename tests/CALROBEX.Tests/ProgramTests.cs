/*
 * Runs the application's local jobs through the classes TrayApplication combines: startup
 * visibility, recording and recovery, the call reminder, autostart in the Run key, update feed
 * checks and the update gate. Window tests run on their own STA thread through Ui, and environment
 * variables set before each test are cleared in finally blocks so later tests do not see them.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Calrobex.Tests;

/// <summary>The local jobs, through the classes as TrayApplication joins them; windows under Xvfb.</summary>
public class ProgramTests
{
    /// <summary>
    /// Reads the "&lt;id&gt;.upload.json" record the queue keeps beside each recording and decodes
    /// it as a QueueItem.
    /// </summary>
    static QueueItem Item(string directory, string id) => CloudJson.Decode<QueueItem>(File.ReadAllBytes(Path.Combine(directory, id + ".upload.json")));

    /// <summary>
    /// Builds a cloud client from an empty in-memory vault with a loopback origin; the recording
    /// test starts no server for it.
    /// </summary>
    static DesktopCloud Unlinked() => new(new MemoryVault(), new BoundedDesktopTransport(), new Uri("http://127.0.0.1:9/"));

    [Fact]
    public void The_program_starts_hidden_in_the_background_and_shows_its_window_otherwise()
    {
        // Points the per-user data folder at a fresh directory, so what the application keeps
        // there stays apart between runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Files.Temporary());
        Ui.Run(() =>
        {
            using (var background = new TrayApplication(true))
            {
                // Pumps messages for half a second with a condition that never holds, so the
                // window has time to show before the check that it stayed hidden.
                Ui.Until(() => false, 0.5);
                Assert.False(background.Window.Visible);
            }
            using var shown = new TrayApplication(false);
            Assert.True(Ui.Until(() => shown.Window.Visible, 5));
        });
    }

    [Fact]
    public void Recording_mixes_both_sources_into_16_kHz_mono_copies_it_to_the_chosen_folder_and_recovers_a_cut_one()
    {
        var root = Files.Temporary();
        var chosen = Files.Temporary();
        // The two tones differ in rate, channel count and frequency (44100 Hz stereo at 440 Hz,
        // 22050 Hz mono at 1000 Hz), so the checks below can tell each source apart in the mix.
        Environment.SetEnvironmentVariable("CALROBEX_LOOPBACK_WAV", Files.Tone(Path.Combine(root, "loopback.wav"), 44100, 2, 440, 10));
        Environment.SetEnvironmentVariable("CALROBEX_MICROPHONE_WAV", Files.Tone(Path.Combine(root, "microphone.wav"), 22050, 1, 1000, 10));
        try
        {
            var folder = new LocalRecordingFolder(root);
            DesktopFiles.Initialize(folder.InternalDirectory);
            folder.Select(chosen);
            var queue = new DesktopQueue(folder.InternalDirectory, Unlinked());
            var recorder = new DesktopRecorder(queue, folder, new RecordingLevels());
            Assert.True(recorder.Start());
            // About three seconds of recording, which the duration check turns back into seconds.
            Thread.Sleep(3000);
            var exported = recorder.Stop()!;
            var id = Path.GetFileNameWithoutExtension(exported);
            var bytes = File.ReadAllBytes(exported);

            Assert.Equal(chosen, Path.GetDirectoryName(exported));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder.InternalDirectory, id + ".wav")), bytes);
            // The header must describe exactly the data after its 44 bytes.
            Assert.Equal(WaveJournal.Header((uint)bytes.Length - 44), bytes.Take(44));
            // 16 kHz mono 16-bit audio is 32000 bytes per second, so three seconds of recording
            // gives about 96000 data bytes, inside 2.5 to 3.7 seconds.
            Assert.InRange((bytes.Length - 44) / 32000.0, 2.5, 3.7);
            // Offset 16044 skips the 44-byte header and the first 16000 bytes (half a second). A
            // 0.5 tone mixed at half has amplitude 0.25, which Strength reports as about 0.125.
            Assert.InRange(Files.Strength(bytes, 16044, 440), 0.08, 0.2);
            Assert.InRange(Files.Strength(bytes, 16044, 1000), 0.08, 0.2);
            // 700 Hz is in neither source, so its strength must stay near zero.
            Assert.InRange(Files.Strength(bytes, 16044, 700), 0, 0.02);
            Assert.Equal(("recorded", false), (Item(folder.InternalDirectory, id).State, Item(folder.InternalDirectory, id).Interrupted));
            // A second export of the same recording into the chosen folder throws.
            Assert.Throws<IOException>(() => folder.Export(exported));

            var cut = queue.Prepare();
            // Simulates a recording cut off mid-sample: a header claiming no data, followed by
            // 3001 bytes, an odd count.
            File.WriteAllBytes(Path.Combine(folder.InternalDirectory, cut + ".wav"), [.. WaveJournal.Header(0), .. new byte[3001]]);
            queue.Recover();
            Assert.Equal(("recorded", true), (Item(folder.InternalDirectory, cut).State, Item(folder.InternalDirectory, cut).Interrupted));
            // Recovery trims the 3001 bytes to 3000, whole 16-bit samples, and rewrites the header
            // to match.
            Assert.Equal(WaveJournal.Header(3000), File.ReadAllBytes(Path.Combine(folder.InternalDirectory, cut + ".wav")).Take(44));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALROBEX_LOOPBACK_WAV", null);
            Environment.SetEnvironmentVariable("CALROBEX_MICROPHONE_WAV", null);
        }
    }

    [Fact]
    public void A_call_app_on_the_microphone_brings_the_reminder_and_its_button_starts_recording()
    {
        // A copy of /bin/sleep named "zoom" runs for 60 seconds, and its process id goes into
        // CALROBEX_MICROPHONE_PIDS.
        var zoom = Path.Combine(Files.Temporary(), "zoom");
        File.Copy("/bin/sleep", zoom);
        using var call = Process.Start(zoom, "60");
        Environment.SetEnvironmentVariable("CALROBEX_MICROPHONE_PIDS", call.Id.ToString());
        try
        {
            Ui.Run(() =>
            {
                var recording = false;
                using var content = new FlowLayoutPanel();
                // The first callback marks recording as started, the second reports that flag, and
                // the third does nothing.
                using var reminders = new TrayReminders(content, () => { recording = true; return Task.CompletedTask; }, () => recording, () => { });
                reminders.Initialize(Files.Temporary(), false);
                Assert.True(Ui.Until(() => Application.OpenForms.OfType<CallReminderWindow>().Any(window => window.Visible), 20));
                var reminder = Application.OpenForms.OfType<CallReminderWindow>().Single();
                Assert.Contains(reminder.Controls.OfType<Label>(), label => label.Text == "Похоже, начался созвон в Zoom.");
                Assert.Contains(content.Controls.OfType<Label>(), label => label.Text.StartsWith("Напоминание CALROBEX показано"));
                // Clicking the reminder's recorder button must reach the start callback, which
                // sets the flag awaited below.
                reminder.Controls.OfType<RecorderButton>().Single().PerformClick();
                Assert.True(Ui.Until(() => recording, 5));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALROBEX_MICROPHONE_PIDS", null);
            // Kills the sleeping process even when an assertion failed, so it does not outlive the
            // test.
            call.Kill();
        }
    }

    /// <summary>Each look at the Run key opens it anew, as WindowsStartupEntry does: Mono's registry keeps no shared view.</summary>
    static object? RunKey(Action<RegistryKey>? change = null)
    {
        // CreateSubKey opens the Run key or creates it, and the read returns null when there is no
        // CALROBEX value.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        change?.Invoke(run);
        return run.GetValue("CALROBEX");
    }

    [Fact]
    public void Autostart_follows_the_choice_leaves_a_foreign_entry_alone_and_needs_an_installed_copy()
    {
        const string command = "\"/opt/CALROBEX/CALROBEX.Windows.exe\" --background";
        // Clears any value left from an earlier run; false means a missing value does not throw.
        RunKey(run => run.DeleteValue("CALROBEX", false));
        var file = Path.Combine(Files.Temporary(), "preferences.json");
        // Preferences persist in a temporary file, and they load as null until the first save.
        var preferences = new DesktopPreferencesStore(() => File.Exists(file) ? File.ReadAllBytes(file) : null, bytes => File.WriteAllBytes(file, bytes));
        var policy = new AutostartPolicy(preferences, new WindowsStartupEntry(), command);
        try
        {
            policy.Initialize(true);
            Assert.Equal(StartupRegistration.Missing, policy.Registration);
            policy.Initialize(false);
            Assert.Equal((StartupRegistration.Owned, true), (policy.Registration, preferences.Value.AutostartRequested));
            // Deletes the entry from outside the policy; the next Initialize(true) must write the
            // command back.
            RunKey(run => run.DeleteValue("CALROBEX"));
            policy.Initialize(true);
            Assert.Equal(command, RunKey());
            policy.SetRequested(false);
            Assert.Equal(StartupRegistration.Missing, policy.Registration);

            // Another program's value under the same name must make SetRequested(true) throw and
            // Initialize(false) leave it untouched, reporting Foreign.
            RunKey(run => run.SetValue("CALROBEX", "other.exe"));
            Assert.Throws<InvalidOperationException>(() => policy.SetRequested(true));
            preferences.Save(preferences.Value with { AutostartRequested = true });
            policy.Initialize(false);
            Assert.Equal((StartupRegistration.Foreign, "other.exe"), (policy.Registration, RunKey()));
            // Under the test runner InstalledCommand() does not name an installed copy, so a
            // policy built from it is not eligible.
            Assert.False(new AutostartPolicy(preferences, new WindowsStartupEntry(), WindowsStartupEntry.InstalledCommand()).Eligible);
        }
        finally { RunKey(run => run.DeleteValue("CALROBEX", false)); }
    }

    [Fact]
    public void Updates_need_an_installed_copy_and_a_newer_valid_feed_item()
    {
        // Outside an installed copy the updater refuses to initialize.
        using (var updater = new WindowsUpdater(_ => { }, () => { }, () => true, () => { }, () => { })) Assert.False(updater.Initialize());
        // Builds a one-item feed whose version, download host and trailing padding vary, and asks
        // whether it is newer than 1.2.3.
        static bool Newer(string version, string host = "updates.example", int padding = 0) => DesktopUpdaterPolicy.HasNewerUpdate(System.Text.Encoding.UTF8.GetBytes(
            "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel><item>"
            + $"<enclosure url=\"https://{host}/desktop-downloads/{new string('a', 64)}.exe\" length=\"1000\" sparkle:version=\"{version}\" sparkle:os=\"windows\""
            + $" sparkle:installerArguments=\"/USTNOUPDATE\" sparkle:edSignature=\"{Convert.ToBase64String(new byte[64])}\" /></item></channel></rss>"
            + new string(' ', padding)), "1.2.3");
        Assert.True(Newer("1.2.4"));
        Assert.False(Newer("1.2.3"));
        // If the leading zero were accepted, "1.02.4" would compare as newer, so false here means
        // that version format is refused.
        Assert.False(Newer("1.02.4"));
        Assert.False(Newer("1.2.4", "elsewhere.example"));
        // Padding of MaximumFeedBytes pushes the feed past the size limit, so even a newer version
        // is refused.
        Assert.False(Newer("1.2.4", padding: DesktopUpdaterPolicy.MaximumFeedBytes));
    }

    [Fact]
    public void The_update_gate_keeps_operations_and_the_update_shutdown_apart()
    {
        var gate = new DesktopUpdateGate();
        // While an operation runs, no shutdown reservation is granted; once a reservation holds,
        // no new operation may begin.
        Assert.True(gate.TryBegin());
        Assert.False(gate.TryReserve());
        gate.End();
        Assert.True(gate.TryReserve());
        Assert.False(gate.TryBegin());
        Assert.True(gate.CommitShutdown());
        // After CommitShutdown, cancelling no longer clears the reservation, and operations stay
        // refused.
        gate.CancelReservation();
        Assert.True(gate.Reserved);
        Assert.False(gate.TryBegin());
    }
}
