using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Communications
{
    /// <summary>
    /// A TCP/IP link to the unit (its port is 50000). One background thread connects, reads and,
    /// while CanTryConnect is set, tries again after a failed attempt or a dropped link.
    /// </summary>
    public class TCPIPConnection
    {
        private const int RetryMilliseconds = 2000;

        private TcpClient client;
        private Thread thread;

        public event EventHandler OnConnected;
        public event EventHandler<StructuredMessageEventArgs> OnMessageReceived;

        public bool Connected { get; private set; }

        public bool CanTryConnect { get; set; }

        public void Connect(string address, int port)
        {
            this.CanTryConnect = true;

            this.thread = new Thread(() => this.Run(address, port));
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public void Disconnect()
        {
            this.CanTryConnect = false;

            this.client?.Close();
        }

        public void Send(StructuredMessage message)
        {
            TcpClient client = this.client;

            if (this.Connected && (client != null))
            {
                byte[] frame = message.ToBytes();

                try
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The link dropped: the connection thread sees it too and tries again.
                }
            }
        }

        private void Run(string address, int port)
        {
            // A later Connect starts a thread of its own, and this one then stops.
            while (this.CanTryConnect && (this.thread == Thread.CurrentThread))
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // Held before connecting, so that Disconnect can cut an attempt short.
                        this.client = client;

                        client.Connect(address, port);

                        this.Connected = true;
                        this.OnConnected?.Invoke(this, EventArgs.Empty);

                        this.Read(client.GetStream());
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                }

                this.Connected = false;

                if (this.CanTryConnect)
                {
                    Thread.Sleep(RetryMilliseconds);
                }
            }
        }

        private void Read(NetworkStream stream)
        {
            StructuredMessageDecoder decoder = new StructuredMessageDecoder();
            byte[] bytes = new byte[256];
            int count;

            while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                foreach (StructuredMessage message in decoder.Decode(bytes, count))
                {
                    this.OnMessageReceived?.Invoke(this, new StructuredMessageEventArgs(message));
                }
            }
        }
    }
}
