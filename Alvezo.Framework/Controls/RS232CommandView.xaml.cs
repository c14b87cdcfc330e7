/*
 * Lets the user pick a command by name, type its data as hex bytes and send it over the serial
 * link, or over TCP/IP when serial is down. Received messages are listed under the command name
 * found in the command manager, or under the raw code when no command matches. CommandManager must
 * be set before a message arrives or Send is clicked, because both of them use it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Commands;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    public partial class RS232CommandView : UserControl
    {
        private RS232CommandManager commandManager;

        public RS232CommandView()
        {
            this.InitializeComponent();
        }

        public RS232Connection Connection { get; set; }

        public TCPIPConnection TCPIPConnection { get; set; }

        public RS232CommandManager CommandManager
        {
            get
            {
                return this.commandManager;
            }
            set
            {
                this.commandManager = value;

                this.commands.ItemsSource = this.commandManager.Commands;
                // Selects the first command, so the Send button has a command to use.
                this.commands.SelectedIndex = 0;
            }
        }

        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            // When two commands share a code, the first in the list names it; a code with no
            // command shows as, for example, "0x54".
            RS232Command command = this.commandManager.Commands.FirstOrDefault(c => c.Code == e.Message.Command);
            string name = command != null ? command.Name : string.Format("0x{0:X2}", e.Message.Command);
            string line = string.Format("{0}: {1}", name, BitConverter.ToString(e.Message.Data).Replace('-', ' '));

            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.received.Items.Add(line);
                    this.received.ScrollIntoView(line);
                }));
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, "F0  1 ab" gives the three bytes F0 01 AB; runs of spaces make no empty
            // tokens.
            string[] bytes = this.data.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StructuredMessage message = new StructuredMessage();

            message.Zone = StructuredMessageZone.One;
            message.Command = ((RS232Command)this.commands.SelectedItem).Code;
            message.Data = new byte[bytes.Length];

            for (int i = 0; i < bytes.Length; i++)
            {
                // HexNumber takes no "0x" prefix and no value above FF, so "0xF0" and "100" both
                // fail; on the first bad token the message is dropped unsent.
                if (byte.TryParse(bytes[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out message.Data[i]) == false)
                {
                    MessageBox.Show("The data must be hex bytes, such as F0.", "Commands");
                    return;
                }
            }

            // Serial goes first when both links are up.
            if ((this.Connection != null) && (this.Connection.Connected == true))
            {
                this.Connection.Send(message);
                this.status.Text = "Sent over RS232";
            }
            else if ((this.TCPIPConnection != null) && (this.TCPIPConnection.Connected == true))
            {
                this.TCPIPConnection.Send(message);
                this.status.Text = "Sent over TCP/IP";
            }
            else
            {
                this.status.Text = "Not connected";
            }
        }
    }
}
