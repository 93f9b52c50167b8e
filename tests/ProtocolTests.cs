using System.Text.Json;
using ObviRo.Networking;
using ObviRo.Protocol;

namespace ObviRo.Tests;

public class ProtocolTests
{
    [Fact]
    public void MessagesCarryTheirTypeAndLeaveNullsOut()
    {
        var connect = ProtocolEncoder.Encode(new ConnectMessage { TargetId = "123456789" });
        Assert.Equal("connect", ProtocolEncoder.DecodeType(connect));
        Assert.DoesNotContain("licensee", connect);

        // A message whose constructor leaves Type unset encodes without a type key.
        Assert.Equal("{\"level\":\"high\"}", ProtocolEncoder.Encode(new QualitySettingMessage { Level = "high" }));

        Assert.Equal("disconnect", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new DisconnectMessage())));
        Assert.Equal("chat", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new ChatMessageDto())));
        Assert.Equal("spotlight", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new SpotlightMessage())));
        Assert.Equal("mouse", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new MouseEventMessage())));
        Assert.Equal("key", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new KeyEventMessage())));
    }
}
