/*
 * Immutable chat message; IsSystem messages always pass ChatMute's mute filter.
 */
namespace Celeste.Mod.CelesteRanked.Net;

public readonly record struct ChatMessage(string PlayerId, string Username, string Text, long SentAt, bool IsSystem = false);
