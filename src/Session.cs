/*
 * Coordinates avatar replacement for every frame. A background task scans the model folder, while
 * lobby sync and player reconciliation run about every 0.65 seconds, or sooner when a model read
 * has finished. Reconcile picks a model for each player: the saved choice for the input authority
 * and the lobby-announced choice for the others. It reads model data on a worker task, builds
 * shared ModelAssets on the main thread and keeps one AvatarView per player instance id, releasing
 * unneeded assets after each pass. Animate runs in LateUpdate, and lobby and player work each sit
 * behind their own FeatureGuard.
 */
using Fusion;
using Il2CppInterop.Runtime;
using DravoTix.VRMAvatarMod.Models;
using DravoTix.VRMAvatarMod.Networking;
using DravoTix.VRMAvatarMod.Rendering;
using DravoTix.VRMAvatarMod.UI;
using System.Globalization;
using UnityEngine;

namespace DravoTix.VRMAvatarMod;

/// <summary>
/// Links the lobby member matched to a remote player with its display name, the model it announced
/// and the model actually shown after resolution.
/// </summary>
sealed class Peer(ulong id, string label, string announced, string shown)
{
    public readonly ulong Id = id;
    public readonly string Label = label, Announced = announced, Shown = shown;
}

sealed class Session : IDisposable
{
    static double Now => Time.realtimeSinceStartup;

    public Catalog Library { get; private set; } = new();
    public Selections Prefs { get; }
    public string LastError { get; private set; } = "";
    public List<Peer> Peers { get; private set; } = [];
    public Sync Sync { get; } = new();

    readonly FeatureGuard lobby = new();
    readonly FeatureGuard players = new();
    public bool LobbyDisabled => lobby.Disabled;
    public bool PlayersDisabled => players.Disabled;

    /// <summary>
    /// Model ids whose data failed to load or build; they count as unavailable until the next
    /// completed scan clears the set.
    /// </summary>
    public readonly HashSet<string> Failed = [];
    /// <summary>
    /// One view per PlayerManager instance id.
    /// </summary>
    readonly Dictionary<int, AvatarView> views = [];
    /// <summary>
    /// Per player id, the model whose build or animation failed, so Reconcile does not rebuild it
    /// for that player.
    /// </summary>
    readonly Dictionary<int, string> bindingErrors = [];
    /// <summary>
    /// Built assets are shared by every view of the same model id; reading holds worker reads for
    /// ids that are not yet built.
    /// </summary>
    readonly Dictionary<string, ModelAssets> assets = [];
    readonly Dictionary<string, Task<Model>> reading = [];
    readonly HashSet<string> errors = [];
    /// <summary>
    /// Scratch list so Animate removes dead views after iterating the dictionary, not during it.
    /// </summary>
    readonly List<int> stale = [];
    Task<Catalog>? scan;
    /// <summary>
    /// Time before which Update skips lobby and player work; zero forces them on the next frame.
    /// </summary>
    double next;
    /// <summary>
    /// Starts at -1, which Unresolved never equals, so the first pass always logs link counts.
    /// </summary>
    int lastUnresolved = -1;
    /// <summary>
    /// False after a failed load, so Changed never writes over the unreadable file and a scan does
    /// not clear the load error.
    /// </summary>
    bool validConfig = true;
    readonly ThirdPersonCamera camera = new();
    Wardrobe? wardrobe;
    bool cameraFailed;

    public bool Scanning => scan != null;
    public int Unresolved { get; private set; }

    public Session()
    {
        // A Chinese UI culture makes zh the default language.
        bool zh = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
        try
        {
            Prefs = Selections.Load(Plugin.Preferences, zh);
        }
        catch (Exception error)
        {
            validConfig = false;
            Prefs = new() { Language = zh ? "zh" : "en" };
            Report("Preferences could not be loaded. Original file preserved.", error);
        }

        try
        {
            // A failed wardrobe stays null, and every later use is null-checked.
            wardrobe = new(this);
        }
        catch (Exception error)
        {
            Report("Wardrobe initialization", error);
        }

        Refresh();
    }

    public void Refresh()
    {
        // A scan already running is left to finish rather than started twice.
        if (scan != null)
            return;
        // Installation scanning, VRM parsing, and model reads must stay away from
        // Unity's vsync-bound frame. Only scene access and generic assembly happen
        // on the main thread.
        scan = Task.Run(() => Catalog.Scan(Plugin.Models));
    }

    public void Changed()
    {
        // Zeroing the throttle makes the next Update apply the change at once.
        next = 0;
        if (!validConfig)
            return;
        try
        {
            Prefs.Save(Plugin.Preferences);
        }
        catch (Exception error)
        {
            Report("Preferences could not be saved", error);
        }
    }

    internal void Report(string what, Exception error)
    {
        // Keeps only the innermost exception message; LastError updates every time, but the full
        // exception is logged only the first time that exact text appears.
        LastError = what + " · " + error.GetBaseException().Message;
        if (errors.Add(LastError))
            Plugin.Logger.LogError(what + "\n" + error);
    }

    public void Update()
    {
        try
        {
            wardrobe?.Update();
        }
        catch (Exception error)
        {
            // A throwing wardrobe is closed, and the rest of the update still runs.
            Report("Wardrobe", error);
            CloseWardrobe();
        }

        if (scan is { IsCompleted: true })
        {
            try
            {
                // GetResult rethrows the scan's own exception rather than an AggregateException.
                Library = scan.GetAwaiter().GetResult();
                // A new library invalidates everything built from the old one, so views, assets,
                // pending reads and failure marks are dropped.
                ClearViews();
                DiscardReads();
                Failed.Clear();
                // With a broken config, the load error stays visible as LastError.
                if (validConfig)
                    LastError = "";
                foreach (string issue in Library.Issues)
                    Plugin.Logger.LogWarning(issue);
                Plugin.Logger.LogInfo($"Found {Library.Models.Count} local avatar(s)");
                next = 0;
            }
            catch (Exception error)
            {
                Report("Scan failed", error);
            }

            // Cleared even on failure, so Refresh can start another scan.
            scan = null;
        }

        // A finished read skips the throttle so its avatar can be built without waiting out the
        // interval.
        if (Now < next && !reading.Values.Any(x => x.IsCompleted))
            return;

        next = Now + 0.65;
        // Lobby sync runs first, and Reconcile then reads Sync's member map and announced choices;
        // separate guards let one feature fail without disabling the other.
        lobby.Run(UpdateLobby, LobbyFailed);
        players.Run(Reconcile, PlayersFailed);
    }

    bool Available(string modelId) => Library.Has(modelId) && !Failed.Contains(modelId);

    void UpdateLobby()
    {
        Sync.Tick(SteamRoom.Current(), Prefs, Available, Now);
    }

    void LobbyFailed(Exception error)
    {
        // Leave runs on every lobby failure; the message tells whether the guard has disabled
        // sync.
        Sync.Leave();
        Report(LobbyDisabled
            ? "[Compatibility] Lobby sync disabled until restart"
            : "Lobby unavailable", error);
    }

    void PlayersFailed(Exception error)
    {
        Report(PlayersDisabled
            ? "[Compatibility] Player binding disabled until restart"
            : "Player update", error);
        // Player failures tear down every avatar view and pending read.
        ClearViews();
        DiscardReads();
    }

    /// <summary>
    /// Each pass rebuilds the needed, kept and live sets from scratch; live holds this pass's
    /// player ids so binding errors of vanished players are forgotten.
    /// </summary>
    void Reconcile()
    {
        HashSet<string> needed = [];
        HashSet<int> keep = [];
        List<Peer> seen = [];
        HashSet<int> live = [];
        Unresolved = 0;

        foreach (var pointer in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<PlayerManager>(), FindObjectsSortMode.None))
        {
            // Each player gets its own try, so one failure skips only that player; missing-binding
            // errors bypass this catch and reach the players guard, which then disables binding.
            try
        {
            PlayerManager pm = pointer.Cast<PlayerManager>();
            // Skips destroyed or invalid players, and below them those without a third-person body
            // animator.
            if (!pm || !PlayerManager.IsNetworkBehaviourValid(pm))
                continue;

            ThirdPersonManager? tpm = pm.thirdPersonMan;
            if (!tpm || !tpm.bodyAnim)
                continue;

            int id = pm.GetInstanceID();
            live.Add(id);
            string modelId;
            if (pm.HasInputAuthority)
            {
                // An unavailable saved choice becomes the empty id, meaning no avatar.
                modelId = Available(Prefs.Mine) ? Prefs.Mine : "";
            }
            else
            {
                int slot = pm.Object.InputAuthority.PlayerId;
                // Maps the Fusion player id to a lobby member; a missing mapping or announcement
                // marks the player unresolved and uses the Unmatched fallback.
                if (!Sync.TryMember(slot, out ulong member) || !Sync.Remote.TryGetValue(member, out string? announced))
                {
                    Unresolved++;
                    modelId = Prefs.Unmatched(Available);
                }
                else
                {
                    modelId = Prefs.Resolve(member, announced, Available);
                    seen.Add(new Peer(member, pm.playerName ?? "", announced, modelId));
                }
            }
            if (bindingErrors.TryGetValue(id, out string? failed) && failed == modelId)
                continue; // never rebuild a demonstrably incompatible model
            // Any other outcome, including a changed choice, clears the recorded failure so the
            // new model gets a try.
            bindingErrors.Remove(id);
            // An empty id leaves any existing view out of keep, so it is removed after the loop.
            if (modelId.Length == 0)
                continue;
            needed.Add(modelId);

            // A live view of the same model is kept; a different or dead one is torn down before
            // rebuilding.
            if (views.TryGetValue(id, out AvatarView existing))
            {
                if (existing.ModelId == modelId && existing.Alive)
                {
                    keep.Add(id);
                    continue;
                }

                Remove(id);
            }

            // Null means the read is pending or failed; the player is retried on a later pass.
            ModelAssets? payload = Acquire(modelId);
            if (payload == null)
                continue;

            try
            {
                views.Add(id, new(tpm, payload, modelId));
            }
            catch
            {
                // Record the failure for this player only; the model stays
                // available to every other player.
                bindingErrors[id] = modelId;
                // Rethrown so the outer catch reports it, or the guard sees a missing binding.
                throw;
            }
            keep.Add(id);
            Plugin.Logger.LogInfo($"Applied local model {modelId}");
        }
        catch (Exception error) when (!FeatureGuard.MissingBinding(error))
        {
            Report("Avatar binding", error);
        }
        }

        foreach (int id in bindingErrors.Keys.Where(k => !live.Contains(k)).ToArray())
            bindingErrors.Remove(id);

        // Logs link counts only when they change.
        if (Peers.Count != seen.Count || lastUnresolved != Unresolved)
        {
            Plugin.Logger.LogInfo($"Avatar links: matched {seen.Count}, unmatched {Unresolved}");
            lastUnresolved = Unresolved;
        }

        // Sorted by member id for a stable order across passes.
        Peers = [.. seen.OrderBy(p => p.Id)];
        foreach (int id in views.Keys.Where(k => !keep.Contains(k)).ToArray())
            Remove(id);
        // Assets no player needs in this pass are disposed, so choosing that model again reads it
        // anew.
        foreach (string id in assets.Keys.Where(k => !needed.Contains(k)).ToArray())
        {
            assets[id].Dispose();
            assets.Remove(id);
        }

        // Only completed unneeded reads are dropped; an unfinished one stays and is reused if the
        // id is requested again.
        foreach (string id in reading.Keys.Where(k => !needed.Contains(k) && reading[k].IsCompleted).ToArray())
        {
            _ = reading[id].Exception; // never leave abandoned-task exceptions unobserved
            reading.Remove(id);
        }
    }

    /// <summary>
    /// The first call for an id starts a worker read and returns null, and calls during the read
    /// also return null. The first call after completion builds the assets and caches them, or
    /// marks the id Failed.
    /// </summary>
    ModelAssets? Acquire(string modelId)
    {
        if (assets.TryGetValue(modelId, out ModelAssets? ready))
            return ready;

        // Parse on a worker thread so a model read cannot hitch the game.
        // The Il2Cpp assets are created on the main thread.
        if (!reading.TryGetValue(modelId, out Task<Model>? task))
        {
            var entry = Library.Find(modelId);
            reading.Add(modelId, Task.Run(entry.Load));
            return null;
        }

        if (!task.IsCompleted)
            return null;

        // Removed before building so the task is not reused; on failure, Failed stops Available
        // from offering the id again.
        reading.Remove(modelId);
        try
        {
            var created = new ModelAssets(task.GetAwaiter().GetResult());
            assets.Add(modelId, created);
            return created;
        }
        catch (Exception error)
        {
            Failed.Add(modelId);
            Report("Model " + modelId, error);
            return null;
        }
    }

    public void Animate()
    {
        // Id of the view the camera follows, or null; only that view gets true in Animate.
        int? followed = null;
        if (!cameraFailed)
        {
            // A camera error disables the third-person camera for the session and calls its
            // Dispose at once.
            try { followed = camera.Prepare(this, wardrobe?.IsOpen ?? false); }
            catch (Exception error) { cameraFailed = true; Report("Third-person camera", error); try { camera.Dispose(); } catch (Exception restoreError) { Report("Restore camera", restoreError); } }
        }
        foreach (var pair in views)
        {
            try
            {
                if (pair.Value.Alive)
                    pair.Value.Animate(pair.Key == followed);
                else
                    stale.Add(pair.Key);
            }
            catch (Exception error)
            {
                // Recorded as a binding error so Reconcile does not rebuild this model for this
                // player.
                bindingErrors[pair.Key] = pair.Value.ModelId;
                Report("Animation", error);
                stale.Add(pair.Key);
            }
        }
        foreach (int id in stale)
            Remove(id);
        stale.Clear();
    }

    void Remove(int id)
    {
        // Ignores ids without a view; the view leaves the dictionary before Dispose, so a throwing
        // Dispose still removes it.
        if (!views.Remove(id, out AvatarView? view))
            return;
        try
        {
            view.Dispose();
        }
        catch (Exception error)
        {
            Report("Restore player", error);
        }
    }

    void ClearViews()
    {
        foreach (int id in views.Keys.ToArray())
            Remove(id);
        // Each asset is released in its own try, so one failure does not keep the rest alive.
        foreach (ModelAssets asset in assets.Values)
        {
            try
            {
                asset.Dispose();
            }
            catch (Exception error)
            {
                Report("Release model", error);
            }
        }
        assets.Clear();
        // Peers and binding errors describe views that no longer exist.
        Peers.Clear();
        bindingErrors.Clear();
    }

    static void ObserveFailure(Task<Model> task) => _ = task.Exception;

    /// <summary>
    /// Drops pending reads without waiting; a late fault is still observed by the continuation.
    /// </summary>
    void DiscardReads()
    {
        foreach (Task<Model> task in reading.Values)
        {
            // observe only the failure branch; never block the frame waiting
            task.ContinueWith(ObserveFailure,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        reading.Clear();
    }

    void CloseWardrobe()
    {
        var view = wardrobe;
        // Nulled before Dispose so a throwing Dispose cannot leave a half-closed wardrobe in use.
        wardrobe = null;
        try
        {
            view?.Dispose();
        }
        catch (Exception error)
        {
            Report("Restore wardrobe", error);
        }
    }

    public void Dispose()
    {
        // Camera, wardrobe and view errors are reported without stopping the later steps; the
        // lobby is left last.
        try { camera.Dispose(); } catch (Exception error) { Report("Restore camera", error); }
        CloseWardrobe();
        DiscardReads();
        ClearViews();
        Sync.Leave();
    }

    /// <summary>
    /// Returns only live views, keyed by player instance id.
    /// </summary>
    internal AvatarView? LocalView(int id) => views.TryGetValue(id, out AvatarView? view) && view.Alive ? view : null;
}
