/*
 * Sends the three slider values as one RGB message (command 0xF5) on the serial link when Set is
 * clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    public partial class RgbLedAdjustView : UserControl
    {
        // This view's own command: the LED's red, green and blue in one message.
        private const byte RgbLedCommand = 0xF5;

        public RgbLedAdjustView()
        {
            this.InitializeComponent();
        }

        public RS232Connection Connection { get; set; }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            StructuredMessage message = new StructuredMessage();

            message.Zone = StructuredMessageZone.One;
            message.Command = RgbLedCommand;
            // The byte cast drops each slider's fraction, so 127.9 is sent as 7F.
            message.Data = new byte[3] { (byte)this.red.Value, (byte)this.green.Value, (byte)this.blue.Value };

            // Connection must be set; when its port is not open, Send writes nothing.
            this.Connection.Send(message);
        }
    }
}
