using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace Alvezo.Framework.Controls
{
    /// <summary>
    /// The unit's display: a 32-byte frame shown as two lines of 16 characters.
    /// </summary>
    public partial class VFD : UserControl
    {
        private byte[] data;

        public VFD()
        {
            this.InitializeComponent();

            this.Data = new byte[32];
        }

        public byte[] Data
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;

                // A zero byte is a blank cell.
                string text = Encoding.ASCII.GetString(value.Select(b => b == 0 ? (byte)' ' : b).ToArray()).PadRight(32);

                this.display.Text = text.Substring(0, 16) + Environment.NewLine + text.Substring(16, 16);
            }
        }
    }
}
