// Stand-in for the game's own classes (players, their managers and the platform layer), Photon
// Fusion's network behaviour and Steamworks.NET's lobby calls. The Steam lobby keeps its members and
// their member data in memory; the host joins members and sets what they publish.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Fusion
{
    public struct PlayerRef
    {
        public int PlayerId { get; set; }
    }

    public sealed class NetworkObject : Behaviour
    {
        public PlayerRef InputAuthority { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject Object { get; set; }
        public bool HasInputAuthority { get; set; }

        /// <summary>Valid while the behaviour lives and is attached to a live network object.</summary>
        public static bool IsNetworkBehaviourValid(NetworkBehaviour behaviour) => behaviour && behaviour.Object;
    }
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
    }

    public static class SteamUser
    {
        /// <summary>The signed-in user, set by the host.</summary>
        public static CSteamID LocalUser { get; set; }
        public static CSteamID GetSteamID() => LocalUser;
    }

    public static class SteamMatchmaking
    {
        static readonly Dictionary<ulong, List<ulong>> members = new();
        static readonly Dictionary<(ulong Lobby, ulong Member, string Key), string> data = new();

        /// <summary>Adds a member to a lobby, as Steam does when a user joins.</summary>
        public static void Join(CSteamID lobby, CSteamID member)
        {
            if (!members.TryGetValue(lobby.m_SteamID, out var list)) members[lobby.m_SteamID] = list = new();
            if (!list.Contains(member.m_SteamID)) list.Add(member.m_SteamID);
        }

        /// <summary>Sets data as that member's own client would publish it.</summary>
        public static void Publish(CSteamID lobby, CSteamID member, string key, string value) =>
            data[(lobby.m_SteamID, member.m_SteamID, key)] = value;

        public static int GetNumLobbyMembers(CSteamID lobby) => members.TryGetValue(lobby.m_SteamID, out var list) ? list.Count : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) =>
            new(members.TryGetValue(lobby.m_SteamID, out var list) && index >= 0 && index < list.Count ? list[index] : 0);

        /// <summary>Empty for a missing member or key, as Steam answers.</summary>
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            data.TryGetValue((lobby.m_SteamID, member.m_SteamID, key), out var value) ? value : "";

        /// <summary>Only the local user's own data can be set, and only in a lobby it has joined.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            var self = SteamUser.GetSteamID();
            if (members.TryGetValue(lobby.m_SteamID, out var list) && list.Contains(self.m_SteamID))
                Publish(lobby, self, key, value);
        }

        /// <summary>Every member's data under the key, in join order.</summary>
        public static IEnumerable<(ulong Member, string Value)> Dump(CSteamID lobby, string key) =>
            (members.TryGetValue(lobby.m_SteamID, out var list) ? list : new()).Select(m => (m, GetLobbyMemberData(lobby, new(m), key)));
    }
}

public sealed class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; set; }
}

public class PlatformManager : MonoBehaviour
{
    public static PlatformManager Instance { get; set; }
}

public sealed class PlatformManager_Steam : PlatformManager
{
    public Steamworks.CSteamID _currentLobby;
}

public sealed class ClientPlayer : MonoBehaviour
{
    public static ClientPlayer Instance { get; set; }
    public PlayerManager playerMan;
}

public sealed class InteractManager : MonoBehaviour
{
    public bool holdInteracting;
}

public sealed class InventoryManager : MonoBehaviour
{
    public Il2CppReferenceArray<GameObject> holdingObjs;
}

public sealed class FPSController : MonoBehaviour
{
    public Camera playerCamera;
    public float sensitivityMultiplier = 1, walkSpeed = 3, runSpeed = 6;
    public bool grounded = true, lookAtState, lockCam;
    public bool IsCrouching { get; set; }
}

public sealed class ThirdPersonManager : MonoBehaviour
{
    public Animator bodyAnim, legsAnim, armsAnim;
    public Il2CppReferenceArray<Renderer> models, models_;
    public Renderer shirt;
    public Il2CppReferenceArray<GameObject> hatObjs;
}

public sealed class PlayerManager : Fusion.NetworkBehaviour
{
    public string playerName;
    public ThirdPersonManager thirdPersonMan;
    public FPSController fpsScript;
    public InteractManager interactMan;
    public InventoryManager inventoryMan;
    public GameObject cameraHolder, spectatingCamera;
    public bool dead, downed, paused, customizablesMenuOpen, lookingAtShelf, lookingAtComputer;
    public bool startedFinalCutscene, insideVent, completingDay, dontAllowLockCursor;
}
