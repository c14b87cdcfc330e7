using System;
using System.Windows.Controls;

namespace Alvezo.Framework.Controls
{
    // Nothing in the program gives the terminal a connection yet.
    public partial class AvatarTerminal : UserControl
    {
        public AvatarTerminal()
        {
            this.InitializeComponent();
        }
    }
}
