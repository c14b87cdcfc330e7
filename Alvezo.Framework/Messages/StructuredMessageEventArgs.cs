/*
 * Wraps one StructuredMessage so a connection can hand it to its message event handlers.
 */
using System;

namespace Alvezo.Framework.Messages
{
    public class StructuredMessageEventArgs : EventArgs
    {
        public StructuredMessageEventArgs(StructuredMessage message)
        {
            this.Message = message;
        }

        public StructuredMessage Message { get; }
    }
}
