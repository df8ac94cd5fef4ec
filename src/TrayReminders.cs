/*
 * Adds a startup toggle and two status labels to a tray panel, then drives call reminders from a
 * two-second timer. Initialize builds a preferences store backed by a JSON file under the given
 * root, and shares it with a CallReminderGate and an AutostartPolicy. If that setup throws, all
 * three stay null, the timer is not started, and only manual recording remains. Each poll samples
 * microphone use off the UI thread and asks the gate whether to invite. Recording, whether started
 * from the tray or noticed by a poll, consumes the current episode so the same episode is not
 * announced twice. A failure to save that state stops the timer.
 */
using System.Diagnostics;

namespace Calrobex;

/// <summary>Startup preference and background call reminders for the tray.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class TrayReminders : IDisposable
{
    readonly Func<bool> recording;
    readonly Func<Task> startRecording;
    readonly Action startFailed;
    CallReminderWindow? invitation;
    readonly CheckBox startupToggle;
    readonly Label startupStatus;
    readonly System.Windows.Forms.Timer timer;
    readonly Stopwatch uptime;
    DesktopPreferencesStore? preferences;
    CallReminderGate? gate;
    AutostartPolicy? startup;
    string? episodeStatus;
    readonly Label status;
    /// <summary>
    /// updating silences the toggle handler while RefreshStartup sets Checked in code. polling
    /// stops a second Tick from entering Poll while an earlier Poll is still awaiting the
    /// microphone sample.
    /// </summary>
    bool updating, polling, disposed;

    public TrayReminders(System.Windows.Forms.FlowLayoutPanel content,
        Func<Task> startRecording, Func<bool> recording, Action startFailed)
    {
        startupToggle = new()
        {
            Text = "Запускать при входе в систему", AutoSize = false, Width = 324, Height = 42,
            Enabled = false, ForeColor = RecorderTheme.Text, Margin = new(18, 0, 18, 0),
            FlatStyle = FlatStyle.Flat,
        };
        startupStatus = new() { Width = 324, Height = 52, ForeColor = RecorderTheme.Muted,
            Margin = new(18, 0, 18, 8), Visible = false };
        timer = new() { Interval = 2000 };
        uptime = Stopwatch.StartNew();
        status = new() { Width = 324, Height = 52, ForeColor = RecorderTheme.Muted,
            Margin = new(18, 0, 18, 8) };
        this.recording = recording;
        this.startRecording = startRecording;
        this.startFailed = startFailed;
        content.Controls.Add(startupToggle);
        content.Controls.Add(startupStatus);
        content.Controls.Add(status);
        // Ignores changes made in code and changes made before Initialize has built the policy. On
        // failure, RefreshStartup(false) puts the checkbox back to the real registry state but
        // keeps the error text shown.
        startupToggle.CheckedChanged += (_, _) =>
        {
            if (updating || startup is null) return;
            try
            {
                startup.SetRequested(startupToggle.Checked);
                RefreshStartup();
            }
            catch
            {
                startupStatus.Text = "Не удалось изменить автозапуск. Проверьте настройки Windows.";
                startupStatus.Visible = true;
                RefreshStartup(false);
            }
        };
        // The async lambda returns to the timer at the first await, so the guard in Poll is what
        // prevents overlapping runs.
        timer.Tick += async (_, _) => await Poll();
    }

    public void Initialize(string root, bool background)
    {
        try
        {
            var file = Path.Combine(root, "desktop-preferences-v1.json");
            preferences = new(
                () =>
                {
                    // A missing file yields null, which the store receives in place of saved
                    // bytes.
                    if (!File.Exists(file)) return null;
                    using var stream = DesktopFiles.Open(file, 16384, false, false);
                    using var data = new MemoryStream();
                    stream.CopyTo(data);
                    return data.ToArray();
                },
                bytes => DesktopFiles.Write(file, bytes, false));
            // Rewrites stored preferences that have reminders off or any disabled apps: reminders
            // on, an empty app list, and the current episode marked consumed. Preferences that
            // already have reminders on and no disabled apps are left untouched.
            if (!preferences.Value.RemindersEnabled || preferences.Value.DisabledApps.Length > 0)
                preferences.Save(preferences.Value with
                {
                    RemindersEnabled = true, DisabledApps = [], EpisodeConsumed = true,
                });
            gate = new(preferences);
            startup = new(preferences, new WindowsStartupEntry(),
                WindowsStartupEntry.InstalledCommand());
            // Startup errors are caught separately, so reminders still start; the toggle stays
            // usable only if the install is eligible.
            try
            {
                startup.Initialize(background);
                RefreshStartup();
            }
            catch
            {
                startupStatus.Text = "Автозапуск не изменён: проверьте доступ и настройки Windows.";
                startupToggle.Enabled = startup.Eligible;
                startupStatus.Visible = true;
            }
            timer.Start();
        }
        catch
        {
            // Any failure before this point leaves these null, which makes both the toggle handler
            // and Poll return early.
            preferences = null;
            gate = null;
            startup = null;
            startupStatus.Text = "Настройки недоступны. Ручная запись доступна.";
            startupStatus.Visible = true;
        }
    }

    /// <summary>
    /// Called when recording starts outside a reminder. It hides any open invitation and clears the
    /// remembered episode message. If the gate cannot save, reminders are suspended.
    /// </summary>
    public void RecordingStarted()
    {
        invitation?.Dismiss();
        episodeStatus = null;
        try { gate?.ConsumeEpisode(); }
        catch { DisableAfterSaveFailure(); }
    }

    /// <summary>
    /// A Foreign entry disables the toggle so another program's Run value is never touched. The box
    /// is checked only for Owned. With clearFailure false, a previous error message stays visible.
    /// </summary>
    public void RefreshStartup(bool clearFailure = true)
    {
        if (startup is null) return;
        updating = true;
        try
        {
            var registration = startup.Registration;
            startupToggle.Enabled = startup.Eligible
                && registration != StartupRegistration.Foreign;
            startupToggle.Checked = registration == StartupRegistration.Owned;
            if (clearFailure)
            {
                startupStatus.Text = !startup.Eligible
                    ? "Автозапуск доступен после установки CALROBEX."
                    : registration == StartupRegistration.Foreign
                        ? "Запись автозапуска занята другой программой. Она не изменена."
                        : "";
                startupStatus.Visible = startupStatus.Text != "";
            }
        }
        catch
        {
            startupStatus.Text = "Не удалось проверить автозапуск. Проверьте настройки Windows.";
            startupStatus.Visible = true;
            startupToggle.Enabled = false;
        }
        finally { updating = false; }
    }

    async Task Poll()
    {
        if (disposed || polling || preferences is null || gate is null
            || !preferences.Value.RemindersEnabled) return;
        polling = true;
        try
        {
            // While recording, no sampling happens. The episode is consumed so that no invitation
            // appears for the same episode once recording stops.
            if (recording())
            {
                invitation?.Dismiss();
                gate.ConsumeEpisode();
                episodeStatus = null;
                status.Text = "Идёт запись — напоминания не показываются";
                return;
            }
            // Sampling runs on the thread pool. State is rechecked after the await because
            // Dispose, or a failed Initialize, may have happened meanwhile.
            var sampled = await Task.Run(MicrophoneActivity.Read);
            if (disposed || preferences is null || gate is null
                || !preferences.Value.RemindersEnabled) return;
            var invite = gate.Update(uptime.Elapsed, DateTimeOffset.UtcNow,
                sampled.Available, sampled.Apps, recording());
            // An open invitation is withdrawn when recording has begun, sampling failed, or no app
            // is using the microphone.
            if (recording() || !sampled.Available || sampled.Apps.Length == 0)
                invitation?.Dismiss();
            if (!sampled.Available)
                status.Text = "Не удалось проверить использование микрофона. Ручная запись доступна.";
            else if (invite is null && !preferences.Value.EpisodeConsumed)
            {
                episodeStatus = null;
                status.Text = "Ожидаю устойчивого использования микрофона. Ручная запись доступна.";
            }
            else if (invite is null)
                status.Text = episodeStatus
                    ?? "Повторное напоминание в этом эпизоде не показывается. Ручная запись доступна.";
            if (invite is null) return;
            try
            {
                // Created once and reused. Its predicate is checked at click time so that a
                // disposed tray, or one already recording, does not start a second recording.
                invitation ??= new(() => !disposed && !recording(), startRecording, startFailed);
                // episodeStatus stores the shown message so that later polls in the same episode
                // keep displaying it.
                if (invitation.Present(invite))
                    status.Text = episodeStatus =
                        "Напоминание CALROBEX показано. Запись начнётся только по нажатию.";
            }
            catch
            {
                invitation?.Dismiss();
                status.Text = episodeStatus =
                    "Не удалось показать напоминание. Ручная запись в CALROBEX доступна.";
            }
        }
        catch
        {
            // Any other exception, from the gate or the preferences save, suspends reminders
            // instead of retrying every two seconds.
            DisableAfterSaveFailure();
        }
        finally { polling = false; }
    }

    /// <summary>
    /// Stops polling and hides any invitation. Manual recording remains possible. Nothing here
    /// restarts the timer.
    /// </summary>
    void DisableAfterSaveFailure()
    {
        timer.Stop();
        invitation?.Dismiss();
        status.Text =
            "Напоминания приостановлены: не удалось сохранить защиту от повторов. Ручная запись доступна.";
    }

    /// <summary>
    /// Idempotent. The disposed flag is also read by Poll after its await, so a poll that is still
    /// in flight will not present a reminder.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Dispose();
        invitation?.Dispose();
    }
}
