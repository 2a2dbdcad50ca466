// Test data: a minimal VRM 1.0 binary glTF made in memory (the fifteen required humanoid bones, one
// skinned triangle, a material with an embedded PNG, a thumbnail and one spring chain), with knobs
// for the faults the reader must reject.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace DravoTix.VRMAvatarMod.Tests;

internal sealed class Vrm
{
    public string Name = "Test Avatar";
    /// <summary>The weight of each vertex's one joint; anything but 1 leaves the weights unnormalized.</summary>
    public float Weight = 1;
    /// <summary>Changes the glTF JSON before it is packed.</summary>
    public Action<JsonNode> Edit;

    /// <summary>Humanoid bone, parent bone index and glTF translation (the model faces +z, its left at +x).</summary>
    static readonly (string Bone, int Parent, float X, float Y, float Z)[] Skeleton =
    {
        ("hips", -1, 0, 1, 0), ("spine", 0, 0, .1f, 0), ("head", 1, 0, .55f, 0),
        ("leftUpperArm", 1, .2f, .38f, 0), ("leftLowerArm", 3, .25f, 0, 0), ("leftHand", 4, .25f, 0, 0),
        ("rightUpperArm", 1, -.2f, .38f, 0), ("rightLowerArm", 6, -.25f, 0, 0), ("rightHand", 7, -.25f, 0, 0),
        ("leftUpperLeg", 0, .1f, -.05f, 0), ("leftLowerLeg", 9, 0, -.45f, 0), ("leftFoot", 10, 0, -.42f, 0),
        ("rightUpperLeg", 0, -.1f, -.05f, 0), ("rightLowerLeg", 12, 0, -.45f, 0), ("rightFoot", 13, 0, -.42f, 0),
    };

    /// <summary>
    /// Fills the binary buffer first, one buffer view per block, then builds JSON that refers to
    /// those views by index, then packs both into a GLB.
    /// </summary>
    public byte[] Build()
    {
        var bin = new MemoryStream();
        var views = new JsonArray();
        // Appends the data, records its offset and length, and pads with zeros to a 4-byte
        // boundary so the next view starts aligned. For example, the 6-byte index view is followed
        // by 2 zero bytes.
        int View(byte[] data)
        {
            views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = data.Length });
            bin.Write(data);
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            return views.Count - 1;
        }
        // glTF stores floats as little-endian 32-bit values.
        static byte[] Floats(params float[] values)
        {
            var data = new byte[values.Length * 4];
            for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(i * 4), values[i]);
            return data;
        }
        // Positions of the one triangle, at heights 1.2 to 1.3 and z 0.1; the next two views are
        // normals facing +z and UVs.
        View(Floats(0, 1.2f, .1f, .1f, 1.2f, .1f, 0, 1.3f, .1f));
        View(Floats(0, 0, 1, 0, 0, 1, 0, 0, 1));
        View(Floats(0, 0, 1, 0, 0, 1));
        // Twelve zero bytes are three VEC4 unsigned-byte joint sets, so every vertex is bound only
        // to joint 0.
        View(new byte[12]);
        View(Floats(Weight, 0, 0, 0, Weight, 0, 0, 0, Weight, 0, 0, 0));
        // Indices 0, 1, 2 as little-endian 16-bit values.
        View(new byte[] { 0, 0, 1, 0, 2, 0 });
        // Views 6 and 7: the 4×2 base color texture and the 8×8 thumbnail.
        View(Png(4, 2));
        View(Png(8, 8));

        var nodes = new JsonArray();
        var bones = new JsonObject();
        // Each node holds its children array from the start, and children are added as later bones
        // name their parent. The node index equals the Skeleton row index.
        var children = Skeleton.Select(_ => new JsonArray()).ToArray();
        for (var i = 0; i < Skeleton.Length; i++)
        {
            var (bone, parent, x, y, z) = Skeleton[i];
            nodes.Add(new JsonObject { ["name"] = bone, ["translation"] = new JsonArray(x, y, z), ["children"] = children[i] });
            if (parent >= 0) children[parent].Add(i);
            bones[bone] = new JsonObject { ["node"] = i };
        }
        // Hair: two spring joints under the head; then the skinned mesh.
        children[2].Add(15);
        // Nodes 15 and 16 are the hair joints under the head (node 2); node 17 is the skinned body
        // mesh.
        nodes.Add(JsonNode.Parse("""{"name":"hair","translation":[0,0.1,-0.1],"children":[16]}"""));
        nodes.Add(JsonNode.Parse("""{"name":"hairTip","translation":[0,-0.15,0]}"""));
        nodes.Add(JsonNode.Parse("""{"name":"body","mesh":0,"skin":0}"""));

        // Placeholders are replaced as text before parsing. @length reads bin.Length after every
        // View call, so it is final. Component types follow glTF: 5126 float, 5121 unsigned byte,
        // 5123 unsigned short.
        var json = JsonNode.Parse("""
        {
          "asset": {"version": "2.0"},
          "extensionsUsed": ["VRMC_vrm", "VRMC_springBone"],
          "scene": 0,
          "scenes": [{"nodes": [0, 17]}],
          "meshes": [{"primitives": [{"attributes": {"POSITION": 0, "NORMAL": 1, "TEXCOORD_0": 2, "JOINTS_0": 3, "WEIGHTS_0": 4}, "indices": 5, "material": 0}]}],
          "skins": [{"joints": [@joints]}],
          "materials": [{"pbrMetallicRoughness": {"baseColorTexture": {"index": 0}}, "alphaMode": "MASK", "alphaCutoff": 0.5}],
          "textures": [{"source": 0}],
          "images": [{"bufferView": 6, "mimeType": "image/png"}, {"bufferView": 7, "mimeType": "image/png"}],
          "buffers": [{"byteLength": @length}],
          "accessors": [
            {"bufferView": 0, "componentType": 5126, "count": 3, "type": "VEC3"},
            {"bufferView": 1, "componentType": 5126, "count": 3, "type": "VEC3"},
            {"bufferView": 2, "componentType": 5126, "count": 3, "type": "VEC2"},
            {"bufferView": 3, "componentType": 5121, "count": 3, "type": "VEC4"},
            {"bufferView": 4, "componentType": 5126, "count": 3, "type": "VEC4"},
            {"bufferView": 5, "componentType": 5123, "count": 3, "type": "SCALAR"}
          ],
          "extensions": {
            "VRMC_vrm": {"specVersion": "1.0", "meta": {"name": "@name", "authors": ["Tester"], "version": "2.1", "thumbnailImage": 1}, "humanoid": {}},
            "VRMC_springBone": {
              "specVersion": "1.0",
              "colliders": [{"node": 2, "shape": {"sphere": {"offset": [0, 0.1, 0], "radius": 0.1}}}],
              "colliderGroups": [{"colliders": [0]}],
              "springs": [{"joints": [{"node": 15}, {"node": 16}], "colliderGroups": [0]}]
            }
          }
        }
        """.Replace("@joints", string.Join(",", Enumerable.Range(0, Skeleton.Length)))
            .Replace("@length", bin.Length.ToString()).Replace("@name", Name))!;
        // Nodes, buffer views and human bones are attached to the parsed tree, so Edit sees the
        // complete document.
        json["nodes"] = nodes;
        json["bufferViews"] = views;
        json["extensions"]!["VRMC_vrm"]!["humanoid"]!["humanBones"] = bones;
        // Edit runs last, so a fault can overwrite or remove any generated part.
        Edit?.Invoke(json);
        return Glb(Encoding.UTF8.GetBytes(json.ToJsonString()), bin.ToArray());
    }

    public static byte[] Glb(byte[] json, byte[] bin)
    {
        // Rounds up to a multiple of 4; for example, 5 becomes 8 and 8 stays 8.
        static int Padded(int length) => (length + 3) / 4 * 4;
        var file = new byte[12 + 8 + Padded(json.Length) + 8 + Padded(bin.Length)];
        void Word(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at), value);
        // The 12-byte header is the magic, version 2, then the total file length. Each chunk after
        // it starts with a length word and a type word.
        Word(0, 0x46546C67);
        Word(4, 2);
        Word(8, file.Length);
        Word(12, Padded(json.Length));
        Word(16, 0x4E4F534A);
        // The JSON chunk is padded with spaces; the binary chunk's padding stays zero from the new
        // array.
        file.AsSpan(20, Padded(json.Length)).Fill((byte)' ');
        json.CopyTo(file, 20);
        var at = 20 + Padded(json.Length);
        Word(at, Padded(bin.Length));
        Word(at + 4, 0x004E4942);
        bin.CopyTo(file, at + 8);
        return file;
    }

    /// <summary>An RGBA PNG of the given size.</summary>
    public static byte[] Png(int width, int height)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (var y = 0; y < height; y++)
            {
                // Each row starts with filter byte 0 and then holds width × 4 RGBA bytes. The
                // values wrap, so x 7, y 1 gives 281, stored as 25.
                zlib.WriteByte(0);
                for (var x = 0; x < width * 4; x++) zlib.WriteByte((byte)(x * 40 + y));
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Writes the big-endian length, then type plus data, then a CRC-32 over type and data,
        // computed bit by bit with the reflected polynomial.
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            png.Write(word);
            png.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
            png.Write(word);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 and color type 6 (RGBA); the compression, filter and interlace bytes stay 0.
        header[8] = 8;
        header[9] = 6;
        Chunk("IHDR", header);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
