/*
 * Each frame, Prepare checks that the local player is in normal play with its gameplay camera
 * active. It reads F5, Alt-drag and scroll input and works out a camera pose behind or in front of
 * the player, pulled in by a sphere cast. When the pose is usable it returns the player manager's
 * instance ID and arms the render-pipeline callbacks. Begin moves the target camera, shows body
 * meshes and hides first-person meshes, recording every change. End, or the next Prepare, undoes
 * those changes. Renderers and animators are collected once per player, camera and mode, and
 * Suspend drops them and restores the animators' original flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace DravoTix.VRMAvatarMod.Rendering;

// Polls local gameplay state and renders the gameplay camera from a third-person position.
// Camera pose, culling mask and renderer visibility are restored after each rendered frame.
internal sealed class ThirdPersonCamera : IDisposable
{
    readonly List<Renderer> hands = new();
    readonly List<Renderer> body = new();
    /// <summary>
    /// One entry per tracked animator: whether it has the Crouching and MidAir flags, and the flags
    /// it had when tracked, which Suspend writes back.
    /// </summary>
    readonly List<(Animator animator, bool crouch, bool air, Locomotion state)> animators = new();
    /// <summary>
    /// Original enabled, forceRenderingOff and shadow mode of each renderer changed during the
    /// current render; RestoreFrame replays and clears it.
    /// </summary>
    readonly List<(Renderer renderer, bool enabled, bool forced, ShadowCastingMode shadow)> changed = new();
    Il2CppSystem.Action<ScriptableRenderContext, Camera> begin, end;
    Camera target, rendering;
    FPSController orbit;
    float sensitivity, yaw, pitch, distance;
    ViewMode lastMode;
    Vector3 position, savedPosition;
    Quaternion rotation, savedRotation;
    int mask;
    Il2CppStructArray<RaycastHit> hits;
    PlayerManager owner;
    Camera collectedFor;
    Vector3 previousPosition;
    float travel, elapsed;
    Locomotion motion;
    bool loggedWalk, loggedRun, loggedAir, loggedLanding;
    Session session;
    int playerId;
    /// <summary>
    /// Set when Begin or End throws; Begin then does nothing, and the next Prepare rethrows it
    /// wrapped.
    /// </summary>
    Exception renderError;
    /// <summary>
    /// Realtime at which a pending scroll zoom is saved through Changed; 0 means nothing is
    /// pending.
    /// </summary>
    float saveAt;
    bool logged, waiting;

    public int? Prepare(Session current, bool menu)
    {
        // Undo anything End left changed before this frame reads the camera pose or renderer
        // state.
        RestoreFrame();
        if (renderError != null) throw new InvalidOperationException("Camera render callback failed", renderError);
        session = current;
        target = null;
        var camera = current.Prefs.Camera;

        var keyboard = Keyboard.current;
        if (!menu && keyboard != null && keyboard.f5Key.wasPressedThisFrame)
        {
            camera.Cycle();
            Plugin.Logger.LogInfo($"Camera mode: {camera.Mode}");
            current.Changed();
        }
        // A zoom is saved 0.5 s after the last scroll notch, so a burst of scrolling causes one
        // save.
        if (saveAt > 0 && Time.realtimeSinceStartup >= saveAt) { saveAt = 0; current.Changed(); }
        // With no target set, Begin leaves every camera alone this frame.
        if (camera.Mode == ViewMode.First) { waiting = false; Suspend(); return null; }

        var player = ClientPlayer.Instance;
        var man = player ? player.playerMan : null;
        var fps = man ? man.fpsScript : null;
        var camera3D = fps ? fps.playerCamera : null;
        // Third person runs only while the local player holds input authority and plays normally;
        // any menu, cutscene, death, vent, spectator view or locked look falls back to the game's
        // camera.
        var ready = man && fps && camera3D && camera3D.isActiveAndEnabled &&
                    PlayerManager.IsNetworkBehaviourValid(man) && man.HasInputAuthority &&
                    man.thirdPersonMan && man.thirdPersonMan.bodyAnim && fps.isActiveAndEnabled &&
                    !man.dead && !man.downed && !man.paused && !man.customizablesMenuOpen &&
                    !man.lookingAtShelf && !man.lookingAtComputer && !man.startedFinalCutscene &&
                    !man.insideVent && !man.completingDay && !fps.lookAtState && !fps.lockCam &&
                    !(man.spectatingCamera && man.spectatingCamera.activeInHierarchy) &&
                    !(man.interactMan && man.interactMan.holdInteracting);
        if (!ready)
        {
            if (!waiting) Plugin.Logger.LogInfo("Third person suspended until the local gameplay camera is active.");
            waiting = true; Suspend(); return null;
        }
        waiting = false;
        // Meshes and animators are recollected when the player, its camera or the view mode
        // changes; Suspend first restores the old animators.
        if (owner != man || collectedFor != camera3D || lastMode != camera.Mode)
        {
            Suspend(); lastMode = camera.Mode; owner = man; collectedFor = camera3D;
            playerId = man.GetInstanceID();
            CollectMeshes(man, camera3D);
            var manager = man.thirdPersonMan;
            // The body animator gets Crouching only, the legs get Crouching and MidAir, and the
            // arms get MidAir only.
            TrackAnimation(manager.bodyAnim, true, false);
            TrackAnimation(manager.legsAnim, true, true);
            TrackAnimation(manager.armsAnim, false, true);
            previousPosition = man.transform.position;
        }
        UpdateLocomotion(fps, man.transform.position);

        var mouse = Mouse.current;
        if (!menu && mouse != null && keyboard != null &&
            (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed))
        {
            // On the first orbit frame the game's look sensitivity is saved and zeroed, so
            // Alt-drag turns only this camera.
            if (!orbit)
            {
                orbit = fps;
                sensitivity = fps.sensitivityMultiplier;
                fps.sensitivityMultiplier = 0;
            }
            var look = mouse.delta.ReadValue();
            // Mouse delta scales at 0.15 degrees per unit; yaw wraps within ±360 and orbit pitch
            // stays within ±70.
            yaw = (yaw + look.x * 0.15f) % 360f;
            pitch = Mathf.Clamp(pitch - look.y * 0.15f, -70, 70);
        }
        else ReleaseOrbit();
        if (!menu && mouse != null)
        {
            var scroll = mouse.scroll.ReadValue().y;
            if (scroll != 0)
            {
                // Each scroll event moves the distance by 0.2 in its direction, whatever the delta
                // size; scrolling up brings the camera in.
                camera.Distance -= Math.Sign(scroll) * 0.2f;
                saveAt = Time.realtimeSinceStartup + 0.5f;
            }
        }

        var cameraTransform = camera3D.transform;
        var front = camera.Mode == ViewMode.Front;
        var euler = cameraTransform.eulerAngles;
        // DeltaAngle turns the camera's 0..360 pitch into a signed -180..180 angle before
        // CameraSettings.Pitch adjusts it for the mode.
        var adjusted = CameraSettings.Pitch(Mathf.DeltaAngle(0, euler.x), front);
        // Front view adds 180 degrees of yaw so the camera faces the player; the summed pitch is
        // clamped to ±70 again.
        rotation = Quaternion.Euler(
            Mathf.Clamp(adjusted + pitch, -70, 70),
            euler.y + yaw + (front ? 180 : 0), 0);
        var anchor = cameraTransform.position;
        // Shoulder goes sideways and Distance backward in the rotated frame, raised by Height,
        // 0.45 less in front view. Example: Shoulder 0.4, Distance 2, Height 0.2, no rotation
        // gives (0.4, 0.2, -2).
        var offset = rotation * new Vector3(camera.Shoulder, 0, -camera.Distance) +
            Vector3.up * (camera.Height - (front ? 0.45f : 0f));
        var limit = FreeDistance(anchor, offset, man.transform, camera3D);
        // Clearance derives the kept distance from its previous value, this limit and the unscaled
        // frame time.
        distance = CameraSettings.Clearance(distance, limit, Time.unscaledDeltaTime);
        // Below 0.5 the frame is left to the game's camera; only the orbit is released, so
        // collected meshes and animators remain.
        if (distance < 0.5f) { ReleaseOrbit(); return null; }
        // The camera keeps the offset's direction but only the cleared distance, so geometry pulls
        // it in along the same line.
        position = anchor + offset.normalized * distance;
        // Callbacks stay subscribed until Dispose; target decides whether they act.
        if (begin == null) Subscribe();
        target = camera3D;
        return playerId;
    }

    /// <summary>
    /// Returns the offset length, cut to 0.05 before the nearest hit that is not part of the
    /// player.
    /// </summary>
    float FreeDistance(Vector3 from, Vector3 offset, Transform player, Camera camera)
    {
        hits ??= new(32);
        var length = offset.magnitude;
        var near = camera.nearClipPlane *
            Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
        // The radius covers the near plane's corner: half height near·tan(fov/2), times
        // sqrt(1+aspect²), plus 0.04, at least 0.15. Example: near 0.1, fov 60, aspect 16:9 gives
        // 0.0577 × 2.04 + 0.04 ≈ 0.158.
        var radius = Mathf.Max(0.15f, near * Mathf.Sqrt(1 + camera.aspect * camera.aspect) + 0.04f);
        // Mask ~4 leaves out layer 2, Unity's Ignore Raycast layer; triggers are ignored too.
        var count = Physics.SphereCastNonAlloc(from, radius, offset.normalized, hits,
            length, ~4, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped the nearest hit, so it counts as no clearance.
        if (count == hits.Length) return 0;
        for (var index = 0; index < count; index++)
        {
            var hit = hits[index];
            var collider = hit.collider;
            if (!collider || collider.transform.IsChildOf(player)) continue;
            length = Mathf.Min(length, Mathf.Max(0, hit.distance - 0.05f));
        }
        return length;
    }

    /// <summary>
    /// Registers an animator once, capturing its current flags; flags it lacks are stored as false
    /// and never written.
    /// </summary>
    void TrackAnimation(Animator animator, bool hasCrouch, bool hasAir)
    {
        if (!animator || animators.Any(entry => entry.animator == animator)) return;
        animators.Add((animator, hasCrouch, hasAir, new Locomotion(animator.GetBool("Walking"),
            animator.GetBool("Running"),
            hasCrouch && animator.GetBool("Crouching"),
            hasAir && animator.GetBool("MidAir"))));
    }

    static void ApplyMotion(Animator animator, bool hasCrouch, bool hasAir, Locomotion state)
    {
        animator.SetBool("Walking", state.Walking);
        animator.SetBool("Running", state.Running);
        if (hasCrouch) animator.SetBool("Crouching", state.Crouching);
        if (hasAir) animator.SetBool("MidAir", state.MidAir);
    }

    /// <summary>
    /// Only horizontal movement counts toward speed, so jumps and falls do not.
    /// </summary>
    void UpdateLocomotion(FPSController fps, Vector3 position)
    {
        var delta = position - previousPosition;
        previousPosition = position;
        delta.y = 0;
        travel += delta.magnitude;
        elapsed += Time.deltaTime;
        // Speed is averaged over windows of at least 0.08 s. Example: 0.4 m in 0.08 s gives 5 m/s,
        // which FromMovement classifies with the walk and run speeds and crouch state.
        if (elapsed >= 0.08f)
        {
            var speed = travel / elapsed;
            motion = Locomotion.FromMovement(speed, fps.walkSpeed, fps.runSpeed, fps.IsCrouching);
            travel = elapsed = 0;
            if (motion.Walking && !loggedWalk || motion.Running && !loggedRun)
            {
                loggedWalk |= motion.Walking;
                loggedRun |= motion.Running;
                Plugin.Logger.LogInfo($"Local movement: {motion}, speed={speed:F2}, animators={animators.Count}");
            }
        }
        // The sampled state, combined with grounded, is written to every tracked animator each
        // frame, between samples too.
        var frame = motion.ForFrame(fps.grounded);
        foreach (var (animator, hasCrouch, hasAir, _) in animators)
            if (animator) ApplyMotion(animator, hasCrouch, hasAir, frame);
        if (frame.MidAir && !loggedAir) { loggedAir = true; Plugin.Logger.LogInfo("Local movement: entered MidAir"); }
        else if (!frame.MidAir && loggedAir && !loggedLanding) { loggedLanding = true; Plugin.Logger.LogInfo($"Local movement: landed, {frame}"); }
    }

    /// <summary>
    /// Body parts come from the model lists, shirt and named children of the body animator;
    /// first-person parts are mesh and skinned renderers, inactive ones included, under the
    /// gameplay camera, camera holder and held objects, excluding the body hierarchy and parts
    /// already listed.
    /// </summary>
    void CollectMeshes(PlayerManager player, Camera camera)
    {
        var manager = player.thirdPersonMan;
        var root = manager.bodyAnim.transform;
        void AddBody(Renderer part) { if (part && !body.Contains(part)) body.Add(part); }
        void CollectHands(GameObject item)
        {
            // Skipping the player's root keeps the whole player out of the first-person list.
            if (!item || item.transform == player.transform) return;
            foreach (var part in item.GetComponentsInChildren<Renderer>(true))
                if ((part.TryCast<MeshRenderer>() || part.TryCast<SkinnedMeshRenderer>()) &&
                    !part.transform.IsChildOf(root) && !body.Contains(part) && !hands.Contains(part))
                    hands.Add(part);
        }
        if (manager.models != null) foreach (var m in manager.models) AddBody(m);
        if (manager.models_ != null) foreach (var m in manager.models_) AddBody(m);
        AddBody(manager.shirt);
        foreach (var name in new[] { "PlayerJumpsuit", "Player_Shirt", "Head", "Hand.L", "Hand.R" })
        {
            var item = root.Find(name);
            if (item) AddBody(item.GetComponent<SkinnedMeshRenderer>());
        }
        CollectHands(camera.gameObject);
        CollectHands(player.cameraHolder);
        if (player.inventoryMan && player.inventoryMan.holdingObjs != null)
            foreach (var item in player.inventoryMan.holdingObjs) CollectHands(item);
    }

    void Subscribe()
    {
        // Managed delegates are wrapped as Il2Cpp delegates and kept, so Dispose can remove the
        // same instances.
        begin = (Il2CppSystem.Action<ScriptableRenderContext, Camera>)new Action<ScriptableRenderContext, Camera>(Begin);
        end = (Il2CppSystem.Action<ScriptableRenderContext, Camera>)new Action<ScriptableRenderContext, Camera>(End);
        RenderPipelineManager.endCameraRendering += end;
        RenderPipelineManager.beginCameraRendering += begin;
    }

    void Begin(ScriptableRenderContext context, Camera camera)
    {
        try
        {
            // Acts only on the prepared camera, once per render, while a player is collected and
            // no callback has failed.
            if (!target || camera != target || rendering || !owner || renderError != null) return;
            var transform = camera.transform;
            // The local pose is saved and the world pose set; RestoreFrame puts the local pose
            // back.
            savedPosition = transform.localPosition;
            savedRotation = transform.localRotation;
            mask = camera.cullingMask;
            rendering = camera;
            transform.SetPositionAndRotation(position, rotation);

            var view = session.LocalView(playerId);
            var renderMask = mask;
            if (view != null) renderMask |= 1 << view.Layer;
            foreach (var part in body)
            {
                if (!part || !part.gameObject.activeInHierarchy) continue;
                // Parts the bound view replaces are hidden; parts already hidden are left
                // untouched and unrecorded.
                if (view != null && view.Replaces(part))
                {
                    if (part.enabled && !part.forceRenderingOff) Change(part, false);
                    continue;
                }
                // Each shown part's layer joins the mask, so it renders even if the camera's mask
                // excluded that layer.
                renderMask |= 1 << part.gameObject.layer;
                Change(part, true);
            }
            camera.cullingMask = renderMask;
            foreach (var part in hands)
                if (part && part.enabled && part.gameObject.activeInHierarchy) Change(part, false);

            if (!logged)
            {
                logged = true;
                Plugin.Logger.LogInfo($"Third person: {lastMode}, body meshes {body.Count}, first-person meshes {hands.Count}, VRM bound: {view != null}");
            }
        }
        catch (Exception error)
        {
            renderError = error;
            // Restoring at once leaves no moved camera or changed renderer after a failed Begin.
            End(context, camera);
        }
    }

    void Change(Renderer part, bool visible)
    {
        changed.Add((part, part.enabled, part.forceRenderingOff, part.shadowCastingMode));
        part.forceRenderingOff = !visible;
        if (!visible) return;
        if (!part.enabled) part.enabled = true;
        // Shadow-only renderers are switched to draw as well, so the body is seen and not just its
        // shadow.
        if (part.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            part.shadowCastingMode = ShadowCastingMode.On;
    }

    void End(ScriptableRenderContext context, Camera camera)
    {
        try
        {
            // Only the camera Begin changed is restored; other cameras rendering meanwhile are
            // ignored.
            if (camera == rendering) RestoreFrame();
        }
        catch (Exception error)
        {
            renderError = error;
        }
    }

    /// <summary>
    /// Runs from End and at the start of Prepare, so changes are undone even if End did not fire;
    /// destroyed renderers are skipped.
    /// </summary>
    void RestoreFrame()
    {
        if (rendering)
        {
            var transform = rendering.transform;
            transform.localPosition = savedPosition;
            transform.localRotation = savedRotation;
            rendering.cullingMask = mask;
        }
        rendering = null;
        foreach (var item in changed)
        {
            if (!item.renderer) continue;
            item.renderer.enabled = item.enabled;
            item.renderer.forceRenderingOff = item.forced;
            item.renderer.shadowCastingMode = item.shadow;
        }
        changed.Clear();
    }

    void ReleaseOrbit()
    {
        // Restored only if still zero, so a value the game set meanwhile is kept.
        if (orbit && orbit.sensitivityMultiplier == 0) orbit.sensitivityMultiplier = sensitivity;
        orbit = null;
        // Clearing the offsets snaps the camera back to the view direction when Alt is released.
        yaw = pitch = 0;
    }

    /// <summary>
    /// Returns animators to their flags from when they were tracked and drops all collected state;
    /// distance restarts from 0 on the next activation.
    /// </summary>
    void Suspend()
    {
        ReleaseOrbit();
        foreach (var (animator, hasCrouch, hasAir, state) in animators)
            if (animator) ApplyMotion(animator, hasCrouch, hasAir, state);
        animators.Clear();
        travel = elapsed = 0;
        motion = default;
        owner = null;
        collectedFor = null;
        body.Clear();
        hands.Clear();
        distance = 0;
        logged = false;
    }

    /// <summary>
    /// target is cleared first so no Begin acts during teardown; the finally block suspends and
    /// unsubscribes even if restoring throws.
    /// </summary>
    public void Dispose()
    {
        target = null;
        try { RestoreFrame(); } finally
        {
            Suspend();
            if (begin != null) RenderPipelineManager.beginCameraRendering -= begin;
            if (end != null) RenderPipelineManager.endCameraRendering -= end;
            begin = end = null;
        }
    }
}
