/*
 * Shows a modal notification or yes/no confirmation: the constructor fills the message and, in
 * confirm mode, swaps the single Ok button for the confirm panel, then ConfigureType sets title,
 * glyph and colours and hands the icon brush to ApplyTheme so border and buttons match. Show and
 * ShowConfirm centre the window on a visible main window, otherwise on the screen, and block in
 * ShowDialog. The click handlers write the nullable Result that ShowConfirm reads once the dialog
 * has closed.
 */
using System.Windows;
using System.Windows.Media;

namespace BelviTec.Views
{
    public partial class ModernNotificationWindow : Window
    {
        /// <summary>
        /// Stays null until a button handler runs; closing the window any other way leaves it null,
        /// which ShowConfirm treats as false.
        /// </summary>
        public bool? Result { get; private set; }

        public ModernNotificationWindow(string message, string title = "", NotificationType type = NotificationType.Info, bool isConfirm = false)
        {
            InitializeComponent();
            TxtMessage.Text = message;

            if (isConfirm)
            {
                BtnOk.Visibility = Visibility.Collapsed;
                ConfirmPanel.Visibility = Visibility.Visible;
                // A confirmation opened with the default Info type is shown as a Question, while
                // other types keep their own look; ShowConfirm already passes Question, so this
                // only affects direct constructor calls.
                if (type == NotificationType.Info) type = NotificationType.Question;
            }

            ConfigureType(type, title);
        }

        private void ConfigureType(NotificationType type, string title)
        {
            // A null or empty title is replaced by a per-type default, e.g. Warning with title ""
            // shows Attention. Info and Question use the same colours and differ only in glyph and
            // default title; a type with no case here leaves the markup's title, icon and colours
            // untouched.
            switch (type)
            {
                case NotificationType.Success:
                    TxtTitle.Text = string.IsNullOrEmpty(title) ? "Succès !" : title;
                    IconText.Text = "\uE73E"; 
                    IconBg.Fill = new SolidColorBrush(Color.FromRgb(230, 249, 239));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(0, 191, 99));
                    ApplyTheme(IconText.Foreground);
                    break;
                case NotificationType.Warning:
                    TxtTitle.Text = string.IsNullOrEmpty(title) ? "Attention" : title;
                    IconText.Text = "\uE7BA"; 
                    IconBg.Fill = new SolidColorBrush(Color.FromRgb(255, 247, 230));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(255, 159, 0));
                    ApplyTheme(IconText.Foreground);
                    break;
                case NotificationType.Error:
                    TxtTitle.Text = string.IsNullOrEmpty(title) ? "Erreur" : title;
                    IconText.Text = "\uE711"; // Error icon unicode
                    IconBg.Fill = new SolidColorBrush(Color.FromRgb(255, 240, 241));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(255, 75, 85));
                    ApplyTheme(IconText.Foreground);
                    break;
                case NotificationType.Question:
                    TxtTitle.Text = string.IsNullOrEmpty(title) ? "Confirmation" : title;
                    IconText.Text = "\uE9CE"; // Question icon unicode
                    IconBg.Fill = new SolidColorBrush(Color.FromRgb(240, 247, 255));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    ApplyTheme(IconText.Foreground);
                    break;
                case NotificationType.Info:
                    TxtTitle.Text = string.IsNullOrEmpty(title) ? "Information" : title;
                    IconText.Text = "\uE946"; // Info icon unicode
                    IconBg.Fill = new SolidColorBrush(Color.FromRgb(240, 247, 255));
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    ApplyTheme(IconText.Foreground);
                    break;
            }
        }

        private void ApplyTheme(Brush color)
        {
            RootBorder.BorderBrush = color;
            // Both the Ok button and the Yes button are themed whichever layout is visible, so
            // confirm mode needs no separate styling step.
            BtnOk.Background = color;
            BtnYes.Background = color;
        }

        public static void Show(string message, string title = "", NotificationType type = NotificationType.Info)
        {
            var wnd = new ModernNotificationWindow(message, title, type);
            // Without a visible main window the dialog gets no owner and is centred on the screen
            // instead.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                wnd.Owner = Application.Current.MainWindow;
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            wnd.ShowDialog();
        }

        public static bool ShowConfirm(string message, string title = "Confirmation")
        {
            var wnd = new ModernNotificationWindow(message, title, NotificationType.Question, true);
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                wnd.Owner = Application.Current.MainWindow;
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            wnd.ShowDialog();
            // Result is null if the window closed without Yes or No, so comparing with true turns
            // both null and false into false.
            return wnd.Result == true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) 
        { 
            // Only Result is set here, not DialogResult, so the helpers rely on Result rather than
            // on ShowDialog's return value.
            Result = true; 
            Close(); 
        }

        private void Yes_Click(object sender, RoutedEventArgs e) 
        { 
            Result = true; 
            // Setting DialogResult requires the window to have been opened with ShowDialog, which
            // both static helpers do.
            DialogResult = true; 
            Close(); 
        }

        private void No_Click(object sender, RoutedEventArgs e) 
        { 
            Result = false; 
            DialogResult = false; 
            Close(); 
        }
    }
}
