/*
 * Modal prompt showing a caller-supplied title and message. On confirm it rejects blank or
 * whitespace-only input with a warning; otherwise it closes with DialogResult true, and the caller
 * reads the trimmed text through InputValue.
 */
using System.Windows;
using System.Windows.Controls;
using BelviTec.Helpers;

namespace BelviTec.Views;

public partial class SimpleInputDialog : System.Windows.Window
{
    public string InputValue => InputTextBox.Text.Trim();

    public SimpleInputDialog(string title, string message)
    {
        InitializeComponent();
        this.Title = title;
        LblTitle.Text = title;
        LblMessage.Text = message;
        
        // Focus and selection wait for Loaded so they apply once the window is actually shown.
        this.Loaded += (_, _) => 
        {
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        };
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(InputTextBox.Text))
        {
            ModernMessageBoxHelper.Show(this, "Veuillez saisir une valeur.", "Champ obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        this.DialogResult = true;
        this.Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
