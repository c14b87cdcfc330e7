/*
 * Lets the user choose a port and a baud rate from the shared lists on RS232Connection, and toggle
 * the serial link with one button. The button and status switch to connected only when
 * Connection_OnConnected runs, through the dispatcher; a disconnect updates them directly.
 * Connection must be set before ConnectDefault or a click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Communications;

namespace Alvezo.Framework.Controls
{
    public partial class RS232ConnectionView : UserControl
    {
        private RS232Connection connection;

        public RS232ConnectionView()
        {
            this.InitializeComponent();
        }

        public RS232Connection Connection
        {
            get
            {
                return this.connection;
            }
            set
            {
                this.connection = value;

                // The program fills the port and baud rate lists before it hands over the
                // connection.
                this.ports.ItemsSource = RS232Connection.ComPorts;
                this.ports.SelectedIndex = 0;
                this.baudRates.ItemsSource = RS232Connection.BaudRates;
                this.baudRates.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Connects with the selected port and baud rate; with no port there is nothing to do.
        /// </summary>
        public void ConnectDefault()
        {
            ComPort port = (ComPort)this.ports.SelectedItem;

            // With no port selected the status is left as it was; when opening fails the status
            // names the port, such as "Could not open COM3".
            if ((port != null) && (this.connection.Connect(port, (BaudRate)this.baudRates.SelectedItem) == false))
            {
                this.status.Text = string.Format("Could not open {0}", port);
            }
        }

        public void Connection_OnConnected(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.connectButton.Content = "Disconnect";
                    // Names the port selected at the moment the event arrives.
                    this.status.Text = string.Format("Connected to {0}", this.ports.SelectedItem);
                }));
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.connection.Connected == true)
            {
                this.connection.Disconnect();

                this.connectButton.Content = "Connect";
                this.status.Text = "Disconnected";
            }
            else
            {
                this.ConnectDefault();
            }
        }
    }
}
