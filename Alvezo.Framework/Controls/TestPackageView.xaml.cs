/*
 * Subscribes itself to the messages of each connection it is given. For each test package below
 * four, it keeps the result byte from the latest matching message. Each accepted message rebuilds
 * the list, in package order, on the UI thread. ResetTests clears both the stored results and the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    /// <summary>
    /// The latest result of each of the unit's four test packages, from its 0xF4 messages.
    /// </summary>
    public partial class TestPackageView : UserControl
    {
        private const byte TestPackagesCommand = 0xF4;
        private const int Packages = 4;

        /// <summary>
        /// The key is the package number and the value its latest result; sorting keeps the list in
        /// package order.
        /// </summary>
        private readonly SortedDictionary<byte, byte> latest = new SortedDictionary<byte, byte>();
        private RS232Connection connection;
        private TCPIPConnection tcpipConnection;

        public TestPackageView()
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

                if (this.connection != null)
                {
                    this.connection.OnMessageReceived += this.MessageReceivedEventHandler;
                }
            }
        }

        public TCPIPConnection TCPIPConnection
        {
            get
            {
                return this.tcpipConnection;
            }
            set
            {
                this.tcpipConnection = value;

                if (this.tcpipConnection != null)
                {
                    this.tcpipConnection.OnMessageReceived += this.MessageReceivedEventHandler;
                }
            }
        }

        public void ResetTests()
        {
            // Changes the list without the dispatcher, so it must be called on the UI thread.
            this.latest.Clear();
            this.results.Items.Clear();
        }

        private void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            // The data is the package, 0 to 3, then its result.
            if ((e.Message.Command == TestPackagesCommand) && (e.Message.Data.Length >= 2) && (e.Message.Data[0] < Packages))
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // A later result for the same package replaces the earlier one.
                        this.latest[e.Message.Data[0]] = e.Message.Data[1];
                        this.results.Items.Clear();

                        foreach (KeyValuePair<byte, byte> result in this.latest)
                        {
                            this.results.Items.Add(string.Format("Package {0}: result 0x{1:X2}", result.Key, result.Value));
                        }
                    }));
            }
        }
    }
}
