/*
 * Code-behind for a settings screen with six tabs: shop identity, printing, the mobile link
 * server, licences, backups and preferences. It reads from and writes to the shared
 * SettingsService.Current object. Form fields are filled from that object by LoadCurrentSettings
 * and copied back by Save_Click. The API-key buttons, the backup folder picker and the licence
 * actions persist their own changes at once. The constructor subscribes to OS network-change
 * events and to the AutoActivationService singleton's licence events, and removes both
 * subscriptions on Unloaded. Licence status is re-rendered by RefreshLicenseDetails after any
 * action that can change it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;
using ZXing;
using ZXing.Common;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Net;
using System.Net.Sockets;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Sync;
using BelviTec.Licensing;

namespace BelviTec.Views
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Logo file chosen through BrowseLogo_Click during this page's life. It stays empty until
        /// a file is picked, and Save_Click only overwrites StoreLogoPath when it is non-empty.
        /// </summary>
        private string _selectedLogoPath = "";
        /// <summary>
        /// Name of the tab to show, matched against the case labels in SelectTab. It is set by the
        /// constructor and re-applied in UserControl_Loaded, because the panels are only switched
        /// once the control is loaded.
        /// </summary>
        private string _activeTab = "Boutique";

        /// <summary>
        /// One static HttpClient is shared by every SettingsPage instance for the licence-server
        /// calls. The 15 s timeout makes a stalled request throw, and the click handlers' general
        /// catch reports that as a connection failure.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _licHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Printers are loaded before LoadCurrentSettings so the combo boxes already hold their
        /// ItemsSource when the saved names are selected. The network list is built last, and its
        /// QR code uses the API key already loaded.
        /// </summary>
        public SettingsPage(string initialTab = "Boutique")
        {
            InitializeComponent();
            _activeTab = initialTab;
            // Fills both printer combos and preselects the saved or system default printer, so
            // this must run before any code that reads the combo selection.
            LoadPrinters();
            LoadCurrentSettings();
            LoadNetworkInterfaces();

            try
            {
                // The sidebar shows only major.minor, for example 3.2 for assembly version
                // 3.2.0.0. A version of 0 or an exception leaves the XAML text unchanged.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null && version.Major > 0)
                {
                    if (TxtSidebarVersion != null)
                        TxtSidebarVersion.Text = $"BelviTec v{version.Major}.{version.Minor}";
                }
            }
            catch { }

            // Reload the network list whenever addresses change
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            // NetworkChange is a static event, so it holds a reference to this page until the
            // handler is removed. Unloaded detaches it so address changes no longer reach a page
            // that is gone.
            this.Unloaded += (s, e) => System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

            // Subscribe to automatic licence activation events
            AutoActivationService.Instance.OnLicenseAutoActivated += OnLicenseAutoActivatedHandler;
            AutoActivationService.Instance.OnStatusChecked += OnStatusCheckedHandler;
            // Both licence events are detached in the same Unloaded handler for the same reason:
            // the singleton would otherwise keep calling into this page.
            this.Unloaded += (s, e) =>
            {
                AutoActivationService.Instance.OnLicenseAutoActivated -= OnLicenseAutoActivatedHandler;
                AutoActivationService.Instance.OnStatusChecked -= OnStatusCheckedHandler;
            };
        }

        /// <summary>
        /// Runs when the auto-activation service reports that a licence was activated. It shows a
        /// green success line, refreshes the licence panel and asks the main window to update its
        /// licence banner.
        /// </summary>
        private void OnLicenseAutoActivatedHandler(string storeName)
        {
            // Dispatcher.Invoke runs the body on the UI thread, so it works no matter which thread
            // raises the event. The null check on TxtOnlineFeedback lets it run before that field
            // is assigned.
            Dispatcher.Invoke(() =>
            {
                if (this.TxtOnlineFeedback != null)
                {
                    this.TxtOnlineFeedback.Visibility = Visibility.Visible;
                    this.TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                    this.TxtOnlineFeedback.Text = "🎉 Licence validée par l'administrateur et activée automatiquement avec succès !";
                }
                RefreshLicenseDetails();
                (Window.GetWindow(this) as MainWindow)?.UpdateLicenceBanner();
            });
        }

        /// <summary>
        /// Only a PENDING status changes anything. The blue waiting text replaces feedback that is
        /// already visible, so no message appears if the user never started an online request.
        /// </summary>
        private void OnStatusCheckedHandler(string status, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // The Contains guard matches the success text written by CheckOnlineStatus_Click.
                // Without it, a later PENDING tick would replace that success message with the
                // waiting text.
                if (status == "PENDING" && this.TxtOnlineFeedback != null && this.TxtOnlineFeedback.Visibility == Visibility.Visible && !this.TxtOnlineFeedback.Text.Contains("validée et activée"))
                {
                    this.TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
                    this.TxtOnlineFeedback.Text = "⏳ En attente de validation par l'administrateur (surveillance automatique active)...";
                }
            });
        }

        /// <summary>
        /// Applies the tab chosen at construction and renders the licence state each time the
        /// control is loaded, since visibility switching and licence labels depend on the loaded
        /// visual tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // For example, new SettingsPage("Licences") opens straight on the licence panel here;
            // an unknown name leaves every panel collapsed.
            SelectTab(_activeTab);
            RefreshLicenseDetails();
            
            // Populate backup path and online request fields from settings
            try
            {
                if (TxtBackupPath != null)
                {
                    TxtBackupPath.Text = SettingsService.Current.BackupPath;
                }
                // The online-request fields are prefilled from the shop identity only while empty,
                // so text the user typed survives an unload and reload of the page.
                if (TxtOnlineStore != null && string.IsNullOrWhiteSpace(TxtOnlineStore.Text))
                {
                    TxtOnlineStore.Text = SettingsService.Current.StoreName;
                }
                if (TxtOnlinePhone != null && string.IsNullOrWhiteSpace(TxtOnlinePhone.Text))
                {
                    TxtOnlinePhone.Text = SettingsService.Current.StorePhone;
                }
            }
            catch { }
        }


        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            // Each sidebar button carries its tab name in Tag; a button whose Tag is not a string
            // is ignored.
            if (sender is Button btn && btn.Tag is string tab)
            {
                SelectTab(tab);
            }
        }

        /// <summary>
        /// Shows one panel and highlights its button by first collapsing every panel and resetting
        /// every button, so only one tab is ever active. The header texts and the Save/Cancel
        /// action bar are then set per tab. The bar is hidden on Mobile, Licences and Sauvegarde
        /// because those tabs save through their own buttons.
        /// </summary>
        public void SelectTab(string tabName)
        {
            _activeTab = tabName;

            // 1. Hide ALL panels
            this.PanelBoutique!.Visibility = Visibility.Collapsed;
            this.PanelImpression!.Visibility = Visibility.Collapsed;
            this.PanelMobile!.Visibility = Visibility.Collapsed;
            this.PanelLicence!.Visibility = Visibility.Collapsed;
            this.PanelSauvegarde!.Visibility = Visibility.Collapsed;
            this.PanelPreferences!.Visibility = Visibility.Collapsed;

            // 2. Reset all tab buttons
            ResetTabButton(BtnTabBoutique);
            ResetTabButton(BtnTabImpression);
            ResetTabButton(BtnTabMobile);
            ResetTabButton(BtnTabLicence);
            ResetTabButton(BtnTabSauvegarde);
            ResetTabButton(BtnTabPreferences);

            // 3. Activate chosen panel and tab button
            UIElement? activePanel = null;

            // Tab names are matched exactly and case-sensitively. A name with no case, such as
            // "licences", leaves all panels collapsed, activePanel null and the header text
            // unchanged.
            switch (tabName)
            {
                case "Boutique":
                    this.PanelBoutique!.Visibility = Visibility.Visible;
                    activePanel = this.PanelBoutique;
                    SetActiveTabButton(BtnTabBoutique);
                    TxtTabHeaderTitle!.Text = "Identité de la Boutique";
                    TxtTabHeaderDesc!.Text = "Gérez l'enseigne, les coordonnées et le logo de votre établissement.";
                    PanelHeaderActions!.Visibility = Visibility.Visible;
                    break;
                case "Impression":
                    this.PanelImpression!.Visibility = Visibility.Visible;
                    activePanel = this.PanelImpression;
                    SetActiveTabButton(BtnTabImpression);
                    TxtTabHeaderTitle!.Text = "Impression & Tickets";
                    TxtTabHeaderDesc!.Text = "Configurez vos imprimantes de caisse, dimensions, découpes et étiquettes.";
                    PanelHeaderActions!.Visibility = Visibility.Visible;
                    break;
                case "Mobile":
                    this.PanelMobile!.Visibility = Visibility.Visible;
                    activePanel = this.PanelMobile;
                    SetActiveTabButton(BtnTabMobile);
                    TxtTabHeaderTitle!.Text = "Serveur Mobile (EvrezaScan)";
                    TxtTabHeaderDesc!.Text = "Liaison smartphone et scannage rapide des articles par Wi-Fi.";
                    PanelHeaderActions!.Visibility = Visibility.Collapsed;
                    break;
                case "Licences":
                    this.PanelLicence!.Visibility = Visibility.Visible;
                    activePanel = this.PanelLicence;
                    SetActiveTabButton(BtnTabLicence);
                    TxtTabHeaderTitle!.Text = "Gestion des Licences";
                    TxtTabHeaderDesc!.Text = "Consultez votre statut, activez ou renouvelez votre abonnement logiciel.";
                    PanelHeaderActions!.Visibility = Visibility.Collapsed;
                    // The licence tab re-reads LicensingService each time it is opened, so the
                    // days remaining are current rather than frozen at page load.
                    RefreshLicenseDetails();
                    break;
                case "Sauvegarde":
                    this.PanelSauvegarde!.Visibility = Visibility.Visible;
                    activePanel = this.PanelSauvegarde;
                    SetActiveTabButton(BtnTabSauvegarde);
                    TxtTabHeaderTitle!.Text = "Sauvegarde & Données";
                    TxtTabHeaderDesc!.Text = "Sécurisez et exportez votre base de données, ou restaurez une ancienne copie.";
                    PanelHeaderActions!.Visibility = Visibility.Collapsed;
                    break;
                case "Preferences":
                    this.PanelPreferences!.Visibility = Visibility.Visible;
                    activePanel = this.PanelPreferences;
                    SetActiveTabButton(BtnTabPreferences);
                    TxtTabHeaderTitle!.Text = "Préférences Système";
                    TxtTabHeaderDesc!.Text = "Devise monétaire et seuil de déclenchement des alertes de stock bas.";
                    PanelHeaderActions!.Visibility = Visibility.Visible;
                    break;
            }

            // 4. Animate active panel
            if (activePanel != null)
            {
                // Entrance effect over 200 ms with cubic ease-out: opacity goes from 0.25 to 1
                // while the panel slides up from 8 px below its final position to 0.
                var fadeDoubleAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.25,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };

                var slideDoubleAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 8.0,
                    To = 0.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };

                // A fresh TranslateTransform replaces any earlier RenderTransform on the panel, so
                // a slide from a previous visit cannot carry over.
                var transform = new System.Windows.Media.TranslateTransform();
                activePanel.RenderTransform = transform;

                activePanel.BeginAnimation(UIElement.OpacityProperty, fadeDoubleAnimation);
                transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideDoubleAnimation);
            }
        }

        /// <summary>
        /// Inactive look: transparent background, slate grey text and normal weight. A null button,
        /// such as one not found in the XAML, is skipped.
        /// </summary>
        private void ResetTabButton(Button? btn)
        {
            if (btn == null) return;
            btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
            btn.FontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Active look: pale blue background, blue text and semibold weight. It is applied after
        /// ResetTabButton has cleared all buttons.
        /// </summary>
        private void SetActiveTabButton(Button? btn)
        {
            if (btn == null) return;
            btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
            btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
            btn.FontWeight = FontWeights.SemiBold;
        }

        /// <summary>
        /// Copies every stored setting into the form. Cancel_Click calls it too, so it must fully
        /// overwrite each field rather than merge. Combo boxes fall back to their first entry when
        /// no stored value matches, so a selection always exists after loading.
        /// </summary>
        private void LoadCurrentSettings()
        {
            var settings = SettingsService.Current;
            TxtStoreName!.Text = settings.StoreName;
            TxtStoreAddress!.Text = settings.StoreAddress;
            TxtStorePhone!.Text = settings.StorePhone;
            TxtStoreNif!.Text = settings.StoreNif;
            TxtFooter!.Text = settings.ReceiptFooter;
            TxtCurrency!.Text = settings.CurrencySymbol;
            TxtLowStock!.Text = settings.GlobalLowStockThresholdPercent.ToString();

            // Load Printers
            var systemDefault = PrintHelper.GetDefaultPrinter();
            // A saved printer name takes priority; only an empty name falls back to the system
            // default printer.
            if (!string.IsNullOrWhiteSpace(settings.TicketPrinterName))
            {
                ComboTicketPrinter!.SelectedItem = settings.TicketPrinterName;
            }
            else if (!string.IsNullOrWhiteSpace(systemDefault))
            {
                ComboTicketPrinter!.SelectedItem = systemDefault;
            }

            if (!string.IsNullOrWhiteSpace(settings.LabelPrinterName))
            {
                ComboLabelPrinter!.SelectedItem = settings.LabelPrinterName;
            }
            else if (!string.IsNullOrWhiteSpace(systemDefault))
            {
                ComboLabelPrinter!.SelectedItem = systemDefault;
            }

            // Load Format
            // Support both new InvoiceFormat and legacy TicketFormat fields for backwards compatibility
            string activeFormat = string.IsNullOrWhiteSpace(settings.InvoiceFormat) ? (settings.TicketFormat ?? "80mm") : settings.InvoiceFormat;
            // If InvoiceFormat is blank, TicketFormat is used, and if that is null too, "80mm" is
            // the target format.
            string targetFormat = activeFormat;
            // An item matches when its Tag equals the target ignoring case, or when its Content
            // text contains it. A Tag of "58mm" and a Content of "Ticket 58mm" both match "58mm".
            // The first match wins.
            foreach (ComboBoxItem item in ComboTicketFormat!.Items)
            {
                if (string.Equals(item.Tag?.ToString(), targetFormat, StringComparison.OrdinalIgnoreCase) || 
                    (item.Content?.ToString()?.Contains(targetFormat, StringComparison.OrdinalIgnoreCase) == true))
                {
                    ComboTicketFormat.SelectedItem = item;
                    break;
                }
            }
            // Selecting an item here raises ComboTicketFormat_SelectionChanged, which may
            // overwrite the width box. The stored width is written to that box just after, so the
            // saved value is what stays shown.
            if (ComboTicketFormat.SelectedItem == null && ComboTicketFormat.Items.Count > 0)
            {
                ComboTicketFormat.SelectedIndex = 0;
            }

            // Stored widths of 10 mm or less count as unset and fall back to the format width: 0
            // with "58mm" shows "58", 0 otherwise "80". A stored 72.5 shows "72.5" through the
            // "0.#" format.
            TxtTicketWidthMm!.Text = settings.TicketWidthMm > 10.0 ? settings.TicketWidthMm.ToString("0.#") : (targetFormat == "58mm" ? "58" : "80");
            // Heights of 20 mm or less count as unset. In Paged mode they show "150"; in any other
            // mode they show "0".
            TxtTicketHeightMm!.Text = settings.TicketHeightMm > 20.0 ? settings.TicketHeightMm.ToString("0.#") : (settings.TicketSizeMode == "Paged" ? "150" : "0");

            // A null size mode is treated as "Continuous". Matching uses the Tag only, unlike the
            // format combos.
            string sizeMode = settings.TicketSizeMode ?? "Continuous";
            foreach (ComboBoxItem item in ComboTicketSizeMode!.Items)
            {
                if (string.Equals(item.Tag?.ToString(), sizeMode, StringComparison.OrdinalIgnoreCase))
                {
                    ComboTicketSizeMode.SelectedItem = item;
                    break;
                }
            }
            if (ComboTicketSizeMode.SelectedItem == null && ComboTicketSizeMode.Items.Count > 0)
            {
                ComboTicketSizeMode.SelectedIndex = 0;
            }

            TxtMarginLeftMm!.Text = settings.TicketMarginLeftMm.ToString("0.#");
            TxtMarginRightMm!.Text = settings.TicketMarginRightMm.ToString("0.#");
            TxtMarginTopMm!.Text = settings.TicketMarginTopMm.ToString("0.#");
            TxtMarginBottomMm!.Text = settings.TicketMarginBottomMm.ToString("0.#");

            string fontScale = settings.TicketFontSizeScale ?? "Standard";
            foreach (ComboBoxItem item in ComboTicketFontSizeScale!.Items)
            {
                if (string.Equals(item.Tag?.ToString(), fontScale, StringComparison.OrdinalIgnoreCase))
                {
                    ComboTicketFontSizeScale.SelectedItem = item;
                    break;
                }
            }
            // With no matching font scale, index 1, the second entry, is selected instead of the
            // first.
            if (ComboTicketFontSizeScale.SelectedItem == null && ComboTicketFontSizeScale.Items.Count > 0)
                ComboTicketFontSizeScale.SelectedIndex = 1;

            ChkShowLogoOnTicket!.IsChecked = settings.ShowLogoOnTicket;
            ChkShowStoreDetails!.IsChecked = settings.ShowStoreDetailsOnTicket;
            ChkShowBarcodeOnTicket!.IsChecked = settings.ShowBarcodeOnTicket;

            string targetLabel = settings.LabelFormat ?? "50x30mm";
            foreach (ComboBoxItem item in ComboLabelFormat!.Items)
            {
                if (string.Equals(item.Tag?.ToString(), targetLabel, StringComparison.OrdinalIgnoreCase) || 
                    (item.Content?.ToString()?.Contains(targetLabel, StringComparison.OrdinalIgnoreCase) == true))
                {
                    ComboLabelFormat.SelectedItem = item;
                    break;
                }
            }
            if (ComboLabelFormat.SelectedItem == null && ComboLabelFormat.Items.Count > 0)
            {
                ComboLabelFormat.SelectedIndex = 0;
            }

            ChkAutoPrint!.IsChecked = settings.AutoPrintReceipt;
            ChkDirectPrint!.IsChecked = settings.DirectPrint;

            // The badges below repeat the HWID, shop name and API key; UpdateQrCode rewrites them
            // whenever the network selection changes.
            TxtMobileApiKey!.Text = settings.MobileApiKey;
            
            try
            {
                // Any exception while building the hardware ID is swallowed so the rest of the
                // form still loads, leaving the badges with whatever text they had.
                TxtHwidBadge!.Text = "Stand ID : " + HardwareIdTool.GenerateDisplayHwid();
                TxtBadgeStoreName!.Text = "Boutique : " + settings.StoreName;
                TxtBadgeApiKey!.Text = "Clé API : " + settings.MobileApiKey;
            }
            catch { }

            // Show Logo
            UpdateLogoPreview(settings.StoreLogoPath);
        }

        /// <summary>
        /// Copies the form back into SettingsService.Current, then persists it with a single
        /// SettingsService.Save call. Fields that fail to parse keep their previous stored value
        /// instead of being reset.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var settings = SettingsService.Current;

            // A blank API key box never clears the stored key; only non-blank text is trimmed and
            // written.
            if (!string.IsNullOrWhiteSpace(TxtMobileApiKey!.Text))
            {
                settings.MobileApiKey = TxtMobileApiKey.Text.Trim();
            }

            settings.StoreName = TxtStoreName!.Text;
            settings.StoreAddress = TxtStoreAddress!.Text;
            settings.StorePhone = TxtStorePhone!.Text;
            settings.StoreNif = TxtStoreNif!.Text;
            settings.ReceiptFooter = TxtFooter!.Text;
            settings.CurrencySymbol = TxtCurrency!.Text;
            // Non-numeric text such as "10%" fails int.TryParse and leaves the stored threshold
            // unchanged.
            if (int.TryParse(TxtLowStock!.Text, out int lowThreshold))
            {
                settings.GlobalLowStockThresholdPercent = lowThreshold;
            }

            settings.TicketPrinterName = ComboTicketPrinter!.SelectedItem?.ToString() ?? "";
            settings.LabelPrinterName = ComboLabelPrinter!.SelectedItem?.ToString() ?? "";

            // The selected Tag is written to both format fields, so code reading either the newer
            // or the older field sees the same value.
            string selectedFormat = (ComboTicketFormat!.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "80mm";
            settings.TicketFormat = selectedFormat;
            settings.InvoiceFormat = selectedFormat;

            // The comma is turned into a dot and parsed with the invariant culture, so "72,5" and
            // "72.5" both give 72.5 whatever the system locale.
            if (double.TryParse(TxtTicketWidthMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double tWidth))
            {
                settings.TicketWidthMm = tWidth;
            }

            settings.TicketSizeMode = (ComboTicketSizeMode!.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Continuous";

            if (double.TryParse(TxtTicketHeightMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double tHeight))
            {
                settings.TicketHeightMm = tHeight;
            }

            // Paged mode needs a real page height: 0 or any value up to 20 mm is replaced by 150
            // mm before saving.
            if (settings.TicketSizeMode == "Paged" && settings.TicketHeightMm <= 20.0)
            {
                settings.TicketHeightMm = 150.0;
            }

            if (double.TryParse(TxtMarginLeftMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mL))
                settings.TicketMarginLeftMm = mL;
            
            if (double.TryParse(TxtMarginRightMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mR))
                settings.TicketMarginRightMm = mR;
                
            if (double.TryParse(TxtMarginTopMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mT))
                settings.TicketMarginTopMm = mT;
                
            if (double.TryParse(TxtMarginBottomMm!.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mB))
                settings.TicketMarginBottomMm = mB;

            settings.TicketFontSizeScale = (ComboTicketFontSizeScale!.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Standard";
            // A null checkbox state, which only a three-state box can give, counts as checked for
            // the three display options and as unchecked for the two print-behaviour options
            // below.
            settings.ShowLogoOnTicket = ChkShowLogoOnTicket!.IsChecked ?? true;
            settings.ShowStoreDetailsOnTicket = ChkShowStoreDetails!.IsChecked ?? true;
            settings.ShowBarcodeOnTicket = ChkShowBarcodeOnTicket!.IsChecked ?? true;
            settings.LabelFormat = (ComboLabelFormat!.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "50x30mm";
            settings.AutoPrintReceipt = ChkAutoPrint!.IsChecked ?? false;
            settings.DirectPrint = ChkDirectPrint!.IsChecked ?? false;

            // Only a logo picked through BrowseLogo_Click in this page's life replaces the stored
            // path; otherwise the previous logo is kept.
            if (!string.IsNullOrEmpty(_selectedLogoPath))
            {
                settings.StoreLogoPath = _selectedLogoPath;
            }

            // Nothing reaches storage until this call, so switching tabs without saving leaves the
            // edits only in the form.
            SettingsService.Save();
            ModernMessageBoxHelper.Show("Paramètres et configurations enregistrés avec succès !",
                "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Discards edits by reloading every field from the stored settings.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            LoadCurrentSettings();
        }

        /// <summary>
        /// Only previews the chosen image and remembers its path; the setting changes when
        /// Save_Click runs.
        /// </summary>
        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog() == true)
            {
                _selectedLogoPath = dialog.FileName;
                UpdateLogoPreview(_selectedLogoPath);
            }
        }

        /// <summary>
        /// An empty path, a missing file or an image WPF cannot decode all end in the same state:
        /// no image and the "no logo" text shown.
        /// </summary>
        private void UpdateLogoPreview(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    ImgLogoPreview!.Source = new BitmapImage(new Uri(path));
                    TxtNoLogo!.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    ImgLogoPreview!.Source = null;
                    TxtNoLogo!.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ImgLogoPreview!.Source = null;
                TxtNoLogo!.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The same printer list is bound to both combos. The saved name is selected only if it is
        /// still installed; otherwise the system default is used. Any failure in enumeration is
        /// swallowed and leaves the combos as they were.
        /// </summary>
        private void LoadPrinters()
        {
            try
            {
                var printers = PrintHelper.GetInstalledPrinters();
                var defaultPrinter = PrintHelper.GetDefaultPrinter();

                ComboTicketPrinter!.ItemsSource = printers;
                ComboLabelPrinter!.ItemsSource = printers;

                var settings = SettingsService.Current;
                if (!string.IsNullOrWhiteSpace(settings.TicketPrinterName) && printers.Contains(settings.TicketPrinterName))
                {
                    ComboTicketPrinter!.SelectedItem = settings.TicketPrinterName;
                }
                else if (!string.IsNullOrWhiteSpace(defaultPrinter))
                {
                    ComboTicketPrinter!.SelectedItem = defaultPrinter;
                }

                if (!string.IsNullOrWhiteSpace(settings.LabelPrinterName) && printers.Contains(settings.LabelPrinterName))
                {
                    ComboLabelPrinter!.SelectedItem = settings.LabelPrinterName;
                }
                else if (!string.IsNullOrWhiteSpace(defaultPrinter))
                {
                    ComboLabelPrinter!.SelectedItem = defaultPrinter;
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-enumerates printers, for example after a USB printer is plugged in, and keeps the
        /// saved choice when that printer is still present.
        /// </summary>
        private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
            ModernMessageBoxHelper.Show("Liste des imprimantes actualisée avec succès !",
                "Matériel Détecté", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Switching to Paged mode fills an empty or "0" height with 150 so the page size is
        /// usable. Any other height the user typed is kept.
        /// </summary>
        private void ComboTicketSizeMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTicketSizeMode?.SelectedItem is ComboBoxItem item)
            {
                string mode = item.Tag?.ToString() ?? "Continuous";
                if (mode == "Paged" && TxtTicketHeightMm != null)
                {
                    if (string.IsNullOrWhiteSpace(TxtTicketHeightMm.Text) || TxtTicketHeightMm.Text == "0")
                    {
                        TxtTicketHeightMm.Text = "150";
                    }
                }
            }
        }

        /// <summary>
        /// A4 and A5 formats dim the thermal-ticket custom settings block to 45 % opacity. The 80mm
        /// and 58mm formats overwrite the width box with their own width; other formats leave it
        /// alone.
        /// </summary>
        private void ComboTicketFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTicketFormat?.SelectedItem is ComboBoxItem item)
            {
                string format = item.Tag?.ToString() ?? "80mm";
                bool isA4 = format.Contains("A4", StringComparison.OrdinalIgnoreCase);
                bool isA5 = format.Contains("A5", StringComparison.OrdinalIgnoreCase);

                if (BorderTicketCustomSettings != null)
                {
                    // Dimming only changes how the block looks; its fields stay editable and are
                    // still saved.
                    BorderTicketCustomSettings.Opacity = (isA4 || isA5) ? 0.45 : 1.0;
                }

                if (format == "80mm" && TxtTicketWidthMm != null)
                {
                    TxtTicketWidthMm.Text = "80";
                }
                else if (format == "58mm" && TxtTicketWidthMm != null)
                {
                    TxtTicketWidthMm.Text = "58";
                }
            }
        }

        /// <summary>
        /// Prints a test ticket with the on-screen printer and format, so they can be checked
        /// before saving. The direct checkbox picks between a silent print of a built document and
        /// printing through a generated PDF.
        /// </summary>
        private void TestPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = SettingsService.Current;
                // Falls back to the system default printer when no item is selected; if that is
                // also blank, the test stops with a warning.
                string selectedPrinter = ComboTicketPrinter?.SelectedItem?.ToString() ?? PrintHelper.GetDefaultPrinter();
                
                if (string.IsNullOrWhiteSpace(selectedPrinter))
                {
                    ModernMessageBoxHelper.Show("Veuillez d'abord sélectionner une imprimante pour exécuter le test.",
                        "Imprimante Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string targetFormat = (ComboTicketFormat?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "80mm";

                bool finalSuccess = false;
                
                // The on-screen checkbox decides the mode, while the settings object passed along
                // is the saved one, so the other unsaved form values are not used.
                if (ChkDirectPrint?.IsChecked == true)
                {
                    // Direct Silent Print
                    var doc = PrintHelper.CreateTestTicketDocument(targetFormat, selectedPrinter, settings);
                    finalSuccess = PrintHelper.PrintDocumentDirect(doc, selectedPrinter, settings);
                }
                else
                {
                    // Show in PDF Viewer / Preview
                    string pdfPath = PrintHelper.GenerateTestTicketPdf(targetFormat, selectedPrinter);
                    finalSuccess = PrintHelper.PrintPdf(pdfPath, selectedPrinter, false);
                }

                if (finalSuccess)
                {
                    // The summary shows the saved TicketSizeMode, not the value currently chosen
                    // in the size-mode combo.
                    string modeMessage = ChkDirectPrint?.IsChecked == true ? "directement et silencieusement (sans fenêtre ni dialogue)" : "via la visionneuse PDF";
                    ModernMessageBoxHelper.Show(
                        $"Document de test généré et transmis {modeMessage} à l'imprimante :\n" +
                        $"• Imprimante : {selectedPrinter}\n" +
                        $"• Format testé : {targetFormat}\n" +
                        $"• Mode découpe : {settings.TicketSizeMode}",
                        "Test d'Impression Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ModernMessageBoxHelper.Show("Impossible d'envoyer le document à l'imprimante.",
                        "Échec d'Impression", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur lors de l'impression de test : " + ex.Message,
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Network events are raised outside the UI thread, so the rebuild is queued on the
        /// Dispatcher rather than touching the combo directly.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(LoadNetworkInterfaces);
        }

        /// <summary>
        /// Lists IPv4 addresses a phone on the same network could reach, each as "address
        /// (interface name)". Interfaces are filtered to up, physical Wi-Fi or Ethernet adapters,
        /// and Wi-Fi entries come first so index 0 is the most likely right one.
        /// </summary>
        private void LoadNetworkInterfaces()
        {
            var priority = new List<string>();
            var others = new List<string>();

            try
            {
                foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        // Name and description are lowercased once so the keyword filter below
                        // matches regardless of case.
                        string lowerName = iface.Name.ToLowerInvariant();
                        string lowerDesc = iface.Description.ToLowerInvariant();

                        // Adapters whose name or description contains any of these keywords are
                        // skipped. They name virtual, tunnel, loopback or Bluetooth adapters whose
                        // addresses a phone on the local network could not use.
                        if (lowerName.Contains("virtual") || lowerDesc.Contains("virtual") ||
                            lowerName.Contains("vethernet") || lowerDesc.Contains("hyper-v") ||
                            lowerName.Contains("npcap") || lowerDesc.Contains("npcap") ||
                            lowerName.Contains("vmware") || lowerDesc.Contains("vmware") ||
                            lowerName.Contains("wsl") || lowerDesc.Contains("wsl") ||
                            lowerName.Contains("bluetooth") || lowerDesc.Contains("bluetooth") ||
                            lowerName.Contains("loopback") || lowerDesc.Contains("loopback") ||
                            lowerName.Contains("teredo") || lowerDesc.Contains("teredo"))
                        {
                            continue;
                        }

                        // After the keyword filter, only Wireless80211 and Ethernet interface
                        // types remain.
                        if (iface.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 &&
                            iface.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                        {
                            continue;
                        }

                        var ipProps = iface.GetIPProperties();
                        foreach (var addr in ipProps.UnicastAddresses)
                        {
                            // Only IPv4 addresses are listed; IPv6 addresses of the same adapter
                            // are skipped.
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (!System.Net.IPAddress.IsLoopback(addr.Address))
                                {
                                    string ip = addr.Address.ToString();
                                    // 169.254.x.x is the self-assigned link-local range an adapter
                                    // uses when DHCP gave it no address, so it is not reachable as
                                    // a LAN address.
                                    if (ip.StartsWith("169.254.")) continue;

                                    string ifaceName = iface.Name;
                                    string entry = ip + " (" + ifaceName + ")";

                                    // An adapter goes to the priority list by type or by a name
                                    // containing "wi-fi" or the French "sans fil". This also
                                    // catches Wi-Fi adapters reported as Ethernet.
                                    if (iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
                                        lowerName.Contains("wi-fi") || lowerName.Contains("sans fil"))
                                    {
                                        priority.Add(entry);
                                    }
                                    else
                                    {
                                        others.Add(entry);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Wi-Fi entries go before the others, keeping the order in which the interfaces were
            // found within each group.
            var combined = new List<string>();
            combined.AddRange(priority);
            combined.AddRange(others);

            // The placeholder text is what UpdateQrCode and CopyAddress_Click test for to
            // recognise "no address", so these three strings must stay in step.
            if (combined.Count == 0)
            {
                combined.Add("Aucune connexion détectée");
            }

            ComboIpAddresses!.ItemsSource = combined;
            // Setting index 0 may not raise SelectionChanged when the new list starts with the
            // same text, so the QR code is rebuilt explicitly.
            ComboIpAddresses.SelectedIndex = 0;
            UpdateQrCode();
        }

        private void ComboIpAddresses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateQrCode();
        }

        private void RefreshNetwork_Click(object sender, RoutedEventArgs e)
        {
            LoadNetworkInterfaces();
        }

        /// <summary>
        /// Copies the phone URL for the selected address. The placeholder or an empty selection
        /// does nothing, and clipboard errors are swallowed.
        /// </summary>
        private void CopyAddress_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ComboIpAddresses!.SelectedItem is string selectedStr && !string.IsNullOrEmpty(selectedStr) && !selectedStr.Contains("Aucune connexion"))
                {
                    string ip = selectedStr.Split(' ')[0];
                    string fullAddress = $"http://{ip}:{BelviTec.Networking.BelviTecServer.PORT}";
                    Clipboard.SetText(fullAddress);
                    ModernMessageBoxHelper.Show("Adresse copiée dans le presse-papiers :\n" + fullAddress,
                        "Copié !", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds an inbound TCP allow rule for port 9090 on every firewall profile through an
        /// elevated cmd.exe running netsh. The runas verb triggers the Windows elevation prompt and
        /// needs UseShellExecute set to true.
        /// </summary>
        private void ConfigureFirewall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The existing rule of the same name is deleted first, with its output discarded,
                // so repeated clicks leave one rule instead of duplicates. The single & runs the
                // add command whether or not the delete succeeded.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c netsh advfirewall firewall delete rule name=\"BelviTec Mobile Server\" >nul 2>&1 & " +
                                "netsh advfirewall firewall add rule name=\"BelviTec Mobile Server\" dir=in action=allow protocol=TCP localport=9090 profile=any",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // The result counts as success only if cmd ends within 10 s with exit code 0. With
                // /c, that exit code is the one of the last command, the netsh add.
                var process = Process.Start(psi);
                if (process != null && process.WaitForExit(10000) && process.ExitCode == 0)
                {
                    ModernMessageBoxHelper.Show(
                        "Le Port 9090 a été configuré dans le Pare-feu Windows avec succès !\n\n" +
                        "Votre téléphone peut maintenant se connecter au PC.",
                        "Pare-feu Windows Configuré", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ModernMessageBoxHelper.Show(
                        "Impossible d'appliquer la règle pare-feu automatiquement. Vérifiez les droits Administrateur.",
                        "Pare-feu Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start throws Win32Exception when the user declines or closes the
                // elevation prompt, so that case gets its own message.
                ModernMessageBoxHelper.Show(
                    "L'élévation administrateur a été refusée ou annulée.",
                    "Autorisation Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur : " + ex.Message,
                    "Pare-feu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes a new random key and saves it at once, without Save_Click, then rebuilds
        /// the QR code so the phone sees the new key.
        /// </summary>
        private void BtnGenHwidKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string key = SettingsService.GenerateRandomApiKey();
                // The box, the stored setting and the QR code are all updated, so the key shown,
                // saved and encoded stay the same.
                TxtMobileApiKey!.Text = key;

                var settings = SettingsService.Current;
                settings.MobileApiKey = key;
                SettingsService.Save();

                UpdateQrCode();
                TxtApiKeyNotice!.Text = "✅ Clé Matériel (HWID) générée et enregistrée avec succès !";
                TxtApiKeyNotice!.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnGenRandomKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The key is the first 8 hex characters of a GUID in uppercase after "EVREZA-", for
                // example "EVREZA-3F9A1C0B". That is 32 bits of the GUID.
                string key = "EVREZA-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                // Saved at once like the other key buttons, so a phone scanning the new QR code
                // already gets the stored key.
                TxtMobileApiKey!.Text = key;

                var settings = SettingsService.Current;
                settings.MobileApiKey = key;
                SettingsService.Save();

                UpdateQrCode();
                TxtApiKeyNotice!.Text = "✅ Nouvelle clé aléatoire générée et enregistrée avec succès !";
                TxtApiKeyNotice!.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves whatever key the user typed, trimmed, and rebuilds the QR code. A blank key is
        /// refused with a warning and nothing changes.
        /// </summary>
        private void BtnApplyApiKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The key box can be null only before it is created, so the null-forgiving access
                // assumes the page is built.
                string newKey = TxtMobileApiKey!.Text.Trim();
                if (string.IsNullOrWhiteSpace(newKey))
                {
                    ModernMessageBoxHelper.Show("La clé API ne peut pas être vide.", "Clé Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var settings = SettingsService.Current;
                settings.MobileApiKey = newKey;
                SettingsService.Save();

                UpdateQrCode();
                TxtApiKeyNotice!.Text = "✅ Clé API enregistrée et immédiatement active sur le serveur !";
                TxtApiKeyNotice!.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Encodes a JSON payload with ip, port, key, hwid and store into a 240×240 QR image for
        /// the phone app. It reads the key from the saved settings, not from the text box, so
        /// unsaved key edits are not encoded.
        /// </summary>
        private void UpdateQrCode()
        {
            try
            {
                var selected = ComboIpAddresses!.SelectedItem as string;
                // A missing selection or the "Aucune connexion" placeholder clears the image and
                // shows a waiting message instead of encoding an unusable address.
                if (string.IsNullOrEmpty(selected) || selected.Contains("Aucune connexion"))
                {
                    ImgQrCode!.Source = null;
                    TxtSelectedAddress!.Text = "En attente de connexion réseau...";
                    return;
                }

                // The address part is taken the same way as in CopyAddress_Click, by splitting on
                // the first space.
                string ip = selected.Split(' ')[0];
                string apiKey = SettingsService.Current.MobileApiKey;
                int port = BelviTec.Networking.BelviTecServer.PORT;

                string fullAddress = $"http://{ip}:{port}";
                TxtSelectedAddress!.Text = fullAddress;

                string hwid = HardwareIdTool.GenerateDisplayHwid();
                string storeName = SettingsService.Current.StoreName ?? "BelviTec Store";

                if (TxtBadgeApiKey != null)
                    TxtBadgeApiKey.Text = "Clé API : " + apiKey;
                if (TxtBadgeStoreName != null)
                    TxtBadgeStoreName.Text = "Boutique : " + storeName;
                if (TxtHwidBadge != null)
                    TxtHwidBadge.Text = "Stand ID : " + hwid;

                var payloadObject = new
                {
                    ip = ip,
                    port = port,
                    key = apiKey,
                    hwid = hwid,
                    store = storeName
                };
                string jsonPayload = System.Text.Json.JsonSerializer.Serialize(payloadObject);

                // Margin 1 keeps only a one-module quiet zone around the code, so most of the 240
                // px goes to the symbol itself.
                var qrWriter = new ZXing.Windows.Compatibility.BarcodeWriter
                {
                    Format = ZXing.BarcodeFormat.QR_CODE,
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Width = 240,
                        Height = 240,
                        Margin = 1
                    }
                };

                // ZXing draws a GDI+ bitmap, which WPF cannot show directly, so it is turned into
                // PNG bytes in memory and decoded into a BitmapImage.
                using (System.Drawing.Bitmap bitmap = qrWriter.Write(jsonPayload))
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    // Save leaves the stream positioned at its end; without rewinding, the decoder
                    // would read no bytes.
                    ms.Position = 0;

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    // OnLoad decodes the whole stream during EndInit. That is what lets the using
                    // block dispose the MemoryStream while the image stays valid.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    // Freezing makes the image read-only and lets it be used by the Image control
                    // without further ties to the stream.
                    bitmapImage.Freeze();

                    // Any exception, including one raised by ZXing or the PNG encoder, ends in the
                    // catch below and leaves no QR image.
                    ImgQrCode!.Source = bitmapImage;
                }
            }
            catch
            {
                ImgQrCode!.Source = null;
            }
        }

        /// <summary>
        /// Renders the licensing state into the panel labels, the badge and the visibility of the
        /// manage-licence actions. All errors are swallowed, so a failing LicensingService leaves
        /// the labels as they were.
        /// </summary>
        private void RefreshLicenseDetails()
        {
            try
            {
                var ls = LicensingService.Instance;
                var status = ls.Status;
                var license = ls.ActiveLicense;

                LblHwid!.Text = ls.Hwid;
                LblEdition!.Text = license != null ? "Licence Complète" : "Aucune active";
                LblExpiration!.Text = ls.DisplayExpirationDate;
                // ToLocalTime treats a stored UTC time as universal time and shows it in the
                // machine's time zone. The format is day, full month name, year, "à" and 24-hour
                // time, using the current culture's month names.
                LblActivationDate!.Text = ls.State.ActivationDate.HasValue 
                    ? ls.State.ActivationDate.Value.ToLocalTime().ToString("dd MMMM yyyy à HH:mm") 
                    : "Non activée";

                // Expired and FraudDetected both mean read-only mode. Any status without a case,
                // including no licence at all, shows the "not activated" texts.
                switch (status)
                {
                    case LicenseStatus.Active:
                        LblTimeRemaining!.Text = $"{ls.DaysRemaining} jour(s)";
                        LblOpMode!.Text = "Mode Complet (Lecture + Écriture)";
                        break;
                    case LicenseStatus.InGracePeriod:
                        LblTimeRemaining!.Text = $"{ls.GraceDaysRemaining} jour(s) (Période de grâce)";
                        LblOpMode!.Text = "Mode Complet (Grâce active)";
                        break;
                    case LicenseStatus.Expired:
                        LblTimeRemaining!.Text = "Expirée";
                        LblOpMode!.Text = "Mode Lecture Seule (Verrouillé)";
                        break;
                    case LicenseStatus.FraudDetected:
                        LblTimeRemaining!.Text = "Verrouillée";
                        LblOpMode!.Text = "Mode Lecture Seule (Alerte Fraude)";
                        break;
                    default:
                        LblTimeRemaining!.Text = "Aucune licence";
                        LblOpMode!.Text = "Mode Lecture Seule (Non activé)";
                        break;
                }

                UpdateBadgeStyle(status);

                // The delete/upgrade actions show only for an installed licence that is Active,
                // InGracePeriod or Expired. FraudDetected and no licence hide them.
                bool hasValidActivation = license != null && (status == LicenseStatus.Active || status == LicenseStatus.InGracePeriod || status == LicenseStatus.Expired);
                PanelActiveActions!.Visibility = hasValidActivation ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Colours the status badge: green for Active, amber for InGracePeriod, red for Expired and
        /// FraudDetected, and grey for any other status. The dot uses the stronger border colour of
        /// each set.
        /// </summary>
        private void UpdateBadgeStyle(LicenseStatus status)
        {
            var greenBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5"));
            var greenBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            var greenText = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857"));

            var yellowBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFBEB"));
            var yellowBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            var yellowText = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));

            var redBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
            var redBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            var redText = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));

            var defaultBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9"));
            var defaultBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            var defaultText = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));

            // New brushes are created on every call; only the ones for the matching case are used.
            switch (status)
            {
                case LicenseStatus.Active:
                    StatusBadge!.Background = greenBg;
                    StatusDot!.Fill = greenBorder;
                    TxtStatusLabel!.Foreground = greenText;
                    TxtStatusLabel!.Text = "Licence Active";
                    break;
                case LicenseStatus.InGracePeriod:
                    StatusBadge!.Background = yellowBg;
                    StatusDot!.Fill = yellowBorder;
                    TxtStatusLabel!.Foreground = yellowText;
                    TxtStatusLabel!.Text = "Période de Grâce";
                    break;
                case LicenseStatus.Expired:
                    StatusBadge!.Background = redBg;
                    StatusDot!.Fill = redBorder;
                    TxtStatusLabel!.Foreground = redText;
                    TxtStatusLabel!.Text = "Licence Expirée";
                    break;
                case LicenseStatus.FraudDetected:
                    StatusBadge!.Background = redBg;
                    StatusDot!.Fill = redBorder;
                    TxtStatusLabel!.Foreground = redText;
                    TxtStatusLabel!.Text = "Fraude Détectée";
                    break;
                default:
                    StatusBadge!.Background = defaultBg;
                    StatusDot!.Fill = defaultBorder;
                    TxtStatusLabel!.Foreground = defaultText;
                    TxtStatusLabel!.Text = "Non Activé";
                    break;
            }
        }

        /// <summary>
        /// Activates the key or licence file text in the box through LicensingService. On success
        /// the box is cleared and both the panel and the main window banner are refreshed.
        /// </summary>
        private void ActivateKey_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey!.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                ModernMessageBoxHelper.Show("Veuillez saisir ou importer un code de licence valide.",
                    "Clé manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? error;
            // The out error is only read on failure, where it is shown to the user.
            bool success = LicensingService.Instance.ActivateLicense(key, out error);
            if (success)
            {
                // The box is cleared only on success, so a failed key stays in place for
                // correction.
                TxtLicenseKey!.Text = string.Empty;
                RefreshLicenseDetails();
                (Window.GetWindow(this) as MainWindow)?.UpdateLicenceBanner();
                ModernMessageBoxHelper.Show("Félicitations ! Votre licence a été activée avec succès.\n\nToutes les fonctionnalités sont maintenant déverrouillées.",
                    "Activation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ModernMessageBoxHelper.Show("Échec de l'activation :\n\n" + error,
                    "Activation Échouée", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only loads the trimmed file text into the key box; activation still needs
        /// ActivateKey_Click.
        /// </summary>
        private void ImportLicFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Fichier de Licence BelviTec (*.lic)|*.lic",
                Title = "Sélectionner le fichier de licence"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The whole file is read as text, so a .lic file is expected to hold the same
                    // code that could be typed in.
                    string contents = File.ReadAllText(openFileDialog.FileName);
                    TxtLicenseKey!.Text = contents.Trim();
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show("Erreur de lecture du fichier : " + ex.Message,
                        "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation; only Yes deletes the licence and refreshes the panel and the
        /// banner.
        /// </summary>
        private void DeleteLicense_Click(object sender, RoutedEventArgs e)
        {
            var result = ModernMessageBoxHelper.Show(
                "Êtes-vous sûr de vouloir supprimer et désactiver la licence active de cette machine ?\n\n" +
                "L'application repassera immédiatement en mode Lecture Seule.",
                "Désactiver le Logiciel", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                LicensingService.Instance.DeleteActiveLicense();
                RefreshLicenseDetails();
                (Window.GetWindow(this) as MainWindow)?.UpdateLicenceBanner();
                ModernMessageBoxHelper.Show("La licence active a été supprimée avec succès.",
                    "Licence Supprimée", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Only moves focus to the key box and explains the steps; nothing about the licence
        /// changes here.
        /// </summary>
        private void UpgradeLicense_Click(object sender, RoutedEventArgs e)
        {
            TxtLicenseKey!.Focus();
            ModernMessageBoxHelper.Show("Pour renouveler ou mettre à niveau votre licence :\n\n" +
                "1. Saisissez ou importez votre nouvelle clé d'activation ci-dessous.\n" +
                "2. Cliquez sur 'Valider et Activer'.",
                "Mettre à Niveau", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds an offline activation request for this machine and copies it to the clipboard. It
        /// then optionally writes it to a .req file named after the display HWID.
        /// </summary>
        private void GenerateRequest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var components = HardwareIdTool.GetHardwareComponents();
                string displayHwid = HardwareIdTool.GenerateDisplayHwid();
                string reqEdition = "COMPLÈTE";
                // The tier is the visible Content text of the selected combo item, not its Tag.
                // Without a selection it is "Annuel (365j)".
                string reqTier = (CbReqTier!.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Annuel (365j)";

                var req = new ActivationRequest
                {
                    DisplayHwid = displayHwid,
                    RequestedEdition = reqEdition,
                    RequestedTier = reqTier,
                    RequestDate = DateTime.UtcNow,
                    HardwareComponents = components
                };

                // The request travels as Base64 of the UTF-8 JSON, so it can be pasted or saved as
                // a single line of plain ASCII.
                string jsonReq = System.Text.Json.JsonSerializer.Serialize(req);
                string base64Req = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonReq));

                // The clipboard copy happens before the save dialog, so cancelling the dialog
                // still leaves a usable request in the clipboard.
                Clipboard.SetText(base64Req);

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Demande d'activation BelviTec (*.req)|*.req",
                    FileName = $"activation_request_{displayHwid}.req",
                    Title = "Enregistrer la demande d'activation"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    File.WriteAllText(saveFileDialog.FileName, base64Req);
                    ModernMessageBoxHelper.Show("Votre demande d'activation a été copiée dans le presse-papiers et enregistrée dans le fichier .\n\nTransmettez ce code ou ce fichier à votre administrateur.", "Demande Générée", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ModernMessageBoxHelper.Show("Votre demande d'activation a été générée et copiée dans le presse-papiers.\n\nVous pouvez directement la coller (Ctrl+V) et la transmettre.", "Demande Copiée", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur lors de la génération de la demande : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the same activation request as GenerateRequest_Click to the licence server,
        /// together with shop name and phone, then starts fast polling so approval activates the
        /// licence without further clicks. The shop name is required; the phone may be empty.
        /// </summary>
        private async void SendOnlineRequest_Click(object sender, RoutedEventArgs e)
        {
            string storeName = TxtOnlineStore?.Text?.Trim() ?? "";
            string phone = TxtOnlinePhone?.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(storeName))
            {
                ModernMessageBoxHelper.Show("Veuillez renseigner le nom de votre boutique pour la demande en ligne.", "Information requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtOnlineStore?.Focus();
                return;
            }

            try
            {
                // The button is disabled while the request runs to stop duplicate submissions, and
                // the finally block re-enables it on every path.
                BtnSendOnline!.IsEnabled = false;
                TxtOnlineFeedback!.Visibility = Visibility.Visible;
                TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
                TxtOnlineFeedback.Text = "Transmission de la demande à Torraro...";

                var components = HardwareIdTool.GetHardwareComponents();
                string displayHwid = HardwareIdTool.GenerateDisplayHwid();
                string reqEdition = "COMPLÈTE";
                string reqTier = (CbReqTier!.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Annuel (365j)";

                var req = new ActivationRequest
                {
                    DisplayHwid = displayHwid,
                    RequestedEdition = reqEdition,
                    RequestedTier = reqTier,
                    RequestDate = DateTime.UtcNow,
                    HardwareComponents = components
                };

                string jsonReq = System.Text.Json.JsonSerializer.Serialize(req);
                string base64Req = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonReq));

                string serverUrl = SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://torraro.example";
                string requestUrl = $"{serverUrl}/api/evreza/licences/request";

                var payload = new
                {
                    storeName = storeName,
                    phone = phone,
                    requestJsonBase64 = base64Req,
                    requestedTier = reqTier,
                    requestedEdition = reqEdition
                };

                // The server receives the Base64 request plus tier and edition, repeated as plain
                // fields.
                var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // The await resumes on the UI thread, so the feedback controls can be updated
                // directly afterwards.
                var response = await _licHttpClient.PostAsync(requestUrl, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                System.Text.Json.JsonDocument document;
                // A body that is not JSON, such as an HTML error page, becomes an
                // InvalidOperationException carrying the HTTP status. The outer catch then shows
                // it.
                try
                {
                    document = System.Text.Json.JsonDocument.Parse(responseContent);
                }
                catch
                {
                    throw new InvalidOperationException($"Réponse non valide du serveur (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                using (document)
                {
                    // The outcome is taken from the JSON success flag, not from the HTTP status
                    // code. A success value that is not a JSON boolean makes GetBoolean throw, and
                    // that goes to the outer catch.
                    if (document.RootElement.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // Starts the auto-activation service's fast polling. Its activation and
                        // status events then reach the two handlers subscribed in the constructor.
                        AutoActivationService.Instance.StartFastPolling(15);
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                        TxtOnlineFeedback.Text = "Demande transmise avec succès ! Surveillance active : la licence s'activera automatiquement dès validation.";
                        ModernMessageBoxHelper.Show("Votre demande d'activation a été transmise en ligne !\n\nDès que l'administrateur aura validé la licence sur la plateforme Web, elle s'activera AUTOMATIQUEMENT en temps réel sans que vous ayez besoin de cliquer sur vérifier.", "Demande en Ligne Transmise", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // A missing "error" property gives "Erreur serveur"; a JSON null gives
                        // "Erreur inconnue".
                        string err = document.RootElement.TryGetProperty("error", out var errProp) ? errProp.GetString() ?? "Erreur inconnue" : "Erreur serveur";
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                        TxtOnlineFeedback.Text = "Échec : " + err;
                        ModernMessageBoxHelper.Show("Erreur du serveur de licences :\n" + err, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                } // End of document using block
            } // End of TRY block

            catch (Exception ex)
            {
                // Timeouts, DNS or socket failures, unparsable replies and a non-boolean success
                // flag all end here with the same red message.
                TxtOnlineFeedback!.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                TxtOnlineFeedback.Text = "Impossible de contacter le serveur Torraro.";
                ModernMessageBoxHelper.Show("Erreur de connexion au serveur :\n" + ex.Message + "\n\nVérifiez votre connexion Internet.", "Connexion Impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs after both success and failure, so the button never stays disabled.
                BtnSendOnline!.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the server for the state of this machine's request, keyed by display HWID, and
        /// handles each reply. APPROVED activates the returned code at once, PENDING and REJECTED
        /// are reported, and any other status means no request was found.
        /// </summary>
        private async void CheckOnlineStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnCheckOnline!.IsEnabled = false;
                TxtOnlineFeedback!.Visibility = Visibility.Visible;
                TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
                TxtOnlineFeedback.Text = "Vérification auprès du serveur Torraro...";

                string displayHwid = HardwareIdTool.GenerateDisplayHwid();
                string serverUrl = SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://torraro.example";
                // The HWID is URL-escaped so characters such as '+' or '&' cannot alter the query
                // string.
                string requestUrl = $"{serverUrl}/api/evreza/licences/status?hwid={Uri.EscapeDataString(displayHwid)}";

                var response = await _licHttpClient.GetAsync(requestUrl);
                var responseContent = await response.Content.ReadAsStringAsync();

                System.Text.Json.JsonDocument document;
                try
                {
                    document = System.Text.Json.JsonDocument.Parse(responseContent);
                }
                catch
                {
                    throw new InvalidOperationException($"Réponse non valide du serveur (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                using (document)
                {
                    // A missing or null status becomes "", which falls through to the "no request
                    // found" branch.
                    string status = document.RootElement.TryGetProperty("status", out var sProp) ? sProp.GetString() ?? "" : "";

                    if (status == "APPROVED")
                    {
                        // The licence code is activated exactly as if it had been typed into
                        // ActivateKey_Click.
                        string? licenseCode = document.RootElement.TryGetProperty("licenseCode", out var lProp) ? lProp.GetString() : null;
                        // If APPROVED comes without a licenseCode, no branch writes feedback, so
                        // the "checking" text stays and no dialog appears.
                        if (!string.IsNullOrEmpty(licenseCode))
                        {
                            string? err;
                            bool ok = LicensingService.Instance.ActivateLicense(licenseCode, out err);
                            if (ok)
                            {
                                TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                                TxtOnlineFeedback.Text = "Licence validée et activée automatiquement avec succès !";
                                RefreshLicenseDetails();
                                (Window.GetWindow(this) as MainWindow)?.UpdateLicenceBanner();
                                ModernMessageBoxHelper.Show("Félicitations ! Votre licence a été validée par l'administrateur et activée avec succès !", "Activation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                                TxtOnlineFeedback.Text = "Erreur d'activation : " + err;
                            }
                        }
                    }
                    else if (status == "PENDING")
                    {
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                        TxtOnlineFeedback.Text = "Votre demande est bien enregistrée et en attente de validation.";
                        ModernMessageBoxHelper.Show("Votre demande d'activation est toujours en cours de traitement par l'administrateur Torraro.", "En Attente de Validation", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (status == "REJECTED")
                    {
                        // A missing "reason" shows "Non spécifié", while a JSON null shows an
                        // empty reason.
                        string reason = document.RootElement.TryGetProperty("reason", out var rProp) ? rProp.GetString() ?? "" : "Non spécifié";
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                        TxtOnlineFeedback.Text = "Demande rejetée : " + reason;
                        ModernMessageBoxHelper.Show("Votre demande d'activation a été refusée par l'administrateur.\n\nMotif : " + reason, "Demande Rejetée", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Any status other than the three known ones, including an empty one, is
                        // treated as "no request found".
                        TxtOnlineFeedback.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                        TxtOnlineFeedback.Text = "Aucune demande en attente trouvée.";
                        ModernMessageBoxHelper.Show("Aucune demande d'activation n'a été trouvée pour cette machine.\n\nCliquez sur 'Transmettre la demande'.", "Aucune Demande Trouvée", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                } // End of document using block
            } // End of TRY block

            catch (Exception ex)
            {
                TxtOnlineFeedback!.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                TxtOnlineFeedback.Text = "Erreur de connexion avec le serveur.";
                ModernMessageBoxHelper.Show("Impossible de vérifier le statut auprès du serveur :\n" + ex.Message, "Erreur Réseau", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnCheckOnline!.IsEnabled = true;
            }
        }

        /// <summary>
        /// The chosen folder is saved to settings at once, independent of Save_Click. Cancelling
        /// the dialog changes nothing.
        /// </summary>
        private void BrowseBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            if (dialog.ShowDialog() == true)
            {
                TxtBackupPath!.Text = dialog.FolderName;
                SettingsService.Current.BackupPath = dialog.FolderName;
                SettingsService.Save();
            }
        }

        /// <summary>
        /// Runs a forced cloud backup while the button is disabled and its label shows progress.
        /// Both are restored after the await, before the result is reported.
        /// </summary>
        private async void CloudSync_Click(object sender, RoutedEventArgs e)
        {
            if (BtnCloudSync != null) BtnCloudSync.IsEnabled = false;
            if (TxtCloudSyncBtn != null) TxtCloudSyncBtn.Text = "Sauvegarde en cours...";

            // Run Backup (in force mode)
            bool success = await CloudSyncService.BackupToCloudAsync(true);

            // The button comes back before the result dialog, so it is usable again once the user
            // closes the message.
            if (BtnCloudSync != null) BtnCloudSync.IsEnabled = true;
            if (TxtCloudSyncBtn != null) TxtCloudSyncBtn.Text = "Sauvegarder dans le Cloud";

            if (success)
            {
                ModernMessageBoxHelper.Show("Sauvegarde cloud effectuée avec succès ! Vos données sont en sécurité.", "Cloud Sync", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // CloudSyncService.LastError supplies the reason; when it is null, a generic
                // connection hint is shown.
                string err = CloudSyncService.LastError ?? "Vérifiez votre connexion internet.";
                ModernMessageBoxHelper.Show("Erreur lors de la sauvegarde cloud : " + err, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportBackup_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries a local timestamp to the second, so two exports made a
            // second apart get different names.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Sauvegarde BelviTec (*.dukabak)|*.dukabak",
                FileName = $"sauvegarde_belvitec_{DateTime.Now:yyyyMMdd_HHmmss}.dukabak",
                Title = "Exporter l'intégralité des données"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The archive is written to the chosen path; any exception is reported and the
                    // page stays usable.
                    CloudSyncService.CreateBackupArchive(saveFileDialog.FileName);
                    ModernMessageBoxHelper.Show("Vos données ont été sauvegardées et exportées avec succès !", "Export réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show("Erreur lors de l'exportation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Restores a .dukabak archive after a second confirmation, then restarts the application.
        /// A false result means the file was not accepted, and nothing restarts.
        /// </summary>
        private void ImportBackup_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Sauvegarde BelviTec (*.dukabak)|*.dukabak",
                Title = "Restaurer les données depuis une sauvegarde"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var result = ModernMessageBoxHelper.Show(
                    "ATTENTION : Cette opération va écraser l'intégralité de vos produits, ventes, photos et configurations par ceux de la sauvegarde.\n\nLe logiciel redémarrera automatiquement pour finaliser la restauration.\n\nVoulez-vous continuer ?",
                    "Confirmer la restauration", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Restoration overwrites products, sales, photos and settings. The restart
                        // that follows makes every part of the application reload that data from
                        // disk.
                        bool success = SoftwareResetService.RestoreBackupArchive(openFileDialog.FileName);
                        if (success)
                        {
                            ModernMessageBoxHelper.Show("La restauration a été effectuée avec succès !\n\nL'application va maintenant redémarrer.", "Restauration réussie", MessageBoxButton.OK, MessageBoxImage.Information);

                            // A new instance is started from the running executable's path before
                            // this one shuts down. The order matters: after Shutdown, nothing else
                            // in this handler would run.
                            System.Diagnostics.Process.Start(Environment.ProcessPath!);
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            ModernMessageBoxHelper.Show("Le fichier sélectionné n'est pas une sauvegarde BelviTec valide ou n'a pas pu être restauré.", "Erreur de restauration", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        ModernMessageBoxHelper.Show("Erreur lors de la restauration : " + ex.Message, "Erreur de restauration", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the software reset after confirmation and, on success, restarts the application the
        /// same way as a restore.
        /// </summary>
        private void ResetFactory_Click(object sender, RoutedEventArgs e)
        {
            var result = ModernMessageBoxHelper.Show(
                "ATTENTION : Cette opération supprimera les ventes, l'historique et les comptes agents secondaires.\n\n" +
                "Les comptes Administrateur et Gérant ainsi que leurs mots de passe seront conservés.\n" +
                "Le logiciel reviendra à la page de connexion de boutique.\n\nContinuer ?",
                "Réinitialisation du Logiciel", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // App.IsShuttingDown is set before the reset runs, so it is already true while
                    // ResetSoftware works and during the restart that follows.
                    App.IsShuttingDown = true;
                    bool success = SoftwareResetService.ResetSoftware();

                    if (success)
                    {
                        ModernMessageBoxHelper.Show("Réinitialisation terminée avec succès ! Le logiciel va maintenant redémarrer sur la page de connexion.", "Réinitialisation", MessageBoxButton.OK, MessageBoxImage.Information);

                        // As in ImportBackup_Click, the new process starts first and the current
                        // one shuts down after.
                        System.Diagnostics.Process.Start(Environment.ProcessPath!);
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        ModernMessageBoxHelper.Show("Une erreur est survenue lors de la réinitialisation.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show("Erreur lors de la réinitialisation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
