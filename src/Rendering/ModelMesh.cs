/*
 * The mesh half of ModelAssets: turns one decoded mesh group into a Unity Mesh with its positions,
 * normals, UVs, up to four bone weights per vertex, bind poses and one submesh per section.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;
using UnityEngine.Rendering;

namespace DravoTix.VRMAvatarMod.Rendering;

internal sealed partial class ModelAssets {
	/// <summary>Builds and registers the mesh of a group; its sections become submeshes in order.</summary>
	private Mesh MakeMesh(Group group) {
		int count = group.Vertices.Length / 3;
		var mesh = Own(new Mesh());
		// 16-bit indices reach only 65,535 vertices.
		mesh.indexFormat = count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
		var vertices = new Vector3[count];
		var normals = new Vector3[count];
		var uv = new Vector2[count];
		for (int i = 0; i < count; i++) {
			vertices[i] = new Vector3(group.Vertices[i * 3], group.Vertices[i * 3 + 1], group.Vertices[i * 3 + 2]);
			normals[i] = new Vector3(group.Normals[i * 3], group.Normals[i * 3 + 1], group.Normals[i * 3 + 2]);
			uv[i] = new Vector2(group.UV[i * 2], group.UV[i * 2 + 1]);
		}
		mesh.vertices = new Il2CppStructArray<Vector3>(vertices);
		mesh.normals = new Il2CppStructArray<Vector3>(normals);
		mesh.uv = new Il2CppStructArray<Vector2>(uv);
		if (group.Bones.Length > 0) {
			// Counts consume Weights in vertex order, at most four each, highest first.
			var weights = new BoneWeight[count];
			for (int vertex = 0, used = 0; vertex < count; used += group.Counts[vertex++]) {
				var w = group.Weights.AsSpan(used, group.Counts[vertex]);
				ref var bw = ref weights[vertex];
				bw.boneIndex0 = w[0].Index; bw.weight0 = w[0].Weight;
				if (w.Length > 1) { bw.boneIndex1 = w[1].Index; bw.weight1 = w[1].Weight; }
				if (w.Length > 2) { bw.boneIndex2 = w[2].Index; bw.weight2 = w[2].Weight; }
				if (w.Length > 3) { bw.boneIndex3 = w[3].Index; bw.weight3 = w[3].Weight; }
			}
			mesh.boneWeights = new Il2CppStructArray<BoneWeight>(weights);
			var bind = new Matrix4x4[group.Bones.Length];
			// InverseBind is column-major, as is the matrix indexer.
			for (int bone = 0; bone < bind.Length; bone++)
				for (int i = 0; i < 16; i++) bind[bone][i] = group.InverseBind[bone * 16 + i];
			mesh.bindposes = new Il2CppStructArray<Matrix4x4>(bind);
		}
		mesh.subMeshCount = group.Sections.Length;
		for (int i = 0; i < group.Sections.Length; i++)
			mesh.SetTriangles(new Il2CppStructArray<int>(group.Sections[i].Triangles), i);
		return mesh;
	}
}
