/*
 * Code-behind for a WPF product list page: it loads articles with their metrics off the UI thread,
 * gives each a stock status, and shows them through search, status-card filtering, column sorting
 * and 20-row paging. Data flows from InventoryRepository into _allProducts (the master list,
 * replaced on each load or sort), through ApplyFilter into _filteredSource, and through
 * UpdatePaginationUI into the ListBox one page at a time; ApplyFilter always returns to page 1.
 * Multi-selection is kept in each ArticleItem's IsSelected flag so it survives paging, and
 * SelectionChanged copies the ListBox state onto the current page's items. Edits, promotions,
 * stock adjustments, imports, creation and deletions first check the licence status; changes show
 * up through a reload or, for deletions, by removing items locally. Sale and inventory events from
 * the repositories trigger a reload until the page unloads, and the CSV and PDF exports write the
 * whole master list, whatever the search, filter or page.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BelviTec.Models;
using BelviTec.Helpers;

using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.Globalization;

using BelviTec.Reports;

namespace BelviTec.Views
{
    public partial class ProduitsPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the Tag of the last clicked column header; SortAndApply matches it against its
        /// known column names, and any other value leaves the order unchanged.
        /// </summary>
        public string SortColumn
        {
            get => _sortColumn;
            set { _sortColumn = value; OnPropertyChanged(); }
        }

        private bool _sortDescending = false;
        public bool SortDescending
        {
            get => _sortDescending;
            // Keeps SortAngle in step with the direction: 180 when descending and 0 when
            // ascending, with SortAngle's own change notice raised before this property's.
            set { _sortDescending = value; SortAngle = _sortDescending ? 180 : 0; OnPropertyChanged(); }
        }

        /// <summary>
        /// Both permission flags start false and stay false when no user is logged in; the
        /// constructor sets them once and nothing else in the page changes them.
        /// </summary>
        private bool _canModify = false;
        public bool CanModify
        {
            get => _canModify;
            set { _canModify = value; OnPropertyChanged(); }
        }

        private bool _canAdd = false;
        public bool CanAdd
        {
            get => _canAdd;
            set { _canAdd = value; OnPropertyChanged(); }
        }

        private double _sortAngle = 0;
        public double SortAngle
        {
            get => _sortAngle;
            set { _sortAngle = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Master list of every loaded article. Loading and sorting replace it with a new
        /// collection, while deletions remove items from it in place.
        /// </summary>
        private ObservableCollection<ArticleItem> _allProducts = new ObservableCollection<ArticleItem>();
        /// <summary>
        /// Result of the last ApplyFilter call; paging and the Next button read only this list,
        /// never _allProducts.
        /// </summary>
        private List<ArticleItem> _filteredSource = new List<ArticleItem>();
        /// <summary>
        /// One-based page index, clamped into 1..totalPages each time UpdatePaginationUI runs.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 20;
        /// <summary>
        /// "Tous" or one of the three status labels set in LoadDataAsync; ApplyFilter lets every
        /// product through for any value other than those three labels.
        /// </summary>
        private string _selectedStatusFilter = "Tous";
        private string _sortColumn = "Title";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public ProduitsPage()
        {
            InitializeComponent();
            DataContext = this; // Triggers binding refresh for INotifyPropertyChanged properties!

            // Read user permissions
            if (MainWindow.CurrentUser != null)
            {
                // An administrator gets both rights whatever the individual product permissions
                // say.
                CanModify = MainWindow.CurrentUser.IsAdmin || MainWindow.CurrentUser.CanModifyProducts;
                CanAdd = MainWindow.CurrentUser.IsAdmin || MainWindow.CurrentUser.CanAddSearchProducts;
            }

            // The task is not awaited here: the fetch runs on a worker thread and the rest of the
            // method resumes on the UI thread, with any failure reported inside LoadDataAsync.
            LoadDataAsync();
            
            // Subscribe to global events to keep the view updated
            SalesRepository.Instance.SaleRecorded += SalesRepository_OnSaleEvent;
            SalesRepository.Instance.SaleCancelled += SalesRepository_OnSaleEvent;
            // InventoryChanged is reached through the type itself, while the two sale events
            // belong to the shared SalesRepository instance; all three are detached in
            // ProduitsPage_Unloaded.
            InventoryRepository.InventoryChanged += InventoryRepository_InventoryChanged;
            this.Unloaded += ProduitsPage_Unloaded;

            if (MainWindow.CurrentUser != null)
            {
                HeaderUserName.Text = MainWindow.CurrentUser.FullName;
                HeaderUserEmail.Text = MainWindow.CurrentUser.UserName;
            }
        }

        /// <summary>
        /// Shared by the recorded and cancelled sale events, since both change stock quantities and
        /// only need a full reload.
        /// </summary>
        private void SalesRepository_OnSaleEvent(object sender, SaleReceipt e)
        {
            // Reload asynchronously on the UI thread to reflect new quantity
            this.Dispatcher.BeginInvoke(new Action(() => {
                // The reload is queued on the page's dispatcher, so LoadDataAsync, which writes to
                // controls, starts on the UI thread whichever thread raised the event.
                _ = LoadDataAsync();
            }));
        }

        private void InventoryRepository_InventoryChanged(object sender, EventArgs e)
        {
            // Reload asynchronously on the UI thread to reflect new/updated/deleted items automatically
            this.Dispatcher.BeginInvoke(new Action(() => {
                _ = LoadDataAsync();
            }));
        }

        /// <summary>
        /// Detaches the handlers attached in the constructor, so repository events stop reloading
        /// this page once it is unloaded.
        /// </summary>
        private void ProduitsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            SalesRepository.Instance.SaleRecorded -= SalesRepository_OnSaleEvent;
            SalesRepository.Instance.SaleCancelled -= SalesRepository_OnSaleEvent;
            InventoryRepository.InventoryChanged -= InventoryRepository_InventoryChanged;
        }

        /// <summary>
        /// Clicking the active column flips its direction; clicking another column sorts it
        /// ascending. For example, Title ascending, then Title again gives Title descending, then
        /// SalesCount gives SalesCount ascending.
        /// </summary>
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string column)
            {
                if (SortColumn == column) SortDescending = !SortDescending;
                else { SortColumn = column; SortDescending = false; }
                SortAndApply();
            }
        }

        private void SortAndApply()
        {
            // With nothing loaded there is nothing to sort or filter, so the paging display is
            // left as it is.
            if (_allProducts == null || !_allProducts.Any()) return;
            IEnumerable<ArticleItem> sorted;
            switch (SortColumn)
            {
                case "Title": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.Title) : _allProducts.OrderBy(p => p.Title); break;
                case "Categories": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.Categories) : _allProducts.OrderBy(p => p.Categories); break;
                case "Ugs": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.Ugs) : _allProducts.OrderBy(p => p.Ugs); break;
                // Prices are stored as strings and are compared as invariant-culture decimals,
                // with null counting as 0, so "9.50" sorts before "10.00" rather than after it as
                // text would.
                case "PurchasePrice": sorted = SortDescending ? _allProducts.OrderByDescending(p => decimal.Parse(p.PurchasePrice ?? "0", CultureInfo.InvariantCulture)) : _allProducts.OrderBy(p => decimal.Parse(p.PurchasePrice ?? "0", CultureInfo.InvariantCulture)); break;
                case "SalePrice": sorted = SortDescending ? _allProducts.OrderByDescending(p => decimal.Parse(p.SalePrice ?? "0", CultureInfo.InvariantCulture)) : _allProducts.OrderBy(p => decimal.Parse(p.SalePrice ?? "0", CultureInfo.InvariantCulture)); break;
                case "Revenue": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.Revenue) : _allProducts.OrderBy(p => p.Revenue); break;
                case "SalesCount": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.SalesCount) : _allProducts.OrderBy(p => p.SalesCount); break;
                // Quantity strings that are not integers sort as 0: "5", "abc", "12" become keys
                // 5, 0 and 12, giving "abc", "5", "12" when ascending.
                case "Quantity": sorted = SortDescending ? _allProducts.OrderByDescending(p => int.TryParse(p.Quantity, out int q) ? q : 0) : _allProducts.OrderBy(p => int.TryParse(p.Quantity, out int q) ? q : 0); break;
                case "Status": sorted = SortDescending ? _allProducts.OrderByDescending(p => p.Status) : _allProducts.OrderBy(p => p.Status); break;
                // An unknown column name keeps the current order, though ApplyFilter still runs
                // and returns to page 1.
                default: sorted = _allProducts; break;
            }
            // OrderBy is stable, so items with equal keys keep their previous relative order; the
            // sorted result becomes the new master list that filtering and exports read.
            _allProducts = new ObservableCollection<ArticleItem>(sorted);
            ApplyFilter();
        }

        /// <summary>
        /// Only an active licence or one in its grace period allows changes; any other status puts
        /// the page in read-only mode for every change handler.
        /// </summary>
        private bool IsLicenceValid()
        {
            var status = Licensing.LicensingService.Instance.Status;
            return status == Licensing.LicenseStatus.Active || status == Licensing.LicenseStatus.InGracePeriod;
        }

        private void Modifier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ArticleItem item)
            {
                HandleModification(new List<ArticleItem> { item });
            }
        }

        /// <summary>
        /// Shared entry point for single and bulk changes. The user chooses a change type in
        /// ModificationTypeSelectorWindow: "Infos" and stock adjustments act only on the first
        /// target, while a promotion is applied to every target.
        /// </summary>
        private void HandleModification(IEnumerable<ArticleItem> targets)
        {
            if (!IsLicenceValid())
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. Les modifications sont temporairement désactivées.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            // The licence check comes before the empty-target check, so even an empty request from
            // a read-only app shows the warning.
            if (targets == null || !targets.Any()) return;
            var item = targets.First(); // For dialog context
            var selectorWin = new ModificationTypeSelectorWindow { Owner = Window.GetWindow(this) };
            if (selectorWin.ShowDialog() == true)
            {
                bool success = false;
                // Detail editing opens AddProductWindow for the first target only, even when
                // several products were selected.
                if (selectorWin.SelectedType == "Infos")
                {
                    // Single modification of details
                    var newWin = new AddProductWindow(item) { Owner = Window.GetWindow(this) };
                    newWin.ShowDialog();
                    success = newWin.IsSaved;
                }
                else if (selectorWin.SelectedType == "Promotion")
                {
                    // The promotion dialog is prefilled from the first target's promotion, with
                    // its stored UTC dates converted to local time for display.
                    var promoWin = new AddPromoWindow(item.PromoDiscountPercentage, item.PromoStartUtc?.ToLocalTime(), item.PromoExpiryUtc?.ToLocalTime())
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (promoWin.ShowDialog() == true)
                    {

                        int modifiedCount = 0;
                        foreach (var prod in targets)
                        {
                            // UpdateArticle takes a full article description, so each product's
                            // current fields are copied back unchanged and only the promotion
                            // values differ.
                            var updateInput = new UpdateArticleInput
                            {
                                Ugs = prod.Ugs,
                                Name = prod.Title,
                                Category = prod.Categories,
                                Unit = prod.Unit,
                                PurchasePrice = decimal.Parse(prod.PurchasePrice, CultureInfo.InvariantCulture),
                                SalePrice = decimal.Parse(prod.SalePrice, CultureInfo.InvariantCulture),
                                ImagePath = prod.ImagePath,
                                PromoDiscountPercentage = promoWin.IsDeleted ? 0 : promoWin.DiscountPercentage
                            };
                            // A deleted promotion is written as 0 percent with no start or end
                            // date; otherwise the dialog's local dates are converted back to UTC
                            // for storage.
                            if (!promoWin.IsDeleted)
                            {
                                updateInput.PromoStartUtc = promoWin.StartDate?.ToUniversalTime();
                                updateInput.PromoExpiryUtc = promoWin.ExpiryDate?.ToUniversalTime();
                            }
                            else
                            {
                                updateInput.PromoStartUtc = null;
                                updateInput.PromoExpiryUtc = null;
                            }

                            var op = InventoryRepository.Instance.UpdateArticle(updateInput);
                            if (op.Success) modifiedCount++;
                        }
                        // The bulk promotion counts as a success as soon as one product was
                        // updated, and only then does the page reload.
                        success = modifiedCount > 0;
                        if (success) ModernNotificationWindow.Show($"Promotion appliquée à {modifiedCount} article(s) !", "Succès", NotificationType.Success);
                    }
                }
                else
                {
                    // Stock adjustment
                    var newWin = new StockAdjustmentWindow(item, selectorWin.SelectedType) { Owner = Window.GetWindow(this) };
                    // Any selector choice other than "Infos" and "Promotion" is passed through as
                    // the adjustment type, and it applies to the first target only.
                    newWin.ShowDialog();
                    success = newWin.IsSaved;
                }

                // Cancelled or failed dialogs leave the list as it is; a success reloads
                // everything so statuses and counters are computed again.
                if (success) _ = LoadDataAsync();
            }
        }

        /// <summary>
        /// Fetches articles with metrics, assigns each a stock status with its colours, fills the
        /// four summary counters and refreshes the filtered, paged view; every error, including one
        /// from the fetch, ends in an error notice.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                
                // The repository call runs on a worker thread and the await resumes on the calling
                // context, which is the UI thread for every caller in this page.
                var items = await System.Threading.Tasks.Task.Run(() => InventoryRepository.Instance.GetArticlesWithMetrics());
                if (items == null) return;

                int thresholdPercent = SettingsService.Current.GlobalLowStockThresholdPercent;
                // A missing or non-positive setting falls back to a 10 percent low-stock
                // threshold.
                if (thresholdPercent <= 0) thresholdPercent = 10;

                int totalUnits = 0, lowStockCount = 0, outOfStockCount = 0;

                foreach (var a in items)
                {
                    // Items whose quantity is not an integer keep whatever status they already had
                    // and are left out of every counter.
                    if (int.TryParse(a.Quantity, out int qty))
                    {
                        totalUnits += qty;
                        // Zero or negative stock counts as out of stock, so a quantity of -2 is
                        // shown as "Rupture".
                        if (qty <= 0)
                        {
                            a.Status = "Rupture";
                            a.StatusColor = "#EF4444"; // Flat Red
                            a.StatusBg = "#FEF2F2";
                            outOfStockCount++;
                        }
                        else
                        {
                            // Positive stock is judged against the quantity of the last restock
                            // and the percentage threshold, and the result is either "Rupture
                            // imminente" or "En stock".
                            bool isLow = InventoryRepository.IsLowStock(qty, a.LastRestockQuantity, thresholdPercent);
                            if (isLow)
                            {
                                a.Status = "Rupture imminente";
                                a.StatusColor = "#D97706"; // Flat Amber
                                a.StatusBg = "#FFFBEB";
                                lowStockCount++;
                            }
                            else
                            {
                                a.Status = "En stock";
                                a.StatusColor = "#10B981"; // Flat Green
                                a.StatusBg = "#ECFDF5";
                            }
                        }
                    }
                }

                // Replaces the master list with the repository's order, so flags such as
                // IsSelected on the previous item objects are not carried over.
                _allProducts = new ObservableCollection<ArticleItem>(items);

                // Formats with French digit grouping, so 12345 units show as 12 345 with the
                // culture's group separator.
                txtTotalStock.Text = totalUnits.ToString("N0", CultureInfo.GetCultureInfo("fr-FR"));
                txtTotalItemsCount.Text = _allProducts.Count.ToString();
                txtLowStockCount.Text = lowStockCount.ToString();
                txtOutOfStockCount.Text = outOfStockCount.ToString();

                // Filtering also returns to page 1, so any reload, for example after a sale event,
                // brings the user back to the first page.
                ApplyFilter();
                sw.Stop();
                System.Diagnostics.Debug.WriteLine($"[PERF] ProduitsPage: LoadData {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the counters and list keep their previous
                // values.
                ModernNotificationWindow.Show("Erreur lors du chargement des données: " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        /// <summary>
        /// A ContextMenu normally opens on right-click, so the handler opens it on a left click,
        /// placed just below the button.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (btnExport.ContextMenu != null)
            {
                btnExport.ContextMenu.PlacementTarget = btnExport;
                btnExport.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btnExport.ContextMenu.IsOpen = true;
            }
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            if (btnImport.ContextMenu != null)
            {
                btnImport.ContextMenu.PlacementTarget = btnImport;
                btnImport.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btnImport.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// There is no separate Excel reader: after the format note, the same CSV import runs, and
        /// it accepts both semicolon and comma separators.
        /// </summary>
        private void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            ModernNotificationWindow.Show("Pour importer depuis Excel, veuillez enregistrer votre fichier au format 'CSV (séparateur point-virgule)' ou 'CSV (séparateur virgule)'.", "Note Import Excel", NotificationType.Info);
            ImportCSV_Click(sender, e);
        }

        private void ImportCSV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Fichiers CSV (*.csv)|*.csv|Tous les fichiers (*.*)|*.*",
                    Title = "Importer des produits depuis un CSV"
                };

                if (dlg.ShowDialog() == true)
                {
                    ProcessImport(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Erreur Import : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        /// <summary>
        /// Imports one article per data row. The first line is a header and its content picks the
        /// separator; each row needs at least five fields, and rows that are too short or blank are
        /// skipped without counting as errors.
        /// </summary>
        private void ProcessImport(string filePath)
        {
            if (!IsLicenceValid())
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. L'importation de produits est désactivée.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            try
            {
                // The file is read as UTF-8; a file with only a header line, or no lines at all,
                // stops here with a warning.
                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                if (lines.Length <= 1)
                {
                    ModernNotificationWindow.Show("Le fichier est vide ou ne contient que l'en-tête.", "Import", NotificationType.Warning);
                    return;
                }

                // A header containing any semicolon selects ';' for the whole file; otherwise ','
                // is used.
                char separator = lines[0].Contains(';') ? ';' : ',';
                int imported = 0;
                int errors = 0;

                for (int i = 1; i < lines.Length; i++)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Spaces and double quotes are trimmed from both ends of each field, so
                    // "Stylo" with padding around it becomes Stylo.
                    var parts = line.Split(separator).Select(p => p.Trim(' ', '"')).ToArray();
                    if (parts.Length >= 5)
                    {
                        try
                        {
                            // Fields are Name, UGS, Category, purchase price, sale price and an
                            // optional quantity. For example, Stylo;;Bureau;1.50;2.50 gives an
                            // article Stylo with an 8-character UGS taken from a new GUID,
                            // category Bureau, prices 1.50 and 2.50, unit Pièce and quantity 0.
                            var newInput = new NewArticleInput
                            {
                                Name = parts[0],
                                Ugs = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : Guid.NewGuid().ToString().Substring(0, 8),
                                Category = parts.Length > 2 ? parts[2] : "Divers",
                                Unit = "Pièce",
                                PurchasePrice = parts.Length > 3 && decimal.TryParse(parts[3], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out decimal purPrice) ? purPrice : 0,
                                SalePrice = parts.Length > 4 && decimal.TryParse(parts[4], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out decimal salePrice) ? salePrice : 0,
                                Quantity = parts.Length > 5 && int.TryParse(parts[5], out int qty) ? qty : 0
                            };

                            // A failed add and an exception while building or adding the row both
                            // count as one error, and the import moves on to the next row.
                            var op = InventoryRepository.Instance.AddArticle(newInput);
                            if (op.Success) imported++; else errors++;
                        }
                        catch { errors++; }
                    }
                }

                // The reload is started without waiting; the summary uses Success when at least
                // one row was imported and Warning otherwise.
                _ = LoadDataAsync();
                ModernNotificationWindow.Show($"{imported} produits importés avec succès ! ({errors} erreurs)", "Import Terminé", imported > 0 ? NotificationType.Success : NotificationType.Warning);
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Erreur lors du traitement du fichier : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }
        /// <summary>
        /// Exports the master list in its current sort order, including products hidden by the
        /// search or status filter, to a PDF named with the current date and time.
        /// </summary>
        private void ExportPDF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Fichier PDF (*.pdf)|*.pdf",
                    FileName = $"Inventaire_Articles_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                    Title = "Exporter l'inventaire en PDF"
                };

                if (dlg.ShowDialog() == true)
                {
                    new ReportService().GenerateInventoryPdf(dlg.FileName, _allProducts, "Liste des Articles");
                    ModernNotificationWindow.Show("Inventaire exporté avec succès en PDF !", "Export PDF", NotificationType.Success);
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Erreur PDF : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportGenericCsv("Excel", ";");
        }

        private void ExportCSV_Click(object sender, RoutedEventArgs e)
        {
            ExportGenericCsv("CSV", ",");
        }

        /// <summary>
        /// Writes every product in the master list as quoted CSV fields, with the header row in the
        /// same column order. "Excel" uses ';' and "CSV" uses ','; the type name also picks the
        /// dialog filter and the notification text.
        /// </summary>
        private void ExportGenericCsv(string type, string separator)
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = type == "Excel" ? "Fichier Excel CSV (*.csv)|*.csv" : "Fichier CSV (*.csv)|*.csv",
                    FileName = $"Export_Articles_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                    Title = "Exporter en " + type
                };

                if (dlg.ShowDialog() == true)
                {
                    var sb = new StringBuilder();
                    sb.Append('\uFEFF'); // UTF-8 BOM
                    var headerParts = new[] { "Nom", "UGS", "Categorie", "Prix Achat", "Prix Vente", "Stock", "Chiffre Affaires", "Statut" };
                    // Header cells are quoted the same way as data cells, so both formats share
                    // one quoting rule.
                    sb.AppendLine(string.Join(separator, headerParts.Select(h => $"\"{h}\"")));

                    foreach (var a in _allProducts)
                    {
                        var lines = new[] { a.Title, a.Ugs, a.Categories, a.PurchasePriceLabel, a.SalePriceLabel, a.Quantity, a.RevenueLabel, a.Status };
                        // Each field is wrapped in quotes with inner quotes doubled: a title 12"
                        // screen is written as "12"" screen". A null field becomes an empty quoted
                        // field.
                        sb.AppendLine(string.Join(separator, lines.Select(l => $"\"{l?.Replace("\"", "\"\"")}\"")));
                    }

                    File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    ModernNotificationWindow.Show($"{type} généré avec succès !", "Export terminé", NotificationType.Success);
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show($"Erreur {type} : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        private void ApplyFilter()
        {
            // The query is trimmed and lower-cased once, and each product field is lower-cased
            // before the substring test, so the search ignores case.
            string query = txtSearch.Text.ToLower().Trim();
            
            // A product must match the text in its title, UGS or category, and, when a status
            // filter is active, have exactly that status; an empty query matches every product.
            _filteredSource = _allProducts.Where(p => 
                (string.IsNullOrEmpty(query) || 
                 (p.Title != null && p.Title.ToLower().Contains(query)) || 
                 (p.Ugs != null && p.Ugs.ToLower().Contains(query)) || 
                 (p.Categories != null && p.Categories.ToLower().Contains(query))) &&
                (_selectedStatusFilter != "Rupture" || p.Status == "Rupture") &&
                (_selectedStatusFilter != "Rupture imminente" || p.Status == "Rupture imminente") &&
                (_selectedStatusFilter != "En stock" || p.Status == "En stock")
            ).ToList();

            // Any change to the search, status filter, sort or data returns to the first page
            // before the page is drawn.
            _currentPage = 1;
            UpdatePaginationUI();
        }

        private void CardLowStock_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the same card twice toggles back to "Tous", so the second click clears the
            // filter.
            _selectedStatusFilter = _selectedStatusFilter == "Rupture imminente" ? "Tous" : "Rupture imminente";
            ApplyFilter();
        }

        private void CardOutOfStock_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _selectedStatusFilter = _selectedStatusFilter == "Rupture" ? "Tous" : "Rupture";
            ApplyFilter();
        }

        private void CardAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Always clears the status filter, but the search text still applies.
            _selectedStatusFilter = "Tous";
            ApplyFilter();
        }

        private void UpdatePaginationUI()
        {
            int totalRecords = _filteredSource.Count;
            // With 45 matching products and 20 per page there are 3 pages; an empty result still
            // counts as one page so the clamps below keep _currentPage at 1.
            int totalPages = (int)Math.Ceiling((double)totalRecords / _pageSize);
            if (totalPages < 1) totalPages = 1;
            // Clamping covers a page number from a clicked button, or a list that shrank after a
            // deletion or filter change.
            if (_currentPage > totalPages) _currentPage = totalPages;
            if (_currentPage < 1) _currentPage = 1;

            // Slice data for current page
            var pagedData = _filteredSource.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();
            // The flagged items are listed first: the new ItemsSource and each Add below raise
            // SelectionChanged, which rewrites the page's IsSelected flags from the ListBox.
            var flaggedItems = pagedData.Where(p => p.IsSelected).ToList();
            lbProducts.ItemsSource = new ObservableCollection<ArticleItem>(pagedData);

            // Synchronize visual check marks of the selected items
            foreach (var item in flaggedItems)
            {
                // Adding to SelectedItems raises SelectionChanged each time, and the check avoids
                // adding an item that is already selected.
                if (!lbProducts.SelectedItems.Contains(item))
                    lbProducts.SelectedItems.Add(item);
            }

            // Update Pagination info text
            int startIndex = totalRecords == 0 ? 0 : (_currentPage - 1) * _pageSize + 1;
            // On page 3 of 45 records the text reads 41-45; with no records it reads 0-0 sur 0.
            int endIndex = Math.Min(_currentPage * _pageSize, totalRecords);
            txtPaginationInfo.Text = $"Affichage de {startIndex}-{endIndex} sur {totalRecords} entrées";

            // Update Prev/Next buttons
            btnPrev.IsEnabled = _currentPage > 1;
            btnNext.IsEnabled = _currentPage < totalPages;

            // Update Page Numbers
            var pageNumbers = new List<PageNumberModel>();
            // Up to five page buttons are shown around the current page: page 7 of 10 shows 5 to
            // 9, while page 9 of 10 first gives 7 to 10 and is shifted to 6 to 10 to keep five
            // buttons.
            int startPage = Math.Max(1, _currentPage - 2);
            int endPage = Math.Min(totalPages, startPage + 4);
            if (endPage - startPage < 4) startPage = Math.Max(1, endPage - 4);

            for (int i = startPage; i <= endPage; i++)
            {
                pageNumbers.Add(new PageNumberModel { Number = i, IsSelected = (i == _currentPage) });
            }
            icPageNumbers.ItemsSource = pageNumbers;
        }

        private void PageNumber_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PageNumberModel model)
            {
                // The number comes from the button's data; UpdatePaginationUI clamps it if the
                // list has changed since the buttons were built.
                _currentPage = model.Number;
                UpdatePaginationUI();
            }
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                UpdatePaginationUI();
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Unlike UpdatePaginationUI, this count has no floor of one, so with no records the
            // page stays at 1.
            int totalPages = (int)Math.Ceiling((double)_filteredSource.Count / _pageSize);
            if (_currentPage < totalPages)
            {
                _currentPage++;
                UpdatePaginationUI();
            }
        }

        /// <summary>
        /// Every keystroke filters again and returns to page 1.
        /// </summary>
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void btnNewProduct_Click(object sender, RoutedEventArgs e) 
        {
            if (!IsLicenceValid())
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. La création d'articles est désactivée.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            // Without an article argument the window creates a new product; the page reloads only
            // if it reports a saved result.
            var win = new AddProductWindow
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
            if (win.IsSaved) _ = LoadDataAsync();
        }

        private void ListBoxItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Like the edit buttons, which are hidden without CanModify, a double click edits only
            // for a user who may modify products.
            if (CanModify && sender is System.Windows.Controls.ListBoxItem item && item.DataContext is ArticleItem product)
            {
                // Marking the event handled keeps the double click from going on to other handlers
                // once the edit dialog is opened.
                e.Handled = true;
                HandleModification(new List<ArticleItem> { product });
            }
        }

        private void btnEditSelected_Click(object sender, RoutedEventArgs e)
        {
            // Flags on every page take priority, so a bulk edit covers selected products that are
            // not on the visible page; otherwise the ListBox's own selected item is used.
            var selectedItems = _allProducts.Where(p => p.IsSelected).ToList();
            if (selectedItems.Count > 0)
            {
                HandleModification(selectedItems);
            }
            else if (lbProducts.SelectedItem is ArticleItem product)
            {
                HandleModification(new List<ArticleItem> { product });
            }
        }

        private void btnDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLicenceValid())
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. La suppression d'articles est désactivée.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            // The selection comes from IsSelected flags on the whole master list, including
            // products on other pages and products hidden by the current filter.
            var selectedItems = _allProducts.Where(p => p.IsSelected).ToList();
            if (selectedItems.Count == 0) return;

            bool confirm = ModernNotificationWindow.ShowConfirm($"Êtes-vous sûr de vouloir supprimer {selectedItems.Count} article(s) définitivement ?", "Confirmation de suppression");
            if (confirm)
            {
                foreach (var product in selectedItems)
                {
                    InventoryRepository.Instance.DeleteArticle(product.Ugs);
                    // Each deleted product is also removed from the master list, so the view is
                    // redrawn by ApplyFilter without a reload from the repository.
                    _allProducts.Remove(product);
                }
                ApplyFilter();
            }
        }

        private void btnDetails_Click(object sender, RoutedEventArgs e)
        {
            // Navigation goes through MainWindow, so nothing happens when the page is hosted in
            // any other kind of window.
            if (sender is FrameworkElement fe && fe.DataContext is ArticleItem item && Window.GetWindow(this) is MainWindow mw)
            {
                mw.NavigateToArticleDetails(item);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLicenceValid())
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. La suppression d'articles est désactivée.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            if (sender is FrameworkElement fe && fe.DataContext is ArticleItem item)
            {
                bool confirm = ModernNotificationWindow.ShowConfirm($"Voulez-vous vraiment supprimer l'article '{item.Title}' définitivement ?", "Suppression Article");
                if (confirm)
                {
                    // The article is deleted by its UGS, then removed locally, and the list is
                    // filtered again, which returns to page 1.
                    InventoryRepository.Instance.DeleteArticle(item.Ugs);
                    _allProducts.Remove(item);
                    ApplyFilter();
                }
            }
        }

        private void lbProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the items on the current page are updated from the ListBox; flags on other
            // pages keep their values, so a selection can span several pages.
            if (lbProducts.ItemsSource is IEnumerable<ArticleItem> filtered)
            {
                foreach (var item in filtered)
                {
                    item.IsSelected = lbProducts.SelectedItems.Contains(item);
                }
            }
            UpdateGlobalSelectionCount();
        }

        private void btnCloseFloating_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises SelectionChanged, which unflags this page's items only; the bar is
            // then collapsed directly, whatever that recount showed.
            lbProducts.SelectedItems.Clear();
            FloatingBar.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void UpdateGlobalSelectionCount()
        {
            // Counts flags across the whole master list, not just the visible page, so the bar
            // reflects selections on every page.
            int count = _allProducts.Count(p => p.IsSelected);
            if (count > 0)
            {
                FloatingBar.Visibility = System.Windows.Visibility.Visible;
                // Adds a plural s only above one: 1 gives "1 Sélectionné", 3 gives "3
                // Sélectionnés".
                txtSelectedCount.Text = $"{count} Sélectionné{(count > 1 ? "s" : "")}";
            }
            else
            {
                FloatingBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void chkAll_Checked(object sender, RoutedEventArgs e)
        {
            // Flags every product, including those on other pages and those hidden by the search
            // or status filter, so a bulk edit or delete that follows acts on all of them.
            foreach (var p in _allProducts)
            {
                p.IsSelected = true;
            }
            UpdateGlobalSelectionCount();

            // Each Add raises SelectionChanged, which briefly unflags the page items not yet
            // added; once the loop ends every item on the page is selected and flagged again.
            if (lbProducts.ItemsSource is IEnumerable<ArticleItem> filtered)
            {
                foreach (var item in filtered)
                {
                    if (!lbProducts.SelectedItems.Contains(item))
                        lbProducts.SelectedItems.Add(item);
                }
            }
        }

        private void chkAll_Unchecked(object sender, RoutedEventArgs e)
        {
            // Flags are cleared on the master list first, so the SelectionChanged raised by the
            // Clear below finds nothing left to unflag on other pages.
            foreach (var p in _allProducts)
            {
                p.IsSelected = false;
            }
            UpdateGlobalSelectionCount();
            lbProducts.SelectedItems.Clear();
        }
    }
}
