namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// The payload of messages that carry nothing: it has no members, so it serializes as {}.
/// </summary>
public record EmptyPayload;
