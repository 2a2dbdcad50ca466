/*
 * Wraps the current Steam lobby as an IRoom, storing each player's model value as lobby member
 * data under one fixed key. The member list is read once at construction and does not follow later
 * joins or leaves.
 */
using System.Collections.Generic;
using Steamworks;

namespace DravoTix.VRMAvatarMod.Networking;

internal sealed class SteamRoom : IRoom
{
    readonly CSteamID id;
    public ulong Lobby => id.m_SteamID;
    public ulong Self { get; }
    /// <summary>
    /// The local player's Fusion player id, or -1 without a valid local player holding input
    /// authority.
    /// </summary>
    public int LocalSlot
    {
        get
        {
            var player = ClientPlayer.Instance;
            var manager = player ? player.playerMan : null;
            return manager && PlayerManager.IsNetworkBehaviourValid(manager) && manager.HasInputAuthority
                ? manager.Object.InputAuthority.PlayerId : -1;
        }
    }
    public IReadOnlyList<ulong> Members { get; }

    SteamRoom(CSteamID lobby)
    {
        id = lobby;
        Self = SteamUser.GetSteamID().m_SteamID;
        var count = SteamMatchmaking.GetNumLobbyMembers(id);
        var members = new List<ulong>();
        for (var index = 0; index < count; index++) members.Add(SteamMatchmaking.GetLobbyMemberByIndex(id, index).m_SteamID);
        Members = members;
    }

    /// <summary>
    /// Null unless Steam is the active, initialized platform and a lobby is joined.
    /// </summary>
    public static SteamRoom Current()
    {
        var platform = PlatformManager.Instance;
        if (!platform) return null;
        var steam = platform.TryCast<PlatformManager_Steam>();
        if (!steam || steam._currentLobby.m_SteamID == 0 || !SteamManager.Initialized) return null;
        return new SteamRoom(steam._currentLobby);
    }

    public string Read(ulong member) =>
        SteamMatchmaking.GetLobbyMemberData(id, new CSteamID(member), ModInfo.LobbyKey);

    public void Write(string value) => SteamMatchmaking.SetLobbyMemberData(id, ModInfo.LobbyKey, value);
}
