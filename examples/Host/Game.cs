// Example host: does what BepInEx, Unity and the game do for the plug-in, on the stand-ins in
// stubs/. It builds the game's scene (players with a T-posed mixamorig skeleton, first-person hands,
// a Steam lobby), creates the plug-in and calls Load, then runs the player loop frame by frame:
// Update and LateUpdate of every live behaviour, then a render of each active camera through the
// render pipeline's events.
using System.Reflection;
using System.Text;
using DravoTix.VRMAvatarMod;
using Fusion;
using Il2CppInterop.Runtime;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host;

/// <summary>
/// Owns one simulated session: the scene roots it builds, the plug-in instance and the input
/// devices. Construct it once, drive it with the input methods and Frame, and dispose it to unload
/// the plug-in and destroy its roots.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// Member-data key that AddRemote publishes a teammate's data under and LobbyData reads back
    /// for every member.
    /// </summary>
    public const string LobbyKey = "dravotix.vrmavatarmod.model";
    /// <summary>
    /// The local Steam user; the constructor signs it in and joins it first, so it is lobby member
    /// 0, and LobbyData marks it as you.
    /// </summary>
    public static readonly CSteamID Self = new(76561198000000001);
    /// <summary>
    /// Shared by every Game in the process and pre-incremented, so the first lobby id is one above
    /// this value and each later game's is one higher again; the lobby registry is static too, so
    /// distinct ids keep each game's members apart.
    /// </summary>
    static ulong lobbies = 109775240000000000;
    /// <summary>Each game joins a lobby of its own.</summary>
    public readonly CSteamID Lobby = new(++lobbies);
    /// <summary>The game body's layer; the local body draws only its shadow in first person.</summary>
    public const int BodyLayer = 3;
    /// <summary>
    /// Spine bones from root to tip, each parented to the one before; Player pairs them index by
    /// index with its heights array.
    /// </summary>
    static readonly string[] Spine = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" };

    public readonly PlayerManager Local;
    /// <summary>
    /// The constructor installs these as Keyboard.current and Mouse.current; Press, Click, Scroll
    /// and AltMove set them, and Frame clears what lasts one frame.
    /// </summary>
    public readonly Keyboard Keys = new();
    public readonly Mouse Pointer = new();
    /// <summary>Real time each frame takes, as a game at 60 fps; zero runs frames back to back.</summary>
    public TimeSpan Pace { get; set; }
    /// <summary>
    /// Replaced by each camera render, so after a frame it lists what the last camera in creation
    /// order drew, as slash paths from the scene root.
    /// </summary>
    public List<string> Drawn { get; private set; } = new();
    public string CameraPose { get; private set; } = "no render yet";
    /// <summary>
    /// Created with the Game, but Load runs only at the end of the constructor, once the scene
    /// exists.
    /// </summary>
    readonly Plugin plugin = new();
    readonly List<GameObject> roots = new();
    /// <summary>
    /// Keeps plugin.Unload to one call when Unload is followed by Dispose.
    /// </summary>
    bool unloaded;

    /// <summary>
    /// The order matters: paths and input exist before anything reads them, the Steam layer and
    /// lobby come before the local player, and Load comes last so the plug-in finds a complete
    /// scene.
    /// </summary>
    public Game(string gameRoot)
    {
        BepInEx.Paths.GameRootPath = gameRoot;
        BepInEx.Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
        // Creates the config folder so it exists whatever the game folder already holds.
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        Keyboard.current = Keys;
        Mouse.current = Pointer;
        // Starts the pointer at the screen centre, (960, 540) at the default 1920 by 1080.
        Pointer.position.value = new Vector2(Screen.width / 2f, Screen.height / 2f);

        SteamUser.LocalUser = Self;
        SteamManager.Initialized = true;
        var platform = new GameObject("PlatformManager").AddComponent<PlatformManager_Steam>();
        roots.Add(platform.gameObject);
        platform._currentLobby = Lobby;
        PlatformManager.Instance = platform;
        // The local user joins first, so it heads the lobby's join order.
        SteamMatchmaking.Join(Lobby, Self);

        // The local player takes Fusion slot 1 at the origin; remotes use the slot their command
        // gives.
        Local = Player("Player 1", 1, true, Vector3.zero);
        var client = Local.gameObject.AddComponent<ClientPlayer>();
        client.playerMan = Local;
        ClientPlayer.Instance = client;

        plugin.Load();
    }

    /// <summary>
    /// SetParent with worldPositionStays false keeps the local values, so local is measured in the
    /// parent's space.
    /// </summary>
    static Transform Node(string name, Transform parent, Vector3 local)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = local;
        return node;
    }

    /// <summary>A player as the game spawns one: network identity, controller, camera and body.</summary>
    PlayerManager Player(string name, int slot, bool local, Vector3 at)
    {
        // Every player root goes into roots so Dispose destroys it. Only the local player gets an
        // enabled camera and active first-person arms, so only its view renders.
        var root = new GameObject(name);
        roots.Add(root);
        root.transform.position = at;
        var network = root.AddComponent<NetworkObject>();
        network.InputAuthority = new PlayerRef { PlayerId = slot };
        var player = root.AddComponent<PlayerManager>();
        player.Object = network;
        player.HasInputAuthority = local;
        player.playerName = name;
        player.interactMan = root.AddComponent<InteractManager>();
        player.inventoryMan = root.AddComponent<InventoryManager>();
        var fps = player.fpsScript = root.AddComponent<FPSController>();
        var holder = Node("CameraHolder", root.transform, new Vector3(0, 1.6f, 0));
        player.cameraHolder = holder.gameObject;
        fps.playerCamera = Node("PlayerCamera", holder, Vector3.zero).gameObject.AddComponent<Camera>();
        fps.playerCamera.enabled = local;
        var arms = Node("FirstPersonArms", fps.playerCamera.transform, new Vector3(0, -0.3f, 0.35f));
        arms.gameObject.AddComponent<MeshRenderer>();
        arms.gameObject.SetActive(local);

        var third = player.thirdPersonMan = Node("ThirdPerson", root.transform, Vector3.zero).gameObject.AddComponent<ThirdPersonManager>();
        third.armsAnim = arms.gameObject.AddComponent<Animator>();
        third.legsAnim = Node("Legs", third.transform, Vector3.zero).gameObject.AddComponent<Animator>();
        var body = Node("Body", third.transform, Vector3.zero);
        third.bodyAnim = body.gameObject.AddComponent<Animator>();

        // A T-posed mixamo skeleton, facing +z with the left side at -x.
        var bones = new List<Transform>();
        // Places each bone by a world position taken from body space, so the coordinates below are
        // body-relative whatever the parent chain. The bones list records creation order, which
        // becomes the bone index in skin.bones and in the bind poses.
        Transform Bone(string bone, Transform parent, float x, float y, float z)
        {
            var node = Node("mixamorig:" + bone, parent, Vector3.zero);
            node.position = body.TransformPoint(new Vector3(x, y, z));
            bones.Add(node);
            return node;
        }
        Transform chain = body;
        // One height per Spine entry: hips at 1.0, rising to the head at 1.68.
        float[] heights = { 1.0f, 1.1f, 1.25f, 1.4f, 1.55f, 1.68f };
        for (var i = 0; i < Spine.Length; i++) chain = Bone(Spine[i], chain, 0, heights[i], 0);
        // Index 0 is Hips and index 3 is Spine2, which carries the shoulders.
        var hips = bones[0];
        var chest = bones[3];
        foreach (var (side, sign) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            // Each arm chain stays at shoulder height 1.48 and runs straight out along x, which
            // makes the pose a T; the hands end at x = ±0.7.
            var arm = Bone(side + "Shoulder", chest, 0.08f * sign, 1.48f, 0);
            arm = Bone(side + "Arm", arm, 0.18f * sign, 1.48f, 0);
            arm = Bone(side + "ForeArm", arm, 0.45f * sign, 1.48f, 0);
            Bone(side + "Hand", arm, 0.7f * sign, 1.48f, 0);
            // Legs hang from the hips at x = ±0.1 down to the feet, and the toes sit 0.12 ahead on
            // +z.
            var leg = Bone(side + "UpLeg", hips, 0.1f * sign, 0.95f, 0);
            leg = Bone(side + "Leg", leg, 0.1f * sign, 0.5f, 0);
            leg = Bone(side + "Foot", leg, 0.1f * sign, 0.08f, 0);
            Bone(side + "ToeBase", leg, 0.1f * sign, 0.02f, 0.12f);
        }
        var suit = Node("PlayerJumpsuit", body, Vector3.zero);
        suit.gameObject.layer = BodyLayer;
        var skin = suit.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bones.ToArray();
        // Each bind pose is the bone's world-to-local matrix times the suit's local-to-world,
        // taken now, so the T-pose above is the rest pose the skin binds to. The mesh carries no
        // vertices.
        skin.sharedMesh = new Mesh { bindposes = bones.Select(b => b.worldToLocalMatrix * suit.localToWorldMatrix).ToArray() };
        // The local body only casts shadows, and Render leaves shadow-only renderers out of Drawn,
        // so the local jumpsuit is not listed in first person.
        if (local) skin.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        third.models = new Renderer[] { skin };
        return player;
    }

    /// <summary>A teammate in Fusion slot <paramref name="slot"/> whose lobby member publishes <paramref name="data"/>.</summary>
    public PlayerManager AddRemote(int slot, ulong member, string data, string name = null)
    {
        // Remotes stand in a row 4 ahead: slot 2 is placed at (3, 0, 4) and named Player 2 when no
        // name is given.
        var remote = Player(name ?? "Player " + slot, slot, false, new Vector3(1.5f * slot, 0, 4));
        // Join ignores a member already present and Publish overwrites, so repeating a member
        // keeps its join place but replaces its data; each call still spawns a new player.
        SteamMatchmaking.Join(Lobby, new CSteamID(member));
        SteamMatchmaking.Publish(Lobby, new CSteamID(member), LobbyKey, data);
        return remote;
    }

    public void Press(string key)
    {
        // Key names are case-insensitive; an unknown one throws ArgumentException, which the
        // console reports as a bad command.
        var control = key.ToLowerInvariant() switch
        {
            "f5" => Keys.f5Key,
            "f8" => Keys.f8Key,
            "escape" or "esc" => Keys.escapeKey,
            _ => throw new ArgumentException("Unknown key " + key),
        };
        // Both flags hold for this frame only; Frame clears them after the cameras render.
        control.isPressed = control.wasPressedThisFrame = true;
    }

    public void Click(float x, float y)
    {
        Pointer.position.value = new Vector2(x, y);
        // The position stays after the frame; only the button is released.
        Pointer.leftButton.isPressed = Pointer.leftButton.wasPressedThisFrame = true;
    }

    public void Scroll(float y) => Pointer.scroll.value = new Vector2(0, y);

    /// <summary>
    /// Holds left Alt with a pointer delta for one frame; Frame clears both.
    /// </summary>
    public void AltMove(float x, float y)
    {
        Keys.leftAltKey.isPressed = true;
        Pointer.delta.value = new Vector2(x, y);
    }

    /// <summary>
    /// Finds a parameterless instance method of any visibility on the runtime type and invokes it;
    /// a type without the method is skipped.
    /// </summary>
    static void Call(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);

    /// <summary>
    /// Casts each object found; FindObjectsByType yields creation order and only components on
    /// active objects.
    /// </summary>
    static T[] Live<T>() where T : Object =>
        Object.FindObjectsByType(Il2CppType.Of<T>(), FindObjectsSortMode.None).Select(o => (T)o).ToArray();

    /// <summary>One frame of the player loop: Update, LateUpdate, then each active camera renders.</summary>
    public void Frame()
    {
        // The sleep only sets the real-time pace; simulated time below advances a fixed 1/60 s per
        // frame whatever Pace is.
        if (Pace > TimeSpan.Zero) Thread.Sleep(Pace);
        Time.deltaTime = Time.unscaledDeltaTime = 1 / 60f;
        Time.realtimeSinceStartup += 1 / 60f;
        // Each pass takes a fresh snapshot, so behaviours added during Update still get
        // LateUpdate. The truth test skips any behaviour destroyed earlier in the same pass.
        foreach (var behaviour in Live<MonoBehaviour>()) if (behaviour && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
        foreach (var behaviour in Live<MonoBehaviour>()) if (behaviour && behaviour.isActiveAndEnabled) Call(behaviour, "LateUpdate");
        // Cameras render after every LateUpdate, in creation order.
        foreach (var camera in Live<Camera>()) if (camera.isActiveAndEnabled) Render(camera);
        // Input that lasts one frame.
        foreach (var key in new[] { Keys.f5Key, Keys.f8Key, Keys.escapeKey, Keys.leftAltKey, Pointer.leftButton })
            key.isPressed = key.wasPressedThisFrame = false;
        // Clearing comes after the renders, so one-frame input is visible to Update, LateUpdate
        // and the camera events of the same frame, then gone.
        Pointer.scroll.value = Pointer.delta.value = Vector2.zero;
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++) Frame();
    }

    void Render(Camera camera)
    {
        var context = new ScriptableRenderContext();
        // The begin event runs before the pose and culling are read, so changes a handler makes
        // there show in CameraPose and Drawn. The end event follows, where such changes can be
        // undone.
        RenderPipelineManager.beginCameraRendering?.Invoke(context, camera);
        var t = camera.transform;
        CameraPose = $"{t.name} at {t.position} looking {t.rotation * Vector3.forward}";
        // A renderer counts as drawn when it is enabled, not forced off, active, not shadow-only
        // and on a layer in the culling mask. For example, BodyLayer 3 needs bit 1 << 3 = 8 set in
        // cullingMask.
        Drawn = Live<Renderer>().Where(r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy &&
            r.shadowCastingMode != ShadowCastingMode.ShadowsOnly && (camera.cullingMask & 1 << r.gameObject.layer) != 0)
            .Select(r => PathOf(r.transform)).ToList();
        RenderPipelineManager.endCameraRendering?.Invoke(context, camera);
    }

    /// <summary>
    /// Joins names from the scene root down, for example Player 1/ThirdPerson/Body/PlayerJumpsuit.
    /// </summary>
    static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    /// <summary>Walks the local player forward, swinging the game's leg bones as its walk animation does.</summary>
    public void Walk(int frames)
    {
        // All four leg bones must exist under the local body, since Find returns null for a
        // missing one.
        var body = Local.thirdPersonMan.bodyAnim.transform;
        Transform Leg(string name) => Find(body, "mixamorig:" + name);
        var (leftThigh, rightThigh, leftShin, rightShin) = (Leg("LeftUpLeg"), Leg("RightUpLeg"), Leg("LeftLeg"), Leg("RightLeg"));
        for (var i = 0; i < frames; i++)
        {
            // This is one frame's share of walkSpeed: a walkSpeed of 3 moves 0.05 per frame along
            // the player's facing.
            var step = Local.fpsScript.walkSpeed / 60f;
            Local.transform.position += Local.transform.rotation * Vector3.forward * step;
            // Swings ±30 degrees with a period of about 25 frames (2π / 0.25): frame 6 gives sin
            // 1.5 × 30 ≈ 29.9.
            var swing = MathF.Sin(i * 0.25f) * 30;
            // The thighs swing in opposite directions; each shin bends by its side's swing only
            // while that value is positive, and stays straight otherwise.
            leftThigh.localRotation = Quaternion.AngleAxis(swing, Vector3.right);
            rightThigh.localRotation = Quaternion.AngleAxis(-swing, Vector3.right);
            leftShin.localRotation = Quaternion.AngleAxis(Math.Max(0, swing), Vector3.right);
            rightShin.localRotation = Quaternion.AngleAxis(Math.Max(0, -swing), Vector3.right);
            // The pose is set before the frame, so the plug-in's Update and LateUpdate see it.
            Frame();
        }
        // Identity is the rest pose, since Bone creates every node with identity local rotation.
        foreach (var leg in new[] { leftThigh, rightThigh, leftShin, rightShin }) leg.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Searches the whole hierarchy, inactive objects included, and returns the first match in
    /// depth-first order, or null.
    /// </summary>
    static Transform Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>The texts of every open canvas in drawing order, each with its centre in screen pixels.</summary>
    public List<(string Text, Vector2 Centre)> Texts() =>
        Live<Canvas>().Where(c => c.gameObject.activeInHierarchy).OrderBy(c => c.sortingOrder)
            .SelectMany(c => c.GetComponentsInChildren<Text>(false).Select(text =>
            {
                // Only active canvases count, ordered by sortingOrder with ties in creation order,
                // and only active texts; each centre is the rect's lower-left corner plus half its
                // size.
                var (min, size) = Place(text.transform, c.scaleFactor);
                return (text.text, new Vector2(min.x + size.x / 2, min.y + size.y / 2));
            })).ToList();

    /// <summary>A rect transform's lower-left corner and size on screen, from its anchors, pivot and offsets.</summary>
    static (Vector2 Min, Vector2 Size) Place(Transform node, float scale)
    {
        // The recursion stops at the nearest ancestor with a Canvas, which counts as the whole
        // screen, so every node in between must be a RectTransform under a Canvas. For example, a
        // 1920 by 1080 parent with anchors and pivot at 0.5, sizeDelta (200, 50), no offset and
        // scale 1 gives low (960, 540), zero span, size (200, 50) and corner (860, 515).
        if (node.GetComponent<Canvas>()) return (Vector2.zero, new Vector2(Screen.width, Screen.height));
        var (parentMin, parentSize) = Place(node.parent, scale);
        var rect = (RectTransform)node;
        static Vector2 Times(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        var low = parentMin + Times(parentSize, rect.anchorMin);
        var span = Times(parentSize, rect.anchorMax) - Times(parentSize, rect.anchorMin);
        // Anchors are fractions of the parent's pixels, while sizeDelta and anchoredPosition are
        // canvas units multiplied by scaleFactor.
        var size = span + rect.sizeDelta * scale;
        var pivot = low + Times(span, rect.pivot) + rect.anchoredPosition * scale;
        return (pivot - Times(size, rect.pivot), size);
    }

    public string Show()
    {
        var text = new StringBuilder();
        // Newlines are escaped so each text stays on one line, and centres are rounded to whole
        // pixels.
        foreach (var (value, centre) in Texts()) text.AppendLine($"  \"{value.Replace("\n", "\\n")}\" @ {centre.x:0} {centre.y:0}");
        text.AppendLine("camera: " + CameraPose);
        text.AppendLine("drawn: " + string.Join(", ", Drawn));
        return text.ToString();
    }

    /// <summary>
    /// One line per member in join order; an empty value, which is also what a missing key yields,
    /// shows as (none).
    /// </summary>
    public string LobbyData() => string.Join(Environment.NewLine,
        SteamMatchmaking.Dump(Lobby, LobbyKey).Select(m => $"  {m.Member}{(m.Member == Self.m_SteamID ? " (you)" : "")}: {(m.Value.Length == 0 ? "(none)" : m.Value)}"));

    /// <summary>What BepInEx does when the plug-in is unloaded; the scene stays.</summary>
    public void Unload()
    {
        if (unloaded) return;
        unloaded = true;
        plugin.Unload();
    }

    public void Dispose()
    {
        // Unloading first lets the plug-in clean up while the scene still exists. Only the objects
        // recorded in roots are destroyed, and each takes its children with it.
        Unload();
        foreach (var root in roots) Object.Destroy(root);
    }
}
