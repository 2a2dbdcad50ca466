/*
 * Builds Unity assets for a decoded avatar model and animates its spring-bone segments.
 * ModelAssets turns the model's images and finishes into textures and URP Lit materials,
 * registering each in an ownership list that Dispose destroys in reverse, and pairs each mesh
 * group with its section materials. Instantiate then creates one Transform per part and attaches
 * skinned or plain renderers. SpringPlayer reads each segment's rest rotation, direction and
 * length from those transforms; each frame it places collider shapes in world space and advances
 * segment tips through SpringSolver.Step, turning each head toward its new tip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;

namespace DravoTix.VRMAvatarMod.Rendering;

/// <summary>Loads decoded VRM resources on the main thread and owns every resulting Unity asset.</summary>
internal sealed partial class ModelAssets : IDisposable {
	public readonly Part[] Parts;
	public readonly SpringRig Springs;
	private readonly List<UnityEngine.Object> owned = new();
	/// <summary>
	/// Per mesh group: the part index it attaches to, the part indices of its bones, its mesh, and
	/// one material per section, looked up by each section's material index.
	/// </summary>
	private readonly List<(int Node, int[] Bones, Mesh Mesh, Material[] Materials)> groups = new();

	public ModelAssets(Model data) {
		Parts = data.Nodes;
		Springs = data.Springs;
		try {
			// The texture array keeps the map order, so a finish's Texture index selects the
			// matching texture.
			var textures = data.Maps.Select(map => Own(MakeTexture(map))).ToArray();
			var materials = data.Materials.Select(m => MakeMaterial(m, textures)).ToArray();
			foreach (var group in data.Groups) {
				var mesh = MakeMesh(group);
				groups.Add((group.Node, group.Bones, mesh, group.Sections.Select(section => materials[section.Material]).ToArray()));
			}
		} catch {
			// Any failure destroys the assets already registered before rethrowing, so a partly
			// built model is torn down.
			Dispose();
			throw;
		}
	}

	private T Own<T>(T resource) where T : UnityEngine.Object {
		owned.Add(resource);
		return resource;
	}

	/// <summary>Decodes an embedded image. Images larger than the GPU allows, or whose decoded size differs from the declared one, are rejected.</summary>
	public static unsafe Texture2D MakeTexture(Map map) {
		// Checked before any texture is allocated, so an oversized image is rejected without
		// decoding.
		if (map.Width > SystemInfo.maxTextureSize || map.Height > SystemInfo.maxTextureSize) {
			throw new InvalidDataException("Texture exceeds this GPU's maximum size");
		}
		// The 2x2 size is a placeholder; loading the image replaces both size and contents.
		var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
		try {
			fixed (byte* encoded = map.Encoded) {
				var bytes = new UnityEngine.Bindings.ManagedSpanWrapper(encoded, map.Encoded.Length);
				// A decode failure and a size mismatch are both rejected; an image declared
				// 512x512 that decodes to 256x256 throws.
				if (!ImageConversion.LoadImage_Injected(texture.GetCachedPtr(), ref bytes, true) || texture.width != map.Width || texture.height != map.Height) {
					throw new InvalidDataException("Unable to decode VRM texture");
				}
			}
			return texture;
		} catch {
			// The texture is not yet in the ownership list, so it must be destroyed here.
			UnityEngine.Object.Destroy(texture);
			throw;
		}
	}

	/// <summary>Maps the VRM 1.0 PBR subset onto Unity's URP Lit shader.</summary>
	private Material MakeMaterial(Finish m, Texture2D[] textures) {
		var shader = Shader.Find("Universal Render Pipeline/Lit");
		if (!shader || !shader.isSupported) { throw new InvalidDataException("Shader not available: Universal Render Pipeline/Lit"); }
		var mat = Own(new Material(shader));
		void Float(string property, float value) {
			if (mat.HasProperty(property)) { mat.SetFloat(property, value); }
		}
		var color = m.Color;
		var st = m.TilingOffset;
		if (m.Texture >= 0) {
			// Falls back to _MainTex when the shader lacks _BaseMap, and throws if it has neither.
			var slot = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
			if (!mat.HasProperty(slot)) { throw new InvalidDataException("Shader has no base map: Universal Render Pipeline/Lit"); }
			mat.SetTexture(slot, textures[m.Texture]);
			// TilingOffset holds scale X, scale Y, offset X, offset Y in that order.
			mat.SetTextureScale(slot, new Vector2(st[0], st[1]));
			mat.SetTextureOffset(slot, new Vector2(st[2], st[3]));
		}
		mat.SetColor(mat.HasProperty("_BaseColor") ? "_BaseColor" : "_Color", new Color(color[0], color[1], color[2], color[3]));
		Float("_Smoothness", 0.12f);
		// Unity's cull mode 0 draws both faces; 2 culls back faces.
		Float("_Cull", m.DoubleSided ? 0 : 2);
		if (m.Mode == SurfaceMode.Cutout) {
			mat.EnableKeyword("_ALPHATEST_ON");
			Float("_AlphaClip", 1);
			Float("_Cutoff", m.Cutoff);
			// 2450 is Unity's alpha-test queue, drawn after opaque geometry.
			mat.renderQueue = 2450;
		}
		if (m.Mode == SurfaceMode.Transparent) {
			mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			Float("_Surface", 1);
			Float("_ZWrite", 0);
			// Blend modes 5 and 10 are SrcAlpha and OneMinusSrcAlpha, giving standard alpha
			// blending; queue 3000 is the transparent queue.
			Float("_SrcBlend", 5);
			Float("_DstBlend", 10);
			mat.renderQueue = 3000;
		}
		return mat;
	}

	/// <summary>Creates this instance's minimal object tree, pose and draw renderers.</summary>
	public (Transform[] transforms, Dictionary<BoneSlot, Transform> boneMap) Instantiate(Transform parent, int layer) {
		var transforms = new Transform[Parts.Length];
		var boneMap = new Dictionary<BoneSlot, Transform>();
		for (int i = 0; i < transforms.Length; i++) {
			var part = Parts[i];
			var node = new GameObject(part.BoneSlot.ToString()).transform;
			transforms[i] = node;
			node.gameObject.layer = layer;
			// Part 0 is the root; every other part needs a Parent index below its own, since later
			// entries of transforms are still null.
			node.SetParent(i == 0 ? parent : transforms[part.Parent], false);
			var pose = part.Pose;
			node.localPosition = new Vector3(pose[0], pose[1], pose[2]);
			node.localRotation = new Quaternion(pose[3], pose[4], pose[5], pose[6]);
			node.localScale = new Vector3(pose[7], pose[8], pose[9]);
			// Dictionary.Add throws if two parts share a bone slot.
			if (part.BoneSlot != BoneSlot.None) { boneMap.Add(part.BoneSlot, node); }
		}
		// Renderers are added only after every transform exists, because bone indices may point to
		// any part.
		AddRenderers(transforms);
		return (transforms, boneMap);
	}

	private void AddRenderers(Transform[] transforms) {
		foreach (var group in groups) {
			var go = transforms[group.Node].gameObject;
			if (group.Bones.Length > 0) {
				var renderer = go.AddComponent<SkinnedMeshRenderer>();
				renderer.sharedMesh = group.Mesh;
				renderer.bones = new Il2CppReferenceArray<Transform>(group.Bones.Select(b => transforms[b]).ToArray());
				renderer.updateWhenOffscreen = true;
				renderer.sharedMaterials = new Il2CppReferenceArray<Material>(group.Materials);
			} else {
				go.AddComponent<MeshFilter>().sharedMesh = group.Mesh;
				var renderer = go.AddComponent<MeshRenderer>();
				renderer.sharedMaterials = new Il2CppReferenceArray<Material>(group.Materials);
			}
		}
	}

	public void Dispose() {
		// Mesh/material sections reference textures. Destroy dependents first.
		for (int i = owned.Count - 1; i >= 0; i--) {
			// Assets destroyed elsewhere compare false under Unity's object test and are skipped.
			if (!owned[i]) { continue; }
			UnityEngine.Object.Destroy(owned[i]);
		}
		owned.Clear();
	}
}

/// <summary>Simulates VRM spring bone segments each frame, pushing their tips out of the model's colliders.</summary>
internal sealed class SpringPlayer {
	private readonly SpringRig rig;
	private readonly State[] states;
	private readonly Transform[] nodes;
	private readonly SpringObstacle[] obstacles;
	private readonly float scale;
	private Vector3 lastHip;
	private float lastSeconds;

	/// <summary>
	/// Previous and Current are the last two tip positions, kept in Center's local space when a
	/// Center is set, otherwise in world space, so a moving center carries the tips with it.
	/// </summary>
	private struct State {
		public Transform Head;
		public Transform Parent;
		public Transform Center;
		public Quaternion LocalRotation;
		public Vector3 Axis;
		public float Length;
		public System.Numerics.Vector3 Previous, Current;
		public readonly System.Numerics.Vector3 World(System.Numerics.Vector3 point) =>
			Center ? ToPoint(Center.TransformPoint(ToUnity(point))) : point;
		public readonly System.Numerics.Vector3 Store(System.Numerics.Vector3 point) =>
			Center ? ToPoint(Center.InverseTransformPoint(ToUnity(point))) : point;
	}

	private static Vector3 ToUnity(System.Numerics.Vector3 p) => new(p.X, p.Y, p.Z);
	private static System.Numerics.Vector3 ToPoint(Vector3 p) => new(p.x, p.y, p.z);

	public SpringPlayer(SpringRig rig, Transform[] nodes, float scale) {
		this.rig = rig;
		this.nodes = nodes;
		this.scale = scale;
		obstacles = new SpringObstacle[rig.Colliders.Length];
		states = new State[rig.Segments.Length];
		for (int i = 0; i < states.Length; i++) {
			var s = rig.Segments[i];
			var head = nodes[s.Head];
			// Direction and length are measured from the nodes' positions at construction and kept
			// in the head's local frame.
			var outward = nodes[s.Tail].position - head.position;
			states[i] = new() {
				Head = head, Parent = head.parent, Center = s.Center < 0 ? null : nodes[s.Center],
				LocalRotation = head.localRotation, Axis = head.InverseTransformDirection(outward.normalized),
				Length = outward.magnitude,
			};
		}
		Plugin.Logger.LogInfo($"VRM SpringBone: {rig.Chains} chains, {states.Length} segments, {obstacles.Length} colliders");
	}

	public void Animate(Vector3 hip, float seconds, bool firstFrame) {
		// A zero or negative delta does nothing and leaves lastSeconds unchanged.
		if (seconds <= 0) { return; }
		// Recalibrate after a teleport or a long pause instead of catching up.
		bool recalibrate = firstFrame || lastSeconds <= 0 || seconds > 0.15f || (lastHip - hip).sqrMagnitude > 1;
		lastHip = hip;
		// A 0.1 s frame is below the 0.15 s reset limit, so it is simulated but clamped to 0.05 s.
		seconds = Math.Clamp(seconds, 0.001f, 0.05f);

		for (int i = 0; i < obstacles.Length; i++) {
			var collider = rig.Colliders[i];
			var node = nodes[collider.Node];
			var start = node.TransformPoint(ToUnity(collider.Offset));
			// An equal tail and offset describe a sphere; otherwise the two points are the ends of
			// a capsule.
			var tip = collider.Tail == collider.Offset ? start : node.TransformPoint(ToUnity(collider.Tail));
			var sc = node.lossyScale;
			// The radius grows with the largest absolute scale axis: radius 0.05 under scale (1,
			// 2, -3) becomes 0.15.
			obstacles[i] = new(ToPoint(start), ToPoint(tip),
				collider.Radius * MathF.Max(MathF.Abs(sc.x), MathF.Max(MathF.Abs(sc.y), MathF.Abs(sc.z))));
		}

		for (int i = 0; i < states.Length; i++) {
			ref var state = ref states[i];
			// Zero-length or non-finite segments are skipped, leaving their heads unrotated.
			if (state.Length < 1e-5f || !float.IsFinite(state.Length)) { continue; }
			// The head's rest orientation in world space under the parent's current pose; axis is
			// the rest tip direction.
			var parentRotation = state.Parent.rotation * state.LocalRotation;
			var axis = parentRotation * state.Axis;
			var head = ToPoint(state.Head.position);
			if (recalibrate) {
				state.Head.localRotation = state.LocalRotation;
				// Both tip samples are set to the rest tip, so the next step starts with no
				// velocity.
				state.Previous = state.Current = state.Store(head + ToPoint(axis) * state.Length);
				continue;
			}
			var tip = SpringSolver.Step(rig.Segments[i], head, ToPoint(axis), state.Length,
				state.World(state.Previous), state.World(state.Current), seconds, lastSeconds, scale, obstacles);
			state.Previous = state.Current;
			state.Current = state.Store(tip);
			// Rotates the rest orientation so its axis points from the head to the new tip.
			state.Head.rotation = Quaternion.FromToRotation(axis, ToUnity(tip - head)) * parentRotation;
		}
		// The clamped delta is kept so the next Step can relate this frame's interval to its own.
		lastSeconds = seconds;
	}
}
