using System.Text;

namespace DalneRia
{
    /// <summary>
    /// Decodes the MQTT 3.1.1 control packets of one WebSocket frame. A frame may hold several
    /// packets, each a fixed header (type and flags in the first byte, then the remaining length as
    /// a variable-length integer of 7 bits a byte, lowest first) and a body of that length. The
    /// body of a PUBLISH is the topic (a 2-byte length and UTF-8), a packet id when QoS is above 0,
    /// then the payload. A truncated packet ends the decoding.
    /// </summary>
    public static class MqttMessageDecoder
    {
        public static DecodeByteMessageResult DecodeByteMessage(byte[] data)
        {
            DecodeByteMessageResult result = new DecodeByteMessageResult();
            int pos = 0;
            while (pos < data.Length)
            {
                int type = data[pos] >> 4;
                int flags = data[pos] & 0x0F;
                int length = 0;
                int shift = 0;
                int body = pos + 1;
                byte b;
                do
                {
                    if (body >= data.Length || shift > 21)
                        return result;
                    b = data[body++];
                    length |= (b & 0x7F) << shift;
                    shift += 7;
                } while ((b & 0x80) != 0);
                if (body + length > data.Length)
                    return result;

                MqttMessage message = new MqttMessage { MessageType = type == 0 ? null : type };
                if (type == (int)DalneRia.MessageType.PUBLISH && length >= 2)
                {
                    int start = body + 2 + ((data[body] << 8) | data[body + 1]) + ((flags & 0x06) != 0 ? 2 : 0);
                    if (start <= body + length)
                        message.Payload = new MqttPayload { payloadString = Encoding.UTF8.GetString(data, start, body + length - start) };
                }
                result.Messages.Add(message);
                pos = body + length;
            }
            return result;
        }
    }

    public class DecodeByteMessageResult
    {
        public List<MqttMessage> Messages { get; } = new List<MqttMessage>();
    }

    public class MqttMessage
    {
        /// <summary>The packet type, 1 to 15; null for the reserved 0.</summary>
        public int? MessageType { get; set; }
        public MqttPayload? Payload { get; set; }
    }

    public class MqttPayload
    {
        public string? payloadString { get; set; }
    }
}
