/*
 * Carries no fields at all, so only the record's type tells one request from another.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_AvatarLinkRequestPayload();
