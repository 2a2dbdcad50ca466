/*
 * Reads the avatar.json beside a VRM file and returns its id, or null when there is none. It
 * throws InvalidDataException if the file is a reparse point, larger than 64 KiB, or malformed. It
 * also throws if the id fails IsModelId, or if the folder's VRM files do not fit the model field.
 */
using System.Text.Json;

namespace DravoTix.VRMAvatarMod.Models;

// avatar.json: stable model id; "model" optional when the folder has one VRM.
internal static class PackageId
{
  public static string Read(string model)
  {
    var directory = Path.GetDirectoryName(Path.GetFullPath(model));
    var file = new FileInfo(Path.Combine(directory, "avatar.json"));
    if (!file.Exists) return null;
    if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length > 65536)
      throw new InvalidDataException("avatar.json must be a small local file");
    using var source = file.OpenRead();
    // Nesting deeper than 8 levels fails the parse.
    using var json = JsonDocument.Parse(source, new JsonDocumentOptions { MaxDepth = 8 });
    var root = json.RootElement;
    if (root.ValueKind != JsonValueKind.Object ||
      !root.TryGetProperty("id", out var idValue) || idValue.ValueKind != JsonValueKind.String ||
      !ModelChecks.IsModelId(idValue.GetString()))
      throw new InvalidDataException("Invalid avatar.json id. Example: studio.name");
    if (root.TryGetProperty("model", out var modelValue))
    {
      if (modelValue.ValueKind != JsonValueKind.String || modelValue.GetString() != Path.GetFileName(model))
        throw new InvalidDataException("avatar.json model must match the VRM filename in the same folder");
    }
    else if (Directory.EnumerateFiles(directory, "*.vrm").Take(2).Count() != 1)
      throw new InvalidDataException("Use one VRM file per avatar.json directory");
    return idValue.GetString();
  }
}
