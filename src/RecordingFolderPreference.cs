/*
 * Tracks where recordings end up. The constructor starts from an internal Recordings folder and
 * may override it with a stored JSON preference. Select validates and persists a new folder, and
 * Export copies a recording from the internal folder into the selected one. Both refuse folders
 * whose path or any ancestor is a reparse point.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Calrobex;

internal sealed record RecordingFolderPreference(int Schema, string Directory);

internal sealed class LocalRecordingFolder
{
  readonly string settings;
  public string InternalDirectory { get; }
  public string SelectedDirectory { get; private set; }

  public LocalRecordingFolder(string root, bool readPreference = true)
  {
    InternalDirectory = Path.Combine(root, "Recordings");
    SelectedDirectory = InternalDirectory;
    settings = Path.Combine(root, "recording-folder-v1.json");
    // With readPreference false or no settings file, the internal folder stays selected. A
    // malformed file throws instead of falling back.
    if (!readPreference || !File.Exists(settings)) return;
    using var source = DesktopFiles.Open(settings, 32768);
    var value = new byte[source.Length];
    source.ReadExactly(value);
    var preference = JsonSerializer.Deserialize<RecordingFolderPreference>(value) ??
      throw new InvalidDataException("Folder preferences");
    if (preference.Schema != 1 || !Path.IsPathFullyQualified(preference.Directory) ||
      preference.Directory.Length > 16000) throw new InvalidDataException("Folder preferences");
    SelectedDirectory = Path.GetFullPath(preference.Directory);
  }

  public void Select(string directory)
  {
    if (!Path.IsPathFullyQualified(directory)) throw new IOException("Choose an absolute folder");
    var folder = Path.GetFullPath(directory);
    ValidateDirectory(folder);
    // Creating a uniquely named file that is deleted on close proves the folder is writable before
    // the preference is saved.
    var access = Path.Combine(folder, ".calrobex-access-" + Guid.NewGuid());
    using (new FileStream(access, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
      FileOptions.DeleteOnClose)) { }
    DesktopFiles.Write(
      settings, JsonSerializer.SerializeToUtf8Bytes(new RecordingFolderPreference(1, folder)), false);
    SelectedDirectory = folder;
  }

  static void ValidateDirectory(string directory)
  {
    if (!Directory.Exists(directory)) throw new DirectoryNotFoundException();
    // The loop walks up to the root, where Path.GetDirectoryName returns null.
    for (var current = directory; current is not null; current = Path.GetDirectoryName(current))
      if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) is not 0)
        throw new IOException("Linked folders are not supported");
  }

  public string Export(string source)
  {
    var sourceFile = Path.GetFullPath(source);
    // Only a hyphenated-GUID .wav directly inside the internal folder is accepted, compared
    // without case on Windows.
    if (!string.Equals(Path.GetDirectoryName(sourceFile), InternalDirectory,
      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
      !Guid.TryParseExact(
      Path.GetFileNameWithoutExtension(sourceFile), "D", out _) ||
      Path.GetExtension(sourceFile) != ".wav") throw new IOException("Recording source");
    // When the internal folder is selected, the source path is returned without copying.
    if (string.Equals(SelectedDirectory, InternalDirectory,
      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
      return sourceFile;
    ValidateDirectory(SelectedDirectory);
    var destination = Path.Combine(SelectedDirectory, Path.GetFileName(sourceFile));
    var temp = Path.Combine(SelectedDirectory, ".calrobex-pending-" + Guid.NewGuid());
    try
    {
      using var input = DesktopFiles.Open(sourceFile, 2147483648L);
      using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite,
        FileShare.None, 65536, FileOptions.WriteThrough))
      {
        // A file of 44 bytes or fewer counts as empty. The copy is flushed to disk and
        // length-checked, then both streams are rewound and hashed.
        if (input.Length <= 44) throw new IOException("Empty recording");
        input.CopyTo(output);
        output.Flush(true);
        if (output.Length != input.Length) throw new IOException("Incomplete copy");
        input.Position = output.Position = 0;
        if (!SHA256.HashData(input).AsSpan().SequenceEqual(SHA256.HashData(output)))
          throw new IOException("Copy digest");
      }
      // The folder is rechecked just before the move, and Move refuses to overwrite an existing
      // file. The finally block removes the temporary copy on any failure.
      ValidateDirectory(SelectedDirectory);
      File.Move(temp, destination, false);
      return destination;
    }
    finally
    {
      if (File.Exists(temp)) File.Delete(temp);
    }
  }
}
