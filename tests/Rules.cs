// The rules the jobs rest on: reading and checking models, ids, choices, lobby entries, guards,
// camera settings, movement, hands and springs.
using System.Numerics;
using System.Text.Json.Nodes;
using DravoTix.VRMAvatarMod.Models;
using DravoTix.VRMAvatarMod.Networking;
using DravoTix.VRMAvatarMod.Vrm;

namespace DravoTix.VRMAvatarMod.Tests;

/// <summary>
/// Tests that call the mod's rule types directly, with no running game.
/// </summary>
public class Rules
{
    /// <summary>
    /// Builds the test model in memory and reads it under the id test.alpha.
    /// </summary>
    static Model Read(Vrm vrm) => VrmFile.Read(new MemoryStream(vrm.Build()), "test.alpha");

    [Fact]
    public void ReaderMapsHumanoidBonesToSlots()
    {
        var model = Read(new Vrm());
        // Collects every bone slot the reader assigned to a node, skipping None, and checks that
        // each required slot is among them.
        var slots = model.Nodes.Select(n => n.BoneSlot).Where(s => s != BoneSlot.None).ToHashSet();
        Assert.Subset(slots, ModelChecks.Required.ToHashSet());
        // Three indices make one triangle, and the MASK alpha mode of the single material is read
        // as Cutout.
        Assert.Equal(1, model.Info.Triangles);
        Assert.Equal(SurfaceMode.Cutout, Assert.Single(model.Materials).Mode);
    }

    /// <summary>
    /// Each row holds a fault name, an edit to the glTF JSON (or null), the weight put on every
    /// vertex, and the exact expected message. The weights row leaves the JSON as it is and uses
    /// 0.5, so each vertex's weights sum to 0.5 instead of 1.
    /// </summary>
    public static TheoryData<string, Action<JsonNode>, float, string> Faults => new()
    {
        { "header", j => j["asset"]!["version"] = "1.0", 1, "A VRM 1.0 model is required" },
        { "external buffer", j => j["buffers"]![0]!["uri"] = "data.bin", 1, "External buffers are not accepted" },
        { "missing bone", j => j["extensions"]!["VRMC_vrm"]!["humanoid"]!["humanBones"]!.AsObject().Remove("leftFoot"), 1, "Missing BoneSlot LeftFoot" },
        { "weights", null, 0.5f, "Unnormalized vertex weights" },
        { "extension", j => j["extensionsRequired"] = new JsonArray("KHR_draco_mesh_compression"), 1, "Unsupported required extension: KHR_draco_mesh_compression" },
    };

    [Theory, MemberData(nameof(Faults))]
    public void ReaderRejectsFaultyModels(string fault, Action<JsonNode> edit, float weight, string message)
    {
        // The fault name goes into the failure text, so a wrong message shows which row failed.
        var error = Assert.Throws<InvalidDataException>(() => Read(new Vrm { Edit = edit, Weight = weight }));
        Assert.True(error.Message == message, fault + ": " + error.Message);
    }

    [Fact]
    public void ReaderRejectsABadGlbHeader()
    {
        var bytes = new Vrm().Build();
        // Changing the first byte breaks the GLB magic, and the reader reports a header error.
        // This call passes no id.
        bytes[0] = (byte)'x';
        Assert.Equal("Expected a binary glTF 2.0 file", Assert.Throws<InvalidDataException>(() => VrmFile.Read(new MemoryStream(bytes))).Message);
    }

    /// <summary>
    /// The cases show that a valid id needs a dot, has no leading, trailing or doubled dot, has no
    /// hyphen just before a dot, and has no uppercase letters.
    /// </summary>
    [Theory]
    [InlineData("studio.name", true)]
    [InlineData("a-b.c9", true)]
    [InlineData("abc", false)]
    [InlineData("a..b", false)]
    [InlineData("a-.b", false)]
    [InlineData(".ab", false)]
    [InlineData("ab.", false)]
    [InlineData("Ab.c", false)]
    [InlineData("a.", false)]
    public void ModelIds(string id, bool valid) => Assert.Equal(valid, ModelChecks.IsModelId(id));

    [Theory]
    [InlineData("""{"id": "Bad"}""", "Invalid avatar.json id. Example: studio.name")]
    [InlineData("""{"id": "test.alpha", "model": "other.vrm"}""", "avatar.json model must match the VRM filename in the same folder")]
    public void PackageIdRejectsBadAvatarJson(string json, string message)
    {
        // Each case gets its own temporary folder. The a.vrm path passed to Read is only compared
        // by name with avatar.json.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "avatar.json"), json);
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => PackageId.Read(Path.Combine(folder, "a.vrm"))).Message);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PackageIdNeedsOneModelPerFolderWithoutAModelField()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "avatar.json"), """{"id": "test.alpha"}""");
        // With no model field, one .vrm in the folder is enough to read the id. A second .vrm
        // makes the choice ambiguous, and Read throws.
        File.WriteAllText(Path.Combine(folder, "a.vrm"), "");
        Assert.Equal("test.alpha", PackageId.Read(Path.Combine(folder, "a.vrm")));
        File.WriteAllText(Path.Combine(folder, "b.vrm"), "");
        Assert.Throws<InvalidDataException>(() => PackageId.Read(Path.Combine(folder, "a.vrm")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SelectionsResolveAnnouncedThenRememberedThenDefault()
    {
        var prefs = new Selections { Default = "test.default", Players = { [7] = "test.kept" } };
        Func<string, bool> have = id => id is "test.here" or "test.kept" or "test.default";
        // Resolution order, traced: an available announced id wins; if it is unavailable, slot 7's
        // remembered id is used; slot 8 has none, so the default is used; slot 0 and an announced
        // "-" give an empty id.
        Assert.Equal("test.here", prefs.Resolve(7, "test.here", have));
        Assert.Equal("test.kept", prefs.Resolve(7, "test.gone", have));
        Assert.Equal("test.default", prefs.Resolve(8, "test.gone", have));
        Assert.Equal("", prefs.Resolve(0, "test.here", have));
        Assert.Equal("", prefs.Resolve(7, "-", have));
        // Unmatched gives the default only when that default is available, otherwise an empty id.
        Assert.Equal("test.default", prefs.Unmatched(have));
        Assert.Equal("", prefs.Unmatched(_ => false));
    }

    /// <summary>
    /// Fake lobby in which the local member is 10 in the given slot. Members lists self first, and
    /// Read returns what Write stored for self and the fixed data for everyone else.
    /// </summary>
    sealed class Room(int slot, params (ulong Member, string Data)[] members) : IRoom
    {
        public ulong Lobby => 1;
        public ulong Self => 10;
        public int LocalSlot => slot;
        public IReadOnlyList<ulong> Members => [Self, .. members.Select(m => m.Member)];
        public string Written;
        public string Read(ulong member) => member == Self ? Written : members.First(m => m.Member == member).Data;
        public void Write(string value) => Written = value;
    }

    [Fact]
    public void SyncSkipsBadSlotsAndClaimsOfTheLocalSlotAndSharedSlots()
    {
        var sync = new Sync();
        // Traced results: "03" (leading zero) and a claim on local slot 1 are ignored. Slot 4,
        // claimed twice, maps to no member, though 13 still keeps its id. "5:-" maps slot 5 with
        // no model. "Bad" is not a valid id, so slot 6 stays unmapped.
        var room = new Room(1, (11, "03:test.a"), (12, "1:test.b"), (13, "4:test.c"), (14, "4:test.d"), (15, "5:-"), (16, "6:Bad"));
        // With every id available, Tick writes the local entry as "1:test.mine".
        sync.Tick(room, new Selections { Mine = "test.mine" }, _ => true, 0);
        Assert.Equal("1:test.mine", room.Written);
        Assert.Equal("", sync.Remote[11]);
        Assert.Equal("", sync.Remote[12]);
        Assert.Equal("test.c", sync.Remote[13]);
        Assert.False(sync.TryMember(4, out _));
        Assert.True(sync.TryMember(5, out var member) && member == 15);
        Assert.Equal("", sync.Remote[16]);
        Assert.False(sync.TryMember(6, out _));
    }

    [Fact]
    public void IdentitySharesOnlyAnAvailableChoiceWhileSharing()
    {
        // Encode returns the id only while sharing is on (the default here) and the model is
        // available; otherwise it returns "-". Decode turns "-" back into an empty id.
        Assert.Equal("test.a", Identity.Encode(new Selections { Mine = "test.a" }, _ => true));
        Assert.Equal("-", Identity.Encode(new Selections { Mine = "test.a", Share = false }, _ => true));
        Assert.Equal("-", Identity.Encode(new Selections { Mine = "test.a" }, _ => false));
        Assert.Equal("", Identity.Decode("-"));
    }

    [Fact]
    public void FeatureGuardStopsOnlyOnMissingBindings()
    {
        // Every exception goes to the handler. Only a MissingMethodException, found here as an
        // inner exception, disables the guard, after which actions are skipped. The counter
        // therefore ends at 2, not 12.
        var guard = new FeatureGuard();
        var calls = 0;
        guard.Run(() => throw new InvalidOperationException(), _ => calls++);
        Assert.False(guard.Disabled);
        guard.Run(() => throw new InvalidOperationException("wrapped", new MissingMethodException()), _ => calls++);
        Assert.True(guard.Disabled);
        guard.Run(() => calls += 10, _ => { });
        Assert.Equal(2, calls);
    }

    [Fact]
    public void CameraSettingsClampAndCycle()
    {
        // The setters clamp: distance 9 becomes 5, shoulder -2 becomes -0.8, and height 2 becomes
        // 0.8. An out-of-range mode becomes First.
        var camera = new CameraSettings { Distance = 9, Shoulder = -2, Height = 2 };
        Assert.Equal((5f, -0.8f, 0.8f), (camera.Distance, camera.Shoulder, camera.Height));
        camera.Mode = (ViewMode)9;
        Assert.Equal(ViewMode.First, camera.Mode);
        camera.Cycle();
        camera.Cycle();
        Assert.Equal(ViewMode.Front, camera.Mode);
        camera.Cycle();
        Assert.Equal(ViewMode.First, camera.Mode);
        // Values with these inputs: Clearance(4, 3, 0.1) is 3; Pitch(-30) with the flag is 8;
        // Pitch(-80) without it is clamped to -55.
        Assert.Equal(3f, CameraSettings.Clearance(4, 3, 0.1f));
        Assert.Equal(8f, CameraSettings.Pitch(-30, true));
        Assert.Equal(-55f, CameraSettings.Pitch(-80, false));
    }

    [Fact]
    public void LocomotionRunsAboveTheMidpointAndAirborneOverrides()
    {
        // With 2 and 6 the midpoint is 4. A value of 4 sets the first flag, 4.1 sets the second,
        // an airborne 5 sets the first and third, and ForFrame(false) on a grounded 5 leaves only
        // the fourth.
        Assert.Equal(new Locomotion(true, false, false, false), Locomotion.FromMovement(4, 2, 6, false));
        Assert.Equal(new Locomotion(false, true, false, false), Locomotion.FromMovement(4.1f, 2, 6, false));
        Assert.Equal(new Locomotion(true, false, true, false), Locomotion.FromMovement(5, 2, 6, true));
        Assert.Equal(new Locomotion(false, false, false, true), Locomotion.FromMovement(5, 2, 6, false).ForFrame(false));
    }

    [Fact]
    public void HandPoseBendsEachFingerJointAndHoldsByAnimatorFlags()
    {
        // Finger slots are consecutive, so thumb1 + 3 × digit + joint reaches each joint. For
        // example, digit 1, joint 2 is thumb1 + 5. Joints run out along -x, and digits are spaced
        // along z.
        var points = new Dictionary<BoneSlot, Vector3> { [BoneSlot.LeftHand] = new(0, 0, 0) };
        for (var digit = 0; digit < 5; digit++)
            for (var joint = 0; joint < 3; joint++)
                points[(BoneSlot)((byte)BoneSlot.LeftHandThumb1 + 3 * digit + joint)] = new(-0.05f - 0.03f * joint, 0, 0.03f - 0.015f * digit);
        var pose = new HandPose(points, true);
        Assert.Equal(15, pose.Fingers.Count);
        Assert.True(pose.Forward.X < -0.9f);
        Assert.True(pose.Palm.Y <= 0);
        // A hand with only its wrist point has no finger joints to bend.
        Assert.Empty(new HandPose(new Dictionary<BoneSlot, Vector3> { [BoneSlot.RightHand] = default }, false).Fingers);
        Assert.Equal((false, true), HandPose.Held(true, false));
        Assert.Equal((true, true), HandPose.Held(false, true));
    }

    [Fact]
    public void SpringTipsArePushedOutOfCollidersAndKeepTheirLength()
    {
        // Capsule from the origin to (0,2,0) with radius 0.5. A 0.1-radius tip at x 0.2 is inside
        // it and is pushed out to 0.5 + 0.1 = 0.6. A tip at x 2 is clear and does not move.
        var capsule = new SpringObstacle(new(0, 0, 0), new(0, 2, 0), 0.5f);
        Assert.Equal(new Vector3(0.6f, 1, 0), capsule.Push(new(0.2f, 1, 0), 0.1f, Vector3.UnitY));
        Assert.Equal(new Vector3(2, 1, 0), capsule.Push(new(2, 1, 0), 0.1f, Vector3.UnitY));
        var segment = new SpringSegment(0, 1, -1, 0, 1, 0.4f, Vector3.Zero, [0]);
        var head = new Vector3(0, 1, 0);
        // Even after the 0.3 sphere at the origin pushes it, the tip stays the segment's length of
        // 1 from the head, and it ends up beyond x 0.1.
        var tip = SpringSolver.Step(segment, head, -Vector3.UnitY, 1, new(0, 0, 0), new(0.1f, 0, 0), 0.02f, 0.02f, 1, [new(new(0, 0, 0), new(0, 0, 0), 0.3f)]);
        Assert.Equal(1, (tip - head).Length(), 4);
        Assert.True(tip.X > 0.1f);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("1.0\u0007")]
    public void CompatibilityReportsUnknownVersions(string game)
    {
        // A null, blank or control-character game version reports unknown, as does a Unity lookup
        // that throws. The BepInEx version is trimmed.
        Assert.Equal("[Compatibility] Mod=1.0.1 Game=unknown Unity=unknown BepInEx=6.0",
            Compatibility.Describe("1.0.1", () => game, () => throw new InvalidOperationException(), () => " 6.0 "));
    }
}
