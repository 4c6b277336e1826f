/*
 * Runs a point-of-sale screen. It loads articles and categories from InventoryRepository on a
 * background thread, builds a lowercase barcode index and category chips, and filters the product
 * grid by the selected chip and by debounced search text, showing the matches in batches as the
 * user scrolls. Cart buttons add and adjust PosCartItem lines, capped by the stock parsed from
 * each article's Quantity. Every edit calls MarkCartAsModified and then UpdateTotals, which
 * computes the discounts and grand total and keeps the amount-paid and change fields in step.
 * Checkout runs its guards, saves a SaleReceipt through SalesRepository and keeps the saved
 * receipt for printing. Sale and inventory events trigger a reload, and the handlers are detached
 * on Unloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelviTec.Models;

namespace BelviTec.Views
{
    public partial class PosPage : UserControl
    {
        /// <summary>
        /// FilterProducts shows the first 40 matches, and PosScrollViewer_ScrollChanged appends 40
        /// more each time the user nears the bottom of the grid.
        /// </summary>
        private const int BATCH_SIZE = 40; // Nombre d'articles chargés à chaque scroll (lazy loading)
        /// <summary>
        /// Receipt returned by the last successful SaveSale. btnPrint_Click prints only this
        /// receipt, and btnReset_Click clears it; later cart edits do not.
        /// </summary>
        private SaleReceipt? _lastSavedReceipt;
        /// <summary>
        /// Source for the pending 300 ms search delay. Each keystroke cancels the previous one, so
        /// only the last pause in typing triggers FilterProducts.
        /// </summary>
        private System.Threading.CancellationTokenSource? _searchCts;

        /// <summary>
        /// Exposed IsManager property for XAML bindings (Explicit discount types).
        /// </summary>
        public bool IsManager => MainWindow.CurrentUser != null && 
                                 (MainWindow.CurrentUser.IsAdmin || 
                                  MainWindow.CurrentUser.Role?.ToUpper() == "GÉRANT" || 
                                  MainWindow.CurrentUser.Role?.ToUpper() == "GERANT");

        /// <summary>
        /// Full article list from the last LoadDataAsync. It is replaced by a new collection on
        /// each reload, not cleared, and filtering reads it on a background thread.
        /// </summary>
        private ObservableCollection<ArticleItem> _allProducts = new ObservableCollection<ArticleItem>();
        /// <summary>
        /// Visible slice bound to icProductGrid, which grows by BATCH_SIZE on scroll.
        /// FilterProducts replaces it with a new instance and rebinds ItemsSource.
        /// </summary>
        private ObservableCollection<ArticleItem> _filteredProducts = new ObservableCollection<ArticleItem>();
        /// <summary>
        /// Every match of the current filter. _filteredProducts is always a leading prefix of this
        /// list, in the same order.
        /// </summary>
        private System.Collections.Generic.List<ArticleItem> _allFilteredProducts = new System.Collections.Generic.List<ArticleItem>();
        /// <summary>
        /// Keys are Ugs values lowercased. When two articles share a code that differs only in
        /// case, the first one loaded wins because later ones are skipped.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ArticleItem> _barcodeIndex = new System.Collections.Generic.Dictionary<string, ArticleItem>();
        /// <summary>
        /// One line per Ugs: adding a product that is already in the cart increments that line's
        /// quantity instead of adding a second line.
        /// </summary>
        private ObservableCollection<PosCartItem> _cartItems = new ObservableCollection<PosCartItem>();
        /// <summary>
        /// Set after a successful checkout and cleared by any cart edit. While it is set, checking
        /// out again asks for confirmation first.
        /// </summary>
        private bool _isCartAlreadyValidated;
        /// <summary>
        /// Total after all discounts, recomputed by UpdateTotals. Checkout, the exact-amount button
        /// and the change calculation all read it.
        /// </summary>
        private decimal _currentGrandTotal;
        /// <summary>
        /// Grand total from the previous UpdateTotals. When the amount-paid field still equals it,
        /// the field counts as auto-filled and follows the new total.
        /// </summary>
        private decimal _lastGrandTotal;
        /// <summary>
        /// Receipt number shown in the validated badge and in the re-checkout prompt.
        /// MarkCartAsModified empties it.
        /// </summary>
        private string _validatedReceiptNumber = string.Empty;
        /// <summary>
        /// Sum of the per-line discounts plus the global discount amount. It is saved as the
        /// receipt's TotalDiscount and shown in txtProductDiscount.
        /// </summary>
        private decimal _currentTotalDiscount;
        /// <summary>
        /// True means txtGlobalDiscount holds a percentage, false a fixed FCFA amount.
        /// btnGlobalDiscountType_Click toggles it.
        /// </summary>
        private bool _isGlobalDiscountPercentage = true;

        /// <summary>
        /// DataContext is the page itself so XAML can bind to IsManager. The three repository
        /// subscriptions made here are removed in PosPage_Unloaded.
        /// </summary>
        public PosPage()
        {
            InitializeComponent();
            DataContext = this;

            icProductGrid.ItemsSource = _filteredProducts;
            icCartList.ItemsSource = _cartItems;

            // Recording and cancelling a sale share one handler, and both reload the product list.
            SalesRepository.Instance.SaleRecorded += SalesRepository_OnSaleEvent;
            SalesRepository.Instance.SaleCancelled += SalesRepository_OnSaleEvent;
            InventoryRepository.InventoryChanged += InventoryRepository_InventoryChanged;
            this.Unloaded += PosPage_Unloaded;

            if (MainWindow.CurrentUser != null)
            {
                TxtAgentName.Text = $"Agent : {MainWindow.CurrentUser.FullName}";
                TxtUserProfileName.Text = MainWindow.CurrentUser.FullName;
                // A null role is shown as "AGENT".
                TxtUserProfileRole.Text = (MainWindow.CurrentUser.Role ?? "AGENT").ToUpper();
            }
        }

        /// <summary>
        /// ShowDialog blocks until the history dialog closes, so the reload that follows picks up
        /// any changes made there. The reload is started without awaiting it.
        /// </summary>
        private void btnSalesHistory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SalesHistoryDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Navigation happens only when the application's main window is a MainWindow; otherwise
        /// the click does nothing.
        /// </summary>
        private void btnRegularisation_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.NavigateToRegularisation();
            }
        }

        /// <summary>
        /// LoadDataAsync touches controls, so the reload is queued on this page's dispatcher
        /// whichever thread raised the event.
        /// </summary>
        private void SalesRepository_OnSaleEvent(object? sender, SaleReceipt e)
        {
            Dispatcher.BeginInvoke(() => _ = LoadDataAsync());
        }

        private void InventoryRepository_InventoryChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() => _ = LoadDataAsync());
        }

        /// <summary>
        /// Detaches exactly the three handlers attached in the constructor, so an unloaded page
        /// stops reloading on repository events.
        /// </summary>
        private void PosPage_Unloaded(object sender, RoutedEventArgs e)
        {
            SalesRepository.Instance.SaleRecorded -= SalesRepository_OnSaleEvent;
            SalesRepository.Instance.SaleCancelled -= SalesRepository_OnSaleEvent;
            InventoryRepository.InventoryChanged -= InventoryRepository_InventoryChanged;
        }

        /// <summary>
        /// Loads only while no products are held, so returning to a page that is already filled
        /// does not reload it; the repository events keep it current.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_allProducts.Count == 0)
            {
                _ = LoadDataAsync();
            }
        }

        /// <summary>
        /// Reads articles and categories on a thread-pool thread, then, back on the UI thread,
        /// rebuilds _allProducts, the barcode index and the chips. Selecting the first chip at the
        /// end raises the chips' selection change, and that is what refreshes the grid after a
        /// reload.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            var (products, categories) = await System.Threading.Tasks.Task.Run(() =>
            {
                var items = new System.Collections.Generic.List<ArticleItem>(InventoryRepository.Instance.GetArticles());
                // "Show All" is put first as a sentinel; it is removed again below before the
                // merge and re-added in front of the sorted list.
                var cats = new System.Collections.Generic.List<string> { "Show All" };
                cats.AddRange(InventoryRepository.Instance.GetCategories());
                return (items, cats);
            });

            _allProducts = new ObservableCollection<ArticleItem>(products);

            // Rebuild O(1) barcode index
            _barcodeIndex.Clear();
            // For example, articles with Ugs "AB12" and "ab12" both map to the key "ab12", and
            // only the first of them is kept.
            foreach (var item in products)
            {
                if (!string.IsNullOrWhiteSpace(item.Ugs) && !_barcodeIndex.ContainsKey(item.Ugs.ToLowerInvariant()))
                {
                    _barcodeIndex[item.Ugs.ToLowerInvariant()] = item;
                }
            }

            // Repository categories are merged with the categories found on the products. Blanks
            // are dropped, case-insensitive duplicates removed and the rest sorted. Example:
            // repository ["Boissons"] and products "boissons" and "Snacks" give ["Show All",
            // "Boissons", "Snacks"], because Distinct keeps the first spelling it meets.
            var uniqueCategories = new System.Collections.Generic.List<string> { "Show All" };
            var categoriesList = categories ?? new System.Collections.Generic.List<string>();
            
            var productDistinctCategories = products
                .Select(p => p.Categories)
                .Where(c => !string.IsNullOrWhiteSpace(c));

            var allCategories = categoriesList
                .Where(c => c != "Show All")
                .Concat(productDistinctCategories)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x);

            uniqueCategories.AddRange(allCategories);

            // The sentinel is shown as "Tous", but RawCategory keeps "Show All", which
            // IsCategoryMatch treats as no filter.
            var chips = uniqueCategories.Select(c => new PosCategoryChip
            {
                RawCategory = c,
                DisplayName = c == "Show All" ? "Tous" : c
            }).ToList();

            listCategoryChips.ItemsSource = chips;
            listCategoryChips.SelectedIndex = 0;
        }

        /// <summary>
        /// An empty or sentinel filter matches everything. Otherwise both sides are trimmed and
        /// stripped of accents, and a match is equality ignoring case or either string containing
        /// the other. Example: product "Électronique, Téléphones" with filter "telephones" becomes
        /// "Electronique, Telephones", which contains the filter, so it matches. Product "Tel" also
        /// matches filter "Telephones".
        /// </summary>
        private static bool IsCategoryMatch(string productCategory, string filterCategory)
        {
            if (string.IsNullOrWhiteSpace(filterCategory) || filterCategory == "Show All" || filterCategory == "Tous") return true;
            if (string.IsNullOrWhiteSpace(productCategory)) return false;

            string p = RemoveAccents(productCategory.Trim());
            string f = RemoveAccents(filterCategory.Trim());

            if (string.Equals(p, f, StringComparison.OrdinalIgnoreCase)) return true;

            return p.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 || f.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// FormD splits an accented letter into its base letter plus a combining mark. The marks
        /// (NonSpacingMark) are dropped and the rest is recomposed to FormC, so "é" becomes "e".
        /// Input that is empty or only whitespace returns an empty string.
        /// </summary>
        private static string RemoveAccents(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string normalizedString = text.Normalize(System.Text.NormalizationForm.FormD);
            var stringBuilder = new System.Text.StringBuilder(normalizedString.Length);

            for (int i = 0; i < normalizedString.Length; i++)
            {
                char c = normalizedString[i];
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Is async void because event handlers call it. A barcode hit completes synchronously.
        /// Otherwise the text and category filter runs on a background thread, and the results are
        /// assigned when the method resumes on the UI thread; when runs overlap, the last one to
        /// finish sets the grid.
        /// </summary>
        private async void FilterProducts()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Lowercased once so it compares directly with the lowercased Title and Ugs and with
            // the barcode index keys.
            string search = txtSearch.Text?.ToLowerInvariant() ?? string.Empty;
            string category = "Show All";
            
            var selectedChip = listCategoryChips.SelectedItem as PosCategoryChip;
            if (selectedChip != null)
            {
                category = selectedChip.RawCategory;
            }

            // O(1) Direct Barcode Match
            if (!string.IsNullOrWhiteSpace(search) && _barcodeIndex.TryGetValue(search, out var scannedProduct))
            {
                // An exact code match shows only that article and ignores the selected category
                // chip.
                _allFilteredProducts = new System.Collections.Generic.List<ArticleItem> { scannedProduct };
            }
            else
            {
                // Run filtering on background thread to unblock UI
                _allFilteredProducts = await System.Threading.Tasks.Task.Run(() => 
                    _allProducts.Where(p => IsCategoryMatch(p.Categories, category) && (
                        string.IsNullOrWhiteSpace(search) ||
                        (p.Title?.ToLowerInvariant().Contains(search) == true) ||
                        (p.Ugs?.ToLowerInvariant().Contains(search) == true)
                    )).ToList());
            }

            // Charger le premier lot
            _filteredProducts = new ObservableCollection<ArticleItem>(_allFilteredProducts.Take(BATCH_SIZE));
            // Rebinding is needed because a new collection instance was created; without it the
            // grid would keep showing the old one.
            icProductGrid.ItemsSource = _filteredProducts;
            
            sw.Stop();
        }

        /// <summary>
        /// Fires when scrolling down to within 50 px of the end. Example: with 100 matches and 40
        /// shown, the first trigger adds items 41–80, the next adds 81–100, and later triggers add
        /// nothing.
        /// </summary>
        private void PosScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Détecter si l'utilisateur a scrollé vers le bas (dans les 50 derniers pixels)
            if (e.VerticalChange > 0 && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 50)
            {
                // Injecter le prochain lot d'articles
                int currentCount = _filteredProducts.Count;
                // Skip(currentCount) depends on _filteredProducts being a prefix of
                // _allFilteredProducts.
                if (currentCount < _allFilteredProducts.Count)
                {
                    var nextBatch = _allFilteredProducts.Skip(currentCount).Take(BATCH_SIZE);
                    foreach (var item in nextBatch)
                    {
                        _filteredProducts.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Each keystroke cancels the previous delay; a cancelled delay leaves its continuation
        /// with IsCanceled set, so nothing runs. Example: typing "abc" quickly calls FilterProducts
        /// once, 300 ms after the "c", and a scanner typing a whole code triggers one lookup.
        /// </summary>
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchCts?.Cancel();
            _searchCts = new System.Threading.CancellationTokenSource();
            var token = _searchCts.Token;
            
            // The continuation is scheduled on the UI synchronization context captured here, so it
            // runs on the dispatcher thread.
            System.Threading.Tasks.Task.Delay(300, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    Dispatcher.Invoke(() => FilterProducts());
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Also runs when LoadDataAsync selects the first chip after a reload.
        /// </summary>
        private void listCategoryChips_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterProducts();
        }

        /// <summary>
        /// Any edit ends the validated state: the badge is hidden and the receipt number is
        /// forgotten, so the next checkout asks no confirmation. _lastSavedReceipt is kept, so
        /// printing still reprints the last saved sale.
        /// </summary>
        private void MarkCartAsModified()
        {
            if (_isCartAlreadyValidated)
            {
                _isCartAlreadyValidated = false;
                _validatedReceiptNumber = string.Empty;
                if (ValidatedCartBadge != null)
                {
                    ValidatedCartBadge.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The stock cap comes from parsing product.Quantity; a failed parse gives 0, so an article
        /// with an unparsable quantity counts as out of stock.
        /// </summary>
        private void btnAddToCart_Click(object sender, RoutedEventArgs e)
        {
            MarkCartAsModified();
            if (sender is Button btn && btn.DataContext is ArticleItem product)
            {
                // Validation de Stock disponible (actuel)
                int.TryParse(product.Quantity, out int maxStock);

                // Lines are matched by exact Ugs equality, which is case-sensitive, unlike the
                // lowercased barcode index.
                var existingItem = _cartItems.FirstOrDefault(i => i.Article.Ugs == product.Ugs);
                if (existingItem != null)
                {
                    // Example: with stock "3" and a line already at 3, the add is refused with a
                    // warning.
                    if (existingItem.Quantity >= maxStock)
                    {
                        ModernNotificationWindow.Show($"Stock insuffisant pour {product.Title} (Max: {maxStock}).", "Vente impossible", NotificationType.Warning);
                        return;
                    }
                    existingItem.Quantity++;
                }
                else
                {
                    if (maxStock <= 0)
                    {
                        ModernNotificationWindow.Show($"Stock épuisé pour {product.Title}.", "Vente impossible", NotificationType.Warning);
                        return;
                    }

                    // A comma decimal is turned into a dot and parsed with the invariant culture,
                    // so "1500,50" gives 1500.50. A null price is read as "0", and a failed parse
                    // also leaves 0.
                    decimal.TryParse((product.SalePrice ?? "0").Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal price);
                    var newItem = new PosCartItem
                    {
                        Article = product,
                        UnitPrice = price,
                        Quantity = 1
                    };

                    // An active promotion seeds the line's percentage and computes its total from
                    // it; otherwise the plain total is computed.
                    if (product.IsPromoActive)
                    {
                        newItem.DiscountPercentage = product.PromoDiscountPercentage;
                        newItem.CalculateTotalFromPercentage();
                    }
                    else
                    {
                        newItem.CalculateTotal();
                    }
                    
                    _cartItems.Add(newItem);
                }

                // Totals and the payment fields refresh after every change, including a merge into
                // an existing line.
                UpdateTotals();
            }
        }

        private void btnRemoveFromCart_Click(object sender, RoutedEventArgs e)
        {
            MarkCartAsModified();
            if (sender is Button btn && btn.DataContext is PosCartItem cartItem)
            {
                _cartItems.Remove(cartItem);
                UpdateTotals();
            }
        }

        /// <summary>
        /// Applies the same stock cap as adding, read from the article's current Quantity.
        /// </summary>
        private void btnIncreaseQty_Click(object sender, RoutedEventArgs e)
        {
            MarkCartAsModified();
            if (sender is Button btn && btn.DataContext is PosCartItem item)
            {
                int.TryParse(item.Article.Quantity, out int maxStock);
                if (item.Quantity >= maxStock)
                {
                    ModernNotificationWindow.Show($"Stock insuffisant pour {item.Article.Title} (Max: {maxStock}).", "Vente impossible", NotificationType.Warning);
                    return;
                }
                item.Quantity++;
                UpdateTotals();
            }
        }

        /// <summary>
        /// A line at quantity 1 is removed rather than set to 0, so no cart line ever has a
        /// quantity below 1.
        /// </summary>
        private void btnDecreaseQty_Click(object sender, RoutedEventArgs e)
        {
            MarkCartAsModified();
            if (sender is Button btn && btn.DataContext is PosCartItem item)
            {
                if (item.Quantity > 1)
                    item.Quantity--;
                else
                    _cartItems.Remove(item);

                UpdateTotals();
            }
        }

        /// <summary>
        /// Columns are floor((width − 24) / 165), limited to 3–7, and the width is split evenly
        /// between them. Example: 900 px gives 876 / 165 = 5.3, so 5 columns of floor(876 / 5) =
        /// 175 px. At 400 px, 376 / 165 = 2.3 is raised to 3 columns of 125 px.
        /// </summary>
        private void PosScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double width = e.NewSize.Width - 24;
            if (width <= 0) return;

            int targetColumns = (int)Math.Floor(width / 165.0);
            if (targetColumns < 3) targetColumns = 3;
            if (targetColumns > 7) targetColumns = 7;

            double itemWidth = Math.Floor(width / targetColumns);

            // The WrapPanel is the items panel of icProductGrid, reached through the visual tree.
            // Until the template is applied it is not found, and only the grid width is set.
            var wrapPanel = FindVisualChild<WrapPanel>(icProductGrid);
            if (wrapPanel != null)
            {
                wrapPanel.ItemWidth = itemWidth;
                wrapPanel.Width = width;
            }
            icProductGrid.Width = width;
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first child of type T (the items panel).
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var inner = FindVisualChild<T>(child);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// The typed number stays and is reinterpreted, so "10" changes from 10 % to 10 FCFA.
        /// </summary>
        private void btnGlobalDiscountType_Click(object sender, RoutedEventArgs e)
        {
            MarkCartAsModified();
            _isGlobalDiscountPercentage = !_isGlobalDiscountPercentage;
            TxtGlobalDiscountType.Text = _isGlobalDiscountPercentage ? "%" : "FCFA";
            UpdateTotals();
        }

        /// <summary>
        /// Recalculates on every keystroke; text that does not parse gives no global discount.
        /// </summary>
        private void txtGlobalDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            MarkCartAsModified();
            UpdateTotals();
        }

        /// <summary>
        /// The last entry, "+ Configurer...", is an action. Choosing it opens a dialog, and a
        /// non-empty name is inserted just before it and selected; cancelling, or entering a blank
        /// name, goes back to the first entry. The new method is added only to this ComboBox's
        /// items.
        /// </summary>
        private void cmbPaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbPaymentMethod.SelectedItem is ComboBoxItem selectedItem)
            {
                if (selectedItem.Content?.ToString() == "+ Configurer...")
                {
                    var dialog = new SimpleInputDialog("Nouveau Moyen de Règlement", "Saisir le nom du mode de paiement (ex: Orange Money, Wave, Virement) :");
                    dialog.Owner = Window.GetWindow(this);
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputValue))
                    {
                        string newMethod = dialog.InputValue.Trim();
                        var newItem = new ComboBoxItem { Content = newMethod };
                        newItem.IsSelected = true;
                        // Insérer avant "+ Configurer..."
                        cmbPaymentMethod.Items.Insert(cmbPaymentMethod.Items.Count - 1, newItem);
                        // Setting SelectedItem raises this handler again, but the new item is not
                        // the configure entry, so nothing more happens.
                        cmbPaymentMethod.SelectedItem = newItem;
                    }
                    else
                    {
                        cmbPaymentMethod.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Removes "FCFA", "CFA" and every "F" ignoring case, then all whitespace, including U+00A0
        /// and U+202F, which some cultures use as group separators in N0 output. It parses with the
        /// current culture first, then with the invariant culture after turning commas into dots.
        /// Example: "12 500 FCFA" becomes "12500", which is 12500. Empty or unparsable input gives
        /// 0.
        /// </summary>
        private static decimal ParseCurrencyAmount(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0M;
            string clean = input.Replace("FCFA", "", StringComparison.OrdinalIgnoreCase)
                               .Replace("CFA", "", StringComparison.OrdinalIgnoreCase)
                               .Replace("F", "", StringComparison.OrdinalIgnoreCase)
                               .Trim();
            clean = new string(clean.Where(c => !char.IsWhiteSpace(c) && c != '\u00A0' && c != '\u202F').ToArray());
            if (string.IsNullOrEmpty(clean)) return 0M;

            if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal res)) return res;
            if (decimal.TryParse(clean.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out res)) return res;
            return 0M;
        }

        /// <summary>
        /// Writes the grand total in N0 format, which ParseCurrencyAmount reads back, and selects
        /// the text so the cashier can type over it.
        /// </summary>
        private void btnExactAmount_Click(object sender, RoutedEventArgs e)
        {
            if (txtAmountPaid != null)
            {
                txtAmountPaid.Text = _currentGrandTotal.ToString("N0");
                txtAmountPaid.Focus();
                txtAmountPaid.SelectAll();
            }
            RecalculateReliquat();
        }

        private void txtAmountPaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateReliquat();
        }

        /// <summary>
        /// Change is amount paid minus grand total, never below 0. Example: a total of 12 350 with
        /// 15 000 paid shows 2 650 FCFA.
        /// </summary>
        private void RecalculateReliquat()
        {
            if (txtAmountPaid == null || txtReliquat == null) return;
            decimal amountPaid = ParseCurrencyAmount(txtAmountPaid.Text);
            decimal diff = amountPaid - _currentGrandTotal;
            if (diff < 0) diff = 0;
            txtReliquat.Text = $"{diff:N0} FCFA";
        }

        /// <summary>
        /// Example: lines of 2 × 5000 and 1 × 3000, one with a 500 discount, give a subtotal of
        /// 13000 and a net of 12500. A 10 % global discount adds 1250, for a total discount of 1750
        /// and a grand total of 11250. In FCFA mode, "20000" is limited to 12500, which gives a
        /// grand total of 0.
        /// </summary>
        private void UpdateTotals()
        {
            if (txtSubTotal == null || txtProductDiscount == null || txtGrandTotal == null) return;

            // Subtotal before any discount; each line's Discount comes from PosCartItem.
            decimal subTotal = _cartItems.Sum(i => i.Quantity * i.UnitPrice);
            decimal productDiscounts = _cartItems.Sum(i => i.Discount);
            // The global percentage applies to this net figure after line discounts, not to the
            // subtotal.
            decimal netAfterProductDiscounts = Math.Max(0, subTotal - productDiscounts);

            decimal globalDiscountAmount = 0M;
            if (txtGlobalDiscount != null && decimal.TryParse(txtGlobalDiscount.Text.Replace("%", "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal globalDisc))
            {
                if (_isGlobalDiscountPercentage)
                {
                    globalDisc = Math.Clamp(globalDisc, 0M, 100M);
                    globalDiscountAmount = netAfterProductDiscounts * (globalDisc / 100M);
                }
                else
                {
                    globalDiscountAmount = Math.Clamp(globalDisc, 0M, netAfterProductDiscounts);
                }
            }

            _currentTotalDiscount = productDiscounts + globalDiscountAmount;
            _currentGrandTotal = Math.Max(0, subTotal - _currentTotalDiscount);

            txtSubTotal.Text = $"{subTotal:N0} FCFA";
            txtProductDiscount.Text = $"{_currentTotalDiscount:N0} FCFA";
            txtGrandTotal.Text = $"{_currentGrandTotal:N0} FCFA";

            // Auto-update amount paid field if it was equal to the old grand total
            if (txtAmountPaid != null)
            {
                // Empty cart: "0". A blank or zero amount, or one still equal to the previous
                // total: follows the new total. An amount below the new total: raised to it. An
                // amount above it: kept. Example: the user typed 20000 and the total drops to
                // 8000, so 20000 stays and the change is 12000.
                decimal amountPaid = ParseCurrencyAmount(txtAmountPaid.Text);
                if (_cartItems.Count == 0)
                {
                    txtAmountPaid.Text = "0";
                }
                else if (amountPaid <= 0 || amountPaid == _lastGrandTotal)
                {
                    txtAmountPaid.Text = _currentGrandTotal.ToString("N0");
                }
                else if (_currentGrandTotal > amountPaid)
                {
                    // The cart value changed and the payment is lower than required -> adjust automatically
                    txtAmountPaid.Text = _currentGrandTotal.ToString("N0");
                }
            }
            // Must be stored after the comparison above so the next call can tell whether the
            // field was auto-filled.
            _lastGrandTotal = _currentGrandTotal;
            RecalculateReliquat();

            if (TxtEmptyCart != null)
            {
                TxtEmptyCart.Visibility = _cartItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (TxtCartCount != null)
            {
                TxtCartCount.Text = $"{_cartItems.Count} article{(_cartItems.Count > 1 ? "s" : "")}";
            }
        }

        /// <summary>
        /// Only values from 0 to 100 are accepted; an out-of-range or unparsable value warns and
        /// leaves the line unchanged. Unlike the other cart handlers, the cart is marked modified
        /// only after a valid entry.
        /// </summary>
        private void btnEditDiscount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PosCartItem item)
            {
                var dialog = new SimpleInputDialog("Remise en %", $"Saisir le pourcentage de remise pour {item.Designation} :");
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() == true)
                {
                    // Example: "15,5 %" becomes "15.5", which is 15.5.
                    if (double.TryParse(dialog.InputValue.Replace("%", "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                    {
                        if (val < 0 || val > 100)
                        {
                            ModernNotificationWindow.Show("Le pourcentage doit être entre 0 et 100.", "Erreur", NotificationType.Warning);
                            return;
                        }
                        MarkCartAsModified();
                        item.DiscountPercentage = val;
                        UpdateTotals();
                    }
                    else
                    {
                        ModernNotificationWindow.Show("Valeur invalide.", "Erreur", NotificationType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// The guards run in order: locked licence, sell permission, empty cart, confirmation for a
        /// cart already validated, then underpayment. Only then is a receipt built from the cart
        /// and saved. The cart stays filled after a successful sale.
        /// </summary>
        private void btnCheckout_Click(object sender, RoutedEventArgs e)
        {
            if (BelviTec.Licensing.LicensingService.Instance.Status == BelviTec.Licensing.LicenseStatus.Expired ||
                BelviTec.Licensing.LicensingService.Instance.Status == BelviTec.Licensing.LicenseStatus.FraudDetected ||
                BelviTec.Licensing.LicensingService.Instance.Status == BelviTec.Licensing.LicenseStatus.MissingOrInvalid)
            {
                ModernNotificationWindow.Show("L'application est verrouillée en LECTURE SEULE. Les ventes sont temporairement désactivées.", "Mode Lecture Seule", NotificationType.Warning);
                return;
            }

            // Admins are exempt, and when no user is set the check is skipped.
            if (MainWindow.CurrentUser != null && !MainWindow.CurrentUser.IsAdmin && !MainWindow.CurrentUser.CanSell)
            {
                ModernNotificationWindow.Show("Votre accès aux ventes a été révoqué. Veuillez contacter votre administrateur.", "Accès Refusé", NotificationType.Warning);
                return;
            }

            if (_cartItems.Count == 0)
            {
                ModernNotificationWindow.Show("Le panier est vide.", "POS", NotificationType.Warning);
                return;
            }

            if (_isCartAlreadyValidated)
            {
                if (!ModernNotificationWindow.ShowConfirm("Ce panier a déjà été validé (Facture N° " + _validatedReceiptNumber + ").\n\nVoulez-vous vraiment valider à nouveau le même paiement ? Cela créera un doublon ou une nouvelle facture identique à la précédente.", "Panier déjà validé"))
                {
                    return;
                }
            }

            // Falls back to "Espèces" when nothing is selected or the entry has no content.
            string paymentMethod = "Espèces";
            if (cmbPaymentMethod != null && cmbPaymentMethod.SelectedItem is ComboBoxItem selectedItem)
            {
                paymentMethod = selectedItem.Content?.ToString() ?? "Espèces";
            }

            decimal amountPaid = ParseCurrencyAmount(txtAmountPaid?.Text);
            // Underpayment is rejected, measured against the total as the page shows it (N0). The
            // change due is the overpayment and is never negative.
            if (amountPaid < Math.Round(_currentGrandTotal, MidpointRounding.AwayFromZero))
            {
                ModernNotificationWindow.Show($"Le montant réglé ({amountPaid:N0} FCFA) ne peut pas être inférieur au montant dû ({_currentGrandTotal:N0} FCFA).", "Encaissement Refusé", NotificationType.Warning);
                return;
            }

            // Example: a total of 12349.6 is shown as 12 350. Paying 12349 is refused, while
            // paying 12350 is accepted with a change of 0.4, which shows as 0.
            decimal reliquat = Math.Max(0, amountPaid - _currentGrandTotal);

            // Each cart line is copied into a SaleItem at this moment; the date is local time, and
            // the user name is "N/A" when nobody is logged in.
            var receipt = new SaleReceipt
            {
                Items = _cartItems.Select(i => new SaleItem
                {
                    ArticleUgs = i.Article.Ugs,
                    Designation = i.Article.Title,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    Discount = i.Discount,
                    DiscountPercentage = i.DiscountPercentage,
                    TotalPrice = i.TotalPrice
                }).ToList(),
                TotalAmount = _currentGrandTotal,
                TotalDiscount = _currentTotalDiscount,
                AmountPaid = amountPaid,
                Reliquat = reliquat,
                PaymentMethod = paymentMethod,
                CreatedByUserName = MainWindow.CurrentUser?.FullName ?? "N/A",
                Date = DateTime.Now
            };

            // The receipt number is read from the receipt returned in the result, not from the one
            // built here.
            var result = SalesRepository.Instance.SaveSale(receipt);
            if (result.Success)
            {
                _lastSavedReceipt = result.Receipt;
                _isCartAlreadyValidated = true;
                _validatedReceiptNumber = _lastSavedReceipt!.ReceiptNumber;
                if (ValidatedCartBadge != null)
                {
                    ValidatedCartBadge.Visibility = Visibility.Visible;
                    if (TxtValidatedBadgeText != null)
                    {
                        TxtValidatedBadgeText.Text = "FACTURE VALIDÉE (" + _validatedReceiptNumber + ")";
                    }
                }
                ModernNotificationWindow.Show($"Paiement encaissé avec succès !\nReçu : {_lastSavedReceipt.ReceiptNumber}\nMontant dû : {_currentGrandTotal:N0} FCFA\nPayé ({paymentMethod}) : {amountPaid:N0} FCFA\nRendu : {reliquat:N0} FCFA", "Succès", NotificationType.Success);

                // Auto-print thermal receipt if flag is set
                if (BelviTec.Helpers.SettingsService.Current.AutoPrintReceipt)
                {
                    // Calls the print handler directly with null arguments; that handler reads
                    // neither of them.
                    btnPrint_Click(null, null);
                }

                // The cart is unchanged, so this only refreshes the totals and payment fields.
                UpdateTotals();
            }
            else
            {
                ModernNotificationWindow.Show("Erreur lors de l'enregistrement : " + result.ErrorMessage, "Erreur", NotificationType.Error);
            }
        }

        /// <summary>
        /// Prints only the last saved receipt. A cart that is filled but not yet checked out gets a
        /// "validate first" warning, and printing errors are shown instead of thrown.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count == 0 && _lastSavedReceipt == null)
            {
                ModernNotificationWindow.Show("Aucune vente à imprimer.", "Impression impossible", NotificationType.Warning);
                return;
            }

            if (_lastSavedReceipt != null)
            {
                try
                {
                    BelviTec.Helpers.PrintHelper.PrintReceiptOrPdf(_lastSavedReceipt);
                }
                catch (Exception ex)
                {
                    ModernNotificationWindow.Show("Erreur d'impression : " + ex.Message, "Erreur", NotificationType.Error);
                }
            }
            else
            {
                ModernNotificationWindow.Show("Validez le paiement d'abord.", "Impression impossible", NotificationType.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation only when the cart has items. Clearing also forgets the last
        /// receipt, so printing refuses afterwards, and zeroes _lastGrandTotal so the amount-paid
        /// field is refilled on the next item.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count > 0 && !ModernNotificationWindow.ShowConfirm("Voulez-vous vraiment vider le panier ?", "Confirmation"))
            {
                return;
            }

            MarkCartAsModified();
            _cartItems.Clear();
            _lastSavedReceipt = null;
            _lastGrandTotal = 0M;
            if (txtGlobalDiscount != null)
            {
                txtGlobalDiscount.Text = "0";
            }

            UpdateTotals();
        }

        /// <summary>
        /// Scrolls the category strip 150 px per click; the ScrollViewer keeps the offset within
        /// its scrollable range.
        /// </summary>
        private void btnScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            scrollCategories.ScrollToHorizontalOffset(scrollCategories.HorizontalOffset - 150);
        }

        private void btnScrollRight_Click(object sender, RoutedEventArgs e)
        {
            scrollCategories.ScrollToHorizontalOffset(scrollCategories.HorizontalOffset + 150);
        }
    }
}
