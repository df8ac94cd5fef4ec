/*
 * Shows a borderless, topmost reminder near the bottom-right of the screen under the cursor,
 * asking the user to start recording when a call app is detected. Present fills in the app text,
 * places and shows the window, and starts a 30-second timer. The record button, the close button,
 * Escape, a user close and the timer all either hide the window or start recording through the
 * shared invitation, so one instance is reused rather than closed.
 */
using System.Runtime.InteropServices;

namespace Calrobex;

internal sealed class CallReminderWindow : Form
{
    private readonly CallReminderInvitation invitation;
    private readonly Label detail;
    private readonly RecorderButton record;
    private readonly System.Windows.Forms.Timer expiry;
    private readonly ToolTip tips;
    private readonly Font heading;
    private readonly Font brand;
    /// <summary>
    /// Set once Dispose starts, so the FormClosing handler stops turning closes into a hide and
    /// cleanup runs only once.
    /// </summary>
    private bool disposing;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public CallReminderWindow(Func<bool> canStart, Func<Task> start, Action failed)
    {
        // After 30000 ms (30 s) without a choice, the tick dismisses the reminder.
        expiry = new System.Windows.Forms.Timer { Interval = 30000 };
        tips = new ToolTip();
        heading = new Font("Segoe UI", 15, FontStyle.Bold);
        brand = new Font("Segoe UI", 10, FontStyle.Bold);
        {
            invitation = new CallReminderInvitation(canStart, start);
            // The layout is built in 96-DPI pixels with scaling off, then switched to Dpi scaling
            // before ResumeLayout so everything is scaled together.
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            Text = "CALROBEX — не забудьте начать запись";
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Alert;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;
            KeyPreview = true;
            BackColor = RecorderTheme.Surface;
            ForeColor = RecorderTheme.Text;
            Font = new Font("Segoe UI", 9);
            ClientSize = new Size(360, 216);

            var header = new Panel { Location = Point.Empty, Size = new Size(ClientSize.Width, 50) };
            header.Paint += (_, e) => {
                // The header is drawn by hand, so its offsets are scaled by DeviceDpi/96 here; at
                // 144 DPI the icon starts at 27 instead of 18.
                float scale = header.DeviceDpi / 96f;
                RecorderSvg.Draw(e.Graphics, "calrobex", new RectangleF(18 * scale, 14 * scale, 24 * scale, 24 * scale), RecorderTheme.Accent);
                TextRenderer.DrawText(e.Graphics, "CALROBEX", brand, new Point((int)(52 * scale), (int)(18 * scale)), RecorderTheme.Text);
            };
            var close = new RecorderButton { Svg = "close", IconOnly = true, AccessibleName = "Закрыть напоминание", Location = new Point(306, 7), Size = new Size(36, 36) };
            close.Click += (_, _) => Dismiss();
            header.Controls.Add(close);
            tips.SetToolTip(close, close.AccessibleName);

            var title = new Label {
                Text = "Не забудьте начать запись",
                Location = new Point(18, 52),
                Size = new Size(ClientSize.Width - 36, 48),
                Font = heading,
                ForeColor = RecorderTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            detail = new Label {
                Location = new Point(18, 104),
                Size = new Size(ClientSize.Width - 36, 36),
                ForeColor = RecorderTheme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            record = new RecorderButton { Text = "Начать запись", AccessibleName = "Начать запись звука компьютера и микрофона", Primary = true, Location = new Point(18, 154), Size = new Size(ClientSize.Width - 36, 44) };
            record.Click += async (_, _) => {
                // The button stays disabled while the start is awaited, so a second click cannot
                // start twice; it is enabled again afterwards unless the form has been disposed.
                record.Enabled = false;
                expiry.Stop();
                Hide();
                // Any exception from the start is reported only through the failed callback, and
                // the reminder stays hidden.
                try { await invitation.StartFromUserGesture(); } catch { failed(); } finally { if (!IsDisposed) { record.Enabled = true; } }
            };
            Controls.AddRange([header, title, detail, record]);
            AcceptButton = record;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { Dismiss(); e.Handled = true; } };
            // A user close is cancelled and turned into a hide, so the form survives for the next
            // Present.
            FormClosing += (_, e) => { if (!disposing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Dismiss(); } };
            expiry.Tick += (_, _) => Dismiss();
            HandleCreated += (_, _) => {
                // The result and any exception are ignored, so a failing DWM call cannot stop the
                // window from being shown.
                try { int corners = 2; DwmSetWindowAttribute(Handle, 33, ref corners, sizeof(int)); } catch { }
            };
        }

        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ResumeLayout(true);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams {
        get {
            var parameters = base.CreateParams;
            parameters.ExStyle |= 0x80;
            return parameters;
        }
    }

    public bool Present(CallApp app) {
        // Returns false without touching the UI when the form is disposed or the invitation
        // refuses to show.
        if (IsDisposed || !invitation.TryShow()) {
            return false;
        }

        detail.Text = app.Browser
            ? "В " + app.Name + " используется микрофон."
            : "Похоже, начался созвон в " + app.Name + ".";
        record.Enabled = true;
        // Position is also called after Show, because the Width, Height and DeviceDpi it reads can
        // change once the window exists and is scaled.
        Position();
        Show();
        Position();
        expiry.Start();
        return true;
    }

    private void Position() {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: on a work area with right edge 1920 and bottom 1040, a 360×216 window at 96 DPI
        // gets margin 12 and lands at (1548, 812). Math.Max keeps the window inside the area's
        // left and top edges when it is larger than the area.
        int margin = (int)Math.Ceiling(12 * this.DeviceDpi / 96f);
        Location = new Point(Math.Max(area.Left, area.Right - Width - margin), Math.Max(area.Top, area.Bottom - Height - margin));
    }

    public void Dismiss() {
        invitation.Dismiss();
        expiry.Stop();
        if (!IsDisposed) {
            Hide();
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && !this.disposing) {
            this.disposing = true;
            invitation.Dismiss();
            expiry.Dispose();
            tips.Dispose();
            heading.Dispose();
            brand.Dispose();
        }
        base.Dispose(disposing);
    }
}
