/*
 * Plain data classes describe a parsed avatar: details, node hierarchy, textures, materials and
 * skinned mesh groups. ModelChecks validates ids and every cross-reference between them. Each
 * check throws InvalidDataException with its message at the first failure.
 */
using System.IO;
using System.Text.Json;

namespace DravoTix.VRMAvatarMod.Models;
public sealed class Details
{
  public string
    Id = "",
    Name = "",
    Author = "",
    Version = "",
    Description = "";
  /// <summary>
  /// ValidateMeshes recomputes both counts from the geometry and requires an exact match.
  /// </summary>
  public int Triangles, Draws;
  public Map Portrait;
}
public sealed class Part
{
  public int Parent;
  public BoneSlot BoneSlot;
  /// <summary>
  /// ValidateRig requires ten finite values: elements 3 to 6 must have unit length and elements 7
  /// to 9 must be nonzero.
  /// </summary>
  public float[] Pose;
}
public sealed class Map
{
  public int Width, Height;
  public byte[] Encoded;
}
public sealed class Finish
{
  public int Texture;
  public SurfaceMode Mode;
  public bool DoubleSided;
  public float Cutoff;
  public float[] Color, TilingOffset;
}
public sealed class Section { public int Material; public int[] Triangles; }
public sealed class Group
{
  public int Node;
  public int[] Bones;
  public float[] InverseBind, Vertices, Normals, UV;
  /// <summary>
  /// For each vertex, the number of consecutive Weights entries it uses.
  /// </summary>
  public byte[] Counts;
  public Influence[] Weights;
  public Section[] Sections;
}
public sealed class Model
{
  public Details Info = new();
  public Part[] Nodes;
  internal SpringRig Springs;
  public Map[] Maps;
  public Finish[] Materials;
  public Group[] Groups;
}
public static class ModelChecks
{
  /// <summary>
  /// Each of these fifteen slots must be assigned to some node.
  /// </summary>
  public static readonly BoneSlot[] Required = new[]
  {
    BoneSlot.Hips, BoneSlot.Spine, BoneSlot.Head,
    BoneSlot.LeftArm, BoneSlot.LeftForeArm, BoneSlot.LeftHand,
    BoneSlot.RightArm, BoneSlot.RightForeArm, BoneSlot.RightHand,
    BoneSlot.LeftUpLeg, BoneSlot.LeftLeg, BoneSlot.LeftFoot,
    BoneSlot.RightUpLeg, BoneSlot.RightLeg, BoneSlot.RightFoot,};
  private static void Check(bool condition, string message)
  {
    if (!condition) throw new InvalidDataException(message);
  }
  private static void Finite(float[] values, long length)
  {
    // The length must match exactly before any value is checked.
    Check(values.Length == length, "Invalid channel size");
    foreach (var value in values)
      Check(!float.IsNaN(value) && !float.IsInfinity(value), "Non-finite value");
  }
  // Lowercase dotted segments, hyphens not at segment boundaries, ≤96 chars (avatar.json too).
  public static bool IsModelId(string id)
  {
    if (id == null || id.Length < 3 || id.Length > 96) return false;
    var sawDot = false;
    // Starting previous at a dot rejects a leading dot or hyphen. Thus a.b passes, while a..b,
    // a-.b and a.-b fail.
    var previous = '.';
    foreach (var ch in id)
    {
      if (ch == '.')
      {
        if (previous is '.' or '-') return false;
        sawDot = true;
      }
      else if (ch == '-')
      {
        if (previous == '.') return false;
      }
      else if (ch is (< 'a' or > 'z') and (< '0' or > '9')) return false;
      previous = ch;
    }
    // A string with no dot, such as abc, fails, as does one ending in a dot or hyphen.
    return sawDot && previous != '.' && previous != '-';
  }
  public static void ValidateDetails(Details info)
  {
    Check(IsModelId(info.Id), "Use a model ID such as studio.name with lowercase letters, digits, dots and internal hyphens (up to 96 characters).");
    Check(!string.IsNullOrWhiteSpace(info.Name), "Model name is required");
    Check(info.Draws > 0 && info.Triangles > 0, "No visible triangles");
  }
  public static void Validate(Model model)
  {
    ValidateDetails(model.Info);
    // ValidateMeshes indexes Nodes, so the rig is checked first.
    ValidateRig(model.Nodes);
    ValidateMeshes(model);
  }
  public static void ValidateRig(Part[] nodes)
  {
    var assigned = new HashSet<BoneSlot>();
    for (var node = 0; node < nodes.Length; node++)
    {
      var part = nodes[node];
      // Every parent comes before its child, which makes node 0 the only root.
      Check(node == 0 ? part.Parent == -1 : part.Parent >= 0 && part.Parent < node,
        "Invalid hierarchy");
      // None may repeat; any other slot may appear at most once.
      Check(Enum.IsDefined(part.BoneSlot) && (part.BoneSlot == BoneSlot.None || assigned.Add(part.BoneSlot)),
        "Invalid or repeated BoneSlot");
      Finite(part.Pose, 10L);
      var length = 0f;
      for (var axis = 3; axis < 7; axis++) length += part.Pose[axis] * part.Pose[axis];
      // The squared length must lie within 0.002 of 1.
      Check(MathF.Abs(length - 1) < 0.002f, "Invalid rotation");
      for (var axis = 7; axis < 10; axis++) Check(part.Pose[axis] != 0, "Zero scale");
    }
    foreach (var slot in Required) Check(assigned.Contains(slot), "Missing BoneSlot " + slot);
  }
  private static void ValidateMeshes(Model model)
  {
    foreach (var map in model.Maps)
      Check(map.Width > 0 && map.Height > 0 && map.Encoded.Length != 0, "Invalid texture");
    foreach (var material in model.Materials)
    {
      // Besides a valid map index, -1 is accepted.
      Check(material.Texture >= -1 && material.Texture < model.Maps.Length, "Invalid material");
      Check(material.Mode <= SurfaceMode.Transparent && material.Cutoff is >= 0 and <= 1, "Invalid alpha");
      Finite(material.Color, 4L);
      Finite(material.TilingOffset, 4L);
    }
    long triangles = 0, draws = 0;
    foreach (var group in model.Groups)
    {
      // Any remainder makes the Finite length check fail: 10 floats give 3 vertices, and 9 is
      // expected.
      var vertexCount = group.Vertices.Length / 3;
      Check(vertexCount > 0 && group.Node >= 0 && group.Node < model.Nodes.Length,
        "Invalid mesh node");
      Finite(group.Vertices, vertexCount * 3L);
      Finite(group.Normals, vertexCount * 3L);
      Finite(group.UV, vertexCount * 2L);
      Finite(group.InverseBind, group.Bones.Length * 16L);
      foreach (var node in group.Bones)
        Check(node >= 0 && node < model.Nodes.Length, "Bad skin index");
      // A group with no bones must have no counts; otherwise there is one count per vertex.
      Check(group.Counts.Length == (group.Bones.Length == 0 ? 0 : vertexCount), "Invalid per-vertex counts");
      var used = 0;
      foreach (var count in group.Counts)
      {
        // Counts consume Weights in order: counts 2 and 1 need three influences, 0 to 1 for the
        // first vertex and 2 for the second.
        Check(count != 0 && count <= group.Weights.Length - used, "Missing vertex weights");
        var total = 0f;
        for (var i = 0; i < count; i++)
        {
          var influence = group.Weights[used++];
          Check(influence.Index >= 0 && influence.Index < group.Bones.Length &&
            influence.Weight is >= 0 and <= 1, "Invalid skin influence");
          total += influence.Weight;
        }
        Check(MathF.Abs(total - 1) < 1E-2f, "Non-normalized skin weights");
      }
      // Influences left over after the last vertex are rejected.
      Check(used == group.Weights.Length, "Unexpected skin influences");
      Check(group.Sections.Length != 0, "Mesh has no draw calls");
      foreach (var section in group.Sections)
      {
        Check(section.Material >= 0 && section.Material < model.Materials.Length, "Missing material");
        Check(section.Triangles.Length % 3 == 0, "Invalid triangle count");
        foreach (var index in section.Triangles)
          Check(index >= 0 && index < vertexCount, "Vertex out of range");
        triangles += section.Triangles.Length / 3;
        draws++;
      }
    }
    Check(triangles == model.Info.Triangles && draws == model.Info.Draws,
      "Model stats do not match geometry");
  }
}
