// One test a job, run as the example host runs the plug-in: Plugin.Load, the Driver it adds, and the
// Session that Driver starts, on the stand-ins.
namespace DravoTix.VRMAvatarMod.Tests;

public class Jobs
{
    /// <summary>
    /// Preferences JSON that sets the local choice to test.alpha. Tests that pass it to Prefer and
    /// also add a model with that id start out already wearing it.
    /// </summary>
    const string Wearing = """{"Mine": "test.alpha"}""";

    [Fact]
    public void LoadLogsCompatibilityAndReady()
    {
        // Start does not wait for the model scan. The compatibility and ready lines are checked
        // first, and then Until runs frames until the scan's count appears. No models were added,
        // so the count is 0.
        using var play = new Play().Start();
        Assert.Contains("[Compatibility] Mod=1.0.1 Game=unknown Unity=unknown BepInEx=", play.Log);
        Assert.Contains("DravoTix-VRMAvatarMod ready. F5 cycles views. F8 opens the wardrobe.", play.Log);
        play.Until("Found 0 local avatar(s)");
    }

    [Fact]
    public void CatalogKeepsGoodFilesAndWarnsOfBrokenAndDuplicates()
    {
        // Two of the three folders declare the same id, and a non-GLB file is written next to
        // them. Of the three valid models, both duplicates are left out, so the count below is 1.
        using var play = new Play().Add("good", "test.good").Add("one", "test.same").Add("two", "test.same");
        File.WriteAllText(Path.Combine(play.Models, "broken.vrm"), "not a model");
        // The broken file must be written before Started, so that the scan at start finds it.
        play.Started();
        Assert.Contains("Found 1 local avatar(s)", play.Log);
        Assert.Contains("broken.vrm — Invalid GLB size", play.Log);
        Assert.Contains($"Duplicate model ID test.same — {Path.Combine("one", "one.vrm")}, {Path.Combine("two", "two.vrm")}", play.Log);
    }

    [Fact]
    public void PreferencesAreSavedAndRestoredOnTheNextStart()
    {
        using var play = new Play().Add("alpha", "test.alpha").Started();
        play.Press("F8");
        // The button's label shows the current state. Clicking it turns sharing off and writes the
        // preferences file at once, which Saved then reads back.
        play.Click("Share ID   ON");
        Assert.False(play.Saved().GetProperty("Share").GetBoolean());
        // Start disposes the running game and starts a new one over the same folder. The label
        // after F8 therefore reflects the value read back from disk.
        play.Start().Until("local avatar(s)");
        play.Press("F8");
        Assert.Contains("Share ID   OFF", play.Texts);
    }

    [Fact]
    public void BrokenPreferencesAreLeftUntouchedAndShownInTheWardrobe()
    {
        using var play = new Play().Prefer("{ broken").Started();
        play.Press("F8");
        play.Click("Share ID   ON");
        // Preferences that cannot be parsed are not overwritten, even after a setting changes. The
        // wardrobe instead shows a status line that starts with a fixed message, followed by
        // detail.
        Assert.Equal("{ broken", File.ReadAllText(play.Preferences));
        Assert.Contains(play.Texts, t => t.StartsWith("Preferences could not be loaded. Original file preserved. · "));
    }

    [Fact]
    public void WardrobeWearsTheChosenModelAndEscapeCloses()
    {
        using var play = new Play().Add("alpha", "test.alpha").Started();
        play.Press("F8");
        // Clicking the model's name shows its details. The author and version come from the VRM
        // meta, and the triangle and section counts come from the test mesh's single three-index
        // primitive.
        play.Click("Test Avatar");
        Assert.Contains("Tester   /   2.1", play.Texts);
        Assert.Contains("1 tris   ·   1 sections", play.Texts);
        play.Click("Wear this model");
        Assert.Equal("test.alpha", play.Saved().GetProperty("Mine").GetString());
        Assert.Contains("Selected", play.Texts);
        // The model is applied over later frames, so the test waits for the log line instead of
        // asserting right away.
        play.Until("Applied local model test.alpha");
        play.Press("Escape");
        Assert.Empty(play.Texts);
    }

    [Fact]
    public void CustomizablesMenuOffersTheF8ButtonAndClosingItClosesTheWardrobe()
    {
        using var play = new Play().Started();
        play.Game.Local.customizablesMenuOpen = true;
        // Two frames let the mod notice the game's menu flag before the F8 button is looked up.
        play.Game.Frames(2);
        play.Click("F8   MODELS");
        Assert.Contains("Close  F8", play.Texts);
        // Clearing the game's menu flag also closes the wardrobe that was opened from it.
        play.Game.Local.customizablesMenuOpen = false;
        play.Game.Frames(2);
        Assert.Empty(play.Texts);
    }

    [Fact]
    public void LocalAvatarReplacesTheBodyAndUnloadRestoresIt()
    {
        using var play = new Play().Add("alpha", "test.alpha").Prefer(Wearing).Started();
        play.Until("Applied local model test.alpha");
        // The test model has one hair chain of two joints and one head collider, which gives these
        // counts. It has no finger bones, so both finger counts are zero.
        Assert.Contains("VRM SpringBone: 1 chains, 1 segments, 1 colliders", play.Log);
        Assert.Contains("Procedural finger joints: left=0, right=0", play.Log);
        play.Press("F5");
        // In the rear view the game's jumpsuit is switched off, and the mod's object under the
        // body is the only thing drawn.
        Assert.True(play.Suit().forceRenderingOff);
        Assert.Equal(["Player 1/ThirdPerson/Body/DravoTix-VRMAvatarMod/None/None"], play.Game.Drawn);
        play.Game.Walk(60);
        Assert.Contains("Local thigh motion over 2m: game=30.0 deg, VRM=", play.Log);
        // Unloading must undo both changes: the suit renders again and the mod's object is removed
        // from under the body.
        play.Game.Unload();
        Assert.False(play.Suit().forceRenderingOff);
        Assert.Null(play.Suit().transform.parent.Find("DravoTix-VRMAvatarMod"));
    }

    [Fact]
    public void LobbySharesTheChoiceAndShowsEachTeammatesAnnouncedModel()
    {
        using var play = new Play().Add("alpha", "test.alpha").Prefer(Wearing).Started();
        // Remote lobby entries have the form "slot:id". One names the added model; the other names
        // an id that no local file has.
        play.Game.AddRemote(2, 76561198000000002, "2:test.alpha", "Ann");
        play.Game.AddRemote(3, 76561198000000003, "3:missing.model", "Bob");
        play.Until("Avatar links: matched 2, unmatched 0");
        // The remote player whose id is available gets the mod's model, while the other keeps the
        // game's jumpsuit, as the asserts below check.
        play.Until(() => play.Game.Drawn.Contains("Ann/ThirdPerson/Body/DravoTix-VRMAvatarMod/None/None"), "Ann's avatar");
        // The local entry is published as the local slot, a colon, and the chosen id.
        Assert.Contains("76561198000000001 (you): 1:test.alpha", play.Game.LobbyData());
        Assert.Contains("Bob/ThirdPerson/Body/PlayerJumpsuit", play.Game.Drawn);
        Assert.DoesNotContain("Ann/ThirdPerson/Body/PlayerJumpsuit", play.Game.Drawn);
    }

    [Fact]
    public void F5CyclesTheViewAndTheRenderHidesFirstPersonHands()
    {
        using var play = new Play().Started();
        // Each F5 steps the view First → Rear → Front → First and logs the new mode, so the first
        // press gives Rear.
        play.Press("F5");
        Assert.Contains("Camera mode: Rear", play.Log);
        Assert.DoesNotContain("Player 1/CameraHolder/PlayerCamera/FirstPersonArms", play.Game.Drawn);
        Assert.Contains("Player 1/ThirdPerson/Body/PlayerJumpsuit", play.Game.Drawn);
        Assert.StartsWith("PlayerCamera at (0.00, 1.60, -2.80)", play.Game.CameraPose);
        play.Press("F5");
        Assert.Contains("Camera mode: Front", play.Log);
        Assert.StartsWith("PlayerCamera at (0.00, 1.54, 2.77)", play.Game.CameraPose);
        play.Press("F5");
        Assert.Contains("Camera mode: First", play.Log);
        // Back in first person, only the first-person arms are drawn.
        Assert.Equal(["Player 1/CameraHolder/PlayerCamera/FirstPersonArms"], play.Game.Drawn);
    }
}
