/*
 * Paints recording levels as rounded vertical bars centred on the control's horizontal midline.
 */
using System.Drawing.Drawing2D;
namespace Calrobex;
internal sealed class RecorderWaveform : Control
{
    private RecordingLevels _levels;
    public RecorderWaveform(RecordingLevels levels) => _levels = levels;
    public RecorderWaveform() : this(new RecordingLevels()) { }
    protected override void OnPaint(PaintEventArgs e) {
        // Each level gets Width / RecordingLevels.Count pixels; with Width 200 and Count 50, slot
        // is 4 and pen width is max(2, 1.68) = 2.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; e.Graphics.Clear(RecorderTheme.Surface); float slot = (float)Width / RecordingLevels.Count, penWidth = Math.Max(2f, slot * .42f);
        using Pen p = new(RecorderTheme.Accent, penWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Bar height is sqrt(level) times (Height - 6), at least 2, and each bar sits in the
        // middle of its slot.
        for (int i = 0; i < _levels.Values.Count; i++) { float h = Math.Max(2, MathF.Sqrt(_levels.Values[i]) * (Height - 6)), x = slot * (i + .5f); e.Graphics.DrawLine(p, x, (Height - h) / 2, x, (Height + h) / 2); }
    }
}
