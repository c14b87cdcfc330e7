/*
 * A command of the unit: a display name and a one-byte code, which is the byte sent as a message's
 * Command.
 */
using System;

namespace Alvezo.Framework.Commands
{
    public class RS232Command
    {
        public RS232Command(string name, byte code)
        {
            this.Name = name;
            this.Code = code;
        }

        public string Name { get; }

        public byte Code { get; }

        // The command view lists commands by name.
        public override string ToString()
        {
            return this.Name;
        }
    }
}
