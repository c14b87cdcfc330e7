using System;
using System.Text;

namespace Alvezo.Framework.Messages
{
    public enum StructuredMessageZone : byte
    {
        One = 1
    }

    /// <summary>
    /// A message to or from the unit. To the unit a frame is 0x21, zone, command, data length,
    /// data, 0x0D; from the unit an answer code follows the command.
    /// </summary>
    public class StructuredMessage
    {
        public const byte Start = 0x21;
        public const byte End = 0x0D;

        public StructuredMessageZone Zone { get; set; }

        public byte Command { get; set; }

        public byte[] Data { get; set; } = new byte[0];

        public string DataAsString(bool trim)
        {
            string text = Encoding.ASCII.GetString(this.Data);

            // The unit pads its text fields with NUL bytes or spaces.
            return trim ? text.TrimEnd('\0', ' ') : text;
        }

        public byte[] ToBytes()
        {
            byte[] frame = new byte[this.Data.Length + 5];

            frame[0] = Start;
            frame[1] = (byte)this.Zone;
            frame[2] = this.Command;
            frame[3] = (byte)this.Data.Length;
            this.Data.CopyTo(frame, 4);
            frame[frame.Length - 1] = End;

            return frame;
        }
    }
}
