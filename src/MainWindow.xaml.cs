/*
 * Builds the console's main window by creating one serial connection and one TCP/IP connection and
 * handing each to the views that use it. Their connected and message-received events are fanned
 * out to several views, so a single incoming message reaches the logger, command, front-panel and
 * other handlers in the order they were subscribed. The serial connection is wired fully before
 * its default connection is attempted, and the TCP/IP connection is set up afterwards. Holding
 * left Shift or passing /h opens with the front panel selected, and closing the window stops
 * TCP/IP connection attempts and disconnects the serial link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SA30.Console.Controls;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Controls;
using Alvezo.Framework.Commands;

namespace SA30.Console
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        RS232Connection connection;
        RS232CommandManager commands;

        TCPIPConnection tcpipConnection;

        public MainWindow ()
        {
            InitializeComponent ();

            // The command manager comes from a shared Instance property rather than being created
            // here, so the command view works with that shared object.
            commands = RS232CommandManager.Instance;

            // Add custom baud rates
            RS232Connection.BaudRates.Add (new BaudRate (9600));
            // These rates are added to a static list on RS232Connection, so they are added again
            // each time a window is constructed.
            RS232Connection.BaudRates.Add (new BaudRate (38400));
            RS232Connection.BaudRates.Add (new BaudRate (115200));

            // Initialise the com ports.
            ComPort.InitialisePorts ();

            // Update the available ports on the connection tab.
            RS232Connection.ComPorts = ComPort.Ports;

            // Create a new connection object.
            connection = new RS232Connection ();

            // Give the connection control something to work with.
            connectionView.Connection = connection;
            // The upgrade and heartbeat views take both connections; the TCP/IP one is assigned
            // further down once it exists.
            upgradeView.RS232Connection = connection;
            heartbeatView.RS232Connection = connection;

            // Give the command control something to work with.
            rs232Commands.Connection = connection;
            rs232Commands.CommandManager = commands;

            // Give the front panel view a connection.
            frontPanel.Connection = connection;

            // Give the rgb led view a connection.
            rgbLedView.Connection = connection;

            // When we connect, update the connection tab.
            connection.OnConnected += connectionView.Connection_OnConnected;
            // Handlers are attached before ConnectDefault runs, so the views are subscribed before
            // any connection attempt.
            connection.OnConnected += heartbeatView.RS232Connection_OnConnected;
            connection.OnConnected += upgradeView.RS232Connection_OnConnected;

            // Add message received event handler so the log can record events.
            connection.OnMessageReceived += tcpipconnectionView.MessageReceivedEventHandler;
            // The TCP/IP connection view also receives serial messages, and most of these views
            // are subscribed to both connections.
            connection.OnMessageReceived += loggerView.MessageReceivedEventHandler;
            connection.OnMessageReceived += avatarView.MessageReceivedEventHandler;
            connection.OnMessageReceived += rs232Commands.MessageReceivedEventHandler;
            connection.OnMessageReceived += frontPanel.MessageReceivedEventHandler;
            connection.OnMessageReceived += upgradeView.MessageReceivedEventHandler;
            connection.OnMessageReceived += heartbeatView.RS232MessageReceivedEventHandler;

            // Attempted only after the views and event handlers above are in place.
            connectionView.ConnectDefault ();

            tcpipConnection = new TCPIPConnection();
            
            tcpipconnectionView.Connection = tcpipConnection;
            upgradeView.TCPIPConnection = tcpipConnection;
            rs232Commands.TCPIPConnection = tcpipConnection;
            heartbeatView.TCPIPConnection = tcpipConnection;

            tcpipConnection.OnConnected += tcpipconnectionView.Connection_OnConnected;
            tcpipConnection.OnConnected += heartbeatView.TCPIPConnection_OnConnected;

            tcpipConnection.OnMessageReceived += tcpipconnectionView.MessageReceivedEventHandler;
            tcpipConnection.OnMessageReceived += loggerView.MessageReceivedEventHandler;
            tcpipConnection.OnMessageReceived += avatarView.MessageReceivedEventHandler;
            tcpipConnection.OnMessageReceived += rs232Commands.MessageReceivedEventHandler;
            tcpipConnection.OnMessageReceived += frontPanel.MessageReceivedEventHandler;
            tcpipConnection.OnMessageReceived += heartbeatView.TCPIPMessageReceivedEventHandler;

            frontPanel.TCPIPConnection = tcpipConnection;

            // Check for '/h' commandline argument.
            string [] commandLineParams = Environment.GetCommandLineArgs ();

            // The match is exact and case-sensitive, so "/H" or "-h" does not select the front
            // panel.
            IEnumerable<string> hArguments = from arg in commandLineParams where arg == "/h" select arg;

            // The Shift key state is read once, while the window is being constructed.
            if (Keyboard.IsKeyDown (Key.LeftShift) || hArguments.Any ())
            {
                frontPanel.IsSelected = true;
            }
    }

        private void FrontPanel_Selected (object sender, RoutedEventArgs e)
        {
            // If the handler runs while frontPanel is still null, it does nothing.
            if (frontPanel != null)
            {
                frontPanel.IsSelected = true;
            }
        }

        private void FrontPanel_Unselected (object sender, RoutedEventArgs e)
        {
            if (frontPanel != null)
            {
                frontPanel.IsSelected = false;
            }
        }

        private void Window_Closing (object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cleared before the serial disconnect so the TCP/IP connection stops trying to
            // connect while the window shuts down.
            tcpipConnection.CanTryConnect = false;

            connection.Disconnect ();

            // Leaving Cancel false lets the window go on closing.
            e.Cancel = false;
        }
    }
}
