using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;
using SA30Unit;
using Xunit;

namespace Alvezo.Framework.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The upper bound on each wait for socat, the unit or an event, so a test fails rather
        /// than hangs.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void RS232ConnectionTalksToTheUnitThroughAPty()
        {
            int port = FreePort();
            Unit unit = new Unit();
            // A fresh name under the temp folder keeps runs from colliding on one pty link path.
            string link = Path.Combine(Path.GetTempPath(), "ttySA30-" + Guid.NewGuid().ToString("N"));

            unit.Start(port);

            // socat gives the stand-in a serial port, as the README says.
            using (Process socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} tcp:127.0.0.1:{1}", link, port)))
            {
                try
                {
                    // socat makes the link on its own schedule. The result of SpinUntil is not
                    // checked, so a slow socat shows up as the Connect below failing.
                    SpinWait.SpinUntil(() => File.Exists(link), Wait);

                    RS232Connection connection = new RS232Connection();
                    BlockingCollection<StructuredMessage> messages = new BlockingCollection<StructuredMessage>();
                    int connected = 0;
                    int disconnected = 0;

                    connection.OnConnected += (sender, e) => connected++;
                    connection.OnDisconnected += (sender, e) => disconnected++;
                    connection.OnMessageReceived += (sender, e) => messages.Add(e.Message);

                    // The link with a suffix does not exist, so Connect must return false and
                    // leave the OnConnected count at 0.
                    Assert.False(connection.Connect(new ComPort(link + "-missing"), new BaudRate(115200)));
                    Assert.Equal(0, connected);

                    Assert.True(connection.Connect(new ComPort(link), new BaudRate(115200)));
                    Assert.Equal(1, connected);
                    Assert.True(connection.Connected);

                    connection.Send(new StructuredMessage() { Zone = StructuredMessageZone.One, Command = 0x0D, Data = new byte[] { 0xF0 } });

                    StructuredMessage answer;
                    Assert.True(messages.TryTake(out answer, Wait));
                    Assert.Equal(0x0D, answer.Command);
                    Assert.Equal(new byte[] { 30 }, answer.Data);

                    connection.Disconnect();
                    Assert.Equal(1, disconnected);
                    Assert.False(connection.Connected);
                }
                finally
                {
                    // This runs even when an assertion fails, so the bridge, the listener and the
                    // link do not outlive the test.
                    socat.Kill();
                    unit.Stop();
                    File.Delete(link);
                }
            }
        }

        [Fact]
        public void TCPIPConnectionConnectsOnceTheUnitListens()
        {
            int port = FreePort();
            Unit unit = new Unit();
            TCPIPConnection connection = new TCPIPConnection();
            BlockingCollection<StructuredMessage> messages = new BlockingCollection<StructuredMessage>();
            // Releasing a semaphore lets the test thread block until OnConnected fires and later
            // detect any further connect.
            SemaphoreSlim connected = new SemaphoreSlim(0);

            connection.OnConnected += (sender, e) => connected.Release();
            connection.OnMessageReceived += (sender, e) => messages.Add(e.Message);

            // The first attempt fails, since nothing listens yet.
            connection.Connect("127.0.0.1", port);
            // This gives the first attempt time to fail while nothing listens on the port.
            Thread.Sleep(500);
            Assert.False(connection.Connected);
            unit.Start(port);

            try
            {
                Assert.True(connected.Wait(Wait));
                Assert.True(connection.Connected);

                connection.Send(new StructuredMessage() { Zone = StructuredMessageZone.One, Command = 0x5D, Data = new byte[] { 0xF0 } });

                // One message for each front-panel field.
                byte[] fields = { 0x00, 0x02, 0x04, 0x0D, 0x0E, 0x1D, 0x1F, 0x3B, 0x44, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57, 0x5A, 0x5B, 0x5C, 0x5E };
                StructuredMessage[] status = Enumerable.Range(0, fields.Length).Select(i => messages.Take(new CancellationTokenSource(Wait).Token)).ToArray();

                Assert.Equal(fields, status.Select(message => message.Command));
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, status.Single(message => message.Command == 0x54).Data);

                // Once disconnected, the connection does not try again.
                connection.Disconnect();
                // Three seconds with no release shows that no new OnConnected followed Disconnect.
                Assert.False(connected.Wait(3000));
                Assert.False(connection.Connected);
            }
            finally
            {
                // On success this is a second Disconnect; it runs so that a failed assertion still
                // closes the connection.
                connection.Disconnect();
                unit.Stop();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port. The port is released before use, so
        /// another process could take it in between.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            return port;
        }
    }
}
