/*
 * Shows this machine's licence state and lets the user activate or delete a licence, request one
 * offline or online, and back up, restore or reset local application data. Every path that changes
 * the licence ends with RefreshLicenseDetails and then the main window's UpdateLicenceBanner, so
 * the page and the banner agree. These paths are a typed key, an approval fetched on demand, and
 * an approval pushed by auto-activation events. The online request, the status check and both
 * event handlers share TxtOnlineFeedback as their status line. Backups pass through a fresh
 * temporary folder, and restore and reset finish by launching a new process and shutting this one
 * down.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using BelviTec.Licensing;
using BelviTec.Helpers;
using System.IO.Compression;

namespace BelviTec.Views
{
    public partial class LicencesPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Subscribes to the auto-activation singleton once. The Unloaded handler removes both
        /// subscriptions; otherwise the long-lived singleton would keep this page alive and keep
        /// writing to its controls after it leaves the visual tree.
        /// </summary>
        public LicencesPage()
        {
            InitializeComponent();
            AutoActivationService.Instance.OnLicenseAutoActivated += OnLicenseAutoActivatedHandler;
            AutoActivationService.Instance.OnStatusChecked += OnStatusCheckedHandler;

            // Cleanup on unload
            Unloaded += (s, e) =>
            {
                // Removing works because two delegates for the same instance method on the same
                // object compare equal, so each -= undoes the matching += from the constructor.
                AutoActivationService.Instance.OnLicenseAutoActivated -= OnLicenseAutoActivatedHandler;
                AutoActivationService.Instance.OnStatusChecked -= OnStatusCheckedHandler;
            };
        }

        /// <summary>
        /// Runs when the auto-activation service reports an activation. Dispatcher.Invoke runs the
        /// body synchronously on this control's UI thread, so the controls can be touched whichever
        /// thread raises the event. The storeName argument is not used.
        /// </summary>
        private void OnLicenseAutoActivatedHandler(string storeName)
        {
            Dispatcher.Invoke(() =>
            {
                TxtOnlineFeedback.Visibility = System.Windows.Visibility.Visible;
                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52));
                TxtOnlineFeedback.Text = "🎉 Licence validée par l'administrateur et activée automatiquement avec succès !";
                // The page is refreshed before the banner, the same order used by the manual
                // activation and status-check paths.
                RefreshLicenseDetails();

                // Refresh main banner
                if (System.Windows.Window.GetWindow(this) is MainWindow main)
                {
                    main.UpdateLicenceBanner();
                }
            });
        }

        /// <summary>
        /// Handler for the service's periodic status reports. Only the status string is read; the
        /// message argument is ignored.
        /// </summary>
        private void OnStatusCheckedHandler(string status, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // The text is replaced only for a PENDING report while the feedback line is
                // already visible and does not contain "validée et activée". That phrase is part
                // of the success text set by CheckOnlineStatus_Click, so that message is not
                // overwritten. A hidden feedback line stays hidden.
                if (status == "PENDING" && TxtOnlineFeedback.Visibility == System.Windows.Visibility.Visible && !TxtOnlineFeedback.Text.Contains("validée et activée"))
                {
                    TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 175));
                    TxtOnlineFeedback.Text = "⏳ En attente de validation par l'administrateur (surveillance automatique active)...";
                }
            });
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The refresh runs outside the try, so its exceptions are not swallowed. Only the
            // settings reads below are guarded, and any failure there silently leaves those fields
            // as they were.
            RefreshLicenseDetails();
            try
            {
                TxtBackupPath.Text = SettingsService.Current.BackupPath;

                // Pré-remplir la demande en ligne avec les infos de la boutique si vides
                if (string.IsNullOrWhiteSpace(TxtOnlineStore.Text))
                {
                    TxtOnlineStore.Text = SettingsService.Current.StoreName;
                }
                if (string.IsNullOrWhiteSpace(TxtOnlinePhone.Text))
                {
                    TxtOnlinePhone.Text = SettingsService.Current.StorePhone;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds every licence label from LicensingService.Instance. Status and ActiveLicense
        /// are read once into locals, so the switch, the badge and the action panel all use the
        /// same two values; the other properties are read directly.
        /// </summary>
        private void RefreshLicenseDetails()
        {
            var svc = LicensingService.Instance;
            var status = svc.Status;
            var activeLic = svc.ActiveLicense;

            // HWID
            LblHwid.Text = svc.Hwid;

            // Edition
            LblEdition.Text = activeLic != null ? "Licence Complète" : "Aucune active";

            // Expiration
            LblExpiration.Text = svc.DisplayExpirationDate;

            // ActivationDate is nullable. When set, it is converted from its stored value to local
            // time and formatted as day, full month name in the current culture, four-digit year,
            // the literal "à", then 24-hour time.
            LblActivationDate.Text = svc.State.ActivationDate.HasValue
                ? svc.State.ActivationDate.Value.ToLocalTime().ToString("dd MMMM yyyy à HH:mm")
                : "Non activée";

            // Remaining and mode
            switch (status)
            {
                // Active shows the days left on the licence, while InGracePeriod shows the grace
                // days left instead. Expired, FraudDetected and any other status show no count and
                // a read-only mode label.
                case LicenseStatus.Active:
                    LblTimeRemaining.Text = $"{svc.DaysRemaining} jour(s)";
                    LblOpMode.Text = "Mode Complet (Lecture + Écriture)";
                    break;
                case LicenseStatus.InGracePeriod:
                    LblTimeRemaining.Text = $"{svc.GraceDaysRemaining} jour(s) (Période de grâce)";
                    LblOpMode.Text = "Mode Complet (Grâce active)";
                    break;
                case LicenseStatus.Expired:
                    LblTimeRemaining.Text = "Expirée";
                    LblOpMode.Text = "Mode Lecture Seule (Verrouillé)";
                    break;
                case LicenseStatus.FraudDetected:
                    LblTimeRemaining.Text = "Verrouillée";
                    LblOpMode.Text = "Mode Lecture Seule (Alerte Fraude)";
                    break;
                // Any status value not listed above lands here and is labelled as not activated.
                default:
                    LblTimeRemaining.Text = "Aucune licence";
                    LblOpMode.Text = "Mode Lecture Seule (Non activé)";
                    break;
            }

            // Visual Badge styling
            UpdateBadgeStyle(status);

            // Buttons visibility based on active/grace/expired license
            bool hasLic = activeLic != null && (status == LicenseStatus.Active || status == LicenseStatus.InGracePeriod || status == LicenseStatus.Expired);
            // The action panel needs a licence object and one of Active, InGracePeriod or Expired.
            // FraudDetected or any other status hides it even when ActiveLicense is set, and a
            // null licence hides it whatever the status.
            PanelActiveActions.Visibility = hasLic
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Builds twelve new brushes on every call, a background, dot and text brush for each of
        /// four colour groups, and the switch assigns one group. Expired and FraudDetected share
        /// the red group and differ only in label text; any unlisted status gets the gray group.
        /// </summary>
        private void UpdateBadgeStyle(LicenseStatus status)
        {
            // ColorConverter.ConvertFromString returns object, hence the cast to Color before
            // wrapping it in a brush.
            var greenBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#ECFDF5"));
            var greenDot = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
            var greenText = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#047857"));

            var amberBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFBEB"));
            var amberDot = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"));
            var amberText = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));

            var redBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF2F2"));
            var redDot = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
            var redText = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));

            var grayBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
            var grayDot = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#94A3B8"));
            var grayText = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));

            switch (status)
            {
                case LicenseStatus.Active:
                    StatusBadge.Background = greenBrush;
                    StatusDot.Fill = greenDot;
                    TxtStatusLabel.Foreground = greenText;
                    TxtStatusLabel.Text = "Licence Active";
                    break;
                case LicenseStatus.InGracePeriod:
                    StatusBadge.Background = amberBrush;
                    StatusDot.Fill = amberDot;
                    TxtStatusLabel.Foreground = amberText;
                    TxtStatusLabel.Text = "Période de Grâce";
                    break;
                case LicenseStatus.Expired:
                    StatusBadge.Background = redBrush;
                    StatusDot.Fill = redDot;
                    TxtStatusLabel.Foreground = redText;
                    TxtStatusLabel.Text = "Licence Expirée";
                    break;
                case LicenseStatus.FraudDetected:
                    StatusBadge.Background = redBrush;
                    StatusDot.Fill = redDot;
                    TxtStatusLabel.Foreground = redText;
                    TxtStatusLabel.Text = "Fraude Détectée";
                    break;
                default:
                    StatusBadge.Background = grayBrush;
                    StatusDot.Fill = grayDot;
                    TxtStatusLabel.Foreground = grayText;
                    TxtStatusLabel.Text = "Non Activé";
                    break;
            }
        }

        /// <summary>
        /// On confirmation the chosen folder goes to the text box and is saved to settings at once,
        /// so no separate save step is needed. Cancelling changes nothing.
        /// </summary>
        private void BrowseBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog() == true)
            {
                TxtBackupPath.Text = dialog.FolderName;
                SettingsService.Current.BackupPath = dialog.FolderName;
                SettingsService.Save();
            }
        }

        /// <summary>
        /// Packs the application data folder into one archive at a path the user picks. The default
        /// name carries a local timestamp in yyyyMMdd_HHmmss form, so repeated exports get distinct
        /// default names.
        /// </summary>
        private void ExportBackup_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "Sauvegarde BelviTec (*.dukabak)|*.dukabak",
                FileName = $"sauvegarde_belvitec_{DateTime.Now:yyyyMMdd_HHmmss}.dukabak",
                Title = "Exporter l'intégralité des données"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // The source is the application's folder under the roaming application data
                    // folder; restore writes back to this same folder.
                    string sourceDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec");
                    // The staging folder name gets a GUID in "N" format (32 hex digits, no
                    // hyphens), so each export stages into its own folder.
                    string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BelviTecBackup_" + Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(tempDir);

                    // Copy DB
                    string dbPath = System.IO.Path.Combine(sourceDir, "Data", "BelviTec.db3");
                    // Each part (database, settings, images) is copied only if it exists, so an
                    // archive can hold any subset. The staged layout mirrors the source: Data with
                    // the database, settings.json, and ProductImages.
                    if (System.IO.File.Exists(dbPath))
                    {
                        string destDataDir = System.IO.Path.Combine(tempDir, "Data");
                        System.IO.Directory.CreateDirectory(destDataDir);
                        System.IO.File.Copy(dbPath, System.IO.Path.Combine(destDataDir, "BelviTec.db3"), true);
                    }

                    // Copy settings
                    string settingsPath = System.IO.Path.Combine(sourceDir, "settings.json");
                    if (System.IO.File.Exists(settingsPath))
                    {
                        System.IO.File.Copy(settingsPath, System.IO.Path.Combine(tempDir, "settings.json"), true);
                    }

                    // Copy images
                    string imgDir = System.IO.Path.Combine(sourceDir, "ProductImages");
                    if (System.IO.Directory.Exists(imgDir))
                    {
                        string destImgDir = System.IO.Path.Combine(tempDir, "ProductImages");
                        System.IO.Directory.CreateDirectory(destImgDir);
                        // GetFiles without a search option returns only files directly in the
                        // folder, so subfolders of the image folder are not exported.
                        foreach (var file in System.IO.Directory.GetFiles(imgDir))
                        {
                            System.IO.File.Copy(file, System.IO.Path.Combine(destImgDir, System.IO.Path.GetFileName(file)), true);
                        }
                    }

                    // Create zip file
                    if (System.IO.File.Exists(sfd.FileName))
                    {
                        // ZipFile.CreateFromDirectory throws if the target file already exists, so
                        // a file the user agreed to overwrite in the save dialog is deleted first.
                        System.IO.File.Delete(sfd.FileName);
                    }
                    // Without includeBaseDirectory, entries are relative to the staging folder.
                    // The archive root therefore holds Data, settings.json and ProductImages, the
                    // layout ImportBackup_Click looks for.
                    System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, sfd.FileName);
                    // The staging folder is removed only after the archive is written.
                    System.IO.Directory.Delete(tempDir, true);

                    ModernMessageBoxHelper.Show("Vos données ont été sauvegardées et exportées avec succès !", "Export réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show($"Erreur lors de l'exportation : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// async void because it is an event handler. The button is disabled across the await so a
        /// second click cannot start another upload, and the null checks tolerate the named
        /// elements being absent.
        /// </summary>
        private async void CloudSync_Click(object sender, RoutedEventArgs e)
        {
            if (BtnCloudSyncLic != null) BtnCloudSyncLic.IsEnabled = false;
            if (TxtCloudSyncLic != null) TxtCloudSyncLic.Text = "Sauvegarde en cours...";

            bool ok = await BelviTec.Sync.CloudSyncService.BackupToCloudAsync(force: true);

            // Button and label are restored before the result dialog, so the page is back to
            // normal while the message is open.
            if (BtnCloudSyncLic != null) BtnCloudSyncLic.IsEnabled = true;
            if (TxtCloudSyncLic != null) TxtCloudSyncLic.Text = "Sauvegarde Cloud";

            if (ok)
            {
                BelviTec.Helpers.ModernMessageBoxHelper.Show(
                    "Sauvegarde cloud effectuée avec succès ! Vos données sont en sécurité dans le Cloud.",
                    "Cloud Sync",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // LastError is read only on failure. When it is null, the user is told to check
                // the internet connection instead.
                string err = BelviTec.Sync.CloudSyncService.LastError ?? "Vérifiez votre connexion internet.";
                BelviTec.Helpers.ModernMessageBoxHelper.Show(
                    $"Erreur lors de la sauvegarde cloud : {err}",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores an archive made by ExportBackup_Click, but only after an explicit Yes. The
        /// order is: extract to a fresh staging folder, stop the server and close the database so
        /// its file is released, copy over the live data folder, then restart.
        /// </summary>
        private void ImportBackup_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Sauvegarde BelviTec (*.dukabak)|*.dukabak",
                Title = "Restaurer les données depuis une sauvegarde"
            };

            if (ofd.ShowDialog() == true)
            {
                var result = ModernMessageBoxHelper.Show(
                    "ATTENTION : Cette opération va écraser l'intégralité de vos produits, ventes, photos et configurations par ceux de la sauvegarde.\n\nLe logiciel redémarrera automatiquement pour finaliser la restauration.\n\nVoulez-vous continuer ?",
                    "Confirmer la restauration",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        string sourceDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec");
                        string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BelviTecRestore_" + Guid.NewGuid().ToString("N"));
                        System.IO.Directory.CreateDirectory(tempDir);

                        // Decompress zip
                        ZipFile.ExtractToDirectory(ofd.FileName, tempDir);

                        // Close DB first to release lock
                        App.IsShuttingDown = true;
                        // From here on the app is being torn down. The shutdown flag is set and
                        // the server stopped, and the database is closed before its file is
                        // overwritten below.
                        BelviTec.Networking.BelviTecServer.Instance.Stop();
                        DatabaseContext.Instance.Db.Close();

                        // Copy decompressed files
                        string dbPath = System.IO.Path.Combine(tempDir, "Data", "BelviTec.db3");
                        // As in export, each part is restored only if the archive contains it; a
                        // part missing from the archive leaves the current files untouched.
                        if (System.IO.File.Exists(dbPath))
                        {
                            string destDataDir = System.IO.Path.Combine(sourceDir, "Data");
                            System.IO.Directory.CreateDirectory(destDataDir);
                            System.IO.File.Copy(dbPath, System.IO.Path.Combine(destDataDir, "BelviTec.db3"), true);
                        }

                        string settingsPath = System.IO.Path.Combine(tempDir, "settings.json");
                        if (System.IO.File.Exists(settingsPath))
                        {
                            System.IO.File.Copy(settingsPath, System.IO.Path.Combine(sourceDir, "settings.json"), true);
                        }

                        string imgDir = System.IO.Path.Combine(tempDir, "ProductImages");
                        if (System.IO.Directory.Exists(imgDir))
                        {
                            string destImgDir = System.IO.Path.Combine(sourceDir, "ProductImages");
                            System.IO.Directory.CreateDirectory(destImgDir);
                            // Images are merged: same-named files are overwritten, and current
                            // images that are absent from the backup stay in place.
                            foreach (var file in System.IO.Directory.GetFiles(imgDir))
                            {
                                System.IO.File.Copy(file, System.IO.Path.Combine(destImgDir, System.IO.Path.GetFileName(file)), true);
                            }
                        }

                        System.IO.Directory.Delete(tempDir, true);

                        ModernMessageBoxHelper.Show(
                            "La restauration a été effectuée avec succès !\n\nL'application va maintenant redémarrer.",
                            "Restauration réussie",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        // Restart app
                        Process.Start(Environment.ProcessPath!);
                        // A new instance is started from this executable's path, then this one
                        // shuts down, so the restored database and settings are loaded fresh at
                        // startup.
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        // An exception after the database was closed leaves this process running
                        // without it, which is why the message suggests restarting manually.
                        ModernMessageBoxHelper.Show($"Erreur lors de la restauration : {ex.Message}\n\nUn redémarrage manuel du logiciel pourrait être nécessaire.", "Erreur de restauration", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Runs SoftwareResetService.ResetSoftware after confirmation; it reports success as a
        /// bool. Only on true is the app restarted. On false or an exception, an error dialog is
        /// shown and no restart happens.
        /// </summary>
        private void ResetFactory_Click(object sender, RoutedEventArgs e)
        {
            var result = ModernMessageBoxHelper.Show(
                "ATTENTION : Cette opération supprimera les ventes, l'historique et les comptes agents secondaires.\n\nLes comptes Administrateur et Gérant ainsi que leurs mots de passe seront conservés.\nLe logiciel reviendra à la page de connexion de boutique.\n\nContinuer ?",
                "Réinitialisation du Logiciel",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The shutdown flag is set before the reset runs, as in the restore path.
                    App.IsShuttingDown = true;
                    bool success = SoftwareResetService.ResetSoftware();

                    if (success)
                    {
                        ModernMessageBoxHelper.Show(
                            "Réinitialisation terminée avec succès ! Le logiciel va maintenant redémarrer sur la page de connexion.",
                            "Réinitialisation",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        Process.Start(Environment.ProcessPath!);
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        ModernMessageBoxHelper.Show("Une erreur est survenue lors de la réinitialisation.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show($"Erreur lors de la réinitialisation : {ex.Message}\n\nUn redémarrage manuel du logiciel pourrait être nécessaire.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds the offline activation code. An ActivationRequest holding the display hardware
        /// ID, a fixed edition, the chosen tier, the UTC time and the hardware components is
        /// serialized to JSON, encoded as UTF-8, then Base64. SendOnlineRequest_Click builds the
        /// same code.
        /// </summary>
        private void GenerateRequest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var components = HardwareIdTool.GetHardwareComponents();
                string displayHwid = HardwareIdTool.GenerateDisplayHwid();
                string edition = "COMPLÈTE";
                // The tier is the content of the selected ComboBoxItem. With nothing selected, or
                // a selection that is not a ComboBoxItem, it falls back to "Annuel (365j)".
                string tier = (CbReqTier.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Annuel (365j)";

                var request = new ActivationRequest
                {
                    DisplayHwid = displayHwid,
                    RequestedEdition = edition,
                    RequestedTier = tier,
                    RequestDate = DateTime.UtcNow,
                    HardwareComponents = components
                };

                string reqJson = System.Text.Json.JsonSerializer.Serialize(request);
                // Base64 turns every 3 bytes into 4 ASCII characters, so a 300-byte JSON request
                // becomes a 400-character code that pastes cleanly into a message.
                string b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(reqJson));
                
                // The code goes to the clipboard before the save dialog opens, so cancelling the
                // dialog still leaves it ready to paste, which is what the else branch tells the
                // user.
                System.Windows.Clipboard.SetText(b64);

                var sfd = new SaveFileDialog
                {
                    Filter = "Demande d'activation BelviTec (*.req)|*.req",
                    FileName = $"activation_request_{displayHwid}.req",
                    Title = "Enregistrer la demande d'activation"
                };

                if (sfd.ShowDialog() == true)
                {
                    // The file holds exactly the same Base64 text. Its default name includes the
                    // display hardware ID.
                    File.WriteAllText(sfd.FileName, b64);
                    ModernMessageBoxHelper.Show(
                        "Félicitations ! Votre demande d'activation a été copiée dans le presse-papiers et enregistrée sous forme de fichier .\n\nTransmettez ce code ou ce fichier à votre administrateur pour recevoir votre licence.",
                        "Demande Générée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                else
                {
                    ModernMessageBoxHelper.Show(
                        "Votre demande d'activation a été générée et copiée automatiquement dans votre presse-papiers.\n\nVous pouvez directement la coller (Ctrl+V) et l'envoyer par e-mail ou message à votre administrateur.",
                        "Demande Copiée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show($"Erreur lors de la génération de la demande : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only loads the file's text, trimmed, into the key box; activation still needs
        /// ActivateKey_Click. A read error leaves the box unchanged.
        /// </summary>
        private void ImportLicFile_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Fichier de Licence BelviTec (*.lic)|*.lic",
                Title = "Sélectionner le fichier de licence"
            };

            if (ofd.ShowDialog() == true)
            {
                try
                {
                    string content = File.ReadAllText(ofd.FileName);
                    TxtLicenseKey.Text = content.Trim();
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show($"Erreur de lecture du fichier : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ActivateKey_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey.Text.Trim();
            // The key is trimmed first, so whitespace-only input counts as empty and is refused
            // before the licensing service is called.
            if (string.IsNullOrEmpty(key))
            {
                ModernMessageBoxHelper.Show("Veuillez saisir ou importer un code de licence valide.", "Clé manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? error;
            // ActivateLicense returns success and fills error through its out parameter; the error
            // text is shown only on failure.
            bool ok = LicensingService.Instance.ActivateLicense(key, out error);
            if (ok)
            {
                // The box is cleared only after success, so a rejected key stays in place for
                // correction.
                TxtLicenseKey.Text = string.Empty;
                RefreshLicenseDetails();
                // Refresh main window banner
                if (System.Windows.Window.GetWindow(this) is MainWindow main)
                {
                    main.UpdateLicenceBanner();
                }
                ModernMessageBoxHelper.Show(
                    "Félicitations ! Votre licence a été importée et activée avec succès.\n\nLes restrictions d'écriture ont été levées.",
                    "Activation Réussie",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                ModernMessageBoxHelper.Show(
                    $"Échec de l'activation :\n\n{error}",
                    "Activation Échouée",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void DeleteLicense_Click(object sender, RoutedEventArgs e)
        {
            var result = ModernMessageBoxHelper.Show(
                "Êtes-vous sûr de vouloir supprimer et désactiver la licence active de cette machine ?\n\nL'application repassera immédiatement en mode Lecture Seule et limitera ses fonctionnalités.",
                "Désactiver le Logiciel",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result == MessageBoxResult.Yes)
            {
                // After the licence is deleted, the page and banner are refreshed in the same
                // order as after an activation.
                LicensingService.Instance.DeleteActiveLicense();
                RefreshLicenseDetails();
                if (System.Windows.Window.GetWindow(this) is MainWindow main)
                {
                    main.UpdateLicenceBanner();
                }
                ModernMessageBoxHelper.Show(
                    "La licence active a été supprimée avec succès. L'application est maintenant désactivée.",
                    "Licence Supprimée",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
        }

        /// <summary>
        /// Makes no licensing call. It focuses the key box and explains that a new key entered
        /// there goes through the normal activation path.
        /// </summary>
        private void UpgradeLicense_Click(object sender, RoutedEventArgs e)
        {
            TxtLicenseKey.Focus();
            ModernMessageBoxHelper.Show(
                "Pour passer à une offre supérieure ou mettre à niveau votre licence :\n\n" +
                "1. Saisissez ou importez votre nouvelle clé d'activation dans la section 'Activer le Logiciel' à droite.\n" +
                "2. Cliquez sur 'Valider et Activer'.\n\n" +
                "Votre ancienne licence sera automatiquement écrasée par la nouvelle offre.",
                "Mettre à Niveau / Upgrade",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        // ═══════════════════════════════════════════════════════════════
        // DEMANDE D'ACTIVATION EN LIGNE
        // ═══════════════════════════════════════════════════════════════

        private static readonly System.Net.Http.HttpClient _licHttpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Sends the request online. The store name is required and the phone may be empty. The
        /// request code is sent as a JSON body with the store name, phone, tier and edition through
        /// the shared static HttpClient. That client's 15-second timeout surfaces in the catch
        /// block like any connection error.
        /// </summary>
        private async void SendOnlineRequest_Click(object sender, RoutedEventArgs e)
        {
            // 1. Validation du formulaire
            string storeName = TxtOnlineStore.Text?.Trim() ?? "";
            // Text?.Trim() ?? "" turns a null Text into an empty string, so validation and the
            // payload never see null.
            string phone = TxtOnlinePhone.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(storeName))
            {
                ModernMessageBoxHelper.Show("Veuillez renseigner le nom de votre boutique pour la demande en ligne.", "Information requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtOnlineStore.Focus();
                return;
            }

            try
            {
                // The send button stays disabled until the finally block, whatever the outcome.
                BtnSendOnline.IsEnabled = false;
                TxtOnlineFeedback.Visibility = System.Windows.Visibility.Visible;
                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 175));
                TxtOnlineFeedback.Text = "Transmission de la demande à Nordalis...";

                // Récupérer les composants physiques
                var components = HardwareIdTool.GetHardwareComponents();
                var displayHwid = HardwareIdTool.GenerateDisplayHwid();
                var edition = "COMPLÈTE";
                var tier = (CbReqTier.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Annuel (365j)";

                var request = new ActivationRequest
                {
                    DisplayHwid = displayHwid,
                    RequestedEdition = edition,
                    RequestedTier = tier,
                    RequestDate = DateTime.UtcNow,
                    HardwareComponents = components
                };

                string reqJson = System.Text.Json.JsonSerializer.Serialize(request);
                string b64RequestCode = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(reqJson));

                // TrimEnd('/') drops trailing slashes from the configured base so the appended
                // path starts with exactly one slash. A null setting falls back to the built-in
                // default base.
                string serverUrl = (SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://licensing.nordalis.example") + "/api/evreza/licences/request";

                // JsonSerializer uses member names by default, so these anonymous-type property
                // names become the JSON field names exactly as written.
                var payload = new
                {
                    storeName = storeName,
                    phone = phone,
                    requestCode = b64RequestCode,
                    requestedTier = tier,
                    requestedEdition = edition
                };

                var httpContent = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                // The HTTP status code is not checked. The body is read and parsed either way, and
                // the outcome is decided by its success and error fields.
                var response = await _licHttpClient.PostAsync(serverUrl, httpContent);
                string responseJson = await response.Content.ReadAsStringAsync();

                System.Text.Json.JsonDocument doc;
                try
                {
                    doc = System.Text.Json.JsonDocument.Parse(responseJson);
                }
                catch
                {
                    // A body that is not JSON becomes an exception carrying the numeric status and
                    // reason phrase, for example "(HTTP 502 Bad Gateway)", which the outer catch
                    // shows.
                    throw new InvalidOperationException($"Réponse non valide du serveur (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                // JsonDocument rents pooled buffers, so it is disposed once its fields have been
                // read.
                using (doc)
                {
                    // The success field must be present and true. If present but not a JSON
                    // boolean, GetBoolean throws and the outer catch handles it.
                    if (doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean())
                    {
                        // After acceptance, the auto-activation service is asked to poll quickly
                        // with argument 15. When it later raises OnLicenseAutoActivated,
                        // OnLicenseAutoActivatedHandler updates this page and the banner.
                        AutoActivationService.Instance.StartFastPolling(15);

                        TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52));
                        TxtOnlineFeedback.Text = "✅ Demande transmise avec succès ! Surveillance active : la licence s'activera automatiquement dès validation.";
                        ModernMessageBoxHelper.Show(
                            "Votre demande d'activation a été transmise en ligne !\n\n" +
                            "Dès que l'administrateur aura validé la licence sur la plateforme Web, elle s'activera AUTOMATIQUEMENT en temps réel sans que vous ayez besoin de cliquer sur vérifier.",
                            "Demande en Ligne Transmise",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }
                    else
                    {
                        // The error text is the error field's string, "Erreur inconnue" if that
                        // string is null, or "Erreur serveur" if the field is absent.
                        string err = doc.RootElement.TryGetProperty("error", out var eP) ? eP.GetString() ?? "Erreur inconnue" : "Erreur serveur";
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                        TxtOnlineFeedback.Text = $"❌ Échec : {err}";
                        ModernMessageBoxHelper.Show($"Erreur du serveur de licences :\n{err}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here with the same feedback text and the exception message in
                // the dialog: a timeout, a network failure, an unparseable reply or a malformed
                // success field.
                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                TxtOnlineFeedback.Text = "❌ Impossible de contacter le serveur Nordalis.";
                ModernMessageBoxHelper.Show($"Erreur de connexion au serveur :\n{ex.Message}\n\nVérifiez votre connexion Internet.", "Connexion Impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnSendOnline.IsEnabled = true;
            }
        }

        /// <summary>
        /// Queries the server with the display hardware ID, escaped by Uri.EscapeDataString for the
        /// query string. APPROVED activates the returned code, and PENDING and REJECTED are
        /// reported. Any other status, including a missing one, is shown as no request found.
        /// </summary>
        private async void CheckOnlineStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnCheckOnline.IsEnabled = false;
                TxtOnlineFeedback.Visibility = System.Windows.Visibility.Visible;
                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 175));
                TxtOnlineFeedback.Text = "Vérification auprès du serveur Nordalis...";

                string hwid = HardwareIdTool.GenerateDisplayHwid();
                string serverUrl = (SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://licensing.nordalis.example") + $"/api/evreza/licences/status?hwid={Uri.EscapeDataString(hwid)}";

                var response = await _licHttpClient.GetAsync(serverUrl);
                string responseJson = await response.Content.ReadAsStringAsync();

                System.Text.Json.JsonDocument doc;
                try
                {
                    doc = System.Text.Json.JsonDocument.Parse(responseJson);
                }
                catch
                {
                    throw new InvalidOperationException($"Réponse non valide du serveur (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                using (doc)
                {
                    // A missing status field or a null value both become an empty string, which
                    // falls through to the final else branch.
                    string status = doc.RootElement.TryGetProperty("status", out var sP) ? sP.GetString() ?? "" : "";

                    if (status == "APPROVED")
                    {
                        string? liveLicenseCode = doc.RootElement.TryGetProperty("licenseCode", out var lP) ? lP.GetString() : null;
                        // If APPROVED arrives without a licenseCode, or with an empty one, nothing
                        // is activated and no dialog is shown.
                        if (!string.IsNullOrEmpty(liveLicenseCode))
                        {
                            // The server's code goes through the same ActivateLicense call as a
                            // typed key. On success, the page and then the banner are refreshed as
                            // in ActivateKey_Click.
                            bool ok = LicensingService.Instance.ActivateLicense(liveLicenseCode, out string? actErr);
                            if (ok)
                            {
                                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52));
                                TxtOnlineFeedback.Text = "🎉 Licence validée et activée automatiquement avec succès !";
                                RefreshLicenseDetails();
                                if (System.Windows.Window.GetWindow(this) is MainWindow main)
                                {
                                    main.UpdateLicenceBanner();
                                }
                                ModernMessageBoxHelper.Show("Félicitations ! Votre licence a été validée par l'administrateur et activée avec succès sur ce poste !", "Activation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                                TxtOnlineFeedback.Text = $"❌ Erreur d'activation : {actErr}";
                            }
                        }
                    }
                    else if (status == "PENDING")
                    {
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
                        TxtOnlineFeedback.Text = "⏳ Votre demande est bien enregistrée et est en attente de validation par l'administrateur.";
                        ModernMessageBoxHelper.Show("Votre demande d'activation est toujours en cours de traitement par l'administrateur Nordalis.\n\nVeuillez patienter quelques instants.", "En Attente de Validation", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (status == "REJECTED")
                    {
                        // The reason is the field's string, or an empty string if that value is
                        // null; "Non spécifié" is used only when the field is absent.
                        string reason = doc.RootElement.TryGetProperty("reason", out var rP) ? rP.GetString() ?? "" : "Non spécifié";
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                        TxtOnlineFeedback.Text = $"❌ Demande rejetée : {reason}";
                        ModernMessageBoxHelper.Show($"Votre demande d'activation a été refusée par l'administrateur.\n\nMotif : {reason}", "Demande Rejetée", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                        TxtOnlineFeedback.Text = "ℹ️ Aucune demande en attente trouvée. Cliquez sur 'Envoyer Demande'.";
                        ModernMessageBoxHelper.Show("Aucune demande d'activation n'a été trouvée pour cette machine sur le serveur.\n\nRemplissez le nom de boutique et cliquez sur 'Envoyer Demande'.", "Aucune Demande Trouvée", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection failures, timeouts and unparseable replies all end here with one
                // generic feedback line and the exception message.
                TxtOnlineFeedback.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                TxtOnlineFeedback.Text = "❌ Erreur de connexion avec le serveur.";
                ModernMessageBoxHelper.Show($"Impossible de vérifier le statut auprès du serveur :\n{ex.Message}", "Erreur Réseau", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The check button is re-enabled on every path, including after an exception.
                BtnCheckOnline.IsEnabled = true;
            }
        }
    }
}
