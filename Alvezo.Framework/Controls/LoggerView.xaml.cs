/*
 * Appends one timestamped line for each received message and scrolls to it. Messages with the
 * logger command also show the CodeValue that LoggerMessage reads from them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    public partial class LoggerView : UserControl
    {
        public LoggerView()
        {
            this.InitializeComponent();
        }

        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            StructuredMessage message = e.Message;
            // The time is taken on the receiving thread, before dispatch; for example
            // "14:02:05.123  25  F0".
            string line = string.Format("{0:HH:mm:ss.fff}  {1:X2}  {2}", DateTime.Now, message.Command, BitConverter.ToString(message.Data).Replace('-', ' '));

            if (message.Command == LoggerMessage.Command)
            {
                line += string.Format("  logger event {0:X2}", new LoggerMessage(message).CodeValue);
            }

            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.log.Items.Add(line);
                    this.log.ScrollIntoView(line);
                }));
        }
    }
}
