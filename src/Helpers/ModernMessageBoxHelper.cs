/*
 * Shows the application's own message box with the same parameters as MessageBox.Show and converts
 * its result back to a standard MessageBoxResult.
 */
using System.Windows;
using BelviTec.Views;

namespace BelviTec.Helpers
{
    public static class ModernMessageBoxHelper
    {
        public static MessageBoxResult Show(string message, string caption = "Message", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var result = ModernMessageBox.Show(message, caption, buttons, icon);
            // Any result other than Ok, Cancel, Yes and No becomes MessageBoxResult.None.
            return result switch
            {
                ModernMessageBox.ModernMessageResult.Ok => MessageBoxResult.OK,
                ModernMessageBox.ModernMessageResult.Cancel => MessageBoxResult.Cancel,
                ModernMessageBox.ModernMessageResult.Yes => MessageBoxResult.Yes,
                ModernMessageBox.ModernMessageResult.No => MessageBoxResult.No,
                _ => MessageBoxResult.None
            };
        }

        public static MessageBoxResult Show(Window owner, string message, string caption = "Message", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            // Forwards the message, caption, buttons and icon to the first overload.
            return Show(message, caption, buttons, icon);
        }
    }
}
