/*
 * Builds an avatar rig under the game's third-person body and drives it each frame from the game
 * skeleton. The constructor matches avatar bone slots to the player's skin bones by name and reads
 * the body's bind pose. It then scales the avatar so its hips match the game's and precomputes
 * per-bone rest rotations, arm clearance, and reach and leg solvers. Animate copies bone rotations
 * and the hip position, then pushes the arms outward and solves hand reach, finger poses, legs and
 * spring bones in that order. On first show it hides the remembered body renderers, which Restore
 * and Dispose put back from the stored flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DravoTix.VRMAvatarMod.Rendering;

internal sealed class AvatarView : IDisposable
{
    private readonly GameObject anchor;
    /// <summary>
    /// Each renderer hidden while shown, with the forceRenderingOff value that Restore puts back;
    /// replaced holds their instance IDs so a renderer is stored only once.
    /// </summary>
    private readonly List<(Renderer part, bool forced)> original = new List<(Renderer, bool)>();
    private readonly HashSet<int> replaced = new HashSet<int>();
    /// <summary>
    /// Per linked bone: the game bone, the avatar bone and an offset such that avatar = driven *
    /// rest, which gives the avatar its captured orientation when the game bone is at bind pose.
    /// </summary>
    private readonly List<(Transform driven, Transform avatar, Quaternion rest)> links = new List<(Transform, Transform, Quaternion)>();
    private readonly List<Arm> arms = new List<Arm>();
    private readonly List<Limb> legs = new List<Limb>();
    private readonly SkinnedMeshRenderer source;
    private readonly Limb leftReach, rightReach;
    private readonly AnimatedHand leftHand, rightHand;
    private readonly SpringPlayer springs;
    private readonly Animator armAnimator;
    private readonly Transform sourceHip, avatarHip, sourceThigh, avatarThigh;
    private Vector3 sampleOrigin;
    private Quaternion initialSource, initialAvatar;
    private float sourceSwing, avatarSwing;
    /// <summary>
    /// sampling, reported and the sample fields serve only the one-off movement log in
    /// CheckMovement.
    /// </summary>
    private bool sampling, reported;
    private bool hiding;

    public string ModelId { get; }

    /// <summary>
    /// Unity's bool conversion is false for destroyed objects, so this turns false once any of
    /// these is destroyed.
    /// </summary>
    public bool Alive => anchor && source && sourceHip && avatarHip;

    public AvatarView(ThirdPersonManager owner, ModelAssets model, string modelId)
    {
        ModelId = modelId;
        var body = owner.bodyAnim.transform;
        var suit = body.Find("PlayerJumpsuit");
        if (!suit) throw new InvalidDataException("Missing PlayerJumpsuit on the third-person model");
        source = suit.GetComponent<SkinnedMeshRenderer>();
        if (!source || !source.sharedMesh) throw new InvalidDataException("No skinned player body");

        anchor = new GameObject("DravoTix-VRMAvatarMod");
        // Kept inactive until the first Animate that shows it, so the avatar is not drawn while it
        // is still being set up.
        anchor.SetActive(false);
        try
        {
            anchor.transform.SetParent(body, false);
            var (nodes, target) = model.Instantiate(anchor.transform, suit.gameObject.layer);

            var sourceBones = source.bones;
            var bind = ReadBindPose(source.sharedMesh, sourceBones.Length);
            var names = new Dictionary<string, (Transform Bone, Matrix4x4 Bind)>();
            // Each entry maps a skin bone name to its bind-pose transform in body space: the
            // inverse bind matrix gives bone to mesh, and the suit-to-body matrix carries that
            // into body space.
            var bodyFromSource = body.worldToLocalMatrix * suit.localToWorldMatrix;
            for (var i = 0; i < sourceBones.Length; i++)
                if (sourceBones[i]) names[sourceBones[i].name] = (sourceBones[i], bodyFromSource * bind[i].inverse);

            var bindPose = new Dictionary<BoneSlot, Matrix4x4>();
            var driven = new Dictionary<BoneSlot, Transform>();
            foreach (var slot in target.Keys)
            {
                // Finger slots are not matched to skin bones.
                if (slot >= BoneSlot.LeftHandThumb1) continue;
                // Chest takes Spine1 only when the avatar also has an UpperChest, which then takes
                // Spine2; otherwise Chest takes Spine2.
                var name = "mixamorig:" + slot switch
                {
                    BoneSlot.Chest => target.ContainsKey(BoneSlot.UpperChest) ? "Spine1" : "Spine2",
                    BoneSlot.UpperChest => "Spine2",
                    BoneSlot.LeftToes => "LeftToeBase",
                    BoneSlot.RightToes => "RightToeBase",
                    _ => slot.ToString(),
                };
                if (!names.TryGetValue(name, out var pair))
                    throw new InvalidDataException("Missing source bone " + name);
                bindPose.Add(slot, pair.Bind);
                driven.Add(slot, pair.Bone);
            }

            sourceHip = driven[BoneSlot.Hips];
            avatarHip = target[BoneSlot.Hips];
            sourceThigh = driven[BoneSlot.LeftUpLeg];
            avatarThigh = target[BoneSlot.LeftUpLeg];

            // The game's bind hip height in body space divided by the avatar's unscaled hip height
            // gives the scale, e.g. 1.0 over 0.8 gives 1.25. The hip is measured from the body
            // origin, so a root off the ground skews it, and a zero, negative, infinite or NaN
            // result is rejected.
            var hip = body.InverseTransformPoint(avatarHip.position).y;
            var scale = bindPose[BoneSlot.Hips].m13 / hip;
            if (!(scale > 0f) || !float.IsFinite(scale)) throw new InvalidDataException("Place the root at ground level");
            anchor.transform.localScale = Vector3.one * scale;

            if (model.Springs is { Segments.Length: > 0 } spring)
                springs = new SpringPlayer(spring, nodes, Mathf.Abs(anchor.transform.lossyScale.x));

            // aim maps each arm and leg bone to its child for the rest alignment below, and each
            // leg chain also gets a Limb whose goal is the game's foot bone.
            var aim = new Dictionary<BoneSlot, BoneSlot>();
            void Chain(BoneSlot a, BoneSlot b, BoneSlot c)
            {
                aim.Add(a, b); aim.Add(b, c);
                if (c is BoneSlot.LeftFoot or BoneSlot.RightFoot)
                    legs.Add(new Limb(target[a], target[b], target[c], driven[c]));
            }
            Chain(BoneSlot.LeftArm, BoneSlot.LeftForeArm, BoneSlot.LeftHand);
            Chain(BoneSlot.RightArm, BoneSlot.RightForeArm, BoneSlot.RightHand);
            Chain(BoneSlot.LeftUpLeg, BoneSlot.LeftLeg, BoneSlot.LeftFoot);
            Chain(BoneSlot.RightUpLeg, BoneSlot.RightLeg, BoneSlot.RightFoot);

            armAnimator = owner.armsAnim;
            leftHand = new AnimatedHand(body, target, bindPose, true);
            rightHand = new AnimatedHand(body, target, bindPose, false);
            Plugin.Logger.LogInfo($"Procedural finger joints: left={leftHand.Count}, right={rightHand.Count}");
            // These pull each avatar hand toward the game's hand bone, weighted by the hand
            // animation in Animate.
            leftReach = new Limb(target[BoneSlot.LeftArm], target[BoneSlot.LeftForeArm], target[BoneSlot.LeftHand], driven[BoneSlot.LeftHand]);
            rightReach = new Limb(target[BoneSlot.RightArm], target[BoneSlot.RightForeArm], target[BoneSlot.RightHand], driven[BoneSlot.RightHand]);
            var left = target[BoneSlot.LeftArm];
            var right = target[BoneSlot.RightArm];
            // Clearance is half the amount by which the scaled avatar's shoulders sit closer
            // together than the game's: 0.36 bind minus 0.30 live gives 0.03, while a wider avatar
            // gives 0 and no Arm guards.
            var bindClear = bindPose[BoneSlot.RightArm].m03 - bindPose[BoneSlot.LeftArm].m03;
            var liveClear = body.InverseTransformPoint(right.position).x - body.InverseTransformPoint(left.position).x;
            var clearance = Mathf.Max(0f, (bindClear - liveClear) * 0.5f);

            void Guard(BoneSlot a, BoneSlot b, BoneSlot c, Transform other)
            {
                // span is the upper arm length, and the push limit is 1.25 × clearance / span
                // capped at 0.46, so 0.03 over 0.25 gives 0.15.
                var span = (body.InverseTransformPoint(target[a].position) - body.InverseTransformPoint(target[b].position)).magnitude;
                if (span > 1e-4f && clearance > 0f)
                    arms.Add(new Arm(target[a], target[b], target[c], other, avatarHip, Mathf.Min(0.46f, 1.25f * clearance / span)));
            }
            Guard(BoneSlot.LeftArm, BoneSlot.LeftForeArm, BoneSlot.LeftHand, right);
            Guard(BoneSlot.RightArm, BoneSlot.RightForeArm, BoneSlot.RightHand, left);

            // nodes and model.Parts share indices; parts whose slot has no game bone get no
            // link.
            for (var i = 0; i < nodes.Length; i++)
            {
                var slot = model.Parts[i].BoneSlot;
                if (!driven.ContainsKey(slot)) continue;
                var avatarTransform = nodes[i];
                // The rest rotation starts from the avatar bone's current orientation in body
                // space. Hand bones first get their hand's calibration, and chain bones are turned
                // so the direction to their child matches the game's bind direction between the
                // same bones. Dividing by the game bone's bind rotation then gives the offset used
                // in Animate.
                var rotation = Quaternion.Inverse(body.rotation) * avatarTransform.rotation;
                if (slot == BoneSlot.LeftHand) rotation = leftHand.Calibration * rotation;
                if (slot == BoneSlot.RightHand) rotation = rightHand.Calibration * rotation;
                if (aim.TryGetValue(slot, out var child))
                {
                    var start = bindPose[slot];
                    var end = bindPose[child];
                    var bindAim = new Vector3(end.m03 - start.m03, end.m13 - start.m13, end.m23 - start.m23);
                    rotation = Quaternion.FromToRotation(body.InverseTransformDirection(target[child].position - avatarTransform.position), bindAim) * rotation;
                }
                links.Add((driven[slot], avatarTransform, Quaternion.Inverse(bindPose[slot].rotation) * rotation));
            }

            // Body parts hidden while the avatar shows; Remember skips null renderers and
            // duplicates.
            foreach (var name in new[] { "PlayerJumpsuit", "Player_Shirt", "Head", "Hand.L", "Hand.R" })
            {
                var child = body.Find(name);
                if (child) Remember(child.GetComponent<SkinnedMeshRenderer>());
            }
            var hats = owner.hatObjs;
            Remember(owner.shirt);
            if (hats != null) foreach (var hat in hats) if (hat) foreach (var renderer in hat.GetComponentsInChildren<Renderer>(true)) Remember(renderer);
        }
        catch
        {
            // Dispose here destroys the partly built anchor; hiding is still false, so no renderer
            // state is touched.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the bind poses through Unity's internal mesh calls and copies them into a managed
    /// array. The count must equal the skin's bone count so the indices line up with source.bones.
    /// </summary>
    private static unsafe Matrix4x4[] ReadBindPose(Mesh mesh, int expected)
    {
        var ptr = mesh.GetCachedPtr();
        var count = Mesh.get_bindposeCount_Injected(ptr);
        if (count != expected || count <= 0) throw new InvalidDataException("Player skin has inconsistent bone data");
        var array = Mesh.GetBindposesArray_Injected(ptr);
        if (array == IntPtr.Zero) throw new InvalidDataException("Player mesh has no bind pose");
        return new System.ReadOnlySpan<Matrix4x4>((void*)array, count).ToArray();
    }

    private void Remember(Renderer part)
    {
        if (part && replaced.Add(part.GetInstanceID())) original.Add((part, part.forceRenderingOff));
    }

    public int Layer => source.gameObject.layer;

    public bool Replaces(Renderer part) => replaced.Contains(part.GetInstanceID());

    public void Animate(bool localCamera)
    {
        // The source's forceRenderingOff is ignored while hiding, because hiding sets it on the
        // jumpsuit renderer, which is among the remembered parts.
        var visible = source.enabled && source.gameObject.activeInHierarchy &&
                      (hiding || !source.forceRenderingOff) &&
                      source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
        // When the body isn't drawn, only the local camera keeps the avatar posed; for other views
        // the hidden parts are restored and nothing is animated.
        if (!visible && !localCamera)
        {
            if (hiding) Restore();
            return;
        }

        // Order matters: rotations and the hip position are copied first, then arm clearance,
        // reach and finger poses, then legs, and springs last, each step working on the results of
        // the steps before it.
        foreach (var (driven, avatar, rest) in links) avatar.rotation = driven.rotation * rest;
        avatarHip.position = sourceHip.position;
        foreach (var arm in arms) arm.Adjust();
        var armed = armAnimator && armAnimator.isActiveAndEnabled;
        // The animator's holding flags choose the hand poses, and Advance returns the weight that
        // blends each avatar hand toward the game's hand in Solve.
        var (leftPose, rightPose) = HandPose.Held(armed && armAnimator.GetBool("HoldingSingle"),
                                                  armed && armAnimator.GetBool("HoldingDouble"));
        leftReach.Solve(leftHand.Advance(leftPose));
        rightReach.Solve(rightHand.Advance(rightPose));
        leftHand.Apply();
        rightHand.Apply();
        foreach (var leg in legs) leg.Solve();
        springs?.Animate(avatarHip.position, Time.deltaTime, !hiding);
        if (localCamera && !reported) CheckMovement();
        if (hiding) return;
        // Flags are re-read on each change to hidden, so Restore returns whatever the game set
        // while the avatar was off.
        for (var i = 0; i < original.Count; i++)
            if (original[i].part) original[i] = (original[i].part, original[i].part.forceRenderingOff);
        anchor.SetActive(true);
        hiding = true;
        foreach (var (part, _) in original)
            if (part) part.forceRenderingOff = true;
    }

    /// <summary>
    /// Logs once, for the local view, the largest thigh swing relative to the hips for game and
    /// avatar after the body has moved 2 m from the first sample.
    /// </summary>
    private void CheckMovement()
    {
        var source = Quaternion.Inverse(sourceHip.rotation) * sourceThigh.rotation;
        var avatar = Quaternion.Inverse(avatarHip.rotation) * avatarThigh.rotation;
        var origin = anchor.transform.position;
        if (!sampling)
        {
            sampling = true;
            sampleOrigin = origin;
            initialSource = source;
            initialAvatar = avatar;
            return;
        }
        sourceSwing = Mathf.Max(sourceSwing, Quaternion.Angle(initialSource, source));
        avatarSwing = Mathf.Max(avatarSwing, Quaternion.Angle(initialAvatar, avatar));
        var distance = origin - sampleOrigin;
        // A sqrMagnitude of 4 is a distance of 2 m.
        if (distance.sqrMagnitude < 4f) return;
        reported = true;
        Plugin.Logger.LogInfo($"Local thigh motion over 2m: game={sourceSwing:F1} deg, VRM={avatarSwing:F1} deg");
    }

    private void Restore()
    {
        if (anchor) anchor.SetActive(false);
        foreach (var (part, forced) in original) if (part) part.forceRenderingOff = forced;
        hiding = false;
    }

    /// <summary>
    /// Restore runs before the anchor is destroyed, and the finally block still destroys the anchor
    /// if restoring throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (hiding) Restore();
        }
        finally
        {
            if (anchor) Object.Destroy(anchor);
        }
    }

    /// <summary>
    /// Tilts an upper arm outward when it hangs toward the body, keeping it clear of a torso
    /// narrower than the game's.
    /// </summary>
    private readonly struct Arm
    {
        private readonly Transform shoulder, elbow, wrist, opposite, hip;
        private readonly float clearance;

        public Arm(Transform shoulder, Transform elbow, Transform wrist, Transform opposite, Transform hip, float clearance)
        {
            this.shoulder = shoulder; this.elbow = elbow; this.wrist = wrist;
            this.opposite = opposite; this.hip = hip; this.clearance = clearance;
        }

        public void Adjust()
        {
            // side points outward from the other shoulder through this one, and inward points from
            // the shoulders' midpoint toward the hips. For an arm hanging straight down, upper and
            // lower both lie along inward and upper is square to side, so weight is about 1 and
            // push is min(clearance, 0.58). With a clearance of 0.15 that tilts the arm about 8.5
            // degrees outward, while a raised or spread arm gets little or no push.
            var between = shoulder.position - opposite.position;
            var side = between.normalized;
            var inward = (hip.position - (shoulder.position + opposite.position) * 0.5f).normalized;
            var upper = (elbow.position - shoulder.position).normalized;
            var lower = (wrist.position - elbow.position).normalized;
            var raised = Mathf.Clamp01(Vector3.Dot(upper, inward));
            var weight = raised * raised * Mathf.Clamp01(Vector3.Dot(lower, inward));
            var push = Mathf.Min(clearance, Mathf.Max(0f, 0.58f - Vector3.Dot(upper, side))) * weight;
            if (push <= 1e-4f) return;
            // The wrist's world rotation is kept so the hand does not swing with the shoulder.
            var wristRotation = wrist.rotation;
            shoulder.rotation = Quaternion.FromToRotation(upper, upper + side * push) * shoulder.rotation;
            wrist.rotation = wristRotation;
        }
    }

    /// <summary>
    /// Two-bone solver that bends start and middle so end reaches a blend of its own position and
    /// goal, keeping the bend plane it already has.
    /// </summary>
    private readonly struct Limb
    {
        private readonly Transform start, middle, end, goal;
        public Limb(Transform start, Transform middle, Transform end, Transform goal)
        { this.start = start; this.middle = middle; this.end = end; this.goal = goal; }
        public void Solve(float weight = 1f)
        {
            if (weight < 0.001f) return;
            var origin = start.position;
            var up = middle.position - origin;
            var down = end.position - middle.position;
            // A weight of 0 keeps the current end position, and 1 reaches fully for goal.
            var target = Vector3.Lerp(end.position, goal.position, weight) - origin;
            var reach = target.magnitude;
            var upLength = up.magnitude;
            var downLength = down.magnitude;
            if (reach < 1e-4f || upLength < 1e-4f || downLength < 1e-4f) return;
            var direction = target / reach;
            // The reach is clamped to what the two bones can span, with the lower bound just above
            // their difference so the triangle never collapses.
            var distance = Mathf.Clamp(reach, Mathf.Abs(upLength - downLength) + 1e-5f, upLength + downLength);
            // side is the part of the upper bone at right angles to the target direction, so the
            // joint keeps bending the way it already points.
            var side = up - Vector3.Dot(up, direction) * direction;
            var endRotation = end.rotation;
            // With no bend to keep, the straight chain is just turned toward the target.
            if (side.sqrMagnitude > 1e-8f)
            {
                // The law of cosines gives how far along direction the middle joint lies: an upper
                // bone of 0.3, a lower bone of 0.25 and a distance of 0.4 give 0.234, with the
                // joint 0.187 off the line.
                var projected = (distance * distance + upLength * upLength - downLength * downLength) / (2f * distance);
                var pole = direction * projected + side.normalized * Mathf.Sqrt(Mathf.Max(0f, upLength * upLength - projected * projected));
                start.rotation = Quaternion.FromToRotation(up, pole) * start.rotation;
                middle.rotation = Quaternion.FromToRotation(end.position - middle.position, origin + direction * distance - middle.position) * middle.rotation;
            }
            else start.rotation = Quaternion.FromToRotation(end.position - origin, direction) * start.rotation;
            end.rotation = endRotation;
        }
    }
}
