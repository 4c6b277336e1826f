/*
 * Shows a modal message dialog styled by a MessageBoxImage: the constructor picks an accent
 * colour, a pale icon background and a glyph, then labels and colours the buttons for the
 * MessageBoxButton value. Show builds the window, attaches it to a visible main window, blocks in
 * ShowDialog and returns Result. The click handlers tell Yes from Ok and No from Cancel by
 * comparing the French labels the constructor wrote, so those labels and the comparisons must
 * change together.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BelviTec.Views
{
    public partial class ModernMessageBox : Window
    {
        private static readonly Color ColorSuccess = Color.FromRgb(0, 191, 99);
        private static readonly Color ColorInfo = Color.FromRgb(59, 130, 246);
        private static readonly Color ColorWarning = Color.FromRgb(245, 158, 11);
        private static readonly Color ColorError = Color.FromRgb(239, 68, 68);
        private static readonly Color ColorQuestion = Color.FromRgb(139, 92, 246);

        public enum ModernMessageResult
        {
            Ok,
            Cancel,
            Yes,
            No
        }

        /// <summary>
        /// Starts as Cancel, so a dialog closed without pressing Ok or Cancel, for instance through
        /// the close button, reports Cancel.
        /// </summary>
        public ModernMessageResult Result { get; private set; } = ModernMessageResult.Cancel;

        public ModernMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            InitializeComponent();

            TxtTitle.Text = title;
            TxtMessage.Text = message;

            Color accentColor;
            Color softBgColor;
            string iconStr;

            // None, and any value matching no case, falls to the default branch and gets the
            // success styling; in WPF Hand and Stop share Error's value, Exclamation shares
            // Warning's and Asterisk shares Information's, so those land in the matching cases.
            switch (image)
            {
                case MessageBoxImage.Error:
                    accentColor = ColorError;
                    softBgColor = Color.FromRgb(254, 242, 242);
                    iconStr = "\uEA39";
                    break;
                case MessageBoxImage.Question:
                    accentColor = ColorQuestion;
                    softBgColor = Color.FromRgb(245, 243, 255);
                    iconStr = "\uE9CE"; // Question
                    break;
                case MessageBoxImage.Warning:
                    accentColor = ColorWarning;
                    softBgColor = Color.FromRgb(255, 251, 235);
                    iconStr = "\uE7BA"; // Warning
                    break;
                case MessageBoxImage.Information:
                    accentColor = ColorInfo;
                    softBgColor = Color.FromRgb(239, 246, 255);
                    iconStr = "\uE946"; // Info
                    break;
                default:
                    accentColor = ColorSuccess;
                    softBgColor = Color.FromRgb(232, 251, 241);
                    iconStr = "\uE930"; // Checkmark
                    break;
            }

            var brushAccent = new SolidColorBrush(accentColor);
            
            // Border thin en subtle color assortie à l'icône
            RootBorder.BorderBrush = brushAccent;
            
            // Applique la couleur d'accentuation à l'icône
            TxtIcon.Foreground = brushAccent;
            
            // Applique la pastille interne en soft background
            IconCircle.Background = new SolidColorBrush(softBgColor);
            TxtIcon.Text = iconStr;

            // Configuration des boutons interactifs personnalisés
            if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.OKCancel)
            {
                // Only YesNo and OKCancel reveal the second button; OK and YesNoCancel take the
                // else branch and leave the cancel button with its markup visibility. With YesNo
                // the labels are Oui and Non, which the click handlers compare against.
                BtnCancel.Visibility = Visibility.Visible;
                BtnCancel.Content = buttons == MessageBoxButton.YesNo ? "Non" : "Annuler";
                BtnOk.Content = buttons == MessageBoxButton.YesNo ? "Oui" : "OK";

                // Warning and error buttons in red, others keep the accent color
                if (image == MessageBoxImage.Warning || image == MessageBoxImage.Error)
                {
                    BtnOk.Background = new SolidColorBrush(ColorError);
                }
                else
                {
                    BtnOk.Background = brushAccent;
                }
            }
            else
            {
                // With one button the label stays as the markup sets it, so BtnOk_Click yields Ok
                // unless that label is Oui.
                BtnOk.Background = brushAccent;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the borderless window be dragged by any surface that leaves the click
            // unhandled; it throws when the left button is not down, hence the ButtonState check.
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        public static ModernMessageResult Show(string message, string title = "Message", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            var msgBox = new ModernMessageBox(message, title, buttons, image);
            
            // Tenter de positionner la fenêtre par rapport à l'application principale
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                // Owning the dialog centres it on the main window and keeps it above it; when the
                // main window is hidden or absent the startup location is left as the markup or
                // WPF default sets it.
                msgBox.Owner = Application.Current.MainWindow;
                msgBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Oui is written only when the constructor got YesNo, so that case yields Yes and
            // every other label yields Ok.
            Result = BtnOk.Content.ToString() == "Oui" ? ModernMessageResult.Yes : ModernMessageResult.Ok;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = BtnCancel.Content.ToString() == "Non" ? ModernMessageResult.No : ModernMessageResult.Cancel;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The close button reports Cancel even in a YesNo dialog, so callers testing only for
            // No will not see it as a refusal.
            Result = ModernMessageResult.Cancel;
            Close();
        }
    }
}
