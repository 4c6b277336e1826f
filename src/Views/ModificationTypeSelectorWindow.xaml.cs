/*
 * Lets the user pick a modification type from buttons whose string Tag carries the value,
 * returning it in SelectedType with DialogResult true, or DialogResult false on cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelviTec.Views
{
    public partial class ModificationTypeSelectorWindow : Window
    {
        public string SelectedType { get; private set; } = "";

        public ModificationTypeSelectorWindow()
        {
            InitializeComponent();
        }

        private void Type_Click(object sender, RoutedEventArgs e)
        {
            // A button without a string Tag is ignored and leaves the dialog open with
            // SelectedType still empty.
            if (sender is Button btn && btn.Tag is string type)
            {
                SelectedType = type;
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
