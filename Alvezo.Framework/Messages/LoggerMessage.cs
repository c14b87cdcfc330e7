using System;

namespace Alvezo.Framework.Messages
{
    /// <summary>
    /// An event from the unit's logger, sent as command 0xF3 with the event code first.
    /// </summary>
    public class LoggerMessage
    {
        public const byte Command = 0xF3;

        public LoggerMessage(StructuredMessage message)
        {
            this.CodeValue = message.Data[0];
        }

        public byte CodeValue { get; }
    }
}
