/*
 * Checks the client message envelope. Serialize wraps a payload with its type and a positive ts,
 * writes knownMatchId as an explicit null, and leaves linkToken out. Deserialize followed by
 * DeserializePayload recovers the type and the mod version. An EmptyPayload is written as an empty
 * JSON object.
 */
using System.Text.Json;
using Celeste.Mod.CelesteRanked.Net;
using Xunit;

namespace CelesteRanked.Tests.Net;

public class EnvelopeTests
{
    [Fact]
    public void EnvelopeWritesTypePayloadTs_LeavesNullsOut_KeepsAlwaysWrittenKeys()
    {
        var payload = new C2S_ConnectPayload("1.0.0", [], [], true, false, KnownMatchId: null);
        using var doc = JsonDocument.Parse(WsSerializer.Serialize("connect", payload));
        var root = doc.RootElement;

        Assert.Equal("connect", root.GetProperty("type").GetString());
        Assert.True(root.GetProperty("ts").GetInt64() > 0);
        var p = root.GetProperty("payload");
        Assert.Equal(JsonValueKind.Null, p.GetProperty("knownMatchId").ValueKind);
        Assert.False(p.TryGetProperty("linkToken", out _));
        Assert.True(p.GetProperty("isRankedInstance").GetBoolean());

        var back = WsSerializer.Deserialize(root.GetRawText());
        Assert.Equal("connect", back.Type);
        Assert.Equal("1.0.0", WsSerializer.DeserializePayload<C2S_ConnectPayload>(back.Payload).ModVersion);

        using var empty = JsonDocument.Parse(WsSerializer.Serialize("queue.leave", new EmptyPayload()));
        Assert.Equal("{}", empty.RootElement.GetProperty("payload").GetRawText());
    }
}
