/*
 * Reads a chosen firmware file and sends it as 128-byte chunks under command 0xF6. TCP/IP is used
 * first when both links are up, and over it every chunk is written in one loop. Over RS232 only
 * the first chunk goes out at once; each 0xF6 message received then sends the next, with image and
 * offset keeping the place between messages. A new serial connection drops an upgrade in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    /// <summary>
    /// Sends a firmware file to the unit in chunks. Over RS232 each chunk waits for the unit's
    /// echo of the one before.
    /// </summary>
    public partial class UpgradeView : UserControl
    {
        // This view's own command: one chunk of the firmware file.
        private const byte UpgradeCommand = 0xF6;
        private const int ChunkSize = 128;

        /// <summary>
        /// A non-null image means a serial upgrade is under way, and offset is the start of the
        /// chunk last sent.
        /// </summary>
        private byte[] image;
        private int offset;

        public UpgradeView()
        {
            this.InitializeComponent();
        }

        public RS232Connection RS232Connection { get; set; }

        public TCPIPConnection TCPIPConnection { get; set; }

        public void RS232Connection_OnConnected(object sender, EventArgs e)
        {
            // An upgrade cut short by a new connection does not go on.
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    this.image = null;
                    this.status.Text = "Ready";
                }));
        }

        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            if (e.Message.Command == UpgradeCommand)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // Any 0xF6 message moves the upgrade on, whatever its data; one that
                        // arrives with no upgrade under way is ignored.
                        if (this.image != null)
                        {
                            // For a 300-byte file, chunks start at 0, 128 and 256 (the last holds
                            // 44 bytes); after the third echo, offset is 384 and the upgrade ends.
                            this.offset += ChunkSize;
                            this.SendNextChunk();
                        }
                    }));
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            if (dialog.ShowDialog() == true)
            {
                this.file.Text = dialog.FileName;
            }
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(this.file.Text) == false)
            {
                MessageBox.Show("Choose a firmware file that exists.", "Upgrade");
                return;
            }

            byte[] image = File.ReadAllBytes(this.file.Text);

            // Progress is measured in bytes.
            this.progress.Maximum = image.Length;

            if ((this.TCPIPConnection != null) && (this.TCPIPConnection.Connected == true))
            {
                for (int offset = 0; offset < image.Length; offset += ChunkSize)
                {
                    this.TCPIPConnection.Send(Chunk(image, offset));
                }

                this.progress.Value = image.Length;
                this.status.Text = string.Format("Sent {0} bytes over TCP/IP", image.Length);
            }
            else if ((this.RS232Connection != null) && (this.RS232Connection.Connected == true))
            {
                this.image = image;
                this.offset = 0;
                this.SendNextChunk();
            }
            else
            {
                this.status.Text = "Not connected";
            }
        }

        private void SendNextChunk()
        {
            // Clamped because offset passes the end after the last chunk, for example 384 in a
            // 300-byte file.
            this.progress.Value = Math.Min(this.offset, this.image.Length);

            if (this.offset < this.image.Length)
            {
                this.status.Text = string.Format("Sending {0} of {1} bytes over RS232", this.offset, this.image.Length);
                this.RS232Connection.Send(Chunk(this.image, this.offset));
            }
            else
            {
                this.status.Text = string.Format("Sent {0} bytes over RS232", this.image.Length);
                // Clearing the image makes any further echo do nothing; an empty file ends here at
                // once with "Sent 0 bytes".
                this.image = null;
            }
        }

        private static StructuredMessage Chunk(byte[] image, int offset)
        {
            StructuredMessage message = new StructuredMessage();

            message.Zone = StructuredMessageZone.One;
            message.Command = UpgradeCommand;
            // The last chunk is shorter when the file length is not a multiple of 128.
            message.Data = image.Skip(offset).Take(ChunkSize).ToArray();

            return message;
        }
    }
}
