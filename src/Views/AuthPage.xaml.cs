/*
 * A login panel that checks a typed identifier and PIN against the local user table and raises
 * LoginSuccess with the matched user. On construction it sets the title from the assembly version
 * and pre-fills the last signed-in name from settings. Login_Click runs from the button or from
 * Enter in the PIN box. It reads users under DatabaseContext.SyncLock, stamps the login time,
 * writes an activity log row and saves the name back to settings. A separate store-switch button
 * marks the device offline, runs a cloud sign-in dialog and, on success, reloads settings and
 * restarts the local server and the sync loop.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BelviTec.Helpers;
using Microsoft.Win32;
using BelviTec.Models;

namespace BelviTec.Views
{
    public partial class AuthPage : UserControl
    {
        /// <summary>
        /// Raised only after the PIN check passes and the login has been stored and logged;
        /// subscribers receive the matched User.
        /// </summary>
        public event EventHandler<User>? LoginSuccess;

        public AuthPage()
        {
            InitializeComponent();
            InitAppVersion();
            LoadUsers();
        }

        private void InitAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // A missing version or a major of 0 leaves the title set in XAML unchanged.
                if (version != null && version.Major > 0)
                {
                    // Version 2.0 gives "v2" and 2.3 gives "v2.3"; build and revision numbers are
                    // never shown.
                    string verStr = version.Minor > 0 ? $"v{version.Major}.{version.Minor}" : $"v{version.Major}";
                    if (TxtAppTitle != null)
                    {
                        TxtAppTitle.Text = $"BelviTec {verStr}";
                    }
                }
            }
            catch
            {
                // Any reflection failure falls back to a fixed title, so the constructor does not
                // throw from here.
                if (TxtAppTitle != null)
                {
                    TxtAppTitle.Text = "BelviTec v13";
                }
            }
        }

        private void LoadUsers()
        {
            // Pre-fill last username
            string lastUsername = SettingsService.Current.LastLoggedInUsername;
            // When a name is remembered, focus goes straight to the PIN box so the user only types
            // the code.
            if (!string.IsNullOrWhiteSpace(lastUsername))
            {
                TxtUsername.Text = lastUsername;
                TxtPin.Focus();
            }
            else
            {
                TxtUsername.Focus();
            }
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Only the identifier is trimmed; the PIN is compared exactly as typed.
            string inputUser = TxtUsername.Text.Trim();
            string pin = TxtPin.Password;

            if (string.IsNullOrEmpty(inputUser) || string.IsNullOrEmpty(pin))
            {
                ModernMessageBoxHelper.Show("Veuillez saisir votre identifiant et votre mot de passe.", "Erreur d'authentification", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The whole table is loaded and filtered in memory, matching case-insensitively on
            // user name, full name or email. When the input equals the configured store name, the
            // alias clause is true for every row, so the first user in table order is taken.
            User? foundUser;
            lock (DatabaseContext.SyncLock)
            {
                // Find user by username, display name, email, or store name alias
                foundUser = DatabaseContext.Instance.Db.Table<User>().ToList().FirstOrDefault(u =>
                    string.Equals(u.UserName, inputUser, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.FullName, inputUser, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.Email, inputUser, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(SettingsService.Current.StoreName) &&
                     string.Equals(SettingsService.Current.StoreName, inputUser, StringComparison.OrdinalIgnoreCase)));
            }

            if (foundUser == null)
            {
                ModernMessageBoxHelper.Show("Identifiant introuvable.", "Erreur d'authentification", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Disabled accounts are rejected before any PIN comparison, so even a correct PIN
            // fails for them.
            if (!foundUser.IsActive)
            {
                ModernMessageBoxHelper.Show("Ce compte utilisateur a été désactivé par l'administrateur.", "Compte désactivé", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPin.Clear();
                return;
            }

            bool isMatched = false;

            // 1. Check against local PIN
            if (pin == foundUser.PinCode)
            {
                isMatched = true;
            }
            // 2. Add-on: If the entered key matches the CloudPassword, unlock this Admin account
            else if (foundUser.IsAdmin && !string.IsNullOrEmpty(SettingsService.Current.CloudPassword) && pin == SettingsService.Current.CloudPassword)
            {
                // Only admin accounts get this second path, and only when a cloud password is set.
                // The new PinCode is saved at once, apart from the success update below, so later
                // logins pass the plain PIN check.
                isMatched = true;
                // Update local PIN to match Cloud Password so they are in sync
                foundUser.PinCode = pin;
                lock (DatabaseContext.SyncLock)
                {
                    DatabaseContext.Instance.Db.Update(foundUser);
                }
            }

            if (isMatched)
            {
                // Success
                lock (DatabaseContext.SyncLock)
                {
                    // The timestamp update and the LOGIN log row are written under one lock,
                    // recording local time and the machine name.
                    foundUser.LastLoginAt = DateTime.Now;
                    DatabaseContext.Instance.Db.Update(foundUser);

                    // Log login activity
                    DatabaseContext.Instance.Db.Insert(new ActivityLog
                    {
                        Timestamp = DateTime.Now,
                        UserName = foundUser.UserName,
                        Role = foundUser.Role,
                        Action = "LOGIN",
                        DeviceName = Environment.MachineName,
                        Details = "Connexion au système"
                    });
                }

                // Save this as last logged in user to settings
                SettingsService.Current.LastLoggedInUsername = foundUser.UserName;
                // Persisting the name here is what lets LoadUsers pre-fill it on the next start.
                SettingsService.Save();

                // Invoked last, so handlers see the user with LastLoginAt already set.
                LoginSuccess?.Invoke(this, foundUser);
            }
            else
            {
                ModernMessageBoxHelper.Show("Mot de passe ou Code PIN incorrect.", "Erreur d'authentification", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The identifier is kept and only the PIN is cleared, so a retry needs just the
                // code.
                TxtPin.Clear();
            }
        }

        private void TxtPin_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Handled, so the default "Se connecter" button does not sign in a second time.
                e.Handled = true;
                // Login_Click ignores its sender and arguments, so synthetic ones are enough here.
                Login_Click(this, new RoutedEventArgs());
            }
        }

        private void BtnSwitchStore_Click(object sender, RoutedEventArgs e)
        {
            var result = BelviTec.Helpers.ModernMessageBoxHelper.Show(
                "Souhaitez-vous connecter une autre boutique ou lier un autre compte ?\n\n" +
                "Attention : La connexion à une nouvelle boutique réinitialisera l'application locale pour afficher uniquement les données de la nouvelle boutique.",
                "Changement de boutique", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, leaves everything
            // untouched.
            if (result != MessageBoxResult.Yes) return;

            // A failure to report the offline state is ignored so the store switch can still
            // proceed.
            try
            {
                // Mark current device as offline on cloud
                BelviTec.Networking.CloudSyncService.Instance.SendOfflineHeartbeat(null);
            }
            catch { }

            // Open CloudAuthWindow directly
            var window = new CloudAuthWindow();
            // Modal call: execution waits here until the cloud dialog closes.
            window.ShowDialog();

            if (window.IsAuthenticated)
            {
                // Load new credentials
                BelviTec.Helpers.SettingsService.Load();
                // Settings are reloaded before LoadUsers runs, so the pre-fill uses the newly
                // stored last user name.
                TxtPin.Password = "";

                // Re-initialize UI
                LoadUsers();

                // Start Local Engine
                try { BelviTec.Networking.BelviTecServer.Instance.Start(); } catch { }
                // The server start is wrapped in an empty catch, but this call is not, so its
                // exceptions leave the handler.
                BelviTec.Networking.CloudSyncService.Instance.StartSyncLoop();

                BelviTec.Helpers.ModernMessageBoxHelper.Show(
                    $"La boutique \"{BelviTec.Helpers.SettingsService.Current.StoreName}\" a été connectée avec succès !",
                    "Connexion réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
