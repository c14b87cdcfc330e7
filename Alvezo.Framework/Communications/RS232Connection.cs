/*
 * Opens a serial port on request and hooks its DataReceived event. Every received chunk goes
 * through one decoder that belongs to this connection, and each decoded message raises its own
 * OnMessageReceived. Send writes only while the port is open and otherwise does nothing.
 * Disconnect unhooks the handler before it closes the port, then raises OnDisconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Communications
{
    /// <summary>
    /// A serial link to the unit, 8N1. Messages are raised on the serial port's own thread.
    /// </summary>
    public class RS232Connection
    {
        private SerialPort port;
        private StructuredMessageDecoder decoder;

        public static List<ComPort> ComPorts { get; set; } = new List<ComPort>();

        // Starts empty: the program adds the rates it offers.
        public static List<BaudRate> BaudRates { get; } = new List<BaudRate>();

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler<StructuredMessageEventArgs> OnMessageReceived;

        public bool Connected
        {
            get
            {
                // False both before the first Connect and after Disconnect, since the field is
                // null then.
                return (this.port != null) && this.port.IsOpen;
            }
        }

        /// <summary>
        /// Returns false, and keeps the earlier port field, when the port cannot be opened; no
        /// handler is attached in that case.
        /// </summary>
        public bool Connect(ComPort comPort, BaudRate baudRate)
        {
            SerialPort port = new SerialPort(comPort.Name, baudRate.Rate, Parity.None, 8, StopBits.One);

            try
            {
                port.Open();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }

            // Each connection gets a new decoder, so bytes left over from the previous link are
            // not read into the new one.
            this.decoder = new StructuredMessageDecoder();
            port.DataReceived += this.Port_DataReceived;
            // Set only after Open succeeds, so Connected never reports a port that failed to open.
            this.port = port;

            this.OnConnected?.Invoke(this, EventArgs.Empty);

            return true;
        }

        public void Disconnect()
        {
            if (this.port == null)
            {
                return;
            }

            this.port.DataReceived -= this.Port_DataReceived;
            this.port.Close();
            this.port = null;

            this.OnDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public void Send(StructuredMessage message)
        {
            // Copied to a local so a Disconnect on another thread, which sets the field to null,
            // cannot null it between the check and the write.
            SerialPort port = this.port;

            if ((port != null) && port.IsOpen)
            {
                byte[] frame = message.ToBytes();

                port.Write(frame, 0, frame.Length);
            }
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;
            byte[] bytes;
            int count;

            try
            {
                // Takes only the bytes buffered at this moment; the same decoder serves every
                // event of this connection.
                bytes = new byte[port.BytesToRead];
                count = port.Read(bytes, 0, bytes.Length);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidOperationException)
            {
                // The port was closed while this read was on its way.
                return;
            }

            // The count is passed as well, because Read may return fewer bytes than were asked
            // for.
            foreach (StructuredMessage message in this.decoder.Decode(bytes, count))
            {
                this.OnMessageReceived?.Invoke(this, new StructuredMessageEventArgs(message));
            }
        }
    }
}
