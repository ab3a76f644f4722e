/*
 * Builds raw MQTT frames by hand and checks how DecodeByteMessage splits them into packets,
 * reporting each packet's type and payload string.
 */
using System.Text;
using DalneRia;
using Xunit;

namespace ChatManager.Tests;

public class MqttMessageDecoderTests
{
    /// <summary>
    /// Writes the first byte, then the remaining length in base 128, low digit first, with 0x80
    /// marking that another digit follows; a 327-byte body gives 0xC7 0x02.
    /// </summary>
    private static byte[] Packet(byte first, byte[] body)
    {
        List<byte> packet = new List<byte> { first };
        int n = body.Length;
        do
        {
            byte digit = (byte)(n % 128);
            n /= 128;
            packet.Add(n > 0 ? (byte)(digit | 0x80) : digit);
        } while (n > 0);
        return packet.Concat(body).ToArray();
    }

    /// <summary>
    /// The topic length takes two bytes with the high byte fixed at 0, then come the topic, any
    /// packet id bytes and the payload.
    /// </summary>
    private static byte[] Publish(string topic, string payload, params byte[] packetId)
    {
        return new byte[] { 0, (byte)topic.Length }.Concat(Encoding.UTF8.GetBytes(topic)).Concat(packetId).Concat(Encoding.UTF8.GetBytes(payload)).ToArray();
    }

    private static IEnumerable<(int?, string?)> Decode(byte[] frame)
    {
        return MqttMessageDecoder.DecodeByteMessage(frame).Messages.Select(m => (m.MessageType, m.Payload?.payloadString));
    }

    [Fact]
    public void AFrameOfSeveralPacketsGivesEachInTurn()
    {
        byte[] frame = Packet(0x30, Publish("t/1", "first"))
            .Concat(Packet(0xD0, Array.Empty<byte>()))
            .Concat(Packet(0x32, Publish("t/2", "second", 0, 7)))
            .Concat(Packet(0x00, Array.Empty<byte>()))
            .ToArray();

        // A first byte of 0x00 still yields an entry, but with no type and no payload.
        Assert.Equal(new (int?, string?)[] { (3, "first"), (13, null), (3, "second"), (null, null) }, Decode(frame));
    }

    [Fact]
    public void APayloadOver127BytesIsReadWhole()
    {
        string payload = "{\"payload\":\"" + new string('x', 300) + "\"}";
        byte[] frame = Packet(0x30, Publish("lazada/im/s", payload));

        // The 327-byte body needs a second length byte, so the continuation bit is set.
        Assert.Equal(0x80, frame[1] & 0x80);
        Assert.Equal(new (int?, string?)[] { (3, payload) }, Decode(frame));
    }

    [Fact]
    public void ATruncatedPacketEndsTheDecoding()
    {
        // Only 6 bytes of the second packet remain, fewer than its length claims.
        byte[] frame = Packet(0x30, Publish("t", "ok")).Concat(Packet(0x30, Publish("t", "cut off here")).Take(6)).ToArray();

        Assert.Equal(new (int?, string?)[] { (3, "ok") }, Decode(frame));
    }
}
