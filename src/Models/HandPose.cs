/*
 * Derives a forward direction and a palm normal for one hand from bone positions. From these it
 * builds, for each finger joint, a bend axis with relaxed and closed angles. If either direction
 * cannot be found, Fingers stays empty.
 */
using System.Numerics;
namespace DravoTix.VRMAvatarMod.Models;

internal sealed class HandPose
{
  internal readonly record struct Bend(
    BoneSlot Slot, Vector3 Axis, float Relaxed, float Closed
  );

  public readonly List<Bend> Fingers = new(15);
  public static float Blend(float current, bool holding, float dt)
    => current + ((holding ? 1 : 0) - current) * (1 - MathF.Exp(-18 * MathF.Max(0, dt)));
  public static (bool dual, bool any) Held(bool single, bool dual) => (dual, single || dual);

  public HandPose(IReadOnlyDictionary<BoneSlot, Vector3> points, bool left)
  {
    var wrist = points[left ? BoneSlot.LeftHand : BoneSlot.RightHand];
    var first = left ? BoneSlot.LeftHandThumb1 : BoneSlot.RightHandThumb1;
    // Assumes three slots per digit starting at the thumb, so digit 2, joint 1 maps to first + 7.
    BoneSlot Bone(int digit, int joint) => (BoneSlot)((byte)first + 3 * digit + joint);

    var forward = Vector3.Zero;
    var firstKnuckle = Vector3.Zero;
    var lastKnuckle = Vector3.Zero;
    var found = 0;
    for (var finger = 1; finger <= 4; finger++)
    {
      if (!points.TryGetValue(Bone(finger, 0), out var near)) continue;
      // firstKnuckle keeps the first knuckle found and lastKnuckle the last, giving a line across
      // the hand.
      if (found++ == 0) firstKnuckle = near;
      lastKnuckle = near;
      forward += near - wrist;
    }
    Forward = Unit(forward);
    if (Forward == Vector3.Zero) return;

    var across = Unit(lastKnuckle - firstKnuckle);
    var orthogonal = Unit(Vector3.Cross(Forward, across));
    // The normal is flipped so it never points up.
    if (orthogonal.Y > 0) orthogonal = -orthogonal;
    if (orthogonal == Vector3.Zero)
      orthogonal = Unit(Vector3.Cross(Vector3.Cross(Forward, Vector3.UnitY), Forward)) * -1f;
    Palm = orthogonal;
    if (Palm == Vector3.Zero) return;

    for (var digit = 0; digit < 5; digit++)
    {
      var direction = Forward;
      for (var depth = 0; depth < 3; depth++)
      {
        var slot = Bone(digit, depth);
        if (!points.TryGetValue(slot, out var from)) continue;
        // The tip joint has no next bone, so it reuses the direction of the previous segment.
        if (depth < 2 && points.TryGetValue(Bone(digit, depth + 1), out var to))
          direction = Unit(to - from);
        var curl = digit == 0 ? depth == 0 ? Palm + 0.5f * across : across + 0.25f * Palm : Palm;
        var axis = Unit(Vector3.Cross(direction, curl));
        if (axis == Vector3.Zero) continue;
        var relaxed = digit == 0 ? 6.0f : (depth == 1 ? 15.0f : 8) + 2.0f * (digit - 1);
        // Angles grow by 2 per finger past the index. The index middle joint goes from 15 to 76,
        // and the little finger's goes from 21 to 82.
        var closed = digit == 0 ? depth == 0 ? 32.0f : 24 : (depth == 1 ? 76.0f : depth == 0 ? 54.0f : 42) + 2.0f * (digit - 1);
        Fingers.Add(new Bend(slot, axis, relaxed, closed));
      }
    }
  }
  public readonly Vector3 Forward, Palm;

  private static Vector3 Unit(Vector3 v)
    => (v.LengthSquared() <= 1e-12f || !float.IsFinite(v.LengthSquared())) ? Vector3.Zero : Vector3.Normalize(v);
}
