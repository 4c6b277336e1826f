/*
 * User control for the help view; its code only loads the markup, and the Loaded handler is empty.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BelviTec.Views
{
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
