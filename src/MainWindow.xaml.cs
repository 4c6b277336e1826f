/*
 * Hosts the shell of the application: it shows the login page, then builds the side menu and page
 * area for the signed-in user, and keeps status banners in step with the licensing and
 * remote-control services. After login, navigation runs through the menu: SelectMenuByTag changes
 * the ListBox selection, MenuListBox_SelectionChanged builds the page, and SetContentWithAnimation
 * swaps it in, adjusts the window chrome and refreshes the licence banner. The licence banner is
 * refreshed by a two-minute timer, by every page swap and by the auto-activation event. Lock and
 * update events from the remote-control service are marshalled onto the UI thread and can cover
 * the window with an overlay or start a forced update download.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelviTec.Views;

namespace BelviTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Signed-in user, readable from any class but set only by the login handler and cleared on
        /// logout; null while the login page is shown.
        /// </summary>
        public static BelviTec.Models.User? CurrentUser { get; private set; }
        private System.Windows.Threading.DispatcherTimer? _licenceTimer;
        /// <summary>
        /// Latest version the user hid with the dismiss button; ApplyUpdateUi skips non-forced
        /// banners whose version matches it, ignoring case.
        /// </summary>
        private string _dismissedUpdateVersion = "";
        /// <summary>
        /// Starts at DateTime.MinValue so the first forced update passes the five-minute cooldown
        /// in ApplyUpdateUi at once.
        /// </summary>
        private DateTime _lastAutoUpdateAttemptUtc = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // A missing version or one with major number 0 leaves the title as set in XAML;
                // the empty catch does the same if reflection throws.
                if (version != null && version.Major > 0)
                {
                    this.Title = $"BelviTec v{version.Major}.{version.Minor} - Système de Gestion Commerciale & POS";
                }
            }
            catch { }

            // Initialize Licensing
            BelviTec.Licensing.LicensingService.Instance.Initialize();
            // Licensing is initialised first because the timer tick and the auto-activation
            // handler both read its status; the login page is shown last, after all listeners are
            // in place.
            StartLicenceTimer();
            StartAutoActivationListener();
            StartRemoteControlListener();

            ShowLogin();
        }

        private void StartAutoActivationListener()
        {
            BelviTec.Licensing.AutoActivationService.Instance.Start();
            // The handler is attached after Start, so it only reacts to activations raised from
            // then on.
            BelviTec.Licensing.AutoActivationService.Instance.OnLicenseAutoActivated += (storeName) =>
            {
                // Refresh the banner before the message box so it already reflects the new licence
                // status when the user reads the message.
                UpdateLicenceBanner();

                // An empty or null store name drops the quoted suffix, leaving a message without a
                // store name.
                string msgSuffix = !string.IsNullOrEmpty(storeName) ? $" pour \"{storeName}\"" : "";
                MessageBox.Show($"Félicitations ! Votre licence{msgSuffix} a été validée par l'administrateur et activée automatiquement avec succès !", 
                    "Activation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            };
        }

        private void StartLicenceTimer()
        {
            // DispatcherTimer raises Tick on the UI thread, so the handler can touch banner
            // controls directly without Dispatcher.Invoke.
            _licenceTimer = new System.Windows.Threading.DispatcherTimer();
            _licenceTimer.Interval = TimeSpan.FromMinutes(2); // Check every 2 minutes for high responsiveness
            _licenceTimer.Tick += (s, e) =>
            {
                // The time check runs before the banner refresh so the banner shows any status
                // change it produced on the same tick.
                BelviTec.Licensing.LicensingService.Instance.UpdateTimeCheck();
                UpdateLicenceBanner();
            };
            _licenceTimer.Start();
        }

        /// <summary>
        /// Picks the banner's visibility, colours, icon and text from the licensing status; it is
        /// called from the timer, from page swaps and after auto-activation, so it must tolerate
        /// running on any page.
        /// </summary>
        public void UpdateLicenceBanner()
        {
            // Ignore banner updates if we are on the login screen
            if (MainContent.Content is BelviTec.Views.AuthPage)
            {
                // On the login page the banner is always hidden, whatever the licence status, and
                // shows again on the next page swap or timer tick.
                LicenceBanner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            var status = BelviTec.Licensing.LicensingService.Instance.Status;
            if (status == BelviTec.Licensing.LicenseStatus.Active)
            {
                LicenceBanner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Any non-active status makes the banner visible; a status not handled below keeps
            // whatever colours and text were set last.
            LicenceBanner.Visibility = System.Windows.Visibility.Visible;

            switch (status)
            {
                case BelviTec.Licensing.LicenseStatus.InGracePeriod:
                    LicenceBanner.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFBEB"));
                    LicenceBanner.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FCD34D"));
                    TxtLicenceIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B45309"));
                    TxtLicenceIcon.Text = "\uE7BA"; // Warning
                    TxtLicenceBanner.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B45309"));
                    // Days left are read from the licensing service on each refresh, so the count
                    // changes at the next timer tick after the service updates it.
                    TxtLicenceBanner.Text = $"⚠️ PÉRIODE DE GRÂCE : Votre abonnement a expiré. Mode d'utilisation complet pendant encore {BelviTec.Licensing.LicensingService.Instance.GraceDaysRemaining} jours.";
                    break;
                case BelviTec.Licensing.LicenseStatus.Unactivated:
                    LicenceBanner.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF2F2"));
                    LicenceBanner.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FCA5A5"));
                    TxtLicenceIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    TxtLicenceIcon.Text = "\uE72A";
                    TxtLicenceBanner.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    TxtLicenceBanner.Text = "🔴 MODE LECTURE SEULE : Aucune licence active. Veuillez activer le logiciel pour déverrouiller l'écriture.";
                    break;
                case BelviTec.Licensing.LicenseStatus.Expired:
                    LicenceBanner.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF2F2"));
                    LicenceBanner.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FCA5A5"));
                    TxtLicenceIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    TxtLicenceIcon.Text = "\uE72A";
                    TxtLicenceBanner.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    TxtLicenceBanner.Text = "🔴 MODE LECTURE SEULE : Votre abonnement a expiré. Veuillez activer une nouvelle clé pour déverrouiller le système.";
                    break;
                // Uses its own colour set and icon, unlike Unactivated and Expired, which share
                // theirs.
                case BelviTec.Licensing.LicenseStatus.FraudDetected:
                    LicenceBanner.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF1F2"));
                    LicenceBanner.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FDA4AF"));
                    TxtLicenceIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#BE123C"));
                    TxtLicenceIcon.Text = "\uE7F4";
                    TxtLicenceBanner.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#BE123C"));
                    TxtLicenceBanner.Text = "🚨 ALERTE DE SÉCURITÉ : Modification non autorisée de l'horloge système détectée. Application verrouillée en lecture seule.";
                    break;
            }
        }

        /// <summary>
        /// Selecting the settings menu item lets the selection handler build the settings page; if
        /// the item was already selected no selection event fires, so the else branch builds a page
        /// opened on the licences tab instead.
        /// </summary>
        private void NavigateToLicences_Click(object sender, RoutedEventArgs e)
        {
            SelectMenuByTag("Paramètres");
            // Reuses the page created by the selection change and only switches its tab, so no
            // second settings page is built.
            if (MainContent?.Content is SettingsPage sp)
            {
                sp.SelectTab("Licences");
            }
            else
            {
                SetContentWithAnimation(new SettingsPage("Licences"));
            }
        }

        /// <summary>
        /// Hides the menu and sidebar, shows the login page and wires what happens on successful
        /// login; Logout_Click calls it again to return to this state.
        /// </summary>
        private void ShowLogin()
        {
            MenuListBox.Visibility = System.Windows.Visibility.Collapsed;
            
            // Hide sidebars and side edge triggers on login screen
            if (SidebarPanel != null) SidebarPanel.Visibility = System.Windows.Visibility.Collapsed;
            // The edge trigger is only hidden here; SidebarCloseButton_Click and
            // LeftEdgeTrigger_MouseEnter toggle it against the sidebar once a user is signed in.
            if (LeftEdgeTrigger != null) LeftEdgeTrigger.Visibility = System.Windows.Visibility.Collapsed;

            var authPage = new AuthPage();
            // A new login page and a new handler are created on each call, so each logout and
            // login cycle wires a fresh page.
            authPage.LoginSuccess += (s, user) =>
            {
                CurrentUser = user;
                MenuListBox.Visibility = System.Windows.Visibility.Visible;

                // Show sidebars and side edge triggers (controlled by user)
                if (SidebarPanel != null) SidebarPanel.Visibility = System.Windows.Visibility.Visible;
                
                // Permissions are applied before choosing a start page so that hidden menu items
                // already reflect the new user's rights.
                ApplyPermissions();

                // Chooses the start page by priority: admin and manager roles go to the dashboard,
                // then selling rights open the POS, then product rights open the products page.
                // For example, a cashier with CanSell true lands on the POS even if
                // CanAddSearchProducts is also true.
                if (CurrentUser.Role == "SUPER ADMIN" || CurrentUser.Role == "GÉRANT")
                {
                    SelectMenuByTag("Dashboard");
                }
                else if (CurrentUser.CanSell)
                {
                    SelectMenuByTag("POS");
                }
                else if (CurrentUser.CanAddSearchProducts)
                {
                    SelectMenuByTag("Produits");
                }
                else
                {
                    // With no page-granting right, the selection is cleared and a centred welcome
                    // text is placed directly in the content area; no page is built.
                    MenuListBox.SelectedIndex = -1;
                    MainContent.Content = new TextBlock
                    {
                        Text = $"Bienvenue {CurrentUser.FullName}.\nVeuillez sélectionner une option dans le menu.",
                        FontSize = 20,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = System.Windows.Media.Brushes.DimGray,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                }
            };

            // Assigned directly rather than through SetContentWithAnimation, so the fade
            // storyboard does not run for the first login page.
            MainContent.Content = authPage;
        }

        /// <summary>
        /// Shows or hides each menu item from the current user's role and rights. Every menu entry
        /// must be a ListBoxItem, because the foreach cast throws on any other item type.
        /// </summary>
        private void ApplyPermissions()
        {
            if (CurrentUser == null) return;

            // Role names are compared exactly, so case or spelling differences fall through to the
            // per-right rules below.
            bool isManagerOrAdmin = CurrentUser.Role == "SUPER ADMIN" || CurrentUser.Role == "GÉRANT";

            foreach (ListBoxItem item in MenuListBox.Items)
            {
                var tag = item.Tag?.ToString();
                bool isVisible = true;

                // Admins and managers see every item, including ones hidden for the previous user.
                if (isManagerOrAdmin)
                {
                    item.Visibility = System.Windows.Visibility.Visible;
                    continue;
                }

                switch (tag)
                {
                    // These tags are hidden for every user who is not admin or manager, whatever
                    // rights they hold.
                    case "Dashboard":
                    case "Inventaire":
                    case "Paramètres":
                    case "Étiquetage":
                    case "Agents":
                    case "Licences":
                        isVisible = false;
                        break;
                    case "POS":
                        isVisible = CurrentUser.CanSell;
                        break;
                    case "Regularisation":
                        isVisible = CurrentUser.CanSell; // Retroactive sales require POS selling rights
                        break;
                    case "Produits":
                        isVisible = CurrentUser.CanAddSearchProducts;
                        break;
                    // Unknown or untagged items, such as the help entry, stay visible for all
                    // users.
                    default:
                        isVisible = true;
                        break;
                }
                item.Visibility = isVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        private void Logout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing the selection before showing login matters: the next login's
            // SelectMenuByTag then always changes the selection and so fires the handler that
            // builds the start page.
            CurrentUser = null;
            MenuListBox.SelectedIndex = -1;
            ShowLogin();
        }

        /// <summary>
        /// Swaps the page in the content area, switching the window chrome between a transparent
        /// login look and the normal look, then refreshes the licence banner and replays the fade
        /// storyboard.
        /// </summary>
        private void SetContentWithAnimation(object? content)
        {
            if (MainContent == null) return;

            // The login page gets a zero-height title bar row and transparent backgrounds; every
            // other page gets a 36-unit title row and a shared background brush.
            if (content is AuthPage)
            {
                if (TitleBarHeightRow != null) TitleBarHeightRow.Height = new GridLength(0);
                if (MainContentGrid != null) MainContentGrid.Background = System.Windows.Media.Brushes.Transparent;
                if (TitleBar != null) TitleBar.Background = System.Windows.Media.Brushes.Transparent;
                this.Background = System.Windows.Media.Brushes.Transparent;
            }
            else
            {
                if (TitleBarHeightRow != null) TitleBarHeightRow.Height = new GridLength(36);
                var mainBgBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F4F7FB"));
                if (MainContentGrid != null) MainContentGrid.Background = mainBgBrush;
                if (TitleBar != null) TitleBar.Background = System.Windows.Media.Brushes.Transparent;
                this.Background = mainBgBrush;
            }

            MainContent.Content = content;
            // Runs after the content is set so the login-page check in UpdateLicenceBanner sees
            // the new page.
            UpdateLicenceBanner();

            // If the storyboard resource is missing, the page is shown without animation and with
            // MainContent's current opacity.
            var sb = MainContent.Resources["ContentFadeIn"] as System.Windows.Media.Animation.Storyboard;
            if (sb != null)
            {
                // Opacity is set to 0 before the storyboard starts so the new page does not show
                // at full opacity for a frame first.
                MainContent.Opacity = 0;
                sb.Begin(MainContent);
            }
        }


        /// <summary>
        /// Navigates by selecting the first menu item whose tag matches; the ListBox selection
        /// event does the actual page creation. An unknown tag, or a tag that is already selected,
        /// changes nothing.
        /// </summary>
        private void SelectMenuByTag(string tag)
        {
            if (MenuListBox == null) return;
            // Items are matched by tag even when collapsed, so a hidden item can still be selected
            // here.
            foreach (ListBoxItem item in MenuListBox.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    MenuListBox.SelectedItem = item;
                    break;
                }
            }
        }


        /// <summary>
        /// Builds a fresh page for the selected menu tag on every selection change; pages are never
        /// cached, so returning to a tab starts it anew.
        /// </summary>
        private void MenuListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selections made before the window has loaded are ignored, and a cleared selection
            // falls through the type check below without changing the page.
            if (!IsLoaded || MainContent == null) return;

            if (MenuListBox?.SelectedItem is ListBoxItem selected)
            {
                string tag = selected.Tag?.ToString() ?? "";
                object? content = null;

                if (tag == "Étiquetage")
                {
                    // Label pages need a licence that allows labels; without one, the user is
                    // warned and sent to the dashboard, which re-enters this handler with the
                    // dashboard tag.
                    if (!BelviTec.Licensing.LicensingService.Instance.CanAccessLabels)
                    {
                        BelviTec.Helpers.ModernMessageBoxHelper.Show(
                            "L'accès à la gestion et l'impression d'étiquettes nécessite une licence active.\n\nVeuillez activer votre licence dans l'onglet Licences pour débloquer cette fonctionnalité.",
                            "Licence Requise",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        SelectMenuByTag("Dashboard");
                        return;
                    }
                    content = new ImprimerArticlesPage();
                }
                else if (tag == "Dashboard")
                {
                    var dashPage = new DashboardPage();
                    // Lets the dashboard ask for the product list, which is opened without
                    // changing the menu selection.
                    dashPage.NavigateToInventoryRequested += (s, ev) => NavigateToListeArticles();
                    content = dashPage;
                }
                else if (tag == "Produits") content = new ProduitsPage();
                else if (tag == "POS") content = new PosPage();
                else if (tag == "Regularisation") content = new RetroactiveSalesPage();
                else if (tag == "Inventaire") content = new InventairePage();
                else if (tag == "Agents") content = new UsersPage();
                else if (tag == "Paramètres") content = new SettingsPage("Boutique");
                else if (tag == "Licences") content = new SettingsPage("Licences");
                else if (tag == "Aide") content = new HelpPage();
                else content = new TextBlock { Text = "En développement : " + tag, FontSize = 24, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

                if (content != null)
                {
                    SetContentWithAnimation(content);
                }
            }
        }

        /// <summary>
        /// Closing the sidebar reveals the thin edge trigger; hovering that trigger reverses the
        /// swap in LeftEdgeTrigger_MouseEnter.
        /// </summary>
        private void SidebarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (SidebarPanel != null) SidebarPanel.Visibility = System.Windows.Visibility.Collapsed;
            if (LeftEdgeTrigger != null) LeftEdgeTrigger.Visibility = System.Windows.Visibility.Visible;
        }

        private void LeftEdgeTrigger_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (LeftEdgeTrigger != null) LeftEdgeTrigger.Visibility = System.Windows.Visibility.Collapsed;
            if (SidebarPanel != null) SidebarPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximized and normal, swapping the button glyph to match the new state.
        /// </summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
                BtnMaximize.Content = "\uE922"; // Maximize icon
            }
            else
            {
                // The size limits are set from the primary screen's maximized dimensions as
                // SystemParameters reports them just before each maximize.
                this.MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
                this.MaxWidth = System.Windows.SystemParameters.MaximizedPrimaryScreenWidth;
                this.WindowState = System.Windows.WindowState.Maximized;
                
                BtnMaximize.Content = "\uE923"; // Restore icon
            }
        }

        /// <summary>
        /// Shuts down the whole application, not only this window.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws unless the left button is down, so it is only called while the
            // button reports Pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Same dashboard wiring as the menu handler, but without changing the menu selection.
        /// </summary>
        public void NavigateToDashboard()
        {
            var dashPage = new DashboardPage();
            dashPage.NavigateToInventoryRequested += (s, ev) => NavigateToListeArticles();
            SetContentWithAnimation(dashPage);
        }

        /// <summary>
        /// These public navigation methods swap the page directly, so the menu keeps showing its
        /// earlier selection.
        /// </summary>
        public void NavigateToArticleDetails(ArticleItem article)
        {
            SetContentWithAnimation(new ArticleDetailsPage(article, isEmbedded: false));
        }
        
        public void NavigateToListeArticles()
        {
            SetContentWithAnimation(new ProduitsPage());
        }

        /// <summary>
        /// Repeats the label-licence check from the menu handler, so this route cannot open the
        /// page without the licence either; on refusal the current page stays.
        /// </summary>
        public void NavigateToDesignCodeBarres()
        {
            if (!BelviTec.Licensing.LicensingService.Instance.CanAccessLabels)
            {
                BelviTec.Helpers.ModernMessageBoxHelper.Show(
                    "La personnalisation des étiquettes et des codes-barres nécessite une licence active.",
                    "Licence Requise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            SetContentWithAnimation(new DesignCodeBarresPage());
        }
        
        public void NavigateToConfigCodeBarres()
        {
            if (!BelviTec.Licensing.LicensingService.Instance.CanAccessLabels)
            {
                BelviTec.Helpers.ModernMessageBoxHelper.Show(
                    "La configuration des étiquettes et des codes-barres nécessite une licence active.",
                    "Licence Requise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            SetContentWithAnimation(new ConfigCodeBarresPage());
        }

        public void NavigateToNouvelArticle()
        {
            SetContentWithAnimation(new NouvelArticlePage());
        }

        /// <summary>
        /// Goes through the menu so the selection and page stay in step; the menu handler builds
        /// the page.
        /// </summary>
        public void NavigateToRegularisation()
        {
            SelectMenuByTag("Regularisation");
        }

        /// <summary>
        /// Shows the full lock overlay with the service's message, or a default text when the
        /// message is empty or whitespace; an unlocked state hides it.
        /// </summary>
        private void ApplyLockUi(Networking.RemoteLockInfo lockInfo)
        {
            if (lockInfo.IsLocked)
            {
                TxtRemoteLockReason.Text = !string.IsNullOrWhiteSpace(lockInfo.Message) 
                    ? lockInfo.Message 
                    : "Cette installation a été temporairement suspendue par l'administration.";
                RemoteLockOverlay.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                RemoteLockOverlay.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows or hides the update banner from the service's info and may start a forced download
        /// on its own.
        /// </summary>
        private void ApplyUpdateUi(Networking.RemoteUpdateInfo updateInfo)
        {
            if (!updateInfo.IsUpdateAvailable)
            {
                UpdateBanner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Only optional updates can be hidden by dismissal; a dismissed version returns early
            // and leaves the banner as it was.
            if (!updateInfo.IsForced)
            {
                if (string.Equals(_dismissedUpdateVersion, updateInfo.LatestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // Forced updates get a warning prefix and no dismiss button, so the banner cannot be
            // closed.
            var forcedPrefix = updateInfo.IsForced ? "⚠️ Mise à jour obligatoire" : "🚀 Mise à jour";
            var notes = !string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes) 
                ? $" ({updateInfo.ReleaseNotes})" 
                : "";

            TxtUpdateMessage.Text = $"{forcedPrefix} v{updateInfo.LatestVersion} disponible !{notes}";
            if (BtnDismissUpdate != null)
            {
                BtnDismissUpdate.Visibility = updateInfo.IsForced ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            UpdateBanner.Visibility = System.Windows.Visibility.Visible;

            // Automatic remote trigger: if marked as forced, automatically start the download & install.
            if (updateInfo.IsForced && !string.IsNullOrEmpty(updateInfo.DownloadUrl) && !Networking.RemoteControlService.Instance.IsDownloadingUpdate)
            {
                // Cooldown of 5 minutes between automatic retry attempts on failure (like expired download links)
                if ((DateTime.UtcNow - _lastAutoUpdateAttemptUtc).TotalMinutes >= 5)
                {
                    // Forced updates with a link start automatically, at most once per five
                    // minutes. For example, after an attempt at minute 0, a repeat event at minute
                    // 3 is skipped (3 < 5), and one at minute 6 starts a new attempt.
                    _lastAutoUpdateAttemptUtc = DateTime.UtcNow;
                    // The click handler reads the service's current update info, not this method's
                    // argument, and returns at once if a download is already running.
                    BtnApplyUpdate_Click(this, new System.Windows.RoutedEventArgs());
                }
            }
        }

        /// <summary>
        /// Subscribes to lock and update events first, then applies the service's current state, so
        /// state that arrived before this window started is shown too.
        /// </summary>
        private void StartRemoteControlListener()
        {
            var service = Networking.RemoteControlService.Instance;
            service.OnLockStateChanged += (lockInfo) =>
            {
                // Events may arrive off the UI thread, so the handlers marshal onto the dispatcher
                // before touching controls.
                Dispatcher.Invoke(() => ApplyLockUi(lockInfo));
            };
            service.OnUpdateAvailable += (updateInfo) =>
            {
                Dispatcher.Invoke(() => ApplyUpdateUi(updateInfo));
            };

            ApplyLockUi(service.CurrentLockState);
            // An update banner is only applied at start when one is available; the banner keeps
            // its XAML visibility otherwise.
            if (service.CurrentUpdateInfo.IsUpdateAvailable)
            {
                ApplyUpdateUi(service.CurrentUpdateInfo);
            }
        }

        /// <summary>
        /// Downloads and runs the update through the service, reporting progress on the button; it
        /// is both the button's click handler and the automatic forced-update path.
        /// </summary>
        private async void BtnApplyUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var service = Networking.RemoteControlService.Instance;
            // Guards against a second download from repeated clicks or from the automatic path.
            if (service.IsDownloadingUpdate) return;

            var info = service.CurrentUpdateInfo;
            if (string.IsNullOrEmpty(info.DownloadUrl))
            {
                MessageBox.Show("Lien de téléchargement non disponible.", "Mise à Jour", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled through the whole download; only failure re-enables it for
            // a retry.
            BtnApplyUpdate.IsEnabled = false;
            BtnApplyUpdate.Content = "Téléchargement en cours...";

            var progress = new Progress<int>(percent =>
            {
                Dispatcher.Invoke(() =>
                {
                    BtnApplyUpdate.Content = $"Téléchargement... {percent}%";
                });
            });

            // The expected SHA-256 from the update info is passed to the service along with the
            // link.
            bool success = await service.DownloadAndExecuteUpdateAsync(info.DownloadUrl, progress, info.ExpectedSha256);
            
            if (!success)
            {
                BtnApplyUpdate.IsEnabled = true;
                BtnApplyUpdate.Content = "Réessayer la mise à jour";
                
                // Prefers the service's own error text and falls back to a generic connection
                // message when it is empty or whitespace.
                string errorMessage = !string.IsNullOrWhiteSpace(service.LastUpdateError)
                    ? service.LastUpdateError
                    : "Impossible de télécharger la mise à jour. Vérifiez votre connexion Internet.";
                
                MessageBox.Show(errorMessage, "Erreur Mise à Jour", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hides the banner for the current version only; a newer version shows the banner again,
        /// and forced updates cannot be dismissed.
        /// </summary>
        private void BtnDismissUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var info = Networking.RemoteControlService.Instance.CurrentUpdateInfo;
            if (info.IsForced) return;

            _dismissedUpdateVersion = info.LatestVersion;
            UpdateBanner.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The lock overlay's only exit: it shuts down the application.
        /// </summary>
        private void BtnQuitLockedApp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
