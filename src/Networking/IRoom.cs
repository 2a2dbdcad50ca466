/*
 * Abstracts a multiplayer room: lobby and own ids, local slot, members, and per-member string
 * values.
 */
namespace DravoTix.VRMAvatarMod.Networking;
/// <summary>Room and user-data boundary.</summary>
public interface IRoom
{
    ulong Lobby { get; }
    ulong Self { get; }
    int LocalSlot { get; }
    IReadOnlyList<ulong> Members { get; }
    string Read(ulong member);
    void Write(string value);
}
