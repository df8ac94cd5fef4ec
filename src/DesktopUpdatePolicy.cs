/*
 * Chooses a desktop installer download from a published release list. The raw bytes are
 * size-checked and decoded. Entries are kept only if they are windows x64, newer than the
 * installed version, and have a well-formed size, digest, path and filename. The highest remaining
 * version becomes an absolute URI under Origin. Any rejection, or any of the caught decode
 * failures, yields null rather than an exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Calrobex;

internal sealed record PublishedDesktopRelease(
  string Platform, string Architecture, string Version, long Bytes,
  string Sha256, string Filename, string Path);

internal sealed record PublishedDesktopReleases(PublishedDesktopRelease[] Releases);

internal static class DesktopUpdatePolicy
{
  public static readonly Uri Origin = new("https://app.calrobex.example/");

  /// <summary>
  /// Only three dot-separated numbers without leading zeros, each of up to six digits, are
  /// accepted. "1.2.3" parses, while "01.2.3" and "1.2" give null.
  /// </summary>
  static Version? Parse(string? raw) =>
    raw is not null && Regex.IsMatch(
      raw, @"^(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z") &&
      Version.TryParse(raw, out var parsed)
        ? parsed
        : null;

  public static Uri? Select(byte[] bytes, string current)
  {
    if (bytes.Length > 32768 || Parse(current) is not { } installed) return null;
    try
    {
      PublishedDesktopRelease[]? items = CloudJson.Decode<PublishedDesktopReleases>(bytes).Releases;
      if (items is null || items.Length > 6) return null;
      return items.Where(item =>
          item is { Platform: "windows", Architecture: "x64" } &&
          Parse(item.Version) is { } candidate && candidate > installed &&
          item.Bytes is > 0 and <= 536870912 &&
          item.Sha256 is { } digest && Regex.IsMatch(digest, @"\A[a-f0-9]{64}\z") &&
          item.Path == $"/desktop-downloads/{digest}.exe" && item.Filename is { } file &&
          Regex.IsMatch(file, @"^CALROBEX-[A-Za-z0-9._-]{1,100}\.exe\z"))
        .OrderByDescending(item => Parse(item.Version))
        .Select(item => new Uri(Origin, item.Path))
        .FirstOrDefault();
    }
    catch (Exception failure) when (failure is JsonException or CloudFailure or ArgumentException)
    {
      return null;
    }
  }
}
