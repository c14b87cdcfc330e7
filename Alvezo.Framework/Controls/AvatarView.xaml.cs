/*
 * Keeps one list row for each command code. The first message with a code appends a row and
 * records its index; each later message with that code replaces that row's text. Rows therefore
 * stay in the order in which their codes first arrived.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Alvezo.Framework.Messages;

namespace Alvezo.Framework.Controls
{
    /// <summary>
    /// The unit as last seen: one row a command code, holding the latest data for it.
    /// </summary>
    public partial class AvatarView : UserControl
    {
        private readonly Dictionary<byte, int> rowOfCommand = new Dictionary<byte, int>();

        public AvatarView()
        {
            this.InitializeComponent();
        }

        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            // For example, command 0x25 with data F0 01 gives "25  F0 01".
            string line = string.Format("{0:X2}  {1}", e.Message.Command, BitConverter.ToString(e.Message.Data).Replace('-', ' '));

            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    int row;

                    // The dictionary is only read and written inside the dispatcher call, so it is
                    // used on the UI thread only.
                    if (this.rowOfCommand.TryGetValue(e.Message.Command, out row))
                    {
                        this.rows.Items[row] = line;
                    }
                    else
                    {
                        this.rowOfCommand[e.Message.Command] = this.rows.Items.Count;
                        this.rows.Items.Add(line);
                    }
                }));
        }
    }
}
