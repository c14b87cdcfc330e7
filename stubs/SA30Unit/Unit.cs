// A plain stand-in for the SA30 unit, the amplifier that the console drives; the device itself
// cannot be had here. It answers requests over TCP/IP from a table of data bytes per command
// code, and frames its messages itself rather than with the framework's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SA30Unit
{
    public class Unit
    {
        private const byte Ask = 0xF0;
        private const byte Unknown = 0x83;

        // A value for every field that the console's front panel decodes.
        private readonly Dictionary<byte, byte[]> state = new Dictionary<byte, byte[]>()
        {
            [0x00] = new byte[] { 1 },
            [0x02] = new byte[] { 0 },
            [0x04] = new byte[] { 1, 5 },
            [0x0D] = new byte[] { 30 },
            [0x0E] = new byte[] { 1 },
            [0x1D] = new byte[] { 6 },
            [0x1F] = new byte[] { 0 },
            [0x3B] = new byte[] { 0 },
            [0x44] = new byte[] { 1 },
            [0x51] = new byte[] { 0 },
            [0x52] = new byte[] { 0 },
            [0x53] = Encoding.ASCII.GetBytes("Lounge\0\0"),
            [0x54] = new byte[] { 127, 0, 0, 1 },
            [0x55] = new byte[] { 0x01, 0x2C },
            [0x56] = new byte[] { 35 },
            [0x57] = new byte[] { 41 },
            [0x5A] = new byte[] { 1 },
            [0x5B] = new byte[] { 0 },
            [0x5C] = new byte[] { 0 },
            [0x5E] = Encoding.ASCII.GetBytes("SA30"),
        };

        private readonly List<NetworkStream> clients = new List<NetworkStream>();
        private readonly byte[] statusFields;
        private TcpListener listener;

        public Unit()
        {
            this.statusFields = this.state.Keys.ToArray();
        }

        public static void Main(string[] args)
        {
            Unit unit = new Unit();
            int port = args.Length > 0 ? int.Parse(args[0]) : 50000;

            unit.Start(port);
            Console.WriteLine("SA30 stand-in listening on 127.0.0.1:{0}. Type hex bytes (command, then data) to send them.", port);

            string line;

            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    byte[] bytes = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();

                    if (bytes.Length > 0)
                    {
                        unit.Broadcast(bytes[0], bytes.Skip(1).ToArray());
                    }
                }
                catch (FormatException)
                {
                    Console.WriteLine("Not hex bytes: {0}", line);
                }
            }

            // Without standard input the unit goes on serving.
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();

            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Stop();

            lock (this.clients)
            {
                this.clients.ForEach(client => client.Close());
            }
        }

        // A message from the unit to every client, as when the knob turns or a button is pressed.
        public void Broadcast(byte command, byte[] data)
        {
            lock (this.clients)
            {
                this.clients.ForEach(client => Write(client, 1, command, 0, data));
            }
        }

        // From the unit: 0x21, zone, command, answer code, data length, data, 0x0D.
        private static void Write(NetworkStream client, byte zone, byte command, byte answer, byte[] data)
        {
            try
            {
                client.Write(new byte[] { 0x21, zone, command, answer, (byte)data.Length }.Concat(data).Append((byte)0x0D).ToArray());
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            List<byte> pending = new List<byte>();
            byte[] bytes = new byte[256];
            int count;

            lock (this.clients)
            {
                this.clients.Add(stream);
            }

            try
            {
                while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    pending.AddRange(bytes.Take(count));

                    // To the unit: 0x21, zone, command, data length, data, 0x0D.
                    int start;

                    while (((start = pending.IndexOf(0x21)) >= 0) && (pending.Count >= start + 5) && (pending.Count >= start + pending[start + 3] + 5))
                    {
                        int length = pending[start + 3];

                        this.Answer(stream, pending[start + 1], pending[start + 2], pending.GetRange(start + 4, length).ToArray());
                        pending.RemoveRange(0, start + length + 5);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }

            lock (this.clients)
            {
                this.clients.Remove(stream);
            }

            client.Close();
        }

        private void Answer(NetworkStream client, byte zone, byte command, byte[] data)
        {
            lock (this.clients)
            {
                if (command == 0x5D)
                {
                    foreach (byte field in this.statusFields)
                    {
                        Write(client, zone, field, 0, this.state[field]);
                    }
                }
                else if (command == 0xB4)
                {
                    Write(client, zone, command, 0, this.Display());
                }
                else if (command == 0xF4)
                {
                    for (byte package = 0; package < 4; package++)
                    {
                        Write(client, zone, command, 0, new byte[] { package, 0 });
                    }
                }
                else if ((data.Length == 1) && (data[0] == Ask))
                {
                    byte[] value;

                    if (this.state.TryGetValue(command, out value))
                    {
                        Write(client, zone, command, 0, value);
                    }
                    else
                    {
                        Write(client, zone, command, Unknown, new byte[0]);
                    }
                }
                else
                {
                    this.state[command] = data;
                    Write(client, zone, command, 0, data);
                }
            }
        }

        // Two lines of 16 characters, as the unit's display shows them.
        private byte[] Display()
        {
            string text = string.Format("{0,-16}{1,-16}", "Volume " + this.state[0x0D][0], "Source " + this.state[0x1D][0]);

            return Encoding.ASCII.GetBytes(text);
        }
    }
}
