/*
 * Publishes the local player's avatar choice into the room's per-member data and rebuilds Remote
 * from every other member on each Tick. Leave resets all state, and Tick calls it whenever the
 * room, lobby or local member is missing or changes. Each entry has the form slot:value, where
 * value is a model id or a dash.
 */
using System.Globalization;
using DravoTix.VRMAvatarMod.Models;
namespace DravoTix.VRMAvatarMod.Networking;
public sealed class Sync
{
  private ulong lobby, local;
  private string published;
  private double retryAt;
  private readonly Dictionary<int, ulong> membersBySlot = new();
  public bool Connected => lobby != 0;
  public IReadOnlyDictionary<ulong, string> Remote => remote;
  private Dictionary<ulong, string> remote = new();
  public bool TryMember(int slot, out ulong member) => membersBySlot.TryGetValue(slot, out member) && member != 0;

  public void Leave()
  {
    lobby = local = 0;
    published = null;
    remote.Clear();
    membersBySlot.Clear();
    retryAt = 0;
  }

  public void Tick(IRoom room, Selections prefs, Func<string, bool> available, double now)
  {
    if (room == null || room.Lobby == 0 || room.Self == 0 || !room.Members.Contains(room.Self))
    {
      Leave();
      return;
    }
    if (lobby != room.Lobby || local != room.Self)
    {
      Leave();
      lobby = room.Lobby;
      local = room.Self;
    }
    var incoming = new Dictionary<ulong, string>();
    membersBySlot.Clear();
    var mySlot = room.LocalSlot;
    foreach (var member in room.Members)
    {
      if (member == 0 || member == local) continue;
      // A member whose data is rejected below still appears in Remote, with an empty string.
      incoming[member] = "";
      var data = room.Read(member);
      if (string.IsNullOrEmpty(data) || data.Length > 107)
        continue;
      var separator = data.IndexOf(':');
      // The slot must be plain digits in canonical form. For 03:x, 3 prints as one character but
      // the separator is at index 2, so the entry is skipped. Entries claiming the local slot are
      // skipped too.
      if (separator < 1 || !int.TryParse(data.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ||
          slot == mySlot || slot.ToString(CultureInfo.InvariantCulture).Length != separator)
        continue;
      var value = data[(separator + 1)..];
      if (value != "-" && !ModelChecks.IsModelId(value))
        continue;

      incoming[member] = Identity.Decode(value);
      // When two members claim one slot, the slot maps to zero, and TryMember then reports no
      // member.
      if (!membersBySlot.TryAdd(slot, member)) membersBySlot[slot] = 0;
    }
    remote = incoming;

    var outgoing = prefs.Share && mySlot >= 0
      ? $"{mySlot.ToString(CultureInfo.InvariantCulture)}:{Identity.Encode(prefs, available)}"
      : "-";
    var current = room.Read(local);
    var cleared = outgoing == "-" && string.IsNullOrEmpty(current);
    // Writes only when the stored value differs and is not an already empty clear. An unchanged
    // value is rewritten at most once per 5 units of now.
    if (current != outgoing && !cleared && (outgoing != published || now >= retryAt)) { room.Write(outgoing); retryAt = now + 5; }
    published = outgoing;
  }
}
