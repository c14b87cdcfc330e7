using System;
using System.Windows;
using System.Windows.Controls;

namespace SA30.Console
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
