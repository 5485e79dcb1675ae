/*
 * Checks that MavlinkFrameWriter output parses back through MavlinkParser, including trailing
 * zeros cut from the payload. It also checks that a frame with a bad checksum is dropped and
 * counted while the good frame after it still parses.
 */
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Tests.Core;

public class MavlinkFramingTests
{
    [Fact]
    public void FrameRoundTripsThroughWriterAndParser()
    {
        var payload = new byte[9];
        payload[4] = 2; // type, 끝의 0은 잘려 나간다
        var bytes = new MavlinkFrameWriter(1, 1).Build(MavlinkMessageIds.Heartbeat, payload);

        var parser = new MavlinkParser();
        var frames = parser.Push(bytes);

        var frame = Assert.Single(frames);
        Assert.Equal((1, 1, MavlinkMessageIds.Heartbeat), (frame.SystemId, frame.ComponentId, frame.MessageId));
        // Byte 4 holds 2 and bytes 0–3 read as a little-endian 0. Byte 8 lies beyond what was sent
        // and also reads 0.
        Assert.Equal(2, frame.ReadU8(4));
        Assert.Equal(0u, frame.ReadU32(0));
        Assert.Equal(0, frame.ReadU8(8)); // 잘린 뒤쪽은 0으로 읽힌다
    }

    [Fact]
    public void BadChecksumIsDroppedAndCounted()
    {
        var writer = new MavlinkFrameWriter(1, 1);
        var bad = writer.Build(MavlinkMessageIds.Heartbeat, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        // Flipping the final byte of the first frame breaks its checksum, while the frame after it
        // is untouched.
        bad[^1] ^= 0xFF;
        var good = writer.Build(MavlinkMessageIds.Heartbeat, new byte[] { 9, 0, 0, 0, 2 });

        var parser = new MavlinkParser();
        var frames = parser.Push([.. bad, .. good]);

        // The surviving frame is the second one: its payload begins 9,0,0,0 and reads as 9
        // little-endian, where the dropped frame would have read 0x04030201.
        Assert.Equal(9u, Assert.Single(frames).ReadU32(0));
        Assert.Equal(1, parser.DroppedChecksum);
        Assert.Equal(1, parser.AcceptedFrames);
    }
}
