/*
 * Clamps a hand's wrist bend and blends its finger joints for an avatar. The constructor reads the
 * skeleton once to store a wrist-local forward direction, a calibration rotation and a relaxed and
 * a closed rotation for each finger bone. Advance updates the shared grip weight, and Apply then
 * uses that weight for both the wrist limit and the finger blend.
 */
using System.Collections.Generic;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;

namespace DravoTix.VRMAvatarMod.Rendering;

internal sealed class AnimatedHand
{
    private readonly Transform wrist;
    private readonly Transform elbow;
    private readonly Vector3 localForward;
    private readonly List<(Transform bone, Quaternion relaxed, Quaternion closed)> fingers = new(15);
    private float weight;

    public Quaternion Calibration { get; } = Quaternion.identity;
    public int Count => fingers.Count;

    public AnimatedHand(Transform body, Dictionary<BoneSlot, Transform> bones,
                        Dictionary<BoneSlot, Matrix4x4> bind, bool left)
    {
        var hand = left ? BoneSlot.LeftHand : BoneSlot.RightHand;
        var arm = left ? BoneSlot.LeftForeArm : BoneSlot.RightForeArm;
        wrist = bones[hand];
        elbow = bones[arm];

        var bodyLocal = new Dictionary<BoneSlot, System.Numerics.Vector3>();
        foreach (var (slot, bone) in bones)
            if (slot == hand || slot >= BoneSlot.LeftHandThumb1)
            {
                var p = body.InverseTransformPoint(bone.position);
                bodyLocal.Add(slot, new System.Numerics.Vector3(p.x, p.y, p.z));
            }

        var pose = new HandPose(bodyLocal, left);
        // Returning here leaves localForward zero, Calibration identity and no fingers, so Apply
        // does nothing.
        if (pose.Forward == System.Numerics.Vector3.Zero || pose.Palm == System.Numerics.Vector3.Zero) return;

        static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
        var anatomicalForward = ToUnity(pose.Forward);
        // Moving the body-space direction into wrist-local space lets it follow the wrist as the
        // wrist rotates.
        localForward = wrist.InverseTransformDirection(body.TransformDirection(anatomicalForward));

        var restArm = bind[arm];
        var restHand = bind[hand];
        // The bind matrices' translation columns give the rest-pose vector from forearm to hand.
        var down = new Vector3(restHand.m03 - restArm.m03, restHand.m13 - restArm.m13,
                               restHand.m23 - restArm.m23);
        // LookRotation is degenerate when down is parallel to up, so Calibration stays identity in
        // that case.
        if (Vector3.Cross(down, Vector3.up).sqrMagnitude > 1e-8f)
            Calibration = Quaternion.LookRotation(down, Vector3.up)
                        * Quaternion.Inverse(Quaternion.LookRotation(anatomicalForward, -ToUnity(pose.Palm)));

        foreach (var bend in pose.Fingers)
        {
            var bone = bones[bend.Slot];
            var axis = bone.InverseTransformDirection(body.TransformDirection(ToUnity(bend.Axis)));
            var rest = bone.localRotation;
            // Each target is the bone's current local rotation turned about the bend axis by the
            // given angle.
            fingers.Add((bone,
                         rest * Quaternion.AngleAxis(bend.Relaxed, axis),
                         rest * Quaternion.AngleAxis(bend.Closed, axis)));
        }
    }

    public float Advance(bool holding)
    {
        // Call this before Apply each frame so Apply sees the current weight.
        weight = HandPose.Blend(weight, holding, Time.deltaTime);
        return weight;
    }

    public void Apply()
    {
        if (localForward.sqrMagnitude > 0f)
        {
            var posedForward = wrist.TransformDirection(localForward);
            var posedDown = wrist.position - elbow.position;
            var bend = Vector3.Angle(posedForward, posedDown);
            // At a weight of 0.5 the limit is 43.5 degrees.
            var limit = Mathf.Lerp(32f, 55f, weight);
            // For a bend of 60 and a limit of 40, a third of the 60-degree correction is applied,
            // leaving exactly 40. The correction is premultiplied, so it acts in world space.
            if (bend > limit)
                wrist.rotation = Quaternion.Slerp(Quaternion.identity,
                                                  Quaternion.FromToRotation(posedForward, posedDown),
                                                  1 - limit / bend) * wrist.rotation;
        }
        foreach (var (bone, relaxed, closed) in fingers)
            bone.localRotation = Quaternion.Slerp(relaxed, closed, weight);
    }
}
