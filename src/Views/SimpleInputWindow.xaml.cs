/*
 * Modal prompt whose text box starts with an optional value, selected when non-empty. Add rejects
 * blank input with a warning; otherwise it stores the trimmed text in InputText, sets IsConfirmed
 * and closes with DialogResult true. Cancel closes with DialogResult false and leaves InputText
 * empty.
 */
using System.Windows;
using BelviTec.Helpers;

namespace BelviTec.Views
{
    public partial class SimpleInputWindow : Window
    {
        public bool IsConfirmed { get; private set; }
        public string InputText { get; private set; } = string.Empty;

        public SimpleInputWindow(string title, string placeholder = "")
        {
            InitializeComponent();
            lblTitle.Text = title;
            txtInput.Text = placeholder;
            txtInput.Focus();
            if (!string.IsNullOrEmpty(placeholder))
            {
                txtInput.SelectAll();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtInput.Text))
            {
                ModernMessageBoxHelper.Show("Veuillez saisir une valeur.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            InputText = txtInput.Text.Trim();
            IsConfirmed = true;
            DialogResult = true;
            Close();
        }
    }
}
