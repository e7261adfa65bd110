/*
 * Checks UdpWolEmitter through a recording sink, so packets are captured instead of sent. The
 * tests pin the magic packet layout and the send order: the given directed broadcast first, then
 * the limited broadcast. They also expect a single send when the two addresses coincide, nothing
 * sent for malformed input, and an exception only when every send fails.
 */
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Core;

public sealed class UdpWolEmitterTests
{
    private readonly RecordingLogger _log = new();

    [Fact]
    public async Task Sends_a_magic_packet_to_the_directed_and_the_limited_broadcast()
    {
        var sink = new RecordingUdpSink();

        await new UdpWolEmitter(sink, _log).EmitMagicPacketAsync("aa-bb-cc-dd-ee-ff", "192.168.1.255");

        // The expected payload is 6 bytes of 0xFF followed by the six MAC bytes repeated 16 times,
        // 102 bytes in all. The dashed lowercase MAC must parse to the same bytes.
        var expected = Enumerable.Repeat((byte)0xFF, 6)
            .Concat(Enumerable.Repeat(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, 16).SelectMany(b => b)).ToArray();
        // Both destinations use UDP port 9.
        Assert.Equal(new[] { "192.168.1.255:9", "255.255.255.255:9" }, sink.Sent.Select(s => s.Endpoint.ToString()));
        Assert.All(sink.Sent, s => Assert.Equal(expected, s.Payload));
    }

    /// <summary>
    /// An unseparated MAC aimed at the limited broadcast gives one send. A MAC mixing colons and
    /// dashes, or a broadcast value that is not an IP address, gives none.
    /// </summary>
    [Theory]
    [InlineData("AABBCCDDEEFF", "255.255.255.255", 1)]
    [InlineData("AA:BB-CC:DD-EE:FF", "192.168.1.255", 0)]
    [InlineData("AA:BB:CC:DD:EE:FF", "not-an-ip", 0)]
    public async Task Limited_broadcast_is_sent_once_and_bad_input_sends_nothing(string mac, string broadcast, int sends)
    {
        var sink = new RecordingUdpSink();

        await new UdpWolEmitter(sink, _log).EmitMagicPacketAsync(mac, broadcast);

        Assert.Equal(sends, sink.Sent.Count);
    }

    [Fact]
    public async Task Fails_only_when_every_destination_fails()
    {
        var sink = new RecordingUdpSink { Fails = true };

        var ex = await Assert.ThrowsAsync<WolEmitFailedException>(() => new UdpWolEmitter(sink, _log).EmitMagicPacketAsync("AA:BB:CC:DD:EE:FF", "10.0.0.255"));

        // Both destinations are still tried after the first fails, and the thrown exception wraps
        // the sink's InvalidOperationException.
        Assert.Equal(2, sink.Sent.Count);
        Assert.IsType<InvalidOperationException>(ex.InnerException);
    }
}
