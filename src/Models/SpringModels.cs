/*
 * Defines runtime humanoid bone slots, skin weights and a spring-bone simulation for hair and
 * cloth. A SpringRig bundles capsule colliders and segments, which refer to nodes and colliders by
 * index. SpringSolver.Step advances one segment's tail with inertia, stiffness and gravity. It
 * then projects the tail back to a fixed distance from the head and pushes it out of each listed
 * obstacle, re-projecting after every push.
 */
using System.Numerics;

namespace DravoTix.VRMAvatarMod.Models;

/// <summary>Runtime humanoid bone, distinct from the VRM authoring bone.</summary>
public enum BoneSlot : byte
{
    None, Hips, Spine, Chest, Neck, Head,
    LeftShoulder, LeftArm, LeftForeArm, LeftHand,
    RightShoulder, RightArm, RightForeArm, RightHand,
    LeftUpLeg, LeftLeg, LeftFoot, LeftToes,
    RightUpLeg, RightLeg, RightFoot, RightToes,
    UpperChest,
    LeftHandThumb1, LeftHandThumb2, LeftHandThumb3,
    LeftHandIndex1, LeftHandIndex2, LeftHandIndex3,
    LeftHandMiddle1, LeftHandMiddle2, LeftHandMiddle3,
    LeftHandRing1, LeftHandRing2, LeftHandRing3,
    LeftHandPinky1, LeftHandPinky2, LeftHandPinky3,
    RightHandThumb1, RightHandThumb2, RightHandThumb3,
    RightHandIndex1, RightHandIndex2, RightHandIndex3,
    RightHandMiddle1, RightHandMiddle2, RightHandMiddle3,
    RightHandRing1, RightHandRing2, RightHandRing3,
    RightHandPinky1, RightHandPinky2, RightHandPinky3,
}

/// <summary>A bounded bone binding used by validated skinning.</summary>
public struct Influence
{
    public float Weight;
    public int Index;
}

internal readonly record struct SpringCollider(int Node, Vector3 Offset, Vector3 Tail, float Radius);
/// <summary>
/// Colliders holds indices into the obstacles array passed to Step.
/// </summary>
internal readonly record struct SpringSegment(int Head, int Tail, int Center, float Radius, float Stiffness, float Drag, Vector3 Gravity, int[] Colliders);
internal sealed class SpringRig
{
    public readonly SpringCollider[] Colliders;
    public readonly SpringSegment[] Segments;
    public readonly int Chains;

    public SpringRig(SpringCollider[] colliders, SpringSegment[] segments, int chains)
    {
        Colliders = colliders;
        Segments = segments;
        Chains = chains;
    }
}
internal readonly record struct SpringObstacle(Vector3 A, Vector3 B, float Radius)
{
    /// <summary>
    /// Clamps the projection onto segment A–B to find the nearest axis point. A point inside Radius
    /// plus jointRadius is moved onto the capsule surface. Example: A (0,0,0), B (0,2,0), Radius
    /// 0.5, jointRadius 0.1, point (0.2,1,0): nearest is (0,1,0), distance 0.2 is under 0.6, result
    /// (0.6,1,0).
    /// </summary>
    public Vector3 Push(Vector3 point, float jointRadius, Vector3 normal)
    {
        Vector3 delta = B - A;
        float length = delta.LengthSquared();
        // A near-zero-length segment acts as a sphere at A.
        Vector3 nearest = length < 1e-12f ? A : A + delta * Math.Clamp(Vector3.Dot(point - A, delta) / length, 0, 1);
        Vector3 away = point - nearest;
        float distanceSquared = away.LengthSquared();
        float limit = Radius + jointRadius;
        return distanceSquared >= limit * limit
            ? point
            : nearest + limit * (distanceSquared < 1e-12f ? normal : away / MathF.Sqrt(distanceSquared));
    }
}

internal static class SpringSolver
{
    static Vector3 Direction(Vector3 delta, Vector3 rest)
    {
        float lengthSquared = delta.LengthSquared();
        // Falls back to the rest direction for a zero-length or non-finite delta, so NaN or
        // infinity never reaches the tail.
        return lengthSquared > 1e-12f && float.IsFinite(lengthSquared) ? delta / MathF.Sqrt(lengthSquared) : rest;
    }

    public static Vector3 Step(in SpringSegment segment, Vector3 head, Vector3 rest, float length,
        Vector3 previous, Vector3 current, float seconds, float lastSeconds, float scale, SpringObstacle[] obstacles)
    {
        // Scales carried-over motion by the frame-time ratio. Example: Drag 0.4, seconds 0.02,
        // lastSeconds 0.01 gives 0.6 × 2 = 1.2.
        float velocity = (1 - segment.Drag) * seconds / lastSeconds;
        Vector3 next = current + (current - previous) * velocity + (rest * segment.Stiffness + segment.Gravity) * (seconds * scale);
        // Keeps the tail exactly length away from the head.
        next = head + Direction(next - head, rest) * length;
        foreach (int index in segment.Colliders)
        {
            Vector3 pushed = obstacles[index].Push(next, segment.Radius * scale, rest);
            // Re-projecting restores the bone length; later colliders see the earlier pushed
            // result, so their order matters.
            if (pushed != next) next = head + Direction(pushed - head, rest) * length;
        }
        return next;
    }
}
