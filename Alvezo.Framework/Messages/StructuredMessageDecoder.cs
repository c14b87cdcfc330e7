using System;
using System.Collections.Generic;

namespace Alvezo.Framework.Messages
{
    /// <summary>
    /// Turns the bytes that a connection reads from the unit into messages. Bytes arrive in
    /// pieces, so a partial frame is kept for the next read.
    /// </summary>
    public class StructuredMessageDecoder
    {
        private readonly List<byte> buffer = new List<byte>();

        public List<StructuredMessage> Decode(byte[] bytes, int count)
        {
            List<StructuredMessage> messages = new List<StructuredMessage>();

            this.buffer.AddRange(new ArraySegment<byte>(bytes, 0, count));

            while (true)
            {
                // Bytes before a start byte belong to no frame.
                int start = this.buffer.IndexOf(StructuredMessage.Start);

                if (start < 0)
                {
                    this.buffer.Clear();
                    break;
                }

                this.buffer.RemoveRange(0, start);

                // Start, zone, command, answer code and length come first. The end is found from
                // the length, since the data may hold 0x0D or 0x21.
                if ((this.buffer.Count < 5) || (this.buffer.Count < this.buffer[4] + 6))
                {
                    break;
                }

                int length = this.buffer[4];

                if (this.buffer[length + 5] == StructuredMessage.End)
                {
                    messages.Add(new StructuredMessage()
                    {
                        Zone = (StructuredMessageZone)this.buffer[1],
                        Command = this.buffer[2],
                        Data = this.buffer.GetRange(5, length).ToArray()
                    });

                    this.buffer.RemoveRange(0, length + 6);
                }
                else
                {
                    // This start byte began no frame: look for the next one.
                    this.buffer.RemoveAt(0);
                }
            }

            return messages;
        }
    }
}
