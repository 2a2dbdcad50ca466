/*
 * Validates a binary glTF container holding a VRM 1.0 humanoid and turns it into a Model,
 * mirroring positions, normals, rotations, bind matrices and spring vectors across the X axis. The
 * constructor checks the chunk layout, the required extensions and the single embedded buffer, and
 * keeps the parsed JSON open until Dispose. Build then reads metadata and the portrait, walks the
 * active scene into a flat node list, and reads spring-bone physics. When geometry is requested,
 * it also reads materials with their deduplicated textures and one Group per mesh-bearing node.
 * ReadScene fills sceneIndex, instances and result.Nodes, which skins, springs and groups depend
 * on, and ReadMaterials must set defaultMaterial before any group is read.
 */
using DravoTix.VRMAvatarMod.Models;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace DravoTix.VRMAvatarMod.Vrm;

internal sealed class VrmReader : IDisposable
{
    /// <summary>
    /// Dispose does not close this stream, so it stays owned by the caller; every read seeks it to
    /// an absolute offset.
    /// </summary>
    private readonly Stream stream;
    private readonly JsonDocument document;
    private readonly JsonElement root, vrm, nodes, accessors, views;
    /// <summary>
    /// binStart is the absolute stream offset of the BIN chunk data; binSize is the buffer's
    /// declared byteLength, which leaves out the chunk padding.
    /// </summary>
    private readonly int binStart, binSize;
    private readonly Model result = new();
    /// <summary>
    /// Maps a glTF node id to its index in result.Nodes; it is filled by ReadScene and read through
    /// PartIndex.
    /// </summary>
    private readonly Dictionary<int, int> sceneIndex = [];
    /// <summary>
    /// One entry per mesh-bearing node in scene visit order, with a skin of -1 when the node has
    /// none.
    /// </summary>
    private readonly List<(int Node, int Mesh, int Skin)> instances = [];
    /// <summary>
    /// Maps an image source id to its index in maps, so every image is read once.
    /// </summary>
    private readonly Dictionary<int, int> mapIndex = [];
    private readonly List<Map> maps = [];
    /// <summary>
    /// Running pixel total over every image this reader decodes a header for, the portrait
    /// included.
    /// </summary>
    private long imagePixels;
    /// <summary>
    /// Holds -1 until ReadMaterials sets it to the count of file materials, which is also the index
    /// of the fallback material.
    /// </summary>
    private int defaultMaterial = -1;
    /// <summary>
    /// Vertex total across all groups, checked against the 4,000,000 budget.
    /// </summary>
    private int vertexCount;

    /// <summary>
    /// Humanoid bone names that get a BoneSlot; other names in the file are validated but stay
    /// unassigned.
    /// </summary>
    private static readonly Dictionary<string, BoneSlot> Slots = new(StringComparer.Ordinal)
    {
        ["hips"] = BoneSlot.Hips,
        ["spine"] = BoneSlot.Spine,
        ["chest"] = BoneSlot.Chest,
        ["upperChest"] = BoneSlot.UpperChest,
        ["neck"] = BoneSlot.Neck,
        ["head"] = BoneSlot.Head,
        ["leftShoulder"] = BoneSlot.LeftShoulder,
        ["rightShoulder"] = BoneSlot.RightShoulder,
        ["leftUpperArm"] = BoneSlot.LeftArm,
        ["rightUpperArm"] = BoneSlot.RightArm,
        ["leftLowerArm"] = BoneSlot.LeftForeArm,
        ["rightLowerArm"] = BoneSlot.RightForeArm,
        ["leftHand"] = BoneSlot.LeftHand,
        ["rightHand"] = BoneSlot.RightHand,
        ["leftThumbMetacarpal"] = BoneSlot.LeftHandThumb1,
        ["leftThumbProximal"] = BoneSlot.LeftHandThumb2,
        ["leftThumbDistal"] = BoneSlot.LeftHandThumb3,
        ["leftIndexProximal"] = BoneSlot.LeftHandIndex1,
        ["leftIndexIntermediate"] = BoneSlot.LeftHandIndex2,
        ["leftIndexDistal"] = BoneSlot.LeftHandIndex3,
        ["leftMiddleProximal"] = BoneSlot.LeftHandMiddle1,
        ["leftMiddleIntermediate"] = BoneSlot.LeftHandMiddle2,
        ["leftMiddleDistal"] = BoneSlot.LeftHandMiddle3,
        ["leftRingProximal"] = BoneSlot.LeftHandRing1,
        ["leftRingIntermediate"] = BoneSlot.LeftHandRing2,
        ["leftRingDistal"] = BoneSlot.LeftHandRing3,
        ["leftLittleProximal"] = BoneSlot.LeftHandPinky1,
        ["leftLittleIntermediate"] = BoneSlot.LeftHandPinky2,
        ["leftLittleDistal"] = BoneSlot.LeftHandPinky3,
        ["rightThumbMetacarpal"] = BoneSlot.RightHandThumb1,
        ["rightThumbProximal"] = BoneSlot.RightHandThumb2,
        ["rightThumbDistal"] = BoneSlot.RightHandThumb3,
        ["rightIndexProximal"] = BoneSlot.RightHandIndex1,
        ["rightIndexIntermediate"] = BoneSlot.RightHandIndex2,
        ["rightIndexDistal"] = BoneSlot.RightHandIndex3,
        ["rightMiddleProximal"] = BoneSlot.RightHandMiddle1,
        ["rightMiddleIntermediate"] = BoneSlot.RightHandMiddle2,
        ["rightMiddleDistal"] = BoneSlot.RightHandMiddle3,
        ["rightRingProximal"] = BoneSlot.RightHandRing1,
        ["rightRingIntermediate"] = BoneSlot.RightHandRing2,
        ["rightRingDistal"] = BoneSlot.RightHandRing3,
        ["rightLittleProximal"] = BoneSlot.RightHandPinky1,
        ["rightLittleIntermediate"] = BoneSlot.RightHandPinky2,
        ["rightLittleDistal"] = BoneSlot.RightHandPinky3,
        ["leftUpperLeg"] = BoneSlot.LeftUpLeg,
        ["rightUpperLeg"] = BoneSlot.RightUpLeg,
        ["leftLowerLeg"] = BoneSlot.LeftLeg,
        ["rightLowerLeg"] = BoneSlot.RightLeg,
        ["leftFoot"] = BoneSlot.LeftFoot,
        ["rightFoot"] = BoneSlot.RightFoot,
        ["leftToes"] = BoneSlot.LeftToes,
        ["rightToes"] = BoneSlot.RightToes
    };

    internal VrmReader(Stream s)
    {
        stream = s;
        // Reads seek and offsets are held in int, so the stream must be seekable and no longer
        // than int.MaxValue.
        if (!s.CanRead || !s.CanSeek || s.Length is < 32 or > int.MaxValue)
            throw new InvalidDataException("Invalid GLB size");

        var header = Bytes(0, 20);
        // Word reads the captured header variable, not a fixed array, so after header is
        // reassigned below it reads the BIN chunk header.
        int Word(int start) => BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(start, 4));
        // Checks the magic word, version 2, a declared total length equal to the stream length,
        // and the type of the first chunk; Word(12) is that chunk's length.
        if (Word(0) != 0x46546C67 || Word(4) != 2 || Word(8) != s.Length || Word(16) != 0x4E4F534A)
            throw new InvalidDataException("Expected a binary glTF 2.0 file");
        int jsonSize = Word(12);
        // The JSON chunk is capped at 32 MiB and must be a multiple of 4 bytes.
        if (jsonSize <= 0 || jsonSize > 33_554_432 || jsonSize % 4 != 0)
            throw new InvalidDataException("Invalid GLB JSON size");
        // Bytes throws "Truncated GLB" when a declared JSON length leaves no room for these 8
        // bytes.
        header = Bytes(20 + jsonSize, 8);
        int dataSize = Word(0);
        binStart = 28 + jsonSize;
        // The BIN chunk must end exactly at the stream end, so no further chunk is accepted.
        // Example: a 100-byte JSON chunk puts BIN data at 128, and a 400-byte BIN chunk then needs
        // a 528-byte file.
        if (Word(4) != 0x004E4942 || dataSize <= 0 || dataSize % 4 != 0 || binStart + (long)dataSize != s.Length)
            throw new InvalidDataException("Expected one embedded GLB BIN chunk");
        document = JsonDocument.Parse(Bytes(20, jsonSize));
        // A throwing constructor gives the caller nothing to dispose, so the document is released
        // here before the exception propagates.
        try
        {
            root = document.RootElement;
            if (root.GetProperty("asset").GetProperty("version").GetString() != "2.0" ||
                !root.TryGetProperty("extensions", out var exts) || !exts.TryGetProperty("VRMC_vrm", out _))
                throw new InvalidDataException("A VRM 1.0 model is required");
            vrm = root.GetProperty("extensions").GetProperty("VRMC_vrm");
            if (vrm.GetProperty("specVersion").GetString() != "1.0")
                throw new InvalidDataException("Expected VRMC_vrm 1.0");
            // Any required extension outside these four makes the file unreadable here; optional
            // extensions are not checked.
            if (root.TryGetProperty("extensionsRequired", out var extRequired))
                foreach (var item in extRequired.EnumerateArray())
                {
                    var name = item.GetString();
                    if (name is not ("VRMC_vrm" or "VRMC_springBone" or
                        "KHR_texture_transform" or "KHR_materials_unlit"))
                        throw new InvalidDataException("Unsupported required extension: " + item.GetString());
                }
            var buffers = root.GetProperty("buffers");
            // Exactly one buffer is allowed, and it must be the embedded BIN chunk, meaning it has
            // no uri.
            if (buffers.GetArrayLength() != 1 || buffers[0].TryGetProperty("uri", out _))
                throw new InvalidDataException("External buffers are not accepted");
            binSize = buffers[0].GetProperty("byteLength").GetInt32();
            // byteLength may fall short of the chunk only by its 0–3 bytes of padding: with a
            // 1004-byte chunk, values from 1001 to 1004 pass and 1000 fails.
            if (binSize <= 0 || binSize > dataSize || dataSize - binSize >= 4)
                throw new InvalidDataException("Invalid buffer size");
            if (root.TryGetProperty("images", out var imageDefinitions))
                foreach (var image in imageDefinitions.EnumerateArray())
                    if (image.TryGetProperty("uri", out _))
                        throw new InvalidDataException("External images are not accepted");
            nodes = root.GetProperty("nodes");
            views = root.GetProperty("bufferViews");
            accessors = root.GetProperty("accessors");
            // The node count is kept within ushort range, and ReadSkin applies the same cap to
            // joints.
            if (nodes.GetArrayLength() is < 1 or > ushort.MaxValue)
                throw new InvalidDataException("Invalid node count");
        }
        catch { document.Dispose(); throw; }
    }

    public void Dispose() => document.Dispose();

    /// <summary>
    /// Resolves a bufferView to an absolute stream position, byte length and stride, where 0 means
    /// tightly packed. Ranges are checked against binSize, so padding bytes are unreachable.
    /// Example: a byteOffset of 64 with BIN data at 128 gives position 192.
    /// </summary>
    private (int Position, int Size, int Stride) View(int index)
    {
        var view = At(views, index);
        int offset = Int(view, "byteOffset", 0), length = view.GetProperty("byteLength").GetInt32();
        int stride = Int(view, "byteStride", 0);
        // buffer must be 0 because only one buffer exists. A stride, when given, must be 4 to 252
        // and a multiple of 4.
        if (view.GetProperty("buffer").GetInt32() != 0 || offset < 0 || length <= 0 ||
            offset + (long)length > binSize || stride != 0 && (stride < 4 || stride > 252 || stride % 4 != 0))
            throw new InvalidDataException("Buffer view outside BIN chunk or invalid stride");
        return (binStart + offset, length, stride);
    }

    /// <summary>
    /// Accessor ids of one primitive's attributes, with -1 where an attribute is absent. As a value
    /// type it works as a dictionary key, so primitives with identical accessors share one vertex
    /// range.
    /// </summary>
    private readonly record struct Channels(int Position, int Normal, int UV, int Joints, int Weights);

    /// <summary>
    /// Raw bytes of one accessor, running from its first item to the last component of its last
    /// item. Stride is the number of bytes between items and Step is the size of one component.
    /// </summary>
    private sealed class Channel
    {
        public int Count, Type, Step, Stride;
        public bool Normalized;
        public byte[] Data = [];

        public int Index(int item, int component = 0)
        {
            int offset = item * Stride + component * Step;
            // 5121, 5123 and 5125 are read as unsigned 8-, 16- and 32-bit values. The checked cast
            // throws OverflowException when a 32-bit value is above int.MaxValue.
            return Type switch
            {
                5121 => Data[offset],
                5123 => BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(offset)),
                5125 => checked((int)BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(offset))),
                _ => throw new InvalidDataException("Integer channel expected")
            };
        }

        /// <summary>
        /// Float components come back as stored. Normalized unsigned bytes and shorts are scaled
        /// onto 0..1, so a byte of 255 gives 1 and a byte of 51 gives 0.2. Any other integer
        /// channel throws.
        /// </summary>
        public float Value(int item, int component) => Type == 5126 ?
            BinaryPrimitives.ReadSingleLittleEndian(Data.AsSpan(item * Stride + component * Step)) :
            Normalized ? Index(item, component) / (Type == 5121 ? 255f : 65535f) :
            throw new InvalidDataException("Normalized channel expected");
    }

    /// <summary>
    /// Reads accessor id after checking its shape, its count and its component type, and copies
    /// only the bytes it spans. With integer set, unsigned bytes and shorts of any shape pass, and
    /// 32-bit values pass only as SCALAR. Otherwise floats pass, plus normalized bytes and shorts
    /// when normalized is set.
    /// </summary>
    private Channel ReadChannel(int id, string shape, int expectedCount = -1, bool integer = false, bool normalized = false)
    {
        var acc = At(accessors, id);
        Require(acc.GetProperty("type").GetString() == shape, "Expected " + shape);
        Require(!acc.TryGetProperty("sparse", out _), "Sparse base geometry is not supported");
        int components = shape switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16, _ => 0 };
        var channel = new Channel
        {
            Count = acc.GetProperty("count").GetInt32(),
            Type = acc.GetProperty("componentType").GetInt32(),
            Normalized = acc.TryGetProperty("normalized", out var normalizedValue) && normalizedValue.GetBoolean()
        };
        // An expectedCount of -1 skips the match; attribute readers pass the range's vertex count
        // so every attribute lines up with it.
        if (channel.Count <= 0 || expectedCount != -1 && channel.Count != expectedCount)
            throw new InvalidDataException("Invalid accessor count");
        // In the second branch, `is 5121 or 5123` binds to channel.Type alone, so that alternative
        // reads as normalized && Normalized && (Type is 5121 or 5123).
        bool valid = integer
            ? !channel.Normalized && (channel.Type is 5121 or 5123 || channel.Type == 5125 && shape == "SCALAR")
            : channel.Type == 5126 && !channel.Normalized || normalized && channel.Normalized && channel.Type is 5121 or 5123;
        Require(valid, "Invalid accessor component type or normalization");
        channel.Step = channel.Type == 5121 ? 1 : channel.Type == 5123 ? 2 : 4;
        var view = View(acc.GetProperty("bufferView").GetInt32());
        int offset = Int(acc, "byteOffset");
        int itemSize = components * channel.Step;
        // A zero view stride means items sit back to back, so the stride becomes the item size. A
        // given stride that is smaller than the item size is rejected below.
        channel.Stride = view.Stride == 0 ? itemSize : view.Stride;
        // The last item needs only its own components, not a full stride: 3 VEC3 floats at stride
        // 16 span 2*16+12 = 44 bytes.
        long resolvedLength = (channel.Count - 1L) * channel.Stride + itemSize;
        // The absolute start must also be aligned to the component size, and the span must fit
        // inside the view after byteOffset and stay within 256 MiB.
        if (offset < 0 || channel.Stride < itemSize || ((long)view.Position + offset) % channel.Step != 0 ||
            resolvedLength + offset > view.Size || resolvedLength > 256 * 1024 * 1024)
            throw new InvalidDataException("Accessor outside its buffer view");
        channel.Data = Bytes(view.Position + offset, (int)resolvedLength);
        return channel;
    }

    /// <summary>
    /// Fills a group's bones with the part indices of the skin's joints, and fills its inverse bind
    /// matrices, mirrored in X. An unskinned group gets empty arrays.
    /// </summary>
    private void ReadSkin(Group group, int skin)
    {
        if (skin < 0)
        {
            group.Bones = [];
            group.InverseBind = [];
            return;
        }
        var definition = At(root.GetProperty("skins"), skin);
        var bones = definition.GetProperty("joints");
        int count = bones.GetArrayLength();
        if (count is <= 0 or > ushort.MaxValue)
            throw new InvalidDataException("Invalid number of joints");
        // Joints resolve through sceneIndex, so ReadScene must already have run and each joint
        // must lie in the active scene.
        group.Bones = bones.EnumerateArray().Select(j => PartIndex(j.GetInt32())).ToArray();
        // The accessor must hold one MAT4 per joint; without it each joint gets the identity
        // matrix.
        Channel? inverse = definition.TryGetProperty("inverseBindMatrices", out var accessor) ?
            ReadChannel(accessor.GetInt32(), "MAT4", group.Bones.Length) : null;
        group.InverseBind = new float[group.Bones.Length * 16];
        for (int bone = 0; bone < group.Bones.Length; bone++)
            for (int i = 0; i < 16; i++)
            {
                // i % 5 == 0 selects elements 0, 5, 10 and 15, which form the identity diagonal.
                float value = inverse?.Value(bone, i) ?? (i % 5 == 0 ? 1 : 0);
                // Negates row 0 and column 0 of the column-major matrix except their shared
                // corner, which mirrors X on both sides. Elements 1, 4 and 12 change sign, while
                // elements 0 and 5 keep theirs.
                group.InverseBind[bone * 16 + i] = i % 4 == 0 != (i / 4 == 0) ? -value : value;
            }
    }

    private static void Require(bool ok, string message)
    {
        if (!ok)
            throw new InvalidDataException(message);
    }

    private static JsonElement At(JsonElement list, int index)
    {
        // The uint casts make a negative index fail the same bound check as one that is too large.
        Require(list.ValueKind == JsonValueKind.Array && (uint)index < (uint)list.GetArrayLength(),
            "Invalid glTF array reference");
        return list[index];
    }

    /// <summary>
    /// Reads an optional integer; a present value that is not an Int32 throws from GetInt32.
    /// </summary>
    private static int Int(JsonElement o, string field, int defaultValue = 0) =>
        o.TryGetProperty(field, out var value) ? value.GetInt32() : defaultValue;

    /// <summary>
    /// When name is absent, the defaults array is returned untouched. Otherwise the array is
    /// overwritten in place from JSON, which must supply exactly as many entries. Each call with
    /// literal defaults gets a fresh params array.
    /// </summary>
    private static float[] Values(JsonElement obj, string name, params float[] values)
    {
        if (!obj.TryGetProperty(name, out var e))
            return values;
        Require(e.GetArrayLength() == values.Length, "Invalid " + name);
        for (int i = 0; i < values.Length; i++)
            values[i] = e[i].GetSingle();
        return values;
    }

    private byte[] Bytes(int offset, int length)
    {
        // The bound is computed in long, so offset + length cannot overflow.
        Require(offset >= 0 && length >= 0 && offset + (long)length <= stream.Length, "Truncated GLB");
        var data = new byte[length];
        stream.Position = offset;
        // Stream.Read may return fewer bytes than asked, so reading loops; a zero return before
        // the count is reached means the stream ended early.
        for (int done = 0; done < length;)
        {
            int read = stream.Read(data, done, length - done);
            if (read == 0) throw new EndOfStreamException();
            done += read;
        }
        return data;
    }

    /// <summary>
    /// With geometry false, only metadata, the node hierarchy and springs are filled, and
    /// materials, maps and groups are left unread. A null id is derived from the file contents.
    /// </summary>
    internal Model Build(string? id, bool geometry)
    {
        if (id == null)
        {
            // Hashes the whole stream from its start, giving "vrm." followed by 64 lowercase hex
            // digits of the SHA-256, so byte-identical files get the same id.
            stream.Position = 0;
            using var hash = SHA256.Create();
            id = "vrm." + Convert.ToHexString(hash.ComputeHash(stream)).ToLowerInvariant();
        }
        var meta = vrm.GetProperty("meta");
        var details = result.Info;
        details.Id = id;
        // The name is trimmed, and it is null when the JSON value is null.
        details.Name = meta.GetProperty("name").GetString()?.Trim();
        details.Version = meta.TryGetProperty("version", out var version) ? version.GetString() ?? "" : "";
        // Authors are joined with a comma and a space; an empty array joins to an empty string,
        // which is rejected below.
        details.Author = string.Join(", ", meta.GetProperty("authors").EnumerateArray().Select(a => a.GetString()));
        Require(!string.IsNullOrWhiteSpace(details.Author), "Missing VRM author");
        details.Description = "VRM 1.0";
        // The portrait is held to the tighter portrait limits and also counts toward the shared
        // pixel budget.
        if (meta.TryGetProperty("thumbnailImage", out var thumb))
            details.Portrait = Image(thumb.GetInt32(), true);
        // ReadSprings resolves nodes through sceneIndex and walks result.Nodes parents, so
        // ReadScene must come first.
        ReadScene();
        result.Springs = ReadSprings();
        ModelChecks.ValidateDetails(details);
        if (!geometry) return result;
        // Materials must be read before vertices or draw sections can refer to them.
        ReadMaterials();
        // One group per mesh-bearing node in visit order, so a mesh used by two nodes is read
        // twice.
        result.Groups = instances.Select(i => ReadGroup(i.Node, At(root.GetProperty("meshes"), i.Mesh), i.Skin)).ToArray();
        ModelChecks.Validate(result);
        return result;
    }

    /// <summary>
    /// Reads one embedded image's encoded bytes and header dimensions. A portrait may be up to 16
    /// MiB with sides up to 4096, and a texture up to 128 MiB with sides up to 16384.
    /// </summary>
    private Map Image(int index, bool portrait)
    {
        var image = At(root.GetProperty("images"), index);
        var (position, size, stride) = View(image.GetProperty("bufferView").GetInt32());
        Require(stride == 0 && size <= (portrait ? 16 : 128) * 1024 * 1024, "Invalid embedded image size");
        var encoded = Bytes(position, size);
        var (width, height) = Dimensions(encoded, image.GetProperty("mimeType").GetString());
        int maximum = portrait ? 4096 : 16384;
        // imagePixels accumulates across every image read: two 8192×8192 textures total exactly
        // 128 Mi pixels and pass, after which any further image fails.
        Require(width > 0 && width <= maximum && height > 0 && height <= maximum &&
            (imagePixels += (long)width * height) <= 128 * 1024 * 1024, "Invalid or excessive image dimensions");
        return new Map { Width = width, Height = height, Encoded = encoded };
    }

    /// <summary>
    /// Takes width and height from the encoded header without decoding pixels. The declared
    /// mimeType must match the content, or it throws.
    /// </summary>
    private static (int Width, int Height) Dimensions(ReadOnlySpan<byte> image, string? type)
    {
        // PNG: the fixed 16-byte prefix must match, and then width and height are read big-endian
        // at offsets 16 and 20. Values with the top bit set read as negative and fail the caller's
        // range check.
        if (type == "image/png" && image.Length >= 33 &&
            image.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }))
            return (BinaryPrimitives.ReadInt32BigEndian(image[16..]), BinaryPrimitives.ReadInt32BigEndian(image[20..]));
        if (type == "image/jpeg" && image.Length >= 4 && image[0] == 0xFF && image[1] == 0xD8)
        {
            // JPEG: walks the segments after the two-byte start. Each is 0xFF, optional 0xFF fill
            // bytes, a marker byte and a big-endian length that counts its own two bytes.
            int p = 2;
            while (p + 4 <= image.Length)
            {
                if (image[p++] != 0xFF) break;
                while (p < image.Length && image[p] == 0xFF) p++;
                // At least the marker byte and two length bytes must remain.
                if (p + 3 > image.Length) break;
                byte marker = image[p++];
                // The walk stops at marker 0xDA or 0xD9, and no size is searched past them.
                if (marker is 0xDA or 0xD9) break;
                int length = BinaryPrimitives.ReadUInt16BigEndian(image[p..]);
                if (length < 2 || length > image.Length - p) break;
                // Markers 0xC0 to 0xC2 carry a precision byte after the length, then the height
                // and the width. A length of at least 8, together with the bound above, keeps both
                // reads inside the span.
                if (marker is >= 0xC0 and <= 0xC2 && length >= 8)
                {
                    int height = BinaryPrimitives.ReadUInt16BigEndian(image[(p + 3)..]);
                    int width = BinaryPrimitives.ReadUInt16BigEndian(image[(p + 5)..]);
                    return (width, height);
                }
                // Skips the whole segment, so a segment FF E0 00 10 that starts at offset 2 moves
                // p to 20, where the next 0xFF is expected.
                p += length;
            }
        }
        throw new InvalidDataException("Expected an embedded PNG or JPEG");
    }

    /// <summary>
    /// Maps a texture id to an index in maps keyed by its image source, so textures that share an
    /// image share one Map and count its pixels once.
    /// </summary>
    private int Texture(int index)
    {
        var texture = At(root.GetProperty("textures"), index);
        int source = texture.GetProperty("source").GetInt32();
        if (mapIndex.TryGetValue(source, out int existing)) return existing;
        int mapped = maps.Count;
        maps.Add(Image(source, false));
        mapIndex.Add(source, mapped);
        return mapped;
    }

    /// <summary>
    /// Fallback finish: white, unit tiling with no offset, no texture and a cutoff of 0.5.
    /// </summary>
    private static Finish Plain() => new()
    {
        Color = [1, 1, 1, 1], TilingOffset = [1, 1, 0, 0], Texture = -1, Cutoff = .5f
    };

    /// <summary>
    /// Converts materials in file order, so a glTF material index is also its index in
    /// result.Materials. Every texture a material references is read into maps, whether or not a
    /// mesh uses the material.
    /// </summary>
    private void ReadMaterials()
    {
        var list = new List<Finish>();
        if (root.TryGetProperty("materials", out var materials))
        {
            Require(materials.GetArrayLength() <= 16384, "Too many materials");
            foreach (var material in materials.EnumerateArray())
            {
                var finish = Plain();
                list.Add(finish);
                finish.DoubleSided = material.TryGetProperty("doubleSided", out var doubled) && doubled.GetBoolean();
                if (material.TryGetProperty("alphaCutoff", out var cutoff))
                    finish.Cutoff = cutoff.GetSingle();
                if (material.TryGetProperty("alphaMode", out var mode))
                    finish.Mode = mode.GetString() switch
                    {
                        "OPAQUE" => SurfaceMode.Opaque,
                        "MASK" => SurfaceMode.Cutout,
                        "BLEND" => SurfaceMode.Transparent,
                        _ => throw new InvalidDataException("Invalid alphaMode")
                    };
                if (!material.TryGetProperty("pbrMetallicRoughness", out var pbr)) continue;
                finish.Color = Values(pbr, "baseColorFactor", 1, 1, 1, 1);
                if (!pbr.TryGetProperty("baseColorTexture", out var texture)) continue;
                finish.Texture = Texture(texture.GetProperty("index").GetInt32());
                int texCoord = Int(texture, "texCoord");
                // A KHR_texture_transform texCoord overrides the texture's own. Rotation must be
                // absent or zero because only scale and offset are carried.
                if (texture.TryGetProperty("extensions", out var exts) &&
                    exts.TryGetProperty("KHR_texture_transform", out var transform))
                {
                    texCoord = Int(transform, "texCoord", texCoord);
                    Require(!transform.TryGetProperty("rotation", out var rot) || rot.GetSingle() == 0, "Rotated texture transform");
                    var scale = Values(transform, "scale", 1, 1);
                    var offset = Values(transform, "offset", 0, 0);
                    // The Y offset is re-expressed for the flipped V axis used in ReadGroup: a
                    // scale of (0.5, 0.5) with an offset of (0, 0.25) gives 1 - 0.25 - 0.5 = 0.25.
                    finish.TilingOffset = [scale[0], scale[1], offset[0], 1 - offset[1] - scale[1]];
                }
                Require(texCoord == 0, "Only TEXCOORD_0 is supported");
            }
        }
        // File materials occupy indices below defaultMaterial. A Plain fallback is appended at
        // that index only when an instanced primitive lacks a material: with 3 materials, 0..2 are
        // explicit and 3 is the fallback.
        defaultMaterial = list.Count;
        if (instances.Any(i => At(root.GetProperty("meshes"), i.Mesh).GetProperty("primitives")
            .EnumerateArray().Any(p => !p.TryGetProperty("material", out _))))
            list.Add(Plain());
        result.Materials = list.ToArray();
        result.Maps = maps.ToArray();
    }

    /// <summary>
    /// Builds one mesh instance. It assigns a vertex range to each distinct attribute set and one
    /// Section per primitive with its triangles and material, then fills positions, normals, UVs
    /// and weights range by range.
    /// </summary>
    private Group ReadGroup(int node, JsonElement mesh, int skin)
    {
        var group = new Group { Node = node };
        ReadSkin(group, skin);
        var sections = new List<Section>();
        var ranges = new Dictionary<Channels, (int Start, int Count)>();
        int count = 0;
        foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
        {
            var attr = prim.GetProperty("attributes");
            // With a single joints/weights set, a vertex has at most four influences.
            Require(!attr.TryGetProperty("WEIGHTS_1", out _) && !attr.TryGetProperty("JOINTS_1", out _),
                "More than four skin influences per vertex");
            var channels = new Channels(attr.GetProperty("POSITION").GetInt32(), Int(attr, "NORMAL", -1),
                Int(attr, "TEXCOORD_0", -1), Int(attr, "JOINTS_0", -1), Int(attr, "WEIGHTS_0", -1));
            // Skin attributes must be present exactly when the node has a skin.
            Require(skin >= 0 && channels.Joints >= 0 && channels.Weights >= 0 ||
                skin < 0 && channels.Joints == -1 && channels.Weights == -1, "Missing or unexpected skin attributes");
            // A primitive whose accessor ids all match an earlier one reuses that range, so shared
            // vertices are stored once.
            if (!ranges.TryGetValue(channels, out var source))
            {
                int vertices = At(accessors, channels.Position).GetProperty("count").GetInt32();
                // The check is written as a subtraction so the sum cannot overflow. vertexCount
                // spans every group, so with 3,999,000 vertices already used, a 1,500-vertex range
                // fails.
                Require(vertices > 0 && vertices <= 4_000_000 - vertexCount, "Geometry exceeds the vertex budget");
                vertexCount += vertices;
                source = (count, vertices);
                ranges.Add(channels, source);
                count += vertices;
            }
            // A primitive without a material uses the fallback at defaultMaterial; an explicit
            // index must be below it.
            int material = defaultMaterial;
            if (prim.TryGetProperty("material", out var mat))
            {
                material = mat.GetInt32();
                Require(material >= 0 && material < defaultMaterial, "Invalid material index");
            }
            // A textured material needs TEXCOORD_0 on every primitive that uses it.
            Require(channels.UV >= 0 || result.Materials[material].Texture < 0, "Missing texture coordinate");
            // Indices must be unsigned integer scalars; without them the primitive uses its
            // vertices in order.
            var indices = prim.TryGetProperty("indices", out var indicesAccessor)
                ? ReadChannel(indicesAccessor.GetInt32(), "SCALAR", -1, true) : null;
            // Turns the i-th index into a group-wide vertex after checking that it lies within
            // this primitive's range.
            int Vertex(int i)
            {
                int local = indices?.Index(i) ?? i;
                Require((uint)local < (uint)source.Count, "Vertex index outside primitive");
                return source.Start + local;
            }
            // ReadScene already required this count to be a positive multiple of 3, so i + 2 stays
            // in bounds.
            int primitiveItems = indices?.Count ?? source.Count;
            var triangles = new int[primitiveItems];
            // The second and third vertices are swapped to reverse the winding, since the X mirror
            // would otherwise turn faces inside out.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                triangles[i] = Vertex(i);
                triangles[i + 1] = Vertex(i + 2);
                triangles[i + 2] = Vertex(i + 1);
            }
            sections.Add(new Section { Triangles = triangles, Material = material });
        }
        group.Sections = sections.ToArray();
        group.Vertices = new float[count * 3];
        group.Normals = new float[count * 3];
        group.UV = new float[count * 2];
        // Counts holds the number of influences for each vertex, and Weights lists the influences
        // flat in vertex order; both stay empty without a skin.
        group.Counts = skin >= 0 ? new byte[count] : [];
        var influences = new List<Influence>(skin >= 0 ? count * 2 : 0);
        // Ranges are processed by their start so influences are appended in vertex order, matching
        // Counts.
        foreach (var (channels, range) in ranges.OrderBy(pair => pair.Value.Start))
        {
            var position = ReadChannel(channels.Position, "VEC3", range.Count);
            // NORMAL is read unconditionally, so a primitive without it fails in At.
            var normal = ReadChannel(channels.Normal, "VEC3", range.Count);
            var uv = channels.UV < 0 ? null : ReadChannel(channels.UV, "VEC2", range.Count, normalized: true);
            for (int i = 0; i < range.Count; i++)
            {
                int vertex = range.Start + i;
                // X is negated for positions and normals to mirror the model.
                group.Vertices[vertex * 3] = -position.Value(i, 0);
                group.Vertices[vertex * 3 + 1] = position.Value(i, 1);
                group.Vertices[vertex * 3 + 2] = position.Value(i, 2);
                group.Normals[vertex * 3] = -normal.Value(i, 0);
                group.Normals[vertex * 3 + 1] = normal.Value(i, 1);
                group.Normals[vertex * 3 + 2] = normal.Value(i, 2);
                if (uv != null)
                {
                    group.UV[vertex * 2] = uv.Value(i, 0);
                    // V is flipped; without UVs these entries stay 0.
                    group.UV[vertex * 2 + 1] = 1 - uv.Value(i, 1);
                }
            }
            if (skin >= 0)
                ReadWeights(group, influences, channels, range.Start, range.Count);
        }
        group.Weights = [.. influences];
        return group;
    }

    /// <summary>
    /// For each vertex, keeps the nonzero influences sorted by weight, highest first, and checks
    /// that they sum to about 1. It rescales them to exactly 1, appends them to output, and stores
    /// their number in Counts.
    /// </summary>
    private void ReadWeights(Group group, List<Influence> output, Channels channels, int start, int count)
    {
        var joints = ReadChannel(channels.Joints, "VEC4", count, true);
        var weights = ReadChannel(channels.Weights, "VEC4", count, normalized: true);
        // Scratch space reused for every vertex; only the first used entries are valid.
        Span<Influence> best = stackalloc Influence[4];
        for (int vertex = 0; vertex < count; vertex++)
        {
            byte used = 0;
            float total = 0;
            for (int slot = 0; slot < 4; slot++)
            {
                float weight = weights.Value(vertex, slot);
                // Zero weights are skipped before their joint is read, so unused slots may hold
                // any joint index.
                if (weight == 0) continue;
                int bone = joints.Index(vertex, slot);
                // Joint indices are read unsigned, so only the upper bound needs checking; a
                // negative float weight fails weight > 0.
                Require(bone < group.Bones.Length && weight > 0 && weight <= 1, "Invalid skin weight or joint");
                int place = used++;
                // Insertion sort: weights of 0.3 and then 0.7 end up as best = [0.7, 0.3].
                while (place > 0 && best[place - 1].Weight < weight)
                {
                    best[place] = best[place - 1];
                    place--;
                }
                best[place] = new Influence { Index = bone, Weight = weight };
                total += weight;
            }
            // The sum must lie within 0.02 of 1. Normalized bytes 128 and 127 give 0.502 + 0.498
            // and pass, while an all-zero vertex sums to 0 and fails.
            Require(Math.Abs(total - 1) < .02f, "Unnormalized vertex weights");
            group.Counts[start + vertex] = used;
            for (int i = 0; i < used; i++)
            {
                best[i].Weight /= total;
                output.Add(best[i]);
            }
        }
    }

    /// <summary>
    /// Returns a node's local pose as ten floats, mirrored across X: position, quaternion x y z w,
    /// then scale.
    /// </summary>
    private static float[] Pose(JsonElement node)
    {
        float[] position, rotation, scale;
        if (node.TryGetProperty("matrix", out _))
        {
            Require(!node.TryGetProperty("translation", out _) && !node.TryGetProperty("scale", out _) &&
                !node.TryGetProperty("rotation", out _), "Node has both matrix and TRS");
            var m = Values(node, "matrix", new float[16]);
            // glTF stores matrices column-major, and feeding them row by row into Matrix4x4 gives
            // the row-vector layout System.Numerics uses, with translation from m[12..14].
            // Matrices that Decompose cannot split are rejected.
            Require(Matrix4x4.Decompose(new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]), out var s, out var q, out var t),
                "Invalid node matrix");
            position = [t.X, t.Y, t.Z];
            rotation = [q.X, q.Y, q.Z, q.W];
            scale = [s.X, s.Y, s.Z];
        }
        else
        {
            position = Values(node, "translation", 0, 0, 0);
            rotation = Values(node, "rotation", 0, 0, 0, 1);
            scale = Values(node, "scale", 1, 1, 1);
        }
        // Mirroring X negates position X and the quaternion's Y and Z, while scale keeps its sign.
        // The identity pose stays [0,0,0, 0,0,0,1, 1,1,1].
        return [-position[0], position[1], position[2], rotation[0], -rotation[1], -rotation[2], rotation[3],
            scale[0], scale[1], scale[2]];
    }

    private int PartIndex(int node)
    {
        if (!sceneIndex.TryGetValue(node, out int part))
            throw new InvalidDataException("Referenced bone is outside the active scene");
        return part;
    }

    /// <summary>
    /// Walks the chosen scene depth-first, numbering parts in visit order, recording mesh instances
    /// and enforcing the draw and triangle budgets. It then validates humanoid bones and assigns
    /// their slots.
    /// </summary>
    private void ReadScene()
    {
        var scene = At(root.GetProperty("scenes"), Int(root, "scene"));
        // Part 0 is a synthetic root with an identity pose; top-level scene nodes get parent 0, so
        // file nodes start at part 1.
        var parts = new List<Part> { new() { Parent = -1, Pose = [0, 0, 0, 0, 0, 0, 1, 1, 1, 1] } };
        void Visit(int id, int parent, int depth)
        {
            // TryAdd fails when a node is reached twice, which catches both cycles and nodes
            // shared by two parents; the 256 depth cap bounds the recursion.
            Require(depth <= 256 && sceneIndex.TryAdd(id, parts.Count), "Cyclic, repeated or excessively deep node");
            var node = At(nodes, id);
            int part = parts.Count;
            parts.Add(new Part { Parent = parent, Pose = Pose(node) });
            if (node.TryGetProperty("mesh", out var meshIndex))
            {
                int index = meshIndex.GetInt32(), skin = Int(node, "skin", -1);
                // Int returns -1 for an absent skin, so a present negative value is caught here
                // separately.
                Require(!node.TryGetProperty("skin", out _) || skin >= 0, "Invalid skin index");
                instances.Add((part, index, skin));
                var mesh = At(root.GetProperty("meshes"), index);
                foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
                {
                    // An absent mode defaults to 4, the only mode accepted.
                    Require(Int(primitive, "mode", 4) == 4, "Only triangle lists are supported");
                    int position = primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32();
                    // Without indices, the position count stands in for the index count.
                    int indices = Int(primitive, "indices", position);
                    int indexCount = At(accessors, indices).GetProperty("count").GetInt32();
                    Require(indexCount > 0 && indexCount % 3 == 0, "Invalid triangle list");
                    result.Info.Triangles = checked(result.Info.Triangles + indexCount / 3);
                    result.Info.Draws++;
                    // Budgets count per instance, so a mesh reused by several nodes counts each
                    // time.
                    Require(result.Info.Draws <= 16384 && result.Info.Triangles <= 8_000_000,
                        "Geometry exceeds the reader budget");
                }
            }
            if (node.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray())
                    Visit(child.GetInt32(), part, depth + 1);
        }
        foreach (var child in scene.GetProperty("nodes").EnumerateArray())
            Visit(child.GetInt32(), 0, 1);

        var used = new HashSet<int>();
        foreach (var bone in vrm.GetProperty("humanoid").GetProperty("humanBones").EnumerateObject())
        {
            int part = PartIndex(bone.Value.GetProperty("node").GetInt32());
            Require(used.Add(part), "Duplicate humanoid bone node");
            var pose = parts[part].Pose;
            // Indices 7 to 9 of a pose hold its scale, which must be positive on every humanoid
            // bone.
            Require(pose[7] > 0 && pose[8] > 0 && pose[9] > 0, "Invalid humanoid bone scale");
            if (Slots.TryGetValue(bone.Name, out var slot)) parts[part].BoneSlot = slot;
        }
        result.Nodes = parts.ToArray();
        ModelChecks.ValidateRig(result.Nodes);
    }

    /// <summary>
    /// An absent optional key yields an empty array. A present one must hold 1 to 4096 entries, so
    /// an empty JSON array is rejected, and a missing required key throws from GetProperty.
    /// </summary>
    internal static JsonElement[] Array(JsonElement obj, string key, bool required = false)
    {
        if (!required && !obj.TryGetProperty(key, out _)) return [];
        var value = obj.GetProperty(key);
        int count = value.GetArrayLength();
        Require(count > 0 && count <= 4096, "Invalid spring array: " + key);
        return value.EnumerateArray().ToArray();
    }

    /// <summary>
    /// initial is used when the key is absent; either way the value must be finite and
    /// non-negative.
    /// </summary>
    internal static float Float(JsonElement obj, string key, float initial = 0)
    {
        float value = obj.TryGetProperty(key, out var element) ? element.GetSingle() : initial;
        Require(float.IsFinite(value) && value >= 0, "Invalid spring " + key);
        return value;
    }

    /// <summary>
    /// Reads a vector that defaults to (0, y, 0), mirrored in X. LengthSquared is infinite or NaN
    /// when a component is non-finite or too large to square, so such vectors are rejected.
    /// </summary>
    internal static Vector3 Vector(JsonElement obj, string key, float y = 0)
    {
        var value = Values(obj, key, 0, y, 0);
        var vector = new Vector3(-value[0], value[1], value[2]);
        Require(float.IsFinite(vector.LengthSquared()), "Invalid spring " + key);
        return vector;
    }

    /// <summary>
    /// Returns null without the spring extension. Otherwise it resolves colliders to parts and
    /// collider groups to collider indices, and splits each spring's joint chain into head-to-next
    /// segments under shared budgets.
    /// </summary>
    private SpringRig? ReadSprings()
    {
        if (!root.GetProperty("extensions").TryGetProperty("VRMC_springBone", out var springExtension)) return null;
        Require(springExtension.GetProperty("specVersion").GetString() == "1.0", "Expected VRMC_springBone 1.0");
        var colliders = Array(springExtension, "colliders").Select(item =>
        {
            var shape = item.GetProperty("shape");
            // Exactly one of capsule or sphere must be present; a failed TryGetProperty leaves a
            // default element whose ValueKind is Undefined.
            Require(shape.TryGetProperty("capsule", out var capsule) ==
                !shape.TryGetProperty("sphere", out var sphere), "Invalid spring collider shape");
            var data = capsule.ValueKind == JsonValueKind.Undefined ? sphere : capsule;
            var point = Vector(data, "offset");
            // A sphere is stored as a capsule whose tail equals its offset, and the radius
            // defaults to 0.
            return new SpringCollider(PartIndex(item.GetProperty("node").GetInt32()), point,
                capsule.ValueKind == JsonValueKind.Undefined ? point : Vector(data, "tail"), Float(data, "radius"));
        }).ToArray();
        var groups = Array(springExtension, "colliderGroups").Select(group =>
            Array(group, "colliders", true).Select(value =>
            {
                int index = value.GetInt32();
                Require((uint)index < colliders.Length, "Invalid spring collider index");
                return index;
            }).ToArray()).ToArray();
        var springs = Array(springExtension, "springs");
        var reachable = new HashSet<int>();
        var segments = new List<SpringSegment>();
        // Collider-test budget, spent on every group reference and on each segment times its
        // distinct contacts. Example: a spring with one 10-collider group and 5 joints spends 10 +
        // 4*10 = 50.
        int colliderEdges = 131072;
        foreach (var spring in springs)
        {
            int center = spring.TryGetProperty("center", out var node) ? PartIndex(node.GetInt32()) : -1;
            var unique = new HashSet<int>();
            foreach (var value in Array(spring, "colliderGroups"))
            {
                int group = value.GetInt32();
                Require((uint)group < groups.Length, "Invalid spring collider group");
                colliderEdges -= groups[group].Length;
                Require(colliderEdges >= 0, "Spring collider budget exceeded");
                unique.UnionWith(groups[group]);
            }
            // A collider listed in several referenced groups counts once per segment.
            int[] contacts = [.. unique];
            var joints = Array(spring, "joints", true);
            colliderEdges -= (joints.Length - 1) * contacts.Length;
            // reachable holds joints from all springs, so the 4096 cap applies to their total.
            Require(colliderEdges >= 0 && reachable.Count + joints.Length <= 4096, "Spring simulation budget exceeded");
            for (int joint = 0; joint < joints.Length; joint++)
            {
                var item = joints[joint];
                int part = PartIndex(item.GetProperty("node").GetInt32());
                // A node may appear as a joint only once across every spring.
                Require(reachable.Add(part), "Repeated spring joint");
                float drag = Float(item, "dragForce", .5f);
                Require(drag <= 1, "Invalid spring drag");
                float radius = Float(item, "hitRadius"), stiffness = Float(item, "stiffness", 1);
                // The gravity direction defaults to (0, -1, 0) and its power to 0, which gives no
                // gravity.
                var gravity = Vector(item, "gravityDir", -1) * Float(item, "gravityPower");
                Require(float.IsFinite(gravity.LengthSquared()), "Invalid spring gravity");
                // The last joint ends the chain without a segment, though its values are still
                // validated.
                if (joint + 1 == joints.Length) break;
                int child = PartIndex(joints[joint + 1].GetProperty("node").GetInt32());
                // The next joint must be a descendant, not necessarily a direct child, found by
                // walking parents up to the root.
                int parent = result.Nodes[child].Parent;
                while (parent >= 0 && parent != part) parent = result.Nodes[parent].Parent;
                Require(parent == part, "Spring joints must follow the node hierarchy");
                segments.Add(new SpringSegment(part, child, center, radius, stiffness, drag, gravity, contacts));
            }
        }
        // Segments are sorted by head part, and springs.Length is passed as the spring count.
        return new SpringRig(colliders, [.. segments.OrderBy(s => s.Head)], springs.Length);
    }
}
