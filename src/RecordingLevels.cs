/*
 * Keeps a sliding window of 36 levels, each the louder of two inputs clamped to 0..1. The newest
 * seven are packed into an integer at 3 bits each, which TrayFrame unpacks.
 */
namespace Calrobex;

internal sealed class RecordingLevels
{
  public const int Count = 36;
  readonly float[] values = new float[Count];
  public IReadOnlyList<float> Values => values;

  public void Add(float system, float microphone)
  {
    Array.Copy(values, 1, values, 0, values.Length - 1);
    var next = Math.Max(system, microphone);
    values[^1] = float.IsFinite(next) ? Math.Clamp(next, 0, 1) : 0;
  }

  public void Clear() => Array.Clear(values);

  public int TrayKey
  {
    get
    {
      var key = 0;
      for (var i = 0; i < 7; i++)
      {
        // The square root lifts quiet levels: 0.25 gives round(0.5 × 6) = 3.
        var level = (int)Math.Clamp(Math.Round(Math.Sqrt(values[29 + i]) * 6), 0, 6);
        key |= level << (i * 3);
      }
      return key;
    }
  }

  public int[] TrayFrame() =>
    [.. Enumerable.Range(0, 7).Select(index => TrayKey >> (index * 3) & 7)];
}
