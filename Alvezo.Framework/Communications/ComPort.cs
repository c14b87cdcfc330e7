/*
 * Wraps a serial port name for the port list. InitialisePorts rebuilds the shared Ports list;
 * until it is called, the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Alvezo.Framework.Communications
{
    public class ComPort
    {
        public ComPort(string name)
        {
            this.Name = name;
        }

        public static List<ComPort> Ports { get; private set; } = new List<ComPort>();

        public string Name { get; }

        public static void InitialisePorts()
        {
            // Replaces the list, so ports added or removed since the last call show up.
            Ports = SerialPort.GetPortNames().Select(name => new ComPort(name)).ToList();
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
