/*
 * Backs a WPF inventory page with five views: inventory reports, sales statistics, a sales
 * journal, a stock-movement journal and invoices. Tab handlers switch the visible view and reload
 * its data from the SalesRepository and InventoryRepository singletons. Rows are mapped into
 * journal and report items, then paged in memory. A dashboard activity feed is rebuilt on load and
 * whenever a sale is recorded or cancelled. Opening a report preview or export dialog stores a
 * report type in `_pendingReportType`; later export clicks read it to write a PDF through
 * ReportService or a semicolon-separated CSV directly, using the date pickers as they stand at
 * export time.
 */
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Reports;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelviTec.Views
{
    public partial class InventairePage : UserControl
    {
        // Optimisation: Brinceaux pré-gelés réutilisés tout au long de la session
        private static readonly Brush BrushDefaultBg = Freeze(new SolidColorBrush(Color.FromRgb(241, 245, 249)));
        private static readonly Brush BrushDefaultFg = Freeze(new SolidColorBrush(Color.FromRgb(100, 116, 139)));

        /// <summary>
        /// Each flow type shown in the activity feed has a background/foreground pair here. Vente,
        /// Perte and the correction fallback also carry a separate, darker badge foreground.
        /// </summary>
        private static readonly Brush BrushStockageBg = Freeze(new SolidColorBrush(Color.FromRgb(238, 242, 255)));
        private static readonly Brush BrushStockageFg = Freeze(new SolidColorBrush(Color.FromRgb(79, 70, 229)));

        private static readonly Brush BrushRestockBg = Freeze(new SolidColorBrush(Color.FromRgb(236, 253, 245)));
        private static readonly Brush BrushRestockFg = Freeze(new SolidColorBrush(Color.FromRgb(16, 185, 129)));

        private static readonly Brush BrushVenteBg = Freeze(new SolidColorBrush(Color.FromRgb(239, 246, 255)));
        private static readonly Brush BrushVenteFg = Freeze(new SolidColorBrush(Color.FromRgb(59, 130, 246)));
        private static readonly Brush BrushVenteBadgeFg = Freeze(new SolidColorBrush(Color.FromRgb(37, 99, 235)));

        private static readonly Brush BrushPerteBg = Freeze(new SolidColorBrush(Color.FromRgb(254, 242, 242)));
        private static readonly Brush BrushPerteFg = Freeze(new SolidColorBrush(Color.FromRgb(239, 68, 68)));
        private static readonly Brush BrushPerteBadgeFg = Freeze(new SolidColorBrush(Color.FromRgb(220, 38, 38)));

        private static readonly Brush BrushCorrBg = Freeze(new SolidColorBrush(Color.FromRgb(255, 251, 235)));
        private static readonly Brush BrushCorrFg = Freeze(new SolidColorBrush(Color.FromRgb(245, 158, 11)));
        private static readonly Brush BrushCorrBadgeFg = Freeze(new SolidColorBrush(Color.FromRgb(217, 119, 6)));

        /// <summary>
        /// In LoadDashboard, Stockage and Restockage rows always use the green delta pair and Vente
        /// and Perte rows always use the red pair. Only the fallback case picks its colours from
        /// the sign of the delta.
        /// </summary>
        private static readonly Brush BrushDeltaGreen = Freeze(new SolidColorBrush(Color.FromRgb(16, 185, 129)));
        private static readonly Brush BrushDeltaRed = Freeze(new SolidColorBrush(Color.FromRgb(239, 68, 68)));

        private static readonly Brush BrushDeltaGreenBg = Freeze(new SolidColorBrush(Color.FromRgb(236, 253, 245)));
        private static readonly Brush BrushDeltaRedBg = Freeze(new SolidColorBrush(Color.FromRgb(254, 242, 242)));

        /// <summary>
        /// Freezing makes each brush read-only, so one static instance can be shared by every
        /// activity row. Returning the brush lets the call sit inside a static field initializer.
        /// </summary>
        private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
        /// <summary>
        /// Holds every sales row for the chosen date range, newest first; UpdateSalesGrid cuts
        /// pages of PageSize from it. `_salesCurrentPage` is 1-based, and LoadSalesJournal resets
        /// it to 1 on each reload.
        /// </summary>
        private List<SalesJournalItem> _allSales = new List<SalesJournalItem>();
        private int _salesCurrentPage = 1;

        /// <summary>
        /// Holds the filtered stock movements mapped for display, newest first, paged the same way
        /// as the sales journal.
        /// </summary>
        private List<FlowJournalItem> _allFlows = new List<FlowJournalItem>();
        private int _flowsCurrentPage = 1;

        /// <summary>
        /// Holds the invoice rows from the last LoadInvoices call. It reuses the sales journal item
        /// type and has its own 1-based page counter.
        /// </summary>
        private List<SalesJournalItem> _allInvoices = new List<SalesJournalItem>();
        private int _invoicesCurrentPage = 1;

        /// <summary>
        /// Filled only by ReportCategory_Click after the category dialog returns true. Category
        /// reports keep an article only when its whole Categories string equals one of these
        /// entries exactly.
        /// </summary>
        private List<string> _selectedCategories = new List<string>();
        /// <summary>
        /// Holds the report key ("Sales", "Flows", "Empty", "Low", "Category" or anything else,
        /// such as "Full", for the whole inventory). OpenReportPreview and ShowExportDialog set it,
        /// and the four export handlers and GenerateReport branch on it. Every export therefore
        /// follows the dialog opened last.
        /// </summary>
        private string _pendingReportType = "";
        /// <summary>
        /// Ten rows per page in the sales, flows and invoice journals; the product performance list
        /// pages five at a time.
        /// </summary>
        private const int PageSize = 10;
        private const int ProductsPageSize = 5;

        /// <summary>
        /// `_allActivities` holds up to 300 of the newest flows mapped for the dashboard feed.
        /// `_filteredActivities` is the subset left after the search, type and period filters, and
        /// it is bound to the list whole.
        /// </summary>
        private List<ActivityUiItem> _allActivities = new List<ActivityUiItem>();
        private List<ActivityUiItem> _filteredActivities = new List<ActivityUiItem>();

        /// <summary>
        /// Set only after InitializeComponent returns. XAML TextChanged and SelectionChanged
        /// handlers can fire while the controls are still being built, and the dashboard methods
        /// return early until this flag is true.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Filled by LoadStatistics and paged five at a time by UpdateProductsPagination. That
        /// method writes rank, colour and image values straight onto these objects.
        /// </summary>
        private List<BelviTec.Models.ProductPerformance> _allProductPerf = new List<BelviTec.Models.ProductPerformance>();
        private int _productsCurrentPage = 1;

        // Pour la Prévisualisation
        private List<ReportPreviewItem> _currentPreviewItems = new List<ReportPreviewItem>();
        private string _currentPreviewReportType = "";
        /// <summary>
        /// SwitchView sets this, and QuickExport_Click reads it to choose which export to run. It
        /// starts as "Reports", so before any tab is checked a quick export opens the full
        /// inventory preview.
        /// </summary>
        private string _currentActiveView = "Reports";

        public InventairePage()
        {
            InitializeComponent();
            // Raised before any loading call so the dashboard methods queued below do real work.
            _isInitialized = true;
            SetupNavigation();
            
            // Load Dashboard asynchronously on dispatcher queue to allow visuals to pop immediately
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(LoadDashboard));

            // The license limit caps the default ranges. With a limit of 3 days the sales and
            // flows pickers start 3 days back instead of 7. An unlimited value (int.MaxValue)
            // leaves the default of 7 days.
            int maxDays = BelviTec.Licensing.LicensingService.Instance.MaxReportRangeDays;
            if (SalesStartDate != null) SalesStartDate.SelectedDate = DateTime.Now.AddDays(-Math.Min(7, maxDays));
            if (SalesEndDate != null) SalesEndDate.SelectedDate = DateTime.Now;
            if (FlowsStartDate != null) FlowsStartDate.SelectedDate = DateTime.Now.AddDays(-Math.Min(7, maxDays));
            if (FlowsEndDate != null) FlowsEndDate.SelectedDate = DateTime.Now;

            // S'abonner aux mises à jour real-time du journal des ventes
            SalesRepository.Instance.SaleRecorded += OnSaleEvent;
            SalesRepository.Instance.SaleCancelled += OnSaleEvent;
            // SalesRepository.Instance keeps a reference to this page through the two
            // subscriptions above. The Unloaded handler removes them so the page stops reloading
            // once it leaves the visual tree.
            this.Unloaded += InventairePage_Unloaded;

            // The statistics range defaults to 30 days back, reduced to the license limit when
            // that is smaller.
            if(StatsStartDate != null) StatsStartDate.SelectedDate = DateTime.Now.AddDays(-Math.Min(30, maxDays));
            if(StatsEndDate != null) StatsEndDate.SelectedDate = DateTime.Now;

            // With no signed-in user the agent name and role keep whatever the XAML set.
            if (MainWindow.CurrentUser != null)
            {
                if (TxtAgentName != null) TxtAgentName.Text = MainWindow.CurrentUser.FullName;
                if (TxtAgentRole != null) TxtAgentRole.Text = MainWindow.CurrentUser.Role;
            }
        }

        /// <summary>
        /// One handler serves both recording and cancelling a sale. The dashboard feed always
        /// reloads, but the sales, invoice and statistics views reload only when they are currently
        /// visible. The flows journal is not refreshed here.
        /// </summary>
        private void OnSaleEvent(object sender, SaleReceipt e)
        {
            // BeginInvoke queues the refresh on the page's dispatcher and returns at once. The UI
            // work therefore runs on the dispatcher thread whichever thread raised the repository
            // event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadDashboard();
                if (ViewSales != null && ViewSales.Visibility == Visibility.Visible) LoadSalesJournal();
                if (ViewInvoices != null && ViewInvoices.Visibility == Visibility.Visible) LoadInvoices();
                if (ViewStats != null && ViewStats.Visibility == Visibility.Visible) LoadStatistics();
            }));
        }

        private void InventairePage_Unloaded(object sender, RoutedEventArgs e)
        {
            SalesRepository.Instance.SaleRecorded -= OnSaleEvent;
            SalesRepository.Instance.SaleCancelled -= OnSaleEvent;
        }

        /// <summary>
        /// Quotes a CSV field when it holds the semicolon separator used by the exports below, a
        /// comma, a double quote or a line break. Inner quotes are doubled: the value Ab"c;d
        /// becomes "Ab""c;d". Null becomes an empty field, and other values pass through unchanged.
        /// </summary>
        private static string CsvEscape(string value)
        {
            var safe = value ?? string.Empty;
            if (safe.Contains(';') || safe.Contains(',') || safe.Contains('"') || safe.Contains('\n') || safe.Contains('\r'))
            {
                return "\"" + safe.Replace("\"", "\"\"") + "\"";
            }

            return safe;
        }

        /// <summary>
        /// Runs once from the constructor. Every tab first switches the view; all but Reports then
        /// reload that view's data, so checking a tab again re-queries the repositories.
        /// </summary>
        private void SetupNavigation()
        {
            if (TabReports != null) TabReports.Checked += (s, e) => SwitchView("Reports");
            if (TabStats != null) TabStats.Checked += (s, e) => { SwitchView("Stats"); LoadStatistics(); };
            if (TabSales != null) TabSales.Checked += (s, e) => { SwitchView("Sales"); LoadSalesJournal(); };
            if (TabFlows != null) TabFlows.Checked += (s, e) => { SwitchView("Flows"); LoadFlowsJournal(); };
            if (TabInvoices != null) TabInvoices.Checked += (s, e) => { SwitchView("Invoices"); LoadInvoices(); };
        }

        /// <summary>
        /// Exactly one view is shown for a known name. Each filter container (invoice search, sales
        /// filter, flows filter) appears only with its own view. An unknown name collapses all five
        /// views and sets the header title to "Inventaire".
        /// </summary>
        private void SwitchView(string viewName)
        {
            _currentActiveView = viewName;
            if (ViewReports != null) ViewReports.Visibility = viewName == "Reports" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewStats != null) ViewStats.Visibility = viewName == "Stats" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewSales != null) ViewSales.Visibility = viewName == "Sales" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewFlows != null) ViewFlows.Visibility = viewName == "Flows" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewInvoices != null) ViewInvoices.Visibility = viewName == "Invoices" ? Visibility.Visible : Visibility.Collapsed;

            if (ContainerInvoiceSearch != null)
                ContainerInvoiceSearch.Visibility = viewName == "Invoices" ? Visibility.Visible : Visibility.Collapsed;
            if (ContainerSalesFilter != null)
                ContainerSalesFilter.Visibility = viewName == "Sales" ? Visibility.Visible : Visibility.Collapsed;
            if (ContainerFlowsFilter != null)
                ContainerFlowsFilter.Visibility = viewName == "Flows" ? Visibility.Visible : Visibility.Collapsed;

            if (TxtHeaderTitle != null)
            {
                TxtHeaderTitle.Text = viewName switch
                {
                    "Reports" => "Rapports d'inventaire",
                    "Stats" => "Analyse des ventes",
                    "Sales" => "Journal des Ventes",
                    "Flows" => "Mouvements de Stock",
                    "Invoices" => "Gestion des Factures",
                    _ => "Inventaire"
                };
            }
        }

        /// <summary>
        /// Compares local calendar dates: a time today gives "Aujourd'hui · 14:05", one yesterday
        /// gives "Hier · 14:05", and anything else, future days included, gives the full dd/MM/yyyy
        /// date before the time.
        /// </summary>
        private string FormatRelativeTime(DateTime dt)
        {
            var now = DateTime.Now;
            if (dt.Date == now.Date) return $"Aujourd'hui · {dt:HH:mm}";
            if (dt.Date == now.Date.AddDays(-1)) return $"Hier · {dt:HH:mm}";
            return $"{dt:dd/MM/yyyy} · {dt:HH:mm}";
        }

        /// <summary>
        /// Rebuilds the activity feed from the newest stock flows, resolves article titles by UGS,
        /// styles each row by flow type and then applies the current filters. It also refreshes the
        /// avatar initials. The constructor, OnSaleEvent and the refresh button call it.
        /// </summary>
        private void LoadDashboard()
        {
            if (!_isInitialized) return;

            // Any exception in this block, including one from the repositories, is swallowed, and
            // the feed keeps its previous contents.
            try
            {
                // A null article list is treated as empty, so every row falls back to its UGS or
                // to "Article".
                var articles = InventoryRepository.Instance.GetArticles() ?? Array.Empty<ArticleItem>();
                // Articles without a UGS are left out of the map. A duplicate UGS makes
                // ToDictionary throw, which ends the whole refresh through the swallowing catch.
                var articleMap = articles
                    .Where(a => !string.IsNullOrEmpty(a.Ugs))
                    .ToDictionary(a => a.Ugs, a => a.Title ?? a.Ugs);

                // Only the 300 newest flows by UTC creation time reach the feed, so the period
                // filters can never look further back than those rows.
                var flows = (InventoryRepository.Instance.GetAllFlows() ?? new List<InventoryFlowEntry>())
                    .OrderByDescending(f => f.CreatedAtUtc)
                    .Take(300)
                    .ToList();

                _allActivities = flows.Select(f =>
                {
                    // The name comes from the article title when the UGS is known, otherwise from
                    // the raw UGS, otherwise from "Article" when the flow has no UGS.
                    string name = (f.ArticleUgs != null && articleMap.TryGetValue(f.ArticleUgs, out var t)) ? t : (f.ArticleUgs ?? "Article");
                    string icon; Brush iconBg, iconFg, badgeBg, badgeFg, deltaBg, deltaFg; string desc;
                    // Flow types are matched case-sensitively. Any type other than the four
                    // listed, including corrections, takes the default styling and the "Ajustement
                    // manuel" description.
                    switch (f.Type)
                    {
                        case "Stockage": icon = "\uE8B0"; iconBg = BrushStockageBg; iconFg = BrushStockageFg; badgeBg = BrushStockageBg; badgeFg = BrushStockageFg; deltaBg = BrushDeltaGreenBg; deltaFg = BrushDeltaGreen; desc = "Entrée initiale"; break;
                        case "Restockage": icon = "\uE896"; iconBg = BrushRestockBg; iconFg = BrushRestockFg; badgeBg = BrushRestockBg; badgeFg = BrushRestockFg; deltaBg = BrushDeltaGreenBg; deltaFg = BrushDeltaGreen; desc = "Réapprovisionnement"; break;
                        case "Vente": icon = "\uE8A5"; iconBg = BrushVenteBg; iconFg = BrushVenteFg; badgeBg = BrushVenteBg; badgeFg = BrushVenteBadgeFg; deltaBg = BrushDeltaRedBg; deltaFg = BrushDeltaRed; desc = "Vente au comptoir"; break;
                        case "Perte": icon = "\uE814"; iconBg = BrushPerteBg; iconFg = BrushPerteFg; badgeBg = BrushPerteBg; badgeFg = BrushPerteBadgeFg; deltaBg = BrushDeltaRedBg; deltaFg = BrushDeltaRed; desc = "Avarie / Démarque"; break;
                        // In the fallback branch the delta colour follows the sign: a delta of -3
                        // is red, while 0 and positive values are green.
                        default: icon = "\uE70F"; iconBg = BrushCorrBg; iconFg = BrushCorrFg; badgeBg = BrushCorrBg; badgeFg = BrushCorrBadgeFg; deltaBg = (f.Delta < 0) ? BrushDeltaRedBg : BrushDeltaGreenBg; deltaFg = (f.Delta >= 0) ? BrushDeltaGreen : BrushDeltaRed; desc = "Ajustement manuel"; break;
                    }
                    // Flows are stored in UTC; the local time drives both the relative label and
                    // the period filter in ApplyActivityFilters.
                    var ct = f.CreatedAtUtc.ToLocalTime();
                    // OperationType is upper-cased so the type filter can compare it with the
                    // combo label. The quantity label is plural only above 1 ("0 unité", "2
                    // unités"). The delta label adds "+" for zero and above, so 0 shows as "+0"
                    // and -2 as "-2".
                    return new ActivityUiItem { Icon = icon, IconBg = iconBg, IconColor = iconFg, ArticleName = name, ArticleUgs = f.ArticleUgs ?? "", OperationType = (f.Type ?? "").ToUpper(), OperationDescription = desc, OperationBadgeBg = badgeBg, OperationBadgeFg = badgeFg, TimeLabel = FormatRelativeTime(ct), CreatedAt = ct, QuantityAfter = f.QuantityAfter, QuantityAfterLabel = $"{f.QuantityAfter} unité{(f.QuantityAfter > 1 ? "s" : "")}", DeltaLabel = $"{(f.Delta >= 0 ? "+" : "")}{f.Delta}", DeltaBrush = deltaFg, DeltaBgBrush = deltaBg };
                }).ToList();

                // Re-filtering here keeps the user's current search, type and period choices after
                // each reload.
                ApplyActivityFilters();

                // A blank name keeps "AD". A single word gives its first two letters upper-cased
                // ("alpha" → "AL"). Two or more words give the first letters of the first two
                // words ("alpha beta gamma" → "AB").
                if (MainWindow.CurrentUser != null && TxtAgentAvatarInitials != null)
                {
                    string full = MainWindow.CurrentUser.FullName;
                    string initials = "AD";
                    if (!string.IsNullOrWhiteSpace(full))
                    {
                        string[] parts = full.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 1) initials = parts[0].Substring(0, Math.Min(2, parts[0].Length)).ToUpper();
                        else if (parts.Length >= 2) initials = (parts[0][0].ToString() + parts[1][0]).ToUpper();
                    }
                    TxtAgentAvatarInitials.Text = initials;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Filters `_allActivities` by three controls and rebinds the list. The search text matches
        /// article name or UGS without regard to case. A missing selection counts as "all". Labels
        /// the code does not recognise apply no filter.
        /// </summary>
        private void ApplyActivityFilters()
        {
            if (!_isInitialized || _allActivities == null) return;
            // The search text is trimmed and lower-cased once, and each candidate is lower-cased
            // before the Contains test.
            string search = TxtActivitySearch?.Text?.Trim().ToLower() ?? "";
            string selType = (CmbActivityType?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toutes activités";
            string selPeriod = (CmbActivityPeriod?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toute période";

            var filtered = _allActivities.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                filtered = filtered.Where(a => (a.ArticleName != null && a.ArticleName.ToLower().Contains(search)) || (a.ArticleUgs != null && a.ArticleUgs.ToLower().Contains(search)));

            // The type label is upper-cased to match OperationType. "Ajustement" is the exception
            // and maps to "CORRECTION", so it matches only flows whose stored type upper-cases to
            // that word.
            if (selType != "Toutes activités")
            {
                string targetType = selType.ToUpper();
                if (selType == "Ajustement") targetType = "CORRECTION";
                filtered = filtered.Where(a => a.OperationType == targetType);
            }

            // "Aujourd'hui" compares calendar dates. The 7- and 30-day options are rolling windows
            // measured back from the current time, not from midnight.
            var now = DateTime.Now;
            if (selPeriod == "Aujourd'hui")
                filtered = filtered.Where(a => a.CreatedAt.Date == now.Date);
            else if (selPeriod == "7 derniers jours")
                filtered = filtered.Where(a => a.CreatedAt >= now.AddDays(-7));
            else if (selPeriod == "30 derniers jours")
                filtered = filtered.Where(a => a.CreatedAt >= now.AddDays(-30));

            // ToList runs the deferred query once, so the count badge, the empty state and the
            // list all see the same rows.
            _filteredActivities = filtered.ToList();

            if (TxtActivitiesCountBadge != null) TxtActivitiesCountBadge.Text = $"{_filteredActivities.Count} opération{(_filteredActivities.Count > 1 ? "s" : "")}";
            if (ActivityEmptyState != null) ActivityEmptyState.Visibility = _filteredActivities.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            UpdateActivitiesPagination();
        }

        /// <summary>
        /// Binds the whole filtered list to RecentActivityList without slicing it into pages.
        /// </summary>
        private void UpdateActivitiesPagination()
        {
            if (!_isInitialized || _filteredActivities == null) return;
            if (RecentActivityList != null) RecentActivityList.ItemsSource = _filteredActivities;
        }

        private void ActivitiesPrev_Click(object sender, RoutedEventArgs e)
        {
        }
        private void ActivitiesNext_Click(object sender, RoutedEventArgs e)
        {
        }
        private void ActivitiesPage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void TxtActivitySearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyActivityFilters();
        private void CmbActivityFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyActivityFilters();
        private void RefreshActivities_Click(object sender, RoutedEventArgs e) => LoadDashboard();

        #region Date Limits & Validation
        /// <summary>
        /// Keeps a picker pair within the license's day limit. When the span is too long, the start
        /// picker is moved to the end date minus the limit, a warning is shown and the method
        /// returns false. Callers ignore the result and re-read the pickers, so they continue with
        /// the clamped range.
        /// </summary>
        private bool ValidateAndEnforceDateLimits(DatePicker startPicker, DatePicker endPicker, string sectionName)
        {
            int maxDays = BelviTec.Licensing.LicensingService.Instance.MaxReportRangeDays;

            // Si la limite est illimitée (int.MaxValue), aucun ajustement n'est requis
            if (maxDays == int.MaxValue) return true;

            // An empty start picker counts as the limit back from now, and an empty end picker
            // counts as now.
            DateTime start = startPicker.SelectedDate ?? DateTime.Now.AddDays(-maxDays);
            DateTime end = endPicker.SelectedDate ?? DateTime.Now;

            double diffDays = (end - start).TotalDays;

            // The check is strict, so a span of exactly the limit passes. With a 7-day limit and a
            // 19-day span, the start moves to 7 days before the end.
            if (diffDays > maxDays)
            {
                startPicker.SelectedDate = end.AddDays(-maxDays);
                ModernMessageBoxHelper.Show(
                    $"Sans licence active valide, la consultation de l'historique et des rapports est limitée à {maxDays} jours maximum en mode démonstration.\n\n" +
                    $"La date de début a été automatiquement ramenée à {maxDays} jours avant la date de fin. Veuillez activer votre licence pour un accès illimité.",
                    "Licence Requise — " + sectionName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            return true;
        }
        #endregion

        #region Statistics & Analytics

        /// <summary>
        /// The early return tests only BtnFilterToday; when it exists, the other three buttons are
        /// used without null checks. Every button is reset to a transparent background, grey text
        /// and medium weight, and the custom date panel is dimmed to 0.4.
        /// </summary>
        private void ResetFilterButtons()
        {
            if (BtnFilterToday == null) return;
            BtnFilterToday.Background = new SolidColorBrush(Colors.Transparent);
            BtnFilterToday.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            BtnFilterToday.FontWeight = FontWeights.Medium;

            BtnFilterWeek.Background = new SolidColorBrush(Colors.Transparent);
            BtnFilterWeek.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            BtnFilterWeek.FontWeight = FontWeights.Medium;

            BtnFilterMonth.Background = new SolidColorBrush(Colors.Transparent);
            BtnFilterMonth.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            BtnFilterMonth.FontWeight = FontWeights.Medium;

            BtnFilterCustom.Background = new SolidColorBrush(Colors.Transparent);
            BtnFilterCustom.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            BtnFilterCustom.FontWeight = FontWeights.Medium;

            if (CustomDatePanel != null)
            {
                CustomDatePanel.Opacity = 0.4;
            }
        }

        /// <summary>
        /// Resets all four buttons first so exactly one appears active. The custom date panel is
        /// shown at full opacity only for the custom button.
        /// </summary>
        private void SetActiveFilter(Button btn, bool showCustom = false)
        {
            ResetFilterButtons();
            btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4F46E5")); // Primary Indigo
            btn.Foreground = new SolidColorBrush(Colors.White);
            btn.FontWeight = FontWeights.SemiBold;

            if (CustomDatePanel != null)
            {
                CustomDatePanel.Opacity = showCustom ? 1.0 : 0.4;
            }
        }

        /// <summary>
        /// Both pickers are set to today, and LoadStatistics then widens the end to the last tick
        /// of that day.
        /// </summary>
        private void BtnFilterToday_Click(object sender, RoutedEventArgs e)
        {
            SetActiveFilter(BtnFilterToday, false);
            StatsStartDate.SelectedDate = DateTime.Today;
            StatsEndDate.SelectedDate = DateTime.Today;
            LoadStatistics();
        }

        private void BtnFilterWeek_Click(object sender, RoutedEventArgs e)
        {
            SetActiveFilter(BtnFilterWeek, false);
            DateTime now = DateTime.Today;
            int dayOfWeek = (int)now.DayOfWeek; // 0 = Sunday, 1 = Monday...
            // Find Monday of this week (BelviTec week starts on Monday)
            int diff = (7 + (dayOfWeek - 1)) % 7;
            // diff is the number of days since Monday: Sunday (0) gives (7 − 1) % 7 = 6, Wednesday
            // (3) gives 2 and Monday gives 0.
            DateTime startOfWeek = now.AddDays(-1 * diff).Date;
            StatsStartDate.SelectedDate = startOfWeek;
            StatsEndDate.SelectedDate = now;
            LoadStatistics();
        }

        private void BtnFilterMonth_Click(object sender, RoutedEventArgs e)
        {
            SetActiveFilter(BtnFilterMonth, false);
            DateTime now = DateTime.Today;
            // The range runs from the first of the current month to today.
            DateTime startOfMonth = new DateTime(now.Year, now.Month, 1);
            StatsStartDate.SelectedDate = startOfMonth;
            StatsEndDate.SelectedDate = now;
            LoadStatistics();
        }

        /// <summary>
        /// Only highlights the custom button and enables the date panel; statistics reload when the
        /// refresh button is clicked.
        /// </summary>
        private void BtnFilterCustom_Click(object sender, RoutedEventArgs e)
        {
            SetActiveFilter(BtnFilterCustom, true);
        }

        /// <summary>
        /// Loads the statistics view for the picker range. It fills the product list, the top three
        /// employees and the sales, revenue and profit totals, with trends against the previous
        /// period of equal length. It also computes chart points. Any exception is reported by
        /// notification.
        /// </summary>
        private void LoadStatistics()
        {
            try
            {
                // Runs first so that the start value read next already reflects any clamp to the
                // license limit.
                ValidateAndEnforceDateLimits(StatsStartDate, StatsEndDate, "Statistiques");
                // The start is taken at midnight and the end at the last tick of its day, making
                // both days inclusive.
                DateTime start = (StatsStartDate.SelectedDate ?? DateTime.Now.AddDays(-30)).Date;
                DateTime end = (StatsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);

                // Top produits
                _allProductPerf = SalesRepository.Instance.GetProductPerformance(start, end).ToList();
                _productsCurrentPage = 1; // Reset page on load
                UpdateProductsPagination();

                // Top employes
                var employees = SalesRepository.Instance.GetEmployeePerformance(start, end).Take(3).ToList();

                // Metrics Dashboard
                var dailyPerf = SalesRepository.Instance.GetDailyPerformance(start, end);

                // The previous period has the same number of days and ends just before the current
                // start. For a range from the 10th to the 16th, daysDiff is 7 and the comparison
                // covers the 3rd at midnight through the end of the 9th.
                int daysDiff = Math.Max(1, (end.Date - start.Date).Days + 1);
                DateTime prevStart = start.Date.AddDays(-daysDiff);
                DateTime prevEnd = start.Date.AddTicks(-1);

                var dailyPerfPrev = SalesRepository.Instance.GetDailyPerformance(prevStart, prevEnd);

                // Cancelled receipts are left out of the counts and revenue. Profit, however, is
                // summed from the daily performance figures.
                var currSales = SalesRepository.Instance.GetSalesByDateRange(start, end).Where(s => !s.IsCancelled).ToList();
                var prevSales = SalesRepository.Instance.GetSalesByDateRange(prevStart, prevEnd).Where(s => !s.IsCancelled).ToList();

                int totalCountCurr = currSales.Count;
                decimal totalRevCurr = currSales.Sum(s => s.TotalAmount);
                decimal totalProfCurr = dailyPerf.Sum(d => d.Profit);

                int totalCountPrev = prevSales.Count;
                decimal totalRevPrev = prevSales.Sum(s => s.TotalAmount);
                decimal totalProfPrev = dailyPerfPrev.Sum(d => d.Profit);

                // The integer sales counts convert implicitly to decimal for the shared trend
                // routine.
                UpdateTrendText(TxtTrendSales, totalCountCurr, totalCountPrev);
                UpdateTrendText(TxtTrendRevenue, totalRevCurr, totalRevPrev);
                UpdateTrendText(TxtTrendProfit, totalProfCurr, totalProfPrev);

                TxtStatsTotalSalesCount.Text = totalCountCurr.ToString();
                // N0 drops decimals and groups thousands per the current culture. The currency
                // symbol goes before or after the amount depending on the settings.
                TxtStatsTotalRevenue.Text = SettingsService.Current.CurrencySymbolAfter ? $"{totalRevCurr:N0} {SettingsService.Current.CurrencySymbol}" : $"{SettingsService.Current.CurrencySymbol} {totalRevCurr:N0}";
                TxtStatsTotalProfit.Text = SettingsService.Current.CurrencySymbolAfter ? $"{totalProfCurr:N0} {SettingsService.Current.CurrencySymbol}" : $"{SettingsService.Current.CurrencySymbol} {totalProfCurr:N0}";

                // The best seller is the first entry GetEmployeePerformance returned, so this
                // relies on that method's order; with no employees it shows "-" and "0 ventes".
                var bestSeller = employees.FirstOrDefault();
                if (bestSeller != null)
                {
                    TxtStatsBestSeller.Text = bestSeller.Name;
                    TxtStatsBestSellerCount.Text = $"{bestSeller.SalesCount} ventes";
                }
                else
                {
                    TxtStatsBestSeller.Text = "-";
                    TxtStatsBestSellerCount.Text = "0 ventes";
                }

                // Format ranks, ratings styling, and compute CA%
                for (int i = 0; i < employees.Count; i++)
                {
                    // Ranks are two-digit strings ("01", "02", "03"), and only the first entry is
                    // flagged as best.
                    employees[i].RankStr = (i + 1).ToString("D2");
                    employees[i].IsBest = (i == 0);

                    if (i == 0)
                    {
                        employees[i].RankColor = "#EA580C";
                        employees[i].AvatarBg = "#172033";
                    }
                    else if (i == 1)
                    {
                        employees[i].RankColor = "#64748B";
                        employees[i].AvatarBg = "#4F46E5";
                    }
                    else
                    {
                        employees[i].RankColor = "#EA580C";
                        employees[i].AvatarBg = "#9333EA";
                    }

                    // Initials are the first letter of each space-separated word, upper-cased and
                    // cut to two characters ("ab cd ef" → "AC"). A name with no letters gives an
                    // empty string.
                    employees[i].Initials = string.Join("", employees[i].Name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s[0])).ToUpper();
                    if (employees[i].Initials.Length > 2) employees[i].Initials = employees[i].Initials.Substring(0, 2);

                    employees[i].TotalRevenueStr = $"{employees[i].TotalRevenue:N0} FCFA";
                    // Each employee's share of current revenue: 250,000 out of 1,000,000 gives 25
                    // and shows as "25% du CA". Zero total revenue gives 0% instead of dividing by
                    // zero.
                    double pct = totalRevCurr > 0 ? (double)(employees[i].TotalRevenue / totalRevCurr) * 100 : 0;
                    employees[i].PercentageStr = $"{pct:0}% du CA";
                }

                ListEmployeePerformance.ItemsSource = employees;
                
                // Mettre à jour les totaux footer du bloc 5
                TxtTotalEmployees.Text = $"Total employés actifs : {employees.Count}";
                TxtSummarySales.Text = $"Total ventes : {totalCountCurr}";
                TxtSummaryCA.Text = $"Total CA : {totalRevCurr:N0} FCFA";

                // Building the Daily Sales Performance Chart grouped by time range
                var chartList = new List<ChartPointData>();
                // The highest single-day revenue serves as the chart scale. When there are no
                // days, or every day is zero, it becomes 1 to avoid dividing by zero.
                decimal maxRawRev = dailyPerf.Any() ? dailyPerf.Max(d => d.Revenue) : 0;
                if (maxRawRev == 0) maxRawRev = 1.0m;

                // Dynamic grouping factor based on selected period length
                int groupingDays = 1; // Default: one point per day
                // Periods longer than 15 days are bucketed. For 31 days, groupingDays is ceil(31 /
                // 15) = 3, which gives buckets starting at days 0, 3, …, 30; the last bucket holds
                // a single day.
                if (dailyPerf.Count > 15)
                {
                    groupingDays = (int)Math.Ceiling(dailyPerf.Count / 15.0); // Cap displayed bars at 15 points for better readability
                }

                // Stepping by groupingDays and taking that many entries from i puts each day in
                // exactly one bucket.
                for (int i = 0; i < dailyPerf.Count; i += groupingDays)
                {
                    var chunk = dailyPerf.Skip(i).Take(groupingDays).ToList();
                    decimal bucketRev = chunk.Sum(c => c.Revenue);
                    decimal bucketAvg = bucketRev / chunk.Count;

                    string labelStr;
                    if (groupingDays <= 1)
                    {
                        labelStr = chunk.First().Date.ToString("dd/MM");
                    }
                    else
                    {
                        labelStr = $"{chunk.First().Date:dd/MM}-{chunk.Last().Date:dd/MM}";
                    }

                    // Height is the bucket revenue divided by (peak day × bucket size), scaled to
                    // 110. With a peak of 100 and three days totalling 150, the height is 150 /
                    // 300 × 110 = 55. A short last bucket is still divided by the full bucket
                    // size.
                    chartList.Add(new ChartPointData 
                    { 
                        HeightValue = (double)(bucketRev / (maxRawRev * groupingDays)) * 110.0, 
                        Label = labelStr,
                        ToolTipText = $"{labelStr}\\nCA: {bucketRev:N0} FCFA"
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading, including one from a repository, is shown with the
                // exception message and the view keeps its previous values.
                ModernNotificationWindow.Show("Erreur lors du chargement des statistiques : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        /// <summary>
        /// Writes a percentage change against the previous period and colours it grey, green or
        /// red.
        /// </summary>
        private void UpdateTrendText(TextBlock block, decimal current, decimal prev)
        {
            // With no positive previous value, a ratio is not computed: both values at or below
            // zero give a grey "0%", and any positive current value gives a green "+100%".
            if (prev <= 0)
            {
                if (current <= 0)
                {
                    block.Text = $"0% vs période précédente";
                    block.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                }
                else
                {
                    block.Text = $"↑ +100% vs période précédente";
                    block.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                }
                return;
            }

            // For example, a previous value of 200 and a current value of 260 give +30.0%. Equal
            // values give "↑ 0.0%" in green.
            decimal percentChange = ((current - prev) / prev) * 100;
            if (percentChange >= 0)
            {
                // Rises above 999% are capped in the text as ">999%"; falls are shown with a down
                // arrow and their absolute value.
                string trendStr = percentChange > 999 ? ">999%" : $"{percentChange:0.0}%";
                block.Text = $"↑ {trendStr} vs période précédente";
                block.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            }
            else
            {
                block.Text = $"↓ {Math.Abs(percentChange):0.0}% vs période précédente";
                block.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            }
        }

        private void RefreshStats_Click(object sender, RoutedEventArgs e)
        {
            LoadStatistics();
        }

        /// <summary>
        /// Exports the full product and employee performance lists, not just the top three
        /// employees, for the statistics picker range. Both days are inclusive.
        /// </summary>
        private void ExportStatsPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTime start = (StatsStartDate.SelectedDate ?? DateTime.Now.AddDays(-30)).Date;
                DateTime end = (StatsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);


                var dialog = new SaveFileDialog
                {
                    Filter = "Fichier PDF (*.pdf)|*.pdf",
                    FileName = $"Rapport_Performance_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
                };

                // The repositories are queried only after the save dialog is confirmed; cancelling
                // does nothing.
                if (dialog.ShowDialog() == true)
                {
                    var products = SalesRepository.Instance.GetProductPerformance(start, end);
                    var employees = SalesRepository.Instance.GetEmployeePerformance(start, end);

                    BelviTec.Reports.ReportService.GeneratePerformanceReport(dialog.FileName, start, end, products, employees);

                    ModernNotificationWindow.Show("Rapport généré avec succès !", "Export terminé", NotificationType.Success);
                    // UseShellExecute opens the new PDF with the system's default program for the
                    // extension.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Échec de l'exportation : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }
        #endregion

        #region Sales Journal

        /// <summary>
        /// Reloads the sales journal for the picker range after clamping it to the license limit.
        /// Cancelled receipts stay in the list, marked as cancelled, but are excluded from the
        /// period total.
        /// </summary>
        private void LoadSalesJournal()
        {
            ValidateAndEnforceDateLimits(SalesStartDate, SalesEndDate, "Journal des Ventes");
            // With both days inclusive, a start of the 1st and an end of the 3rd query from
            // midnight on the 1st to the last tick of the 3rd.
            DateTime start = (SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
            DateTime end = (SalesEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);

            var sales = SalesRepository.Instance.GetSalesByDateRange(start, end);
            // ItemsCount is the sum of line quantities, not the number of lines, and is 0 when
            // Items is null or empty. Blank sellers show "N/A" and blank payment methods show
            // "Espèces".
            _allSales = sales.Select(s => new SalesJournalItem
            {
                Date = s.Date,
                ReceiptNumber = s.ReceiptNumber,
                ItemsCount = s.Items != null ? (s.Items.Count > 0 ? s.Items.Sum(i => i.Quantity) : 0) : 0,
                Total = s.TotalAmount,
                CreatedByUserName = string.IsNullOrWhiteSpace(s.CreatedByUserName) ? "N/A" : s.CreatedByUserName,
                PaymentMethod = string.IsNullOrWhiteSpace(s.PaymentMethod) ? "Espèces" : s.PaymentMethod,
                IsCancelled = s.IsCancelled,
                OriginalReceipt = s
            }).OrderByDescending(s => s.Date).ToList();

            // A reload always returns to page 1, since the old page may no longer exist in the new
            // list.
            _salesCurrentPage = 1;
            UpdateSalesGrid();

            // Afficher la somme
            decimal totalSum = _allSales.Where(i => !i.IsCancelled).Sum(i => i.Total);
            // The total uses the same currency placement rule as the statistics cards.
            TxtTotalSalesPeriod.Text = BelviTec.Helpers.SettingsService.Current.CurrencySymbolAfter ? $"{totalSum:N0} {BelviTec.Helpers.SettingsService.Current.CurrencySymbol}" : $"{BelviTec.Helpers.SettingsService.Current.CurrencySymbol} {totalSum:N0}";

            // Plays the PulseAnim storyboard from the TextBlock's own resources when it is defined
            // there; a missing key leaves the total static.
            var pulse = TxtTotalSalesPeriod.Resources["PulseAnim"] as System.Windows.Media.Animation.Storyboard;
            if (pulse != null) pulse.Begin(TxtTotalSalesPeriod);
        }

        /// <summary>
        /// Shows one page of `_allSales` and updates the range text, page buttons, prev/next state
        /// and empty state. With 23 rows on page 3, it skips 20, shows 3 and reads "Affichage 21-23
        /// sur 23 entrées".
        /// </summary>
        private void UpdateSalesGrid()
        {
            var paginated = _allSales.Skip((_salesCurrentPage - 1) * PageSize).Take(PageSize).ToList();
            if (SalesJournalList != null)
                SalesJournalList.ItemsSource = paginated;

            // totalPages is at least 1, so an empty journal reads "Affichage 0-0 sur 0 entrées"
            // with both arrows disabled.
            int totalPages = (int)Math.Ceiling(_allSales.Count / (double)PageSize);
            totalPages = Math.Max(1, totalPages);

            int startIdx = _allSales.Count == 0 ? 0 : (_salesCurrentPage - 1) * PageSize + 1;
            int endIdx = Math.Min(_salesCurrentPage * PageSize, _allSales.Count);
            if (TxtSalesPaginationInfo != null)
                TxtSalesPaginationInfo.Text = $"Affichage {startIdx}-{endIdx} sur {_allSales.Count} entrées";

            if (SalesPageNumbers != null)
                UpdatePageNumbers(SalesPageNumbers, totalPages, _salesCurrentPage);

            if (SalesBtnPrev != null) SalesBtnPrev.IsEnabled = (_salesCurrentPage > 1);
            if (SalesBtnNext != null) SalesBtnNext.IsEnabled = (_salesCurrentPage < totalPages);
            if (SalesEmptyState != null) SalesEmptyState.Visibility = _allSales.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SalesPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_salesCurrentPage > 1)
            {
                _salesCurrentPage--;
                UpdateSalesGrid();
            }
        }

        /// <summary>
        /// Without the floor of 1 used in UpdateSalesGrid, an empty list gives 0 pages, and the
        /// click leaves page 1 as it is.
        /// </summary>
        private void SalesNext_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (int)Math.Ceiling(_allSales.Count / (double)PageSize);
            if (_salesCurrentPage < totalPages)
            {
                _salesCurrentPage++;
                UpdateSalesGrid();
            }
        }

        /// <summary>
        /// Each page button's DataContext is the PaginationNum built by UpdatePageNumbers, and its
        /// Number becomes the current page.
        /// </summary>
        private void SalesPage_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.DataContext is PaginationNum pageNum)
            {
                _salesCurrentPage = pageNum.Number;
                UpdateSalesGrid();
            }
        }

        #endregion

        #region Flows Journal

        /// <summary>
        /// Lists stock movements in the picker range, leaving out sales ("Vente") and zero-delta
        /// entries. Creation times are compared in local time against the inclusive day bounds, and
        /// the type chosen in CmbFlowType is then applied.
        /// </summary>
        private void LoadFlowsJournal()
        {
            ValidateAndEnforceDateLimits(FlowsStartDate, FlowsEndDate, "Mouvements de Stock");
            DateTime start = (FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
            DateTime end = (FlowsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);

            // Non-sale flows with a non-zero delta and a local creation time inside the day bounds
            // are kept.
            var flows = InventoryRepository.Instance.GetAllFlows()
                .Where(f => f.Type != "Vente" && f.Delta != 0 && f.CreatedAtUtc.ToLocalTime() >= start && f.CreatedAtUtc.ToLocalTime() <= end)
                .ToList();

            // Filter by Type
            var selItem = CmbFlowType.SelectedItem as ComboBoxItem;
            string fType = selItem?.Content?.ToString();
            // "Tous" or no selection keeps every type. "Perte / Avarie" maps to the stored type
            // "Perte", and any other label must equal the stored type exactly.
            if (!string.IsNullOrEmpty(fType) && fType != "Tous")
            {
                string mappedType = fType;
                if (fType == "Perte / Avarie") mappedType = "Perte";
                flows = flows.Where(f => f.Type == mappedType).ToList();
            }

            var articles = InventoryRepository.Instance.GetArticles() ?? Array.Empty<ArticleItem>();
            var articleMap = articles.Where(a => !string.IsNullOrEmpty(a.Ugs))
                                     .ToDictionary(a => a.Ugs, a => a.Title ?? a.Ugs);

            // Known articles display as "Title (UGS)". Zero deltas were removed above, so the
            // colour split by sign covers every row.
            _allFlows = flows.OrderByDescending(f => f.CreatedAtUtc).Select(f => new FlowJournalItem
            {
                DateLabel = f.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                ArticleName = (f.ArticleUgs != null && articleMap.TryGetValue(f.ArticleUgs, out var title)) ? $"{title} ({f.ArticleUgs})" : (f.ArticleUgs ?? "Article"),
                Type = f.Type,
                DeltaLabel = f.Delta > 0 ? $"+{f.Delta}" : f.Delta.ToString(),
                DeltaBrush = f.Delta > 0 ? new SolidColorBrush(Color.FromRgb(0, 191, 99)) : new SolidColorBrush(Color.FromRgb(255, 75, 85))
            }).ToList();

            _flowsCurrentPage = 1;
            UpdateFlowsGrid();
        }

        /// <summary>
        /// Uses the same paging arithmetic as UpdateSalesGrid, but without null checks or an
        /// empty-state panel.
        /// </summary>
        private void UpdateFlowsGrid()
        {
            var paginated = _allFlows.Skip((_flowsCurrentPage - 1) * PageSize).Take(PageSize).ToList();
            FlowsJournalGrid.ItemsSource = paginated;

            int totalPages = (int)Math.Ceiling(_allFlows.Count / (double)PageSize);
            totalPages = Math.Max(1, totalPages);

            int startIdx = _allFlows.Count == 0 ? 0 : (_flowsCurrentPage - 1) * PageSize + 1;
            int endIdx = Math.Min(_flowsCurrentPage * PageSize, _allFlows.Count);
            TxtFlowsPaginationInfo.Text = $"Affichage {startIdx}-{endIdx} sur {_allFlows.Count} entrées";

            UpdatePageNumbers(FlowsPageNumbers, totalPages, _flowsCurrentPage);

            FlowsBtnPrev.IsEnabled = (_flowsCurrentPage > 1);
            FlowsBtnNext.IsEnabled = (_flowsCurrentPage < totalPages);
        }

        private void FlowsPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_flowsCurrentPage > 1) { _flowsCurrentPage--; UpdateFlowsGrid(); }
        }

        private void FlowsNext_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (int)Math.Ceiling(_allFlows.Count / (double)PageSize);
            if (_flowsCurrentPage < totalPages) { _flowsCurrentPage++; UpdateFlowsGrid(); }
        }

        private void FlowsPage_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.DataContext is PaginationNum pageNum)
            {
                _flowsCurrentPage = pageNum.Number;
                UpdateFlowsGrid();
            }
        }

        #endregion

        #region Invoices Management

        /// <summary>
        /// Lists every sale with no date range, optionally narrowed by receipt number. Cancelled
        /// receipts are kept and flagged.
        /// </summary>
        private void LoadInvoices()
        {
            // The search text is trimmed and lower-cased, and each receipt number is lower-cased
            // before the substring test.
            string query = TxtInvoiceSearch.Text.Trim().ToLower();
            var receipts = SalesRepository.Instance.GetAllSales();

            if (!string.IsNullOrEmpty(query))
            {
                receipts = receipts.Where(s => s.ReceiptNumber.ToLower().Contains(query)).ToList();
            }

            _allInvoices = receipts.Select(s => new SalesJournalItem
            {
                Date = s.Date,
                ReceiptNumber = s.ReceiptNumber,
                ItemsCount = s.Items != null && s.Items.Count > 0 ? s.Items.Sum(i => i.Quantity) : 0,
                Total = s.TotalAmount,
                CreatedByUserName = string.IsNullOrWhiteSpace(s.CreatedByUserName) ? "N/A" : s.CreatedByUserName,
                PaymentMethod = string.IsNullOrWhiteSpace(s.PaymentMethod) ? "Espèces" : s.PaymentMethod,
                IsCancelled = s.IsCancelled,
                OriginalReceipt = s
            }).OrderByDescending(s => s.Date).ToList();

            _invoicesCurrentPage = 1;
            UpdateInvoicesGrid();
        }

        /// <summary>
        /// Uses the same paging arithmetic as the other journals, over `_allInvoices`.
        /// </summary>
        private void UpdateInvoicesGrid()
        {
            var paginated = _allInvoices.Skip((_invoicesCurrentPage - 1) * PageSize).Take(PageSize).ToList();
            InvoicesGrid.ItemsSource = paginated;

            int totalPages = (int)Math.Ceiling(_allInvoices.Count / (double)PageSize);
            totalPages = Math.Max(1, totalPages);

            int startIdx = _allInvoices.Count == 0 ? 0 : (_invoicesCurrentPage - 1) * PageSize + 1;
            int endIdx = Math.Min(_invoicesCurrentPage * PageSize, _allInvoices.Count);
            TxtInvoicesPaginationInfo.Text = $"Affichage {startIdx}-{endIdx} sur {_allInvoices.Count} entrées";

            UpdatePageNumbers(InvoicesPageNumbers, totalPages, _invoicesCurrentPage);

            InvoicesBtnPrev.IsEnabled = (_invoicesCurrentPage > 1);
            InvoicesBtnNext.IsEnabled = (_invoicesCurrentPage < totalPages);
        }

        private void InvoicesPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_invoicesCurrentPage > 1) { _invoicesCurrentPage--; UpdateInvoicesGrid(); }
        }

        private void InvoicesNext_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (int)Math.Ceiling(_allInvoices.Count / (double)PageSize);
            if (_invoicesCurrentPage < totalPages) { _invoicesCurrentPage++; UpdateInvoicesGrid(); }
        }

        private void InvoicesPage_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.DataContext is PaginationNum pageNum)
            {
                _invoicesCurrentPage = pageNum.Number;
                UpdateInvoicesGrid();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a window of at most five page buttons around the current page and highlights the
        /// current one.
        /// </summary>
        private void UpdatePageNumbers(ItemsControl control, int totalPages, int currentPage)
        {
            var pages = new List<PaginationNum>();
            // The window starts two pages before the current one and extends four pages further,
            // capped at totalPages.
            int start = Math.Max(1, currentPage - 2);
            int end = Math.Min(totalPages, start + 4);
            // Near the end the window slides back to keep five buttons. With 10 pages and page 9,
            // start 7 gives end 10; since 10 − 7 < 4, start becomes 6 and pages 6–10 are shown.
            // With 3 pages the buttons are 1–3.
            if (end - start < 4) start = Math.Max(1, end - 4);

            for (int i = start; i <= end; i++)
            {
                pages.Add(new PaginationNum
                {
                    Number = i,
                    IsActive = (i == currentPage),
                    Background = (i == currentPage) ? new SolidColorBrush(Color.FromRgb(79, 70, 229)) : Brushes.White,
                    Foreground = (i == currentPage) ? Brushes.White : new SolidColorBrush(Color.FromRgb(111, 118, 126)),
                    BorderBrush = (i == currentPage) ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(239, 239, 239))
                });
            }
            control.ItemsSource = pages;
        }

        private void FilterSales_Click(object sender, RoutedEventArgs e) => LoadSalesJournal();
        private void FilterFlows_Click(object sender, RoutedEventArgs e) => LoadFlowsJournal();
        private void FilterInvoices_Click(object sender, RoutedEventArgs e) => LoadInvoices();
        private void ExportSales_Click(object sender, RoutedEventArgs e) => OpenReportPreview("Sales", "Journal des Ventes");
        private void ExportFlows_Click(object sender, RoutedEventArgs e) => OpenReportPreview("Flows", "Mouvements de Stock");

        /// <summary>
        /// Fills and shows the preview modal for one report type. Sales and Flows build their rows
        /// from the current pickers. Every other key builds inventory rows filtered as Empty, Low,
        /// Category or all, and exactly one of the three preview grids is made visible.
        /// </summary>
        private void OpenReportPreview(string reportType, string title)
        {
            _currentPreviewReportType = reportType;
            // `_pendingReportType` is what the preview's export buttons later pass through to
            // GenerateReport.
            _pendingReportType = reportType;

            var settings = SettingsService.Current;

            if (reportType == "Sales")
            {
                // The preview reads the pickers directly with inclusive day bounds and does not
                // call the license check.
                DateTime start = (SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                DateTime end = (SalesEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                // Unlike the sales journal, the preview and the exports built from it leave out
                // cancelled receipts entirely.
                var sales = SalesRepository.Instance.GetSalesByDateRange(start, end).Where(s => !s.IsCancelled).OrderByDescending(s => s.Date).ToList();
                var spi = sales.Select(s => new SalesJournalItem { Date = s.Date, ReceiptNumber = s.ReceiptNumber, ItemsCount = s.Items.Sum(i => i.Quantity), Total = s.TotalAmount, CreatedByUserName = s.CreatedByUserName, OriginalReceipt = s }).ToList();

                TxtPreviewReportTitle.Text = $"Aperçu — {title}";
                // The subtitle shows the end picker's own date, not the widened end-of-day bound,
                // with "transaction(s)" pluralised above 1.
                TxtPreviewReportSubtitle.Text = $"Période du {start:dd/MM/yyyy} au {(SalesEndDate.SelectedDate ?? DateTime.Now):dd/MM/yyyy} · {spi.Count} transaction{(spi.Count > 1 ? "s" : "")}";
                
                TxtPreviewKpi1Title.Text = "Transactions incluses";
                TxtPreviewArticleCount.Text = $"{spi.Count} facture{(spi.Count > 1 ? "s" : "")}";
                
                TxtPreviewKpi2Title.Text = "Articles vendus";
                int totalUnits = spi.Sum(s => s.ItemsCount);
                TxtPreviewTotalUnits.Text = $"{totalUnits:N0} unité{(totalUnits > 1 ? "s" : "")}";
                
                TxtPreviewKpi3Title.Text = "Total net encaissé";
                decimal totalVal = spi.Sum(s => s.Total);
                TxtPreviewTotalValue.Text = settings.CurrencySymbolAfter ? $"{totalVal:N0} {settings.CurrencySymbol}" : $"{settings.CurrencySymbol} {totalVal:N0}";
                
                PreviewDataGrid.Visibility = Visibility.Collapsed;
                PreviewFlowsDataGrid.Visibility = Visibility.Collapsed;
                PreviewSalesDataGrid.Visibility = Visibility.Visible;
                PreviewSalesDataGrid.ItemsSource = spi;
                ModalReportPreview.Visibility = Visibility.Visible;
                return;
            }
            else if (reportType == "Flows")
            {
                // Uses the same filters as LoadFlowsJournal (no sales, no zero deltas, local-time
                // day bounds, "Perte / Avarie" → "Perte"), so the preview matches the journal.
                DateTime start = (FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                DateTime end = (FlowsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                var selItem = CmbFlowType.SelectedItem as ComboBoxItem;
                string fType = selItem?.Content?.ToString();

                var flowQuery = InventoryRepository.Instance.GetAllFlows()
                    .Where(f => f.Type != "Vente" && f.Delta != 0 && f.CreatedAtUtc.ToLocalTime() >= start && f.CreatedAtUtc.ToLocalTime() <= end);

                if (!string.IsNullOrEmpty(fType) && fType != "Tous")
                {
                    string mappedType = fType;
                    if (fType == "Perte / Avarie") mappedType = "Perte";
                    flowQuery = flowQuery.Where(f => f.Type == mappedType);
                }

                var flows = flowQuery.OrderByDescending(f => f.CreatedAtUtc).ToList();
                var articles = InventoryRepository.Instance.GetArticles() ?? Array.Empty<ArticleItem>();
                var articleMap = articles.Where(a => !string.IsNullOrEmpty(a.Ugs)).ToDictionary(a => a.Ugs, a => a.Title ?? a.Ugs);

                var fpi = flows.Select(f => new FlowJournalItem
                {
                    DateLabel = f.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                    ArticleName = (f.ArticleUgs != null && articleMap.TryGetValue(f.ArticleUgs, out var title)) ? $"{title} ({f.ArticleUgs})" : (f.ArticleUgs ?? "Article"),
                    Type = f.Type,
                    DeltaLabel = f.Delta > 0 ? $"+{f.Delta}" : f.Delta.ToString(),
                    DeltaBrush = f.Delta > 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"))
                }).ToList();

                TxtPreviewReportTitle.Text = $"Aperçu — {title}";
                TxtPreviewReportSubtitle.Text = $"Période du {start:dd/MM/yyyy} au {(FlowsEndDate.SelectedDate ?? DateTime.Now):dd/MM/yyyy} · {fpi.Count} mouvement{(fpi.Count > 1 ? "s" : "")}";
                
                TxtPreviewKpi1Title.Text = "Mouvements inclus";
                TxtPreviewArticleCount.Text = $"{fpi.Count} opération{(fpi.Count > 1 ? "s" : "")}";
                
                TxtPreviewKpi2Title.Text = "Entrées / Stockages";
                // Entries sum the positive deltas and exits sum the absolute value of the negative
                // ones: deltas +5, −2 and −3 give "+5 unités" and "-5 unités".
                int unitsAdded = flows.Where(f => f.Delta > 0).Sum(f => f.Delta);
                TxtPreviewTotalUnits.Text = $"+{unitsAdded:N0} unité{(unitsAdded > 1 ? "s" : "")}";
                
                TxtPreviewKpi3Title.Text = "Sorties / Pertes";
                int unitsRemoved = Math.Abs(flows.Where(f => f.Delta < 0).Sum(f => f.Delta));
                TxtPreviewTotalValue.Text = $"-{unitsRemoved:N0} unité{(unitsRemoved > 1 ? "s" : "")}";
                
                PreviewDataGrid.Visibility = Visibility.Collapsed;
                PreviewSalesDataGrid.Visibility = Visibility.Collapsed;
                PreviewFlowsDataGrid.Visibility = Visibility.Visible;
                PreviewFlowsDataGrid.ItemsSource = fpi;
                ModalReportPreview.Visibility = Visibility.Visible;
                return;
            }

            // Produits Rapports
            var articlesList = InventoryRepository.Instance.GetArticles();
            // Inventory filters: Empty keeps quantities that parse to zero or below, and an
            // unparseable quantity is not counted as empty. Low passes the parsed quantity (0 when
            // parsing fails), the last restock quantity and the global threshold percent to
            // IsLowStock.
            IEnumerable<ArticleItem> filtered;

            if (reportType == "Empty")
                filtered = articlesList.Where(a => int.TryParse(a.Quantity, out int q) && q <= 0);
            else if (reportType == "Low")
                filtered = articlesList.Where(a => InventoryRepository.IsLowStock(int.TryParse(a.Quantity, out int qty) ? qty : 0, a.LastRestockQuantity, SettingsService.Current.GlobalLowStockThresholdPercent));
            else if (reportType == "Category")
                filtered = articlesList.Where(a => _selectedCategories.Contains(a.Categories));
            else
                filtered = articlesList;

            // Keeps the preview rows in a field as well as binding them to the grid.
            _currentPreviewItems = filtered.Select(a => 
            {
                int q = 0; int.TryParse(a.Quantity, out q);
                // The sale price is parsed with the invariant culture, so "." is the decimal
                // separator; a failed parse gives 0, as it does for the quantity above.
                decimal pPrice = 0; decimal.TryParse(a.SalePrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out pPrice);
                return new ReportPreviewItem
                {
                    Ugs = a.Ugs,
                    Title = a.Title,
                    Categories = a.Categories,
                    Quantity = q,
                    SalePrice = pPrice
                };
            }).ToList();

            TxtPreviewReportTitle.Text = $"Aperçu — {title}";
            TxtPreviewReportSubtitle.Text = $"Rapport d'inventaire ({_currentPreviewItems.Count} produit{(_currentPreviewItems.Count > 1 ? "s" : "")})";
            
            TxtPreviewKpi1Title.Text = "Articles inclus";
            TxtPreviewArticleCount.Text = $"{_currentPreviewItems.Count} produit{(_currentPreviewItems.Count > 1 ? "s" : "")}";
            
            TxtPreviewKpi2Title.Text = "Quantité totale";
            int totalPQty = _currentPreviewItems.Sum(i => i.Quantity);
            TxtPreviewTotalUnits.Text = $"{totalPQty:N0} unité{(totalPQty > 1 ? "s" : "")}";
            
            TxtPreviewKpi3Title.Text = "Valeur totale vente";
            // The third KPI is the sum of each preview item's TotalValue.
            decimal totalPVal = _currentPreviewItems.Sum(i => i.TotalValue);
            TxtPreviewTotalValue.Text = settings.CurrencySymbolAfter ? $"{totalPVal:N0} {settings.CurrencySymbol}" : $"{settings.CurrencySymbol} {totalPVal:N0}";
            
            // Exactly one preview grid is shown, matching the report type just built.
            PreviewSalesDataGrid.Visibility = Visibility.Collapsed;
            PreviewFlowsDataGrid.Visibility = Visibility.Collapsed;
            PreviewDataGrid.Visibility = Visibility.Visible;

            PreviewDataGrid.ItemsSource = _currentPreviewItems;
            ModalReportPreview.Visibility = Visibility.Visible;
        }

        private void ClosePreview_Click(object sender, RoutedEventArgs e)
        {
            ModalReportPreview.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Closes the preview and proposes a file name. Sales and Flows names carry the picker
        /// dates as yyyyMMdd, and other reports carry the report key and the current time to the
        /// minute. The initial folder comes from the settings. Cancelling the dialog writes
        /// nothing, and a failure in GenerateReport is shown as a notification.
        /// </summary>
        private void ExportPdfFromPreview_Click(object sender, RoutedEventArgs e)
        {
            ModalReportPreview.Visibility = Visibility.Collapsed;

            string defaultName;
            if (_pendingReportType == "Sales")
                defaultName = $"Journal_Ventes_{(SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(SalesEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else if (_pendingReportType == "Flows")
                defaultName = $"Mouvements_Stock_{(FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(FlowsEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else
                defaultName = $"Rapport_{_pendingReportType}_{DateTime.Now:yyyyMMdd_HHmm}";

            string fileName = $"{defaultName}.pdf";
            // The ".pdf" suffix is added to the proposed name here.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fichiers PDF (*.pdf)|*.pdf",
                FileName = fileName,
                InitialDirectory = BelviTec.Helpers.SettingsService.GetExportDirectory(),
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    GenerateReport(dialog.FileName, "PDF");
                    ModernNotificationWindow.Show("Rapport PDF généré avec succès.", "Exportation", NotificationType.Success);
                }
                catch (Exception ex) { ModernNotificationWindow.Show($"Erreur: {ex.Message}", "Erreur", NotificationType.Error); }
            }
        }

        /// <summary>
        /// Follows the same flow as the PDF export but proposes a ".csv" name and calls
        /// GenerateReport with the EXCEL format.
        /// </summary>
        private void ExportExcelFromPreview_Click(object sender, RoutedEventArgs e)
        {
            ModalReportPreview.Visibility = Visibility.Collapsed;

            string defaultName;
            if (_pendingReportType == "Sales")
                defaultName = $"Journal_Ventes_{(SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(SalesEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else if (_pendingReportType == "Flows")
                defaultName = $"Mouvements_Stock_{(FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(FlowsEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else
                defaultName = $"Rapport_{_pendingReportType}_{DateTime.Now:yyyyMMdd_HHmm}";

            string fileName = $"{defaultName}.csv";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fichiers CSV / Excel (*.csv)|*.csv",
                FileName = fileName,
                InitialDirectory = BelviTec.Helpers.SettingsService.GetExportDirectory()
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    GenerateReport(dialog.FileName, "EXCEL");
                    ModernNotificationWindow.Show("Fichier Excel/CSV généré avec succès.", "Exportation", NotificationType.Success);
                }
                catch (Exception ex) { ModernNotificationWindow.Show($"Erreur: {ex.Message}", "Erreur", NotificationType.Error); }
            }
        }

        /// <summary>
        /// Maps the active view to an export. Sales and Flows open their previews, Stats exports
        /// its PDF directly, and any other view opens the full inventory preview.
        /// </summary>
        private void QuickExport_Click(object sender, RoutedEventArgs e)
        {
            switch (_currentActiveView)
            {
                case "Sales":
                    OpenReportPreview("Sales", "Journal des Ventes");
                    return;

                case "Flows":
                    OpenReportPreview("Flows", "Mouvements de Stock");
                    return;

                case "Stats":
                    ExportStatsPdf_Click(sender, e);
                    return;

                // The invoice view has no separate report, so it previews the sales journal over
                // the Sales pickers' range rather than the invoice search results.
                case "Invoices":
                    OpenReportPreview("Sales", "Journal des Ventes");
                    return;

                default:
                    OpenReportPreview("Full", "Inventaire Complet");
                    return;
            }
        }

        /// <summary>
        /// Opens the alternate export overlay for a report type and stores that type in
        /// `_pendingReportType`. For Sales and Flows the subtitle shows the raw picker dates,
        /// defaulting to seven days back through today.
        /// </summary>
        private void ShowExportDialog(string reportType, string title)
        {
            _pendingReportType = reportType;

            TxtExportTitle.Text = title;

            if (reportType == "Sales")
            {
                DateTime start = SalesStartDate?.SelectedDate ?? DateTime.Now.AddDays(-7);
                DateTime end = SalesEndDate?.SelectedDate ?? DateTime.Now;
                TxtExportSubtitle.Text = $"Période sélectionnée : du {start:dd/MM/yyyy} au {end:dd/MM/yyyy}";
            }
            else if (reportType == "Flows")
            {
                DateTime start = FlowsStartDate?.SelectedDate ?? DateTime.Now.AddDays(-7);
                DateTime end = FlowsEndDate?.SelectedDate ?? DateTime.Now;
                TxtExportSubtitle.Text = $"Période sélectionnée : du {start:dd/MM/yyyy} au {end:dd/MM/yyyy}";
            }
            else
            {
                TxtExportSubtitle.Text = "Choisissez le format d'exportation souhaité.";
            }

            // Opacity is set back to 1 along with Visibility so the overlay is fully shown when it
            // reappears.
            ExportOverlay.Visibility = Visibility.Visible;
            ExportOverlay.Opacity = 1;
        }

        private void CloseExport_Click(object sender, RoutedEventArgs e)
        {
            ExportOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The overlay's PDF export proposes a name without an extension and, for inventory
        /// reports, a date without a time, unlike the preview version.
        /// </summary>
        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            ExportOverlay.Visibility = Visibility.Collapsed;
            string defaultName;
            if (_pendingReportType == "Sales")
                defaultName = $"Journal_Ventes_{(SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(SalesEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else if (_pendingReportType == "Flows")
                defaultName = $"Mouvements_Stock_{(FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(FlowsEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else
                defaultName = $"Rapport_{_pendingReportType}_{DateTime.Now:yyyyMMdd}";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fichiers PDF (*.pdf)|*.pdf",
                FileName = defaultName,
                InitialDirectory = BelviTec.Helpers.SettingsService.GetExportDirectory()
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    GenerateReport(dialog.FileName, "PDF");
                    ModernNotificationWindow.Show("Rapport PDF généré avec succès.", "Exportation", NotificationType.Success);
                }
                catch (Exception ex) { ModernNotificationWindow.Show($"Erreur: {ex.Message}", "Erreur", NotificationType.Error); }
            }
        }

        /// <summary>
        /// Same flow as ExportPdf_Click but with the CSV filter and the EXCEL format.
        /// </summary>
        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportOverlay.Visibility = Visibility.Collapsed;
            string defaultName;
            if (_pendingReportType == "Sales")
                defaultName = $"Journal_Ventes_{(SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(SalesEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else if (_pendingReportType == "Flows")
                defaultName = $"Mouvements_Stock_{(FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)):yyyyMMdd}_au_{(FlowsEndDate.SelectedDate ?? DateTime.Now):yyyyMMdd}";
            else
                defaultName = $"Rapport_{_pendingReportType}_{DateTime.Now:yyyyMMdd}";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fichiers CSV / Excel (*.csv)|*.csv",
                FileName = defaultName,
                InitialDirectory = BelviTec.Helpers.SettingsService.GetExportDirectory()
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    GenerateReport(dialog.FileName, "EXCEL");
                    ModernNotificationWindow.Show("Fichier Excel/CSV généré avec succès.", "Exportation", NotificationType.Success);
                }
                catch (Exception ex) { ModernNotificationWindow.Show($"Erreur: {ex.Message}", "Erreur", NotificationType.Error); }
            }
        }

        /// <summary>
        /// Writes the report for `_pendingReportType` to the given path and then opens it. Data is
        /// queried again here rather than taken from the preview rows, so the file reflects the
        /// repositories and pickers at export time.
        /// </summary>
        private void GenerateReport(string path, string format)
        {
            if (format == "PDF")
            {
                if (_pendingReportType == "Sales")
                {
                    // Sales PDF: inclusive day bounds from the pickers, cancelled receipts
                    // removed, newest first.
                    DateTime start = (SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                    DateTime end = (SalesEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                    var sales = SalesRepository.Instance.GetSalesByDateRange(start, end).Where(s => !s.IsCancelled).OrderByDescending(s => s.Date).ToList();
                    ReportService.GenerateSalesReport(path, start, end, sales);
                }
                else if (_pendingReportType == "Flows")
                {
                    DateTime start = (FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                    DateTime end = (FlowsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                    var selItem = CmbFlowType.SelectedItem as ComboBoxItem;
                    string fType = selItem?.Content?.ToString();

                    // Flows PDF: same filtering as the journal and preview, passed to
                    // ReportService newest first.
                    var flowQuery = InventoryRepository.Instance.GetAllFlows()
                        .Where(f => f.Type != "Vente" && f.Delta != 0 && f.CreatedAtUtc.ToLocalTime() >= start && f.CreatedAtUtc.ToLocalTime() <= end);

                    if (!string.IsNullOrEmpty(fType) && fType != "Tous")
                    {
                        string mappedType = fType;
                        if (fType == "Perte / Avarie") mappedType = "Perte";
                        flowQuery = flowQuery.Where(f => f.Type == mappedType);
                    }

                    ReportService.GenerateFlowsReport(path, flowQuery.OrderByDescending(f => f.CreatedAtUtc).ToList());
                }
                else
                {
                    // Inventory PDF: the filter rules are the same as in OpenReportPreview, and
                    // the title depends on the report key. Any key other than Empty, Low or
                    // Category produces the "État Global des Stocks" report.
                    var rawArticles = InventoryRepository.Instance.GetArticles();
                    IEnumerable<ArticleItem> articles;
                    string title = "État Global des Stocks";

                    // Reuse precise rigid condition logic
                    if (_pendingReportType == "Empty") { articles = rawArticles.Where(a => int.TryParse(a.Quantity, out int q) && q <= 0); title = "Inventaire des Stocks Épuisés"; }
                    else if (_pendingReportType == "Low") { articles = rawArticles.Where(a => InventoryRepository.IsLowStock(int.TryParse(a.Quantity, out int q) ? q : 0, a.LastRestockQuantity, SettingsService.Current.GlobalLowStockThresholdPercent)); title = "Inventaire des Ruptures Imminentes"; }
                    else if (_pendingReportType == "Category") { articles = rawArticles.Where(a => _selectedCategories.Contains(a.Categories)); title = $"Inventaire par Catégories : {string.Join(", ", _selectedCategories)}"; }
                    else { articles = rawArticles; }

                    // Unlike the sales and flows reports, the inventory PDF uses an instance
                    // method of ReportService.
                    new ReportService().GenerateInventoryPdf(path, articles, title);
                }
            }
            else // EXCEL (CSV)
            {
                // The writer overwrites any existing file, and the using block closes it before
                // the file is opened at the end of the method.
                using (var writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    writer.Write('\uFEFF'); // UTF8 BOM for Microsoft Excel compat
                    // Every CSV branch uses ";" as separator, which is why CsvEscape quotes fields
                    // that contain it.
                    if (_pendingReportType == "Sales")
                    {
                        DateTime start = (SalesStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                        DateTime end = (SalesEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                        var sales = SalesRepository.Instance.GetSalesByDateRange(start, end).Where(s => !s.IsCancelled).OrderByDescending(s => s.Date).ToList();

                        // Amounts are written with the invariant culture and "0.##": 1234.5 stays
                        // "1234.5" and 1000 stays "1000", with no thousands separator.
                        writer.WriteLine("Date;Heure;N° Facture;Unités Vendues;Total (FCFA);Remise (FCFA);Mode Paiement;Vendeur");
                        foreach (var s in sales)
                        {
                            // Receipt dates marked as UTC are converted to local time, and dates
                            // of any other kind are written as they are.
                            var d = s.Date.Kind == DateTimeKind.Utc ? s.Date.ToLocalTime() : s.Date;
                            // A receipt with no item list counts as 0 units.
                            int qty = s.Items?.Sum(i => i.Quantity) ?? 0;
                            writer.WriteLine($"{d:dd/MM/yyyy};{d:HH:mm};{CsvEscape(s.ReceiptNumber)};{qty};{s.TotalAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)};{s.TotalDiscount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)};{CsvEscape(s.PaymentMethod)};{CsvEscape(s.CreatedByUserName)}");
                        }
                    }
                    else if (_pendingReportType == "Flows")
                    {
                        DateTime start = (FlowsStartDate.SelectedDate ?? DateTime.Now.AddDays(-7)).Date;
                        DateTime end = (FlowsEndDate.SelectedDate ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
                        var selItem = CmbFlowType.SelectedItem as ComboBoxItem;
                        string fType = selItem?.Content?.ToString();

                        var flowQuery = InventoryRepository.Instance.GetAllFlows()
                            .Where(f => f.Type != "Vente" && f.Delta != 0 && f.CreatedAtUtc.ToLocalTime() >= start && f.CreatedAtUtc.ToLocalTime() <= end);

                        if (!string.IsNullOrEmpty(fType) && fType != "Tous")
                        {
                            string mappedType = fType;
                            if (fType == "Perte / Avarie") mappedType = "Perte";
                            flowQuery = flowQuery.Where(f => f.Type == mappedType);
                        }

                        // Flow rows keep the raw UGS and type; variation and resulting quantity
                        // are plain integers.
                        writer.WriteLine("Date;Heure;Article (UGS);Type Mouvement;Variation;Quantite Finale;Description");
                        foreach (var f in flowQuery.OrderByDescending(f => f.CreatedAtUtc))
                        {
                            // Creation times are written in local time, to match the day bounds
                            // used for filtering.
                            var d = f.CreatedAtUtc.ToLocalTime();
                            writer.WriteLine($"{d:dd/MM/yyyy};{d:HH:mm};{CsvEscape(f.ArticleUgs)};{CsvEscape(f.Type)};{f.Delta};{f.QuantityAfter};{CsvEscape(f.Description)}");
                        }
                    }
                    else
                    {
                        string title = "État Global des Stocks";

                        if (_pendingReportType == "Empty") { title = "Inventaire des Stocks Épuisés"; }
                        else if (_pendingReportType == "Low") { title = "Inventaire des Ruptures Imminentes"; }
                        else if (_pendingReportType == "Category") { title = $"Inventaire par Catégories : {string.Join(", ", _selectedCategories)}"; }

                        // The inventory CSV starts with a title line, a generation timestamp and a
                        // blank line before the column header row.
                        writer.WriteLine($"RAPPORT : {title.ToUpper()}");
                        writer.WriteLine($"Généré le : {DateTime.Now:dd/MM/yyyy HH:mm}");
                        writer.WriteLine();
                        writer.WriteLine("UGS;Désignation;Catégorie;Stock;État;Prix Achat;Prix Vente;Valeur Achat;Valeur Vente");

                        var articles = InventoryRepository.Instance.GetArticles();
                        // The threshold is read once so every row uses the same value.
                        int threshPct = SettingsService.Current.GlobalLowStockThresholdPercent;
                        IEnumerable<ArticleItem> filtered;

                        // Same article filters as the PDF and the preview.
                        if (_pendingReportType == "Empty")
                            filtered = articles.Where(a => int.TryParse(a.Quantity, out int q) && q <= 0);
                        else if (_pendingReportType == "Low")
                            filtered = articles.Where(a => InventoryRepository.IsLowStock(int.TryParse(a.Quantity, out int q) ? q : 0, a.LastRestockQuantity, threshPct));
                        else if (_pendingReportType == "Category")
                            filtered = articles.Where(a => _selectedCategories.Contains(a.Categories));
                        else
                            filtered = articles;

                        foreach (var a in filtered)
                        {
                            // Quantities and prices that fail to parse count as 0; prices use the
                            // invariant culture.
                            int.TryParse(a.Quantity, out int q);
                            decimal.TryParse(a.PurchasePrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal pPrice);
                            decimal.TryParse(a.SalePrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal sPrice);

                            // State is "Épuisé" at zero or below. Otherwise it is "Critique" when
                            // IsLowStock reports low stock, and "En stock" for everything else.
                            string state = "En stock";
                            if (q <= 0) state = "Épuisé";
                            else if (InventoryRepository.IsLowStock(q, a.LastRestockQuantity, threshPct)) state = "Critique";

                            // The two value columns are quantity times price: 4 units bought at
                            // 250 and sold at 400 give 1000 and 1600.
                            writer.WriteLine(
                                $"{CsvEscape(a.Ugs)};" +
                                $"{CsvEscape(a.Title)};" +
                                $"{CsvEscape(a.Categories)};" +
                                $"{q};" +
                                $"{state};" +
                                $"{pPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)};" +
                                $"{sPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)};" +
                                $"{(q * pPrice).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)};" +
                                $"{(q * sPrice).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"
                            );
                        }
                    }
                }
            }

            // Opens the file with the default program for its extension. An exception here still
            // reaches the caller's catch, even though the file has already been written.
            var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi);
        }

        /// <summary>
        /// Uses the grid's current selection, so a double-click anywhere in the grid previews
        /// whichever row is selected. The preview window is modal and owned by the page's window.
        /// </summary>
        private void InvoicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var row = InvoicesGrid.SelectedItem as SalesJournalItem;
            if (row != null && row.OriginalReceipt != null)
            {
                var preview = new InvoicePreviewWindow(row.OriginalReceipt)
                {
                    Owner = Window.GetWindow(this)
                };
                preview.ShowDialog();
            }
        }
        /// <summary>
        /// The reprint button's DataContext is the invoice row it sits on. Rows without an original
        /// receipt are ignored, and print errors are shown as notifications.
        /// </summary>
        private void ReprintInvoice_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.DataContext is SalesJournalItem row)
            {
                try
                {
                    var sale = row.OriginalReceipt;
                    if (sale == null) return;

                    // When direct ticket printing fails, a PDF of the invoice is written to the
                    // export folder and sent to the same printer.
                    PrintHelper.PrintReceiptOrPdf(sale);
                }
                catch (Exception ex)
                {
                    ModernNotificationWindow.Show($"Erreur d'impression : {ex.Message}", "Erreur", NotificationType.Error);
                }
            }
        }



        private void ReportFull_Click(object sender, RoutedEventArgs e) => OpenReportPreview("Full", "Inventaire Complet");
        private void ReportEmpty_Click(object sender, RoutedEventArgs e) => OpenReportPreview("Empty", "Stocks Épuisés");
        private void ReportLow_Click(object sender, RoutedEventArgs e) => OpenReportPreview("Low", "Ruptures Imminentes");
        /// <summary>
        /// Lets the user choose categories in a modal dialog. Only a true dialog result replaces
        /// `_selectedCategories` and opens the Category preview.
        /// </summary>
        private void ReportCategory_Click(object sender, RoutedEventArgs e)
        {
            var categories = InventoryRepository.Instance.GetCategories();
            var win = new CategorySelectionWindow(categories);
            win.Owner = Window.GetWindow(this);

            if (win.ShowDialog() == true)
            {
                _selectedCategories = win.SelectedCategories;
                string catTitle = "Inventaire par Catégories (" + string.Join(", ", _selectedCategories) + ")";
                OpenReportPreview("Category", catTitle);
            }
        }

        /// <summary>
        /// Shows one page of five product performance rows and writes each row's global rank, rank
        /// colours, percentage text and article image or icon onto the shared objects. It then
        /// updates the range text and arrow states.
        /// </summary>
        private void UpdateProductsPagination()
        {
            if (_allProductPerf == null) return;

            var paginated = _allProductPerf.Skip((_productsCurrentPage - 1) * ProductsPageSize).Take(ProductsPageSize).ToList();

            for (int i = 0; i < paginated.Count; i++)
            {
                // The rank counts across pages: page 2 holds global ranks 5–9, shown as "06" to
                // "10".
                int globalRank = (_productsCurrentPage - 1) * ProductsPageSize + i;
                paginated[i].RankStr = (globalRank + 1).ToString("D2");

                // Only the first three overall ranks get distinct colours; every other rank is
                // grey on a transparent background.
                if (globalRank == 0)
                {
                    paginated[i].RankColor = "#EA580C";
                    paginated[i].RankBgColor = "#FFF7ED";
                }
                else if (globalRank == 1)
                {
                    paginated[i].RankColor = "#0284C7";
                    paginated[i].RankBgColor = "#EFF6FF";
                }
                else if (globalRank == 2)
                {
                    paginated[i].RankColor = "#92400E";
                    paginated[i].RankBgColor = "#FEF3C7";
                }
                else
                {
                    paginated[i].RankColor = "#64748B";
                    paginated[i].RankBgColor = "Transparent";
                }

                // The percentage is rounded to a whole number: 12.6 shows as "13%".
                paginated[i].PercentageStr = $"{paginated[i].Percentage:0}%";

                // Each visible row is looked up by UGS; rows with no matching article keep their
                // existing image and icon.
                var article = InventoryRepository.Instance.GetArticleByUgs(paginated[i].Ugs);
                if (article != null)
                {
                    paginated[i].ImagePath = article.ImagePath ?? "";
                    if (!string.IsNullOrEmpty(article.Icon))
                        paginated[i].Icon = article.Icon;
                }
            }

            ListProductPerformance.ItemsSource = paginated;

            int totalItems = _allProductPerf.Count;
            int totalPages = (int)Math.Ceiling(totalItems / (double)ProductsPageSize);
            // An empty list still counts as one page, so both arrows are disabled and the text
            // reads "Affichage 0-0 sur 0 produits".
            if (totalPages == 0) totalPages = 1;

            int startIdx = totalItems == 0 ? 0 : (_productsCurrentPage - 1) * ProductsPageSize + 1;
            int endIdx = Math.Min(_productsCurrentPage * ProductsPageSize, totalItems);

            TxtProductsPaginationInfo.Text = $"Affichage {startIdx}-{endIdx} sur {totalItems} produits";
            ProductsBtnPrev.IsEnabled = (_productsCurrentPage > 1);
            ProductsBtnNext.IsEnabled = (_productsCurrentPage < totalPages);
        }

        private void ProductsPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_productsCurrentPage > 1)
            {
                _productsCurrentPage--;
                UpdateProductsPagination();
            }
        }

        private void ProductsNext_Click(object sender, RoutedEventArgs e)
        {
            // The page count is recomputed from the current list, so Next stops on the last page
            // of five.
            int totalPages = (int)Math.Ceiling(_allProductPerf.Count / (double)ProductsPageSize);
            if (_productsCurrentPage < totalPages)
            {
                _productsCurrentPage++;
                UpdateProductsPagination();
            }
        }
        #endregion
    }
}
