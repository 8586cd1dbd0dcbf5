using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Client-side chat mute registry. Each entry is keyed by player Id
/// so two players sharing a username can be muted independently.
/// </summary>
public static class ChatMute {
  // Store the set of muted IDs (for filtering) plus their usernames (for lookups by name).
  private static readonly HashSet<string> _mutedIds = [];
  private static readonly Dictionary<string, string> _mutedNames = [];

  public static bool IsMuted(string playerId) => _mutedIds.Contains(playerId);

  public static void Mute(string playerId, string username) {
    _mutedIds.Add(playerId);
    // Muting an Id again replaces its stored username with the latest one.
    _mutedNames[playerId] = username;
  }

  public static void Unmute(string playerId) {
    _mutedIds.Remove(playerId);
    _mutedNames.Remove(playerId);
  }

  public static (string Id, string Username)? FindMutedByUsername(string username) {
    foreach (var (id, name) in _mutedNames) {
      // Names match case-insensitively. If several muted players share a name, whichever the
      // dictionary enumerates first is returned.
      if (string.Equals(name, username, System.StringComparison.OrdinalIgnoreCase)) {
        return (id, name);
      }
    }
    return null;
  }

  public static IEnumerable<ChatMessage> FilterMuted(IEnumerable<ChatMessage> messages) {
    // Filtering is lazy, so mutes changed before enumeration affect the result.
    return messages.Where(m => m.IsSystem || !_mutedIds.Contains(m.PlayerId));
  }
}
