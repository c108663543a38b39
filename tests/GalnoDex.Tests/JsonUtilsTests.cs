/*
 * Checks the JSON conversions that adapter messages rely on. Enum values are written and read by
 * their wire strings, dotted paths are looked up with defaults, and a ChannelEndpoint makes a
 * round trip through JsonUtils.
 */
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Tests;

// The JSON rules the wire depends on.
public class JsonUtilsTests
{
	[Fact]
	public void EnumsTravelByTheirEnumMemberValues()
	{
		// ToString gives the message's JSON text, which is parsed back to check the action name
		// and the nested payload.
		var message = JsonNode.Parse(new RuntimeActionMessage(new UnsubscribeMessagePayload { Topic = "prices", SourceUuid = "*" }).ToString())!;
		Assert.Equal("unsubscribe", (string?)message["action"]);
		Assert.Equal("prices", (string?)message["payload"]!["topic"]);

		// The type string client-disconnected maps to ChannelEventType.ClientDisconnected, and
		// topic is written back out.
		var channelEvent = JsonUtils.FromNode<ChannelEventArgs>(JsonNode.Parse("""{"topic":"channel","type":"client-disconnected","channelName":"demo","endpointId":"e1"}"""));
		Assert.Equal(ChannelEventType.ClientDisconnected, channelEvent!.EventType);
		Assert.Equal("e1", channelEvent.EndPointId);
		Assert.Equal("channel", (string?)JsonUtils.FromObject(channelEvent)!["topic"]);
	}

	[Fact]
	public void KeysAreDottedPaths()
	{
		var ack = JsonNode.Parse("""{"deprecated":true,"deprecatedInfo":{"eventType":"old-event"},"reason":"no"}""");
		// The path is walked one dotted key at a time, and a missing leaf gives the default passed
		// in.
		Assert.Equal("old-event", JsonUtils.getJSONString(ack, "deprecatedInfo.eventType", "unknown-type"));
		Assert.Equal("unknown-reason", JsonUtils.getJSONString(ack, "deprecatedInfo.reason", "unknown-reason"));
		Assert.True(JsonUtils.getJSONBool(ack, "deprecated"));
		// reason holds a string rather than an object, so reason.text is not found.
		Assert.False(JsonUtils.ContainsKey(ack, "reason.text"));
	}

	[Fact]
	public void NonPublicPropertiesAreReadAndWritten()
	{
		var endpoint = JsonUtils.FromString<ChannelEndpoint>("""{"uuid":"app","name":"window","channelId":"c1","endpointId":"e1"}""")!;
		var written = JsonUtils.FromObject(endpoint)!;
		Assert.Equal("window", (string?)written["name"]);
		Assert.Equal("e1", (string?)written["endpointId"]);
	}
}
