/*
 * Recursively scans a folder for .vrm files and reads each one's details into an Entry. Read
 * failures become Issues, and any model id shared by several files becomes a Conflict with none of
 * its files kept. The remaining entries are indexed by id and sorted by name.
 */
using System.Text.Json;
using DravoTix.VRMAvatarMod.Vrm;

namespace DravoTix.VRMAvatarMod.Models;
public sealed class Entry
{
  public readonly string Path;
  public readonly Details Info;
  public string ModelId => Info.Id;

  internal Entry(string path)
  {
    Path = path;
    // Only the details are read here, and the stream closes once the constructor ends. Load
    // reopens the file later.
    using var file = Open();
    Info = VrmFile.ReadDetails(file, PackageId.Read(path));
  }

  private FileStream Open() => new(
    Path,
    FileMode.Open,
    FileAccess.Read,
    FileShare.Read,
    65536,
    FileOptions.SequentialScan
  );
  public Model Load()
  {
    using var file = Open();
    var model = VrmFile.Read(file, PackageId.Read(Path));
    // Load reads the full file again and throws if the id no longer matches the one recorded at
    // scan time.
    return model.Info.Id == ModelId ? model : throw new InvalidDataException("Model ID changed. Refresh the catalog.");
  }
}

public sealed class Catalog
{
  public Entry Find(string id)
    => id != null && lookup.TryGetValue(id, out var entry) ? entry : null;
  public bool Has(string id) => Find(id) != null;
  private readonly Dictionary<string, Entry> lookup = new(StringComparer.Ordinal);
  public readonly List<Entry> Models = new();
  public readonly List<string> Issues = new();
  public readonly List<string> Conflicts = new();

  public static Catalog Scan(string folder)
  {
    var catalog = new Catalog();
    Directory.CreateDirectory(folder);
    var options = new EnumerationOptions
    {
      AttributesToSkip = FileAttributes.ReparsePoint,
      RecurseSubdirectories = true,
      IgnoreInaccessible = true,
    };
    var parsed = new List<Entry>();
    // Paths are sorted ordinally, so Issues come out in the same order on every scan.
    foreach (var path in Directory.EnumerateFiles(folder, "*.vrm", options)
      .OrderBy(p => p, StringComparer.Ordinal))
      try { parsed.Add(new(path)); }
      catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or
        UnauthorizedAccessException or OverflowException or JsonException)
      { catalog.Issues.Add(Path.GetRelativePath(folder, path) + " — " + ex.Message); }

    // Every file sharing an id is left out of lookup and Models, not only the later ones.
    foreach (var same in parsed.GroupBy(item => item.ModelId, StringComparer.Ordinal))
      if (same.Count() > 1)
      {
        var paths = string.Join(", ", same.Select(e => Path.GetRelativePath(folder, e.Path)));
        catalog.Conflicts.Add(same.Key);
        catalog.Issues.Add("Duplicate model ID " + same.Key + " — " + paths);
      }
      else { var entry = same.Single(); catalog.lookup.Add(entry.ModelId, entry); catalog.Models.Add(entry); }
    // Names compare case-insensitively, with ties broken by ordinal id, so the order is stable.
    catalog.Models.Sort((a, b) =>
    {
      var name = StringComparer.OrdinalIgnoreCase.Compare(a.Info.Name, b.Info.Name);
      return name == 0 ? StringComparer.Ordinal.Compare(a.ModelId, b.ModelId) : name;
    });
    return catalog;
  }
}
