using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Calrobex;

/// <summary>
/// The tray program: creates the folder, the cloud client, the queue, the recorder, the reminders
/// and the updater, and joins them to the window and the tray icon.
/// </summary>
internal sealed class TrayApplication : ApplicationContext
{
    readonly LocalRecordingFolder folder;
    readonly BoundedDesktopTransport transport = new();
    readonly DesktopCloud cloud;
    readonly DesktopQueue queue;
    readonly RecordingLevels levels = new();
    readonly DesktopRecorder recorder;
    readonly TrayReminders reminders;
    readonly WindowsUpdater updater;
    readonly SynchronizationContext ui;
    readonly NotifyIcon tray;
    readonly ToolStripMenuItem recordItem;
    readonly RecorderButton record, pair, update;
    readonly RecorderWaveform waveform;
    readonly Label status, queueLine, folderLine;
    readonly System.Windows.Forms.Timer frames, syncTimer, feedTimer;
    int trayKey = -1;
    bool syncing, exiting;

    internal Form Window { get; }

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(nint handle);

    public TrayApplication(bool background)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DesktopProduct.DataDirectoryName);
        DesktopFiles.Initialize(root);
        string? notice = null;
        // If the saved folder cannot be reached or read, the folder is opened again with false and
        // the notice replaces the ready text in the status line.
        try { folder = new LocalRecordingFolder(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            folder = new LocalRecordingFolder(root, false);
            notice = "Выбранная папка недоступна: записи сохраняются во внутреннюю папку.";
        }
        DesktopFiles.Initialize(folder.InternalDirectory);
        cloud = new DesktopCloud(new DpapiDeviceVault(root), transport, DesktopCloud.ConfiguredOrigin());
        queue = new DesktopQueue(folder.InternalDirectory, cloud);
        // The queue recovers before the recorder exists, so nothing new is queued while leftovers
        // from an earlier run are restored.
        queue.Recover();
        recorder = new DesktopRecorder(queue, folder, levels);

        Window = new Form
        {
            Text = "CALROBEX", ClientSize = new Size(360, 600), BackColor = RecorderTheme.Surface, ForeColor = RecorderTheme.Text,
            Font = new Font("Segoe UI", 9), FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
        };
        // This is read after the Form is created, because creating the first control installs the
        // Windows Forms context on this thread; the updater callbacks below post through it.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(0, 16, 0, 0) };
        Window.Controls.Add(content);
        // Each row is 324 wide plus margins of 18 on each side: 18 + 324 + 18 = 360, the client
        // width, so no horizontal scroll appears.
        T Row<T>(T control, int height) where T : Control
        {
            control.Width = 324;
            control.Height = height;
            control.Margin = new(18, 0, 18, 8);
            content.Controls.Add(control);
            return control;
        }
        record = Row(new RecorderButton { Primary = true, Svg = "record", Text = "Начать запись", AccessibleName = "Начать запись звука компьютера и микрофона" }, 44);
        waveform = Row(new RecorderWaveform(levels), 56);
        status = Row(new Label { Text = notice ?? "Готово к записи.", ForeColor = RecorderTheme.Text }, 52);
        queueLine = Row(new Label { ForeColor = RecorderTheme.Muted }, 52);
        pair = Row(new RecorderButton { Text = "Подключить аккаунт" }, 40);
        Row(new RecorderButton { Svg = "folder", Text = "Выбрать папку для записей" }, 40).Click += (_, _) => ChooseFolder();
        folderLine = Row(new Label { Text = folder.SelectedDirectory, ForeColor = RecorderTheme.Muted }, 36);
        update = Row(new RecorderButton { Text = "Установить обновление", Visible = false }, 40);
        reminders = new TrayReminders(content, StartRecording, () => recorder.Recording,
            () => status.Text = "Не удалось начать запись. Проверьте микрофон и звук.");
        record.Click += async (_, _) => await ToggleRecording();
        pair.Click += async (_, _) => await Pair();
        Window.FormClosing += (_, e) =>
        {
            // Only a user close is turned into hiding to the tray; Exit sets exiting first, and
            // other reasons such as a Windows shutdown close for real.
            if (exiting || e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Window.Hide();
        };

        recordItem = new ToolStripMenuItem("Начать запись", null, async (_, _) => await ToggleRecording());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowWindow());
        menu.Items.Add(recordItem);
        menu.Items.Add("Выход", null, async (_, _) => await Exit());
        tray = new NotifyIcon { Text = "CALROBEX", ContextMenuStrip = menu };
        tray.DoubleClick += (_, _) => ShowWindow();
        // The sign is drawn before the icon becomes visible, so the tray never shows an empty
        // icon.
        ShowTrayFrame(false);
        tray.Visible = true;

        // This runs only while recording: it repaints the waveform and the tray bars every 100 ms.
        frames = new System.Windows.Forms.Timer { Interval = 100 };
        frames.Tick += (_, _) => { waveform.Invalidate(); ShowTrayFrame(true); };
        syncTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
        syncTimer.Tick += async (_, _) => await Sync();
        // 6 × 60 × 60 × 1000 = 21,600,000 ms, a feed check every six hours.
        feedTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        feedTimer.Tick += async (_, _) => await CheckFeed();

        // The updater may call these from another thread, so each one posts its UI work to the
        // captured context.
        updater = new WindowsUpdater(
            available => ui.Post(_ => update.Visible = available, null),
            () => ui.Post(_ => { DesktopAuthority.CancelReservation(); status.Text = "Не удалось установить обновление."; }, null),
            DesktopAuthority.TryReserve,
            () => ui.Post(async _ => { if (DesktopAuthority.CommitShutdown()) await Exit(); }, null),
            DesktopAuthority.CancelReservation);
        update.Click += (_, _) => updater.Install();

        reminders.Initialize(root, background);
        ShowQueue(queue.Summary());
        syncTimer.Start();
        // The feed is checked only when the updater initializes; the first check runs now without
        // waiting, and CheckFeed swallows its own network errors.
        if (updater.Initialize())
        {
            feedTimer.Start();
            _ = CheckFeed();
        }
        if (!background) ShowWindow();
    }

    void ShowWindow()
    {
        Window.Show();
        Window.WindowState = FormWindowState.Normal;
        Window.Activate();
    }

    /// <summary>Starts a recording; an update shutdown under way or a running recording refuses it.</summary>
    Task StartRecording()
    {
        if (recorder.Start())
        {
            reminders.RecordingStarted();
            ShowRecording(true);
            status.Text = "Идёт запись звука компьютера и микрофона.";
        }
        else status.Text = "Запись сейчас недоступна: идёт обновление или другая запись.";
        return Task.CompletedTask;
    }

    async Task ToggleRecording()
    {
        if (!recorder.Recording)
        {
            try { await StartRecording(); }
            catch { status.Text = "Не удалось начать запись. Проверьте микрофон и звук."; }
            return;
        }
        // The finished recording is sent right away instead of waiting for the next minute tick.
        await FinishRecording();
        await Sync();
    }

    async Task FinishRecording()
    {
        // Both the button and the menu item are off while Stop runs on the pool, so a second click
        // cannot stop twice.
        record.Enabled = recordItem.Enabled = false;
        status.Text = "Сохраняю запись…";
        try { status.Text = "Запись сохранена: " + await Task.Run(recorder.Stop); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or CloudFailure)
        { status.Text = "Запись сохранена во внутренней папке, но скопировать её в выбранную не удалось."; }
        finally
        {
            ShowRecording(false);
            record.Enabled = recordItem.Enabled = true;
        }
    }

    void ShowRecording(bool recording)
    {
        record.Text = recordItem.Text = recording ? "Остановить запись" : "Начать запись";
        record.Svg = recording ? "stop" : "record";
        record.Invalidate();
        if (recording) frames.Start();
        else
        {
            frames.Stop();
            waveform.Invalidate();
            ShowTrayFrame(false);
        }
    }

    /// <summary>The tray icon: the sign, or while recording the last seven levels as bars.</summary>
    void ShowTrayFrame(bool recording)
    {
        // The frame is drawn again only when its packed levels change.
        var key = recording ? levels.TrayKey : -1;
        // The sign uses key -1; the null check forces the very first draw.
        if (key == trayKey && tray.Icon != null) return;
        trayKey = key;
        var frame = recording ? levels.TrayFrame() : null;
        using var bitmap = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(RecorderTheme.Accent))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (frame is null) RecorderSvg.Draw(graphics, "calrobex", new RectangleF(0, 0, 16, 16), RecorderTheme.Accent);
            else for (var i = 0; i < frame.Length; i++) graphics.FillRectangle(brush, 1 + i * 2, 7 - frame[i], 1.5f, 2 + frame[i] * 2);
        }
        var handle = bitmap.GetHicon();
        var previous = tray.Icon;
        // Icon.FromHandle does not own the handle, so an owned clone goes to the tray and the
        // GetHicon handle is destroyed. The old icon is disposed only after it has been replaced.
        using (var owned = Icon.FromHandle(handle)) tray.Icon = (Icon)owned.Clone();
        if (OperatingSystem.IsWindows()) DestroyIcon(handle);
        previous?.Dispose();
    }

    /// <summary>Sends the queue; never two at once.</summary>
    async Task Sync()
    {
        // A timer tick, a stop and pairing can all reach here; they run on the UI thread, so a
        // plain flag keeps a second sync out while one awaits.
        if (syncing) return;
        syncing = true;
        try { ShowQueue(await queue.Sync()); }
        catch (CloudFailure failure) { queueLine.Text = failure.UserMessage; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { queueLine.Text = "Очередь отправки недоступна. Файлы остаются на компьютере."; }
        finally { syncing = false; }
    }

    void ShowQueue(QueueSummary summary)
    {
        pair.Visible = cloud.Owner is null;
        queueLine.Text = $"К отправке: {summary.Waiting} · без аккаунта: {summary.Unlinked} · другого аккаунта: {summary.OtherOwner} · требуют внимания: {summary.Attention}"
            + (summary.Visible ? $" · новых в библиотеке: {summary.Transfers}" : "")
            + (summary.ErrorCode is { } code ? "\n" + new CloudFailure(code).UserMessage : "");
        // Results may be null; each result gets its own balloon.
        foreach (var result in summary.Results ?? [])
            tray.ShowBalloonTip(5000, "CALROBEX: запись обработана", result.Detail, ToolTipIcon.Info);
    }

    /// <summary>Opens the approval page, waits for it, then adopts the earlier recordings and syncs.</summary>
    async Task Pair()
    {
        pair.Enabled = false;
        try
        {
            var started = await cloud.StartPairingAsync();
            queueLine.Text = $"Подтвердите подключение в браузере (код {started.Code}): {started.ApprovalUrl}";
            // With no handler for the URL the page is not opened, but the code and URL stay in the
            // queue line.
            try { Process.Start(new ProcessStartInfo(started.ApprovalUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Win32Exception) { }
            while ((await cloud.PollPairingAsync()).State != "approved") await Task.Delay(2000);
            // Recordings made without an account are adopted before the sync, so they are sent
            // under the new owner.
            queue.AdoptUnlinked(await cloud.RedeemPairingAsync());
            await Sync();
        }
        catch (CloudFailure failure) { queueLine.Text = failure.UserMessage; }
        finally
        {
            pair.Enabled = true;
            pair.Visible = cloud.Owner is null;
        }
    }

    void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Папка для записей", SelectedPath = folder.SelectedDirectory };
        if (dialog.ShowDialog(Window) != DialogResult.OK) return;
        try
        {
            folder.Select(dialog.SelectedPath);
            folderLine.Text = folder.SelectedDirectory;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { status.Text = "Эту папку выбрать нельзя: нужна существующая папка с правом записи."; }
    }

    /// <summary>Shows the update button when the feed offers a newer version.</summary>
    async Task CheckFeed()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, DesktopUpdaterPolicy.Feed);
            var response = await transport.SendAsync(request);
            if (response.Status == 200) update.Visible = DesktopUpdaterPolicy.HasNewerUpdate(response.Bytes, WindowsUpdater.Version);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or CloudFailure) { }
    }

    /// <summary>A running recording is finished first.</summary>
    async Task Exit()
    {
        if (exiting) return;
        exiting = true;
        // A running recording is saved before the message loop ends.
        if (recorder.Recording) await FinishRecording();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            frames.Dispose();
            syncTimer.Dispose();
            feedTimer.Dispose();
            reminders.Dispose();
            updater.Dispose();
            // The icon is hidden before disposal so it leaves the tray at once.
            tray.Visible = false;
            tray.Icon?.Dispose();
            tray.Dispose();
            Window.Dispose();
            transport.Dispose();
        }
        base.Dispose(disposing);
    }
}
