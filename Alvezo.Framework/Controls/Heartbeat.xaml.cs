/*
 * Starts a one-second timer when either link connects. On each tick it sends a heartbeat request
 * (command 0x25, data F0) on every link that is connected, then refreshes both status lines on the
 * UI thread. Replies come in through the two message handlers, and each feeds its own Link, which
 * counts them and keeps the time of the last one. Both connection properties must be set before
 * the first tick, because the tick reads both of them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    using Timer = System.Timers.Timer;
    using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

    /// <summary>
    /// Once a link connects, asks the unit for its heartbeat every second over it, and shows the
    /// replies counted on each link.
    /// </summary>
    public partial class Heartbeat : UserControl
    {
        private const byte HeartbeatCommand = 0x25;

        private readonly Timer timer;
        private readonly Link rs232;
        private readonly Link tcpip;

        public Heartbeat()
        {
            this.InitializeComponent();

            this.rs232 = new Link(this.rs232Line);
            this.tcpip = new Link(this.tcpipLine);

            // Elapsed of System.Timers.Timer runs on a thread-pool thread, which is why the tick
            // hands its display work to the dispatcher.
            this.timer = new Timer(1000.0);
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);
        }

        public RS232Connection RS232Connection { get; set; }

        public TCPIPConnection TCPIPConnection { get; set; }

        public void RS232Connection_OnConnected(object sender, EventArgs e)
        {
            // The connect time is where silence is counted from until the first reply arrives.
            this.rs232.Connected = DateTime.Now;
            this.timer.Start();
        }

        public void TCPIPConnection_OnConnected(object sender, EventArgs e)
        {
            this.tcpip.Connected = DateTime.Now;
            this.timer.Start();
        }

        public void RS232MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            this.rs232.Received(e.Message);
        }

        public void TCPIPMessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            this.tcpip.Received(e.Message);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StructuredMessage message = new StructuredMessage();

            message.Zone = StructuredMessageZone.One;
            message.Command = HeartbeatCommand;
            message.Data = new byte[1] { 0xF0 };

            // Each state is read once, so that this tick's sends and the text it shows agree.
            bool rs232Connected = this.RS232Connection.Connected;
            bool tcpipConnected = this.TCPIPConnection.Connected;

            if (rs232Connected == true)
            {
                this.RS232Connection.Send(message);
            }

            if (tcpipConnected == true)
            {
                this.TCPIPConnection.Send(message);
            }

            // With no running application there is no dispatcher, and only the display update is
            // skipped.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        this.rs232.Show(rs232Connected);
                        this.tcpip.Show(tcpipConnected);
                    }));
            }
        }

        /// <summary>
        /// The heartbeat replies seen on one link, and the line that shows them.
        /// </summary>
        private class Link
        {
            private readonly TextBlock line;
            private int replies;
            private DateTime lastReply;

            public Link(TextBlock line)
            {
                this.line = line;
            }

            public DateTime Connected { get; set; }

            /// <summary>
            /// Only heartbeat replies are counted; messages with any other command are ignored.
            /// </summary>
            public void Received(StructuredMessage message)
            {
                if (message.Command == HeartbeatCommand)
                {
                    this.replies++;
                    this.lastReply = DateTime.Now;
                }
            }

            public void Show(bool connected)
            {
                // Silence is counted from the last reply, or from connecting before the first.
                DateTime since = this.lastReply > this.Connected ? this.lastReply : this.Connected;

                if (connected == false)
                {
                    this.line.Text = "Not connected";
                }
                else if ((DateTime.Now - since).TotalSeconds >= 3)
                {
                    // Before the first reply, lastReply is the default DateTime, so the time shows
                    // as 00:00:00.
                    this.line.Text = string.Format("No reply ({0} replies, last at {1:HH:mm:ss})", this.replies, this.lastReply);
                }
                else
                {
                    this.line.Text = string.Format("{0} replies, last at {1:HH:mm:ss}", this.replies, this.lastReply);
                }
            }
        }
    }
}
