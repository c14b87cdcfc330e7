/*
 * Starts and stops the TCP/IP link from the address and port boxes. It also fills the address box
 * when the unit reports its IP address (command 0x54 with four data bytes). The button toggles on
 * CanTryConnect, not on Connected, so a click also stops a link that is still being tried or
 * retried.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    public partial class TCPIPConnectionView : UserControl
    {
        private const byte IPAddressCommand = 0x54;

        public TCPIPConnectionView()
        {
            this.InitializeComponent();
        }

        public TCPIPConnection Connection { get; set; }

        public void Connection_OnConnected(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.status.Text = string.Format("Connected to {0}", this.address.Text);
                }));
        }

        /// <summary>
        /// The unit reports its IP address on either link, which fills the address box.
        /// </summary>
        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            // Four bytes make an IPv4 address in network order: data C0 A8 01 0A shows as
            // 192.168.1.10.
            if ((e.Message.Command == IPAddressCommand) && (e.Message.Data.Length == 4))
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        this.address.Text = new IPAddress(e.Message.Data).ToString();
                    }));
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            IPAddress address;
            int port;

            if (this.Connection.CanTryConnect == true)
            {
                this.Connection.Disconnect();

                this.connectButton.Content = "Connect";
                this.status.Text = "Disconnected";
            }
            else if ((IPAddress.TryParse(this.address.Text, out address) == false) || (int.TryParse(this.port.Text, out port) == false) || (port < 1) || (port > IPEndPoint.MaxPort))
            {
                MessageBox.Show("Enter a valid IP address and port.", "TCP/IP");
            }
            else
            {
                // Hands over the text as typed, which has just been checked to parse.
                this.Connection.Connect(this.address.Text, port);

                this.connectButton.Content = "Disconnect";
                // The status becomes "Connected" only when Connection_OnConnected runs.
                this.status.Text = "Connecting...";
            }
        }
    }
}
