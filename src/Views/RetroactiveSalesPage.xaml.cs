/*
 * Records sales after the fact. The user builds an in-memory cart from the article list, then sets
 * a past date and time, a cashier, a reason, a payment method and amounts, and saves the whole
 * cart as one retroactive receipt. Handlers do nothing until UserControl_Loaded sets
 * _isInitialized, so events fired while the XAML builds are ignored. Every cart or amount edit
 * goes through UpdateCartTotals, which may rewrite the amount-paid box and then calls
 * RecalculateChange. btnSaveSale_Click validates the form, asks for confirmation, hands a
 * SaleReceipt to the sales repository, then resets the form and reloads the articles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelviTec.Helpers;
using BelviTec.Licensing;
using BelviTec.Models;

namespace BelviTec.Views
{
    public partial class RetroactiveSalesPage : UserControl
    {
        /// <summary>
        /// Every article from the inventory repository, reloaded after each save. _filteredArticles
        /// is the category and search subset bound to the grid; the Enter handler also reads it to
        /// add a single remaining match.
        /// </summary>
        private List<ArticleItem> _allArticles = new List<ArticleItem>();
        private List<ArticleItem> _filteredArticles = new List<ArticleItem>();
        /// <summary>
        /// Cart lines bound to icCart. Its CollectionChanged handler recomputes totals only after
        /// Loaded. A quantity change on an existing line raises no collection event, so the
        /// quantity handlers call UpdateCartTotals themselves.
        /// </summary>
        private ObservableCollection<PosCartItem> _cartItems = new ObservableCollection<PosCartItem>();
        /// <summary>
        /// "Tous" is the chip that means no category filter. LoadCategories puts it first, and
        /// ApplyArticleFilter skips category filtering while it is selected.
        /// </summary>
        private string _selectedCategory = "Tous";

        /// <summary>
        /// False until Loaded. It stops handlers from reaching controls or recomputing totals while
        /// InitializeComponent is still setting initial values.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Grand total from the previous UpdateCartTotals run. If the amount-paid box still equals
        /// it, the box holds the auto-filled total and can follow a new total; if not, the user
        /// typed that value.
        /// </summary>
        private decimal _lastGrandTotal = 0m;

        public RetroactiveSalesPage()
        {
            InitializeComponent();

            // Link cart items to ItemsControl
            icCart.ItemsSource = _cartItems;
            // Adds, removes and Clear all raise this event, so each of them refreshes the totals
            // once the page is loaded.
            _cartItems.CollectionChanged += (s, e) =>
            {
                if (_isInitialized)
                {
                    UpdateCartTotals();
                }
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set first so that the filter and total calls below are not skipped by their
            // _isInitialized guards.
            _isInitialized = true;
            InitFormSelectors();
            LoadArticles();
            LoadCategories();
            UpdateCartTotals();
        }

        private void InitFormSelectors()
        {
            // 1. Default date: yesterday
            dpSaleDate.SelectedDate = DateTime.Today.AddDays(-1);
            dpSaleDate.DisplayDateEnd = DateTime.Today;

            // 2. Custom Time Picker Init (24h, 5-minute increments)
            InitTimePickerGrid();
            // These defaults are written after Loaded has set the flag, so txtHour_TextChanged
            // runs here. Because "12" has two digits, it moves focus to the minute box.
            txtHour.Text = "12";
            txtMinute.Text = "00";

            // 4. Default Cashier: current logged-in user or Administrateur
            cbCashier.Items.Clear();
            // Each user becomes an entry that keeps its User object in Tag; the save handler reads
            // the id and name from that Tag. The logged-in user is preselected if found in the
            // list, otherwise the first entry.
            var users = DatabaseContext.Instance.Db.Table<User>().ToList();
            if (users.Any())
            {
                foreach (var u in users)
                {
                    cbCashier.Items.Add(new ComboBoxItem { Content = $"{u.FullName} ({u.Role})", Tag = u });
                }
                
                if (MainWindow.CurrentUser != null)
                {
                    var found = cbCashier.Items.Cast<ComboBoxItem>()
                        .FirstOrDefault(i => (i.Tag as User)?.Id == MainWindow.CurrentUser.Id);
                    if (found != null) cbCashier.SelectedItem = found;
                    else cbCashier.SelectedIndex = 0;
                }
                else
                {
                    cbCashier.SelectedIndex = 0;
                }
            }
            else
            {
                // With no users in the table, one entry with a null Tag is offered. The save
                // handler then falls back to the logged-in user, or to an empty id with the name
                // "Vendeur".
                cbCashier.Items.Add(new ComboBoxItem { Content = "Administrateur", Tag = null });
                cbCashier.SelectedIndex = 0;
            }

            // 3. Default Reasons List
            cbReason.Items.Clear();
            // The save handler reads cbReason.Text rather than SelectedItem, and a blank text
            // falls back to a default reason.
            cbReason.Items.Add("Vente manuelle sur cahier physique");
            cbReason.Items.Add("Coupure d'électricité / Groupe éteint");
            cbReason.Items.Add("Téléphone / Ordinateur indisponible");
            cbReason.Items.Add("Panne de réseau / Connexion Internet");
            cbReason.Items.Add("Régularisation inventaire");
            cbReason.Items.Add("Autre motif");
            cbReason.SelectedIndex = 0;

            // 5. Default Payment Method
            cbPaymentMethod.Items.Clear();
            // The label "À crédit" is compared as an exact string in
            // cbPaymentMethod_SelectionChanged, RecalculateChange and the save handler, so
            // renaming it changes how credit sales are handled.
            cbPaymentMethod.Items.Add("Espèces");
            cbPaymentMethod.Items.Add("Mobile Money");
            cbPaymentMethod.Items.Add("Carte bancaire");
            cbPaymentMethod.Items.Add("Chèque");
            cbPaymentMethod.Items.Add("À crédit");
            cbPaymentMethod.SelectedIndex = 0;
        }

        private void LoadCategories()
        {
            // "Tous" is prepended so that index 0 is the unfiltered view. Setting SelectedIndex
            // raises SelectionChanged, which applies the filter.
            var cats = new List<string> { "Tous" };
            cats.AddRange(InventoryRepository.Instance.GetCategories());
            listCategoryChips.ItemsSource = cats;
            listCategoryChips.SelectedIndex = 0;
        }

        private void LoadArticles()
        {
            // Filtering works only on this copy, so stock changes appear only after another
            // LoadArticles call.
            _allArticles = InventoryRepository.Instance.GetArticles().ToList();
            ApplyArticleFilter();
        }

        private void ApplyArticleFilter()
        {
            // TextChanged can fire before Loaded or before the grid exists; there is nothing to
            // filter then.
            if (!_isInitialized || dgArticles == null) return;

            var query = txtSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            var results = _allArticles.AsEnumerable();

            // The category match ignores case and checks both the primary Category and the
            // Categories collection. For example, the chip "boissons" matches an article whose
            // Category is "Boissons".
            if (!string.IsNullOrEmpty(_selectedCategory) && _selectedCategory != "Tous")
            {
                results = results.Where(a =>
                    string.Equals(a.Category, _selectedCategory, StringComparison.OrdinalIgnoreCase) ||
                    (a.Categories != null && a.Categories.Contains(_selectedCategory, StringComparison.OrdinalIgnoreCase))
                );
            }

            // The search is a case-insensitive substring test on the title or the UGS. For
            // example, "cola" matches a title "Coca-Cola 33cl". The query was lowercased above and
            // each field is lowercased here.
            if (!string.IsNullOrEmpty(query))
            {
                results = results.Where(a =>
                    (a.Title != null && a.Title.ToLowerInvariant().Contains(query)) ||
                    (a.Ugs != null && a.Ugs.ToLowerInvariant().Contains(query))
                );
            }

            // Kept in a field so the Enter handler can check for exactly one match.
            _filteredArticles = results.ToList();
            dgArticles.ItemsSource = _filteredArticles;

            if (pnlEmptyArticles != null)
            {
                pnlEmptyArticles.Visibility = _filteredArticles.Any() ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void listCategoryChips_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Chips are bound to strings, so a null selection, such as one raised while the list
            // is rebound, leaves the current filter in place.
            if (listCategoryChips.SelectedItem is string category)
            {
                _selectedCategory = category;
                ApplyArticleFilter();
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyArticleFilter();
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which applies the filter again.
            txtSearch.Text = "";
            txtSearch.Focus();
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter first looks for an exact UGS match among all articles, ignoring the
                // category and search filters, as a full scanned code would need. Failing that, a
                // single remaining filtered row is added. If several rows remain, nothing is added
                // and the key is left unhandled.
                var query = txtSearch.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(query)) return;

                // Exact UGS match / Barcode scan simulation
                var exactArticle = _allArticles.FirstOrDefault(a =>
                    string.Equals(a.Ugs, query, StringComparison.OrdinalIgnoreCase));

                if (exactArticle != null)
                {
                    AddArticleToCart(exactArticle);
                    // Clearing raises TextChanged, so the grid goes back to the category-only
                    // view, ready for the next code.
                    txtSearch.Text = ""; // Clear after adding
                    e.Handled = true;
                }
                else if (_filteredArticles.Count == 1)
                {
                    // If there is exactly one filtered article, add it on Enter
                    AddArticleToCart(_filteredArticles[0]);
                    txtSearch.Text = "";
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Adds the selected row with quantity 1, or adds one to its existing cart line.
        /// </summary>
        private void dgArticles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgArticles.SelectedItem is ArticleItem article)
            {
                AddArticleToCart(article);
            }
        }

        private void btnAddArticleToCart_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row template, so the row's ArticleItem arrives as its
            // DataContext.
            if (sender is Button btn && btn.DataContext is ArticleItem article)
            {
                AddArticleToCart(article);
            }
        }

        private void AddArticleToCart(ArticleItem article)
        {
            // Lines are keyed by UGS. Adding the same article twice raises the quantity of the
            // existing line instead of creating a second line.
            var existing = _cartItems.FirstOrDefault(c => c.Article.Ugs == article.Ugs);
            if (existing != null)
            {
                existing.Quantity += 1;
            }
            else
            {
                decimal price = 0m;
                // SalePrice is a string. Invariant parsing is tried first (for example "1500.50"),
                // then the current culture (for example "1500,50" under French settings). If both
                // fail, the price stays 0.
                if (!decimal.TryParse(article.SalePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out price))
                {
                    decimal.TryParse(article.SalePrice, out price);
                }

                var item = new PosCartItem
                {
                    Article = article,
                    UnitPrice = price,
                    Quantity = 1,
                    Discount = 0m
                };
                // The line total is computed before the line is added, so the totals that Add
                // triggers already include it.
                item.CalculateTotal();
                _cartItems.Add(item);
            }
            UpdateCartTotals();
        }

        private void btnRemoveCartItem_Click(object sender, RoutedEventArgs e)
        {
            // Cart row buttons carry their PosCartItem in Tag, not in DataContext.
            if (sender is Button btn && btn.Tag is PosCartItem item)
            {
                _cartItems.Remove(item);
                UpdateCartTotals();
            }
        }

        private void btnQtyMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is PosCartItem item)
            {
                // Decrementing at quantity 1 removes the line instead of leaving it at zero.
                if (item.Quantity > 1)
                {
                    item.Quantity -= 1;
                }
                else
                {
                    _cartItems.Remove(item);
                }
                UpdateCartTotals();
            }
        }

        private void btnQtyPlus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is PosCartItem item)
            {
                // Raising a quantity fires no collection event, so totals are refreshed
                // explicitly.
                item.Quantity += 1;
                UpdateCartTotals();
            }
        }

        private void txtItemQty_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refreshes the item count and the totals after a quantity is typed into a cart line.
            UpdateCartTotals();
        }

        private void txtItemPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is PosCartItem item)
            {
                // Recomputes this line's total from the edited price before the cart is summed.
                item.CalculateTotal();
                UpdateCartTotals();
            }
        }

        private void btnClearCart_Click(object sender, RoutedEventArgs e)
        {
            // Clear raises a collection reset, which already recomputes totals once the page is
            // loaded.
            if (_cartItems.Any())
            {
                _cartItems.Clear();
                UpdateCartTotals();
            }
        }

        private void txtGlobalDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the TextChanged raised while the XAML sets the initial text.
            if (!_isInitialized) return;
            UpdateCartTotals();
        }

        private void txtAmountPaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecalculateChange();
        }

        /// <summary>
        /// Reads a typed money amount that may carry a currency suffix and grouping spaces. For
        /// example, "12 500 FCFA" becomes "12 500" after the suffix is removed, then "12500", then
        /// 12500. Any whitespace is dropped, including no-break and narrow no-break spaces, which
        /// some cultures' N0 formatting uses as group separators. Empty or unparseable input
        /// returns 0 rather than failing, so callers treat bad input as zero.
        /// </summary>
        private static decimal ParseCurrencyAmount(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0m;

            // Strip currency symbols FCFA, CFA and F (case insensitive)
            string cleaned = input.Replace("FCFA", "", StringComparison.OrdinalIgnoreCase)
                                   .Replace("CFA", "", StringComparison.OrdinalIgnoreCase)
                                   .Replace("F", "", StringComparison.OrdinalIgnoreCase)
                                   .Trim();

            // Remove any whitespace characters (including thousands separator spaces)
            cleaned = new string(cleaned.Where(c => !char.IsWhiteSpace(c) && c != '\u00A0' && c != '\u202F').ToArray());

            // Input made only of symbols or spaces ends up empty and counts as 0.
            if (string.IsNullOrEmpty(cleaned)) return 0m;

            // The current culture is tried first, so "1500,75" under French settings gives
            // 1500.75. If that fails, commas are turned into dots and invariant parsing is tried.
            if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal result))
                return result;

            if (decimal.TryParse(cleaned.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;

            return 0m;
        }

        private void btnExactAmount_Click(object sender, RoutedEventArgs e)
        {
            // Applies the same grand-total rule as UpdateCartTotals: the subtotal minus the
            // discount, never below 0.
            decimal cartTotal = _cartItems.Sum(c => c.TotalPrice);
            decimal discount = ParseCurrencyAmount(txtGlobalDiscount?.Text);
            decimal grandTotal = Math.Max(0m, cartTotal - discount);

            if (txtAmountPaid != null)
            {
                // Writes the total with group separators, which ParseCurrencyAmount reads back.
                // Setting Text also fires txtAmountPaid_TextChanged, and select-all lets the user
                // type over the value at once.
                txtAmountPaid.Text = grandTotal.ToString("N0");
                txtAmountPaid.Focus();
                txtAmountPaid.SelectAll();
            }

            RecalculateChange();
        }

        private void cbPaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // SelectedItem is the plain string added in InitFormSelectors; with nothing selected,
            // the sale is treated as cash.
            bool isCredit = (cbPaymentMethod.SelectedItem?.ToString() ?? "Espèces") == "À crédit";

            if (lblCustomerName != null)
            {
                // Only the label changes here; the save handler is what enforces the required
                // name.
                lblCustomerName.Text = isCredit ? "Client (Nom obligatoire *)" : "Client (Nom optionnel)";
                lblCustomerName.Foreground = isCredit 
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) 
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            }

            RecalculateChange();
        }

        /// <summary>
        /// Shows one of three states, based on the grand total and the parsed amount paid. For a
        /// total of 10 000 and a payment of 7 000, credit shows 3 000 still owed, while other
        /// methods show "- 3 000" missing. A cash payment of 12 000 shows 2 000 change.
        /// </summary>
        private void RecalculateChange()
        {
            // Returns when any of the named elements is still null.
            if (txtAmountPaid == null || lblChangeStatus == null || txtChangeAmount == null || pnlChangeStatus == null) return;

            // Recomputes from the cart rather than using _lastGrandTotal, so the amount and method
            // handlers get current figures.
            decimal cartTotal = _cartItems.Sum(c => c.TotalPrice);
            decimal discount = ParseCurrencyAmount(txtGlobalDiscount?.Text);
            decimal grandTotal = Math.Max(0m, cartTotal - discount);
            decimal amountPaid = ParseCurrencyAmount(txtAmountPaid.Text);

            string method = cbPaymentMethod?.SelectedItem?.ToString() ?? "Espèces";
            if (method == "À crédit")
            {
                // Credit mode: shows the remaining balance due
                decimal dueBalance = Math.Max(0m, grandTotal - amountPaid);
                // Credit never shows change; an overpayment simply shows 0 owed.
                lblChangeStatus.Text = "Dette client (Reste dû) :";
                txtChangeAmount.Text = $"{dueBalance:N0} FCFA";
                txtChangeAmount.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EA580C"));
                
                pnlChangeStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF7ED"));
                pnlChangeStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEDD5"));
                txtAmountPaid.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));
            }
            else
            {
                // Standard modes (Espèces, Mobile Money, etc.)
                if (amountPaid < grandTotal)
                {
                    // Underpaid
                    decimal shortfall = grandTotal - amountPaid;
                    // Shown for any method other than credit while the amount paid is below the
                    // total.
                    lblChangeStatus.Text = "Montant insuffisant (Manque) :";
                    txtChangeAmount.Text = $"- {shortfall:N0} FCFA";
                    txtChangeAmount.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                    
                    pnlChangeStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
                    pnlChangeStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FECACA"));
                    txtAmountPaid.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                }
                else
                {
                    // Fully paid or overpaid (Rendu monnaie)
                    decimal change = amountPaid - grandTotal;
                    // Reached when the amount paid is at or above the total; an exact payment
                    // shows 0 change.
                    lblChangeStatus.Text = "Rendu monnaie :";
                    txtChangeAmount.Text = $"{change:N0} FCFA";
                    txtChangeAmount.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                    
                    pnlChangeStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0FDF4"));
                    pnlChangeStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BBF7D0"));
                    txtAmountPaid.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                }
            }
        }

        /// <summary>
        /// Recomputes, in order: the item count, the subtotal, and the grand total with the
        /// configured currency symbol. It then auto-fills the amount paid and refreshes the change
        /// display. Nothing runs before Loaded.
        /// </summary>
        private void UpdateCartTotals()
        {
            if (!_isInitialized || txtGrandTotal == null) return;

            // Sums quantities, not lines: lines of 3 and 2 units show 5.
            int totalItems = _cartItems.Sum(c => c.Quantity);
            if (txtCartCount != null) txtCartCount.Text = totalItems.ToString();

            if (pnlCartEmpty != null)
            {
                pnlCartEmpty.Visibility = _cartItems.Any() ? Visibility.Collapsed : Visibility.Visible;
            }

            decimal cartTotal = _cartItems.Sum(c => c.TotalPrice);
            // The subtotal always ends in "F", while the grand total below follows the settings.
            if (txtSubTotal != null) txtSubTotal.Text = $"{cartTotal:N0} F";

            decimal discount = ParseCurrencyAmount(txtGlobalDiscount?.Text);
            decimal grandTotal = Math.Max(0m, cartTotal - discount);

            // Missing settings fall back to defaults, and an empty symbol falls back to "FCFA".
            // CurrencySymbolAfter chooses between "12 500 FCFA" and "FCFA 12 500".
            var settings = SettingsService.Current ?? new AppSettings();
            string sym = string.IsNullOrEmpty(settings.CurrencySymbol) ? "FCFA" : settings.CurrencySymbol;
            string formattedGrand = settings.CurrencySymbolAfter ? $"{grandTotal:N0} {sym}" : $"{sym} {grandTotal:N0}";
            txtGrandTotal.Text = formattedGrand;

            // An empty cart forces the box to 0. A blank or zero box, or one still equal to the
            // previous total, takes the new total. A typed amount below a higher new total is
            // raised to that total, and a typed amount at or above it is kept. Example: 5 000 was
            // auto-filled and a 2 000 item is added, so the box becomes 7 000; a typed 10 000
            // stays while the total is 8 000.
            if (txtAmountPaid != null)
            {
                decimal currentPaidVal = ParseCurrencyAmount(txtAmountPaid.Text);
                if (!_cartItems.Any())
                {
                    txtAmountPaid.Text = "0";
                }
                else if (currentPaidVal <= 0m || currentPaidVal == _lastGrandTotal)
                {
                    txtAmountPaid.Text = grandTotal.ToString("N0");
                }
                else if (grandTotal > currentPaidVal)
                {
                    // Bump AmountPaid dynamically if total rises (e.g. added more items)
                    txtAmountPaid.Text = grandTotal.ToString("N0");
                }
            }

            // Stored after the auto-fill so the next run can recognise a box the user has not
            // touched.
            _lastGrandTotal = grandTotal;
            RecalculateChange();
        }

        private void btnSaveSale_Click(object sender, RoutedEventArgs e)
        {
            // Checked before any validation, so nothing is recorded without write access.
            if (!LicensingService.Instance.IsWriteAllowed)
            {
                ModernMessageBoxHelper.Show("Votre licence BelviTec est inactive ou expirée (mode lecture seule). Activez une licence pour enregistrer une vente.",
                                "Licence Requise",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // 1. Validate Form Date
            if (dpSaleDate.SelectedDate == null)
            {
                ModernMessageBoxHelper.Show("Veuillez sélectionner la date à laquelle la vente a été effectuée.",
                                "Date Requise",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // Any time part from the date picker is dropped; the time is rebuilt from the hour and
            // minute boxes.
            DateTime saleDate = dpSaleDate.SelectedDate.Value.Date;
            if (saleDate > DateTime.Today)
            {
                ModernMessageBoxHelper.Show("La date de régularisation ne peut pas être dans le futur.",
                                "Date Invalide",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // An unparseable hour falls back to 12 and an unparseable minute to 0. Out-of-range
            // values are clamped, so "27" becomes 23 and "75" becomes 59.
            int hour = int.TryParse(txtHour.Text, out int h) ? Math.Clamp(h, 0, 23) : 12;
            int minute = int.TryParse(txtMinute.Text, out int m) ? Math.Clamp(m, 0, 59) : 0;
            var saleTime = new DateTime(saleDate.Year, saleDate.Month, saleDate.Day, hour, minute, 0);

            // 2. Validate Cart
            if (!_cartItems.Any())
            {
                ModernMessageBoxHelper.Show("Le panier est vide. Veuillez ajouter au moins un article à régulariser.",
                                "Panier Vide",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // Check for zero or negative quantities
            if (_cartItems.Any(c => c.Quantity <= 0))
            {
                ModernMessageBoxHelper.Show("Certains articles ont une quantité inférieure ou égale à zéro. Veuillez corriger les quantités dans le panier.",
                                "Quantité Invalide",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // Check for negative prices
            if (_cartItems.Any(c => c.UnitPrice < 0))
            {
                ModernMessageBoxHelper.Show("Le prix unitaire d'un article ne peut pas être négatif.",
                                "Prix Invalide",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // 3. Get selected User / Reason / Method / Name / Phone
            string userId = "";
            string userName = "Vendeur";
            // Uses the cashier from the combo's User tag. A null tag falls back to the logged-in
            // user; with neither, the receipt gets an empty id and the name "Vendeur".
            if (cbCashier.SelectedItem is ComboBoxItem item && item.Tag is User selectedUser)
            {
                userId = selectedUser.Id;
                userName = selectedUser.FullName;
            }
            else if (MainWindow.CurrentUser != null)
            {
                userId = MainWindow.CurrentUser.Id;
                userName = MainWindow.CurrentUser.FullName;
            }

            // Takes the combo's text rather than its selected item; a blank text becomes a default
            // reason.
            string reason = cbReason.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "Régularisation vente antérieure";
            }

            // 4. Calculate values
            decimal cartTotal = _cartItems.Sum(c => c.TotalPrice);
            // Before saving, the discount is clamped between 0 and the subtotal. With a subtotal
            // of 8 000 and a typed discount of 10 000, the sale saves a discount of 8 000 and a
            // total of 0.
            decimal discount = ParseCurrencyAmount(txtGlobalDiscount?.Text);
            discount = Math.Clamp(discount, 0m, cartTotal);
            decimal grandTotal = Math.Max(0m, cartTotal - discount);
            decimal amountPaid = ParseCurrencyAmount(txtAmountPaid?.Text);

            string method = cbPaymentMethod.SelectedItem?.ToString() ?? "Espèces";
            // Sales not on credit must be paid in full. Credit sales may be partly paid, but need
            // a customer name.
            if (method != "À crédit")
            {
                if (amountPaid < grandTotal)
                {
                    decimal shortfall = grandTotal - amountPaid;
                    ModernMessageBoxHelper.Show($"Le montant perçu ({amountPaid:N0} FCFA) est insuffisant pour valider cet encaissement.\n\n" +
                                    $"• Total à régler : {grandTotal:N0} FCFA\n" +
                                    $"• Montant perçu saisi : {amountPaid:N0} FCFA\n" +
                                    $"• Montant manquant : {shortfall:N0} FCFA\n\n" +
                                    $"Veuillez saisir le montant total réglé (ou cliquer sur « Montant exact »).\n" +
                                    $"S'il s'agit d'un crédit ou d'un paiement différé, sélectionnez le mode « À crédit ».",
                                    "Encaissement Refusé - Montant Insuffisant",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    txtAmountPaid?.Focus();
                    txtAmountPaid?.SelectAll();
                    return;
                }
            }
            else
            {
                // CREDIT RISK CONTROL: Require customer name for Credit sales
                if (string.IsNullOrWhiteSpace(txtCustomerName?.Text))
                {
                    // Checked only for credit; the phone number stays optional.
                    ModernMessageBoxHelper.Show("Pour enregistrer une vente en mode « À crédit », le nom du client est obligatoire afin de suivre la créance.",
                                    "Client Requis pour Vente à Crédit",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    txtCustomerName?.Focus();
                    return;
                }
            }

            bool deductStock = chkDeductStock.IsChecked == true;

            // Change is never below 0. The credit summary shows the deposit and the remaining debt
            // instead.
            decimal change = Math.Max(0m, amountPaid - grandTotal);
            string changeText = method == "À crédit"
                ? $"• Règlement : À crédit (Acompte : {amountPaid:N0} FCFA | Dette : {Math.Max(0m, grandTotal - amountPaid):N0} FCFA)"
                : $"• Règlement : {method} (Perçu : {amountPaid:N0} FCFA | Rendu : {change:N0} FCFA)";

            // 5. Confirmation Dialog
            var confirmMsg = $"Confirmez-vous l'enregistrement de cette vente rétroactive ?\n\n" +
                             $"• Date de vente : {saleTime:dd/MM/yyyy à HH:mm}\n" +
                             $"• Vendeur : {userName}\n" +
                             $"• Total : {grandTotal:N0} FCFA\n" +
                             $"{changeText}\n" +
                             $"• Déduction stock physique : {(deductStock ? "OUI (Stock décompté)" : "NON (Stock actuel inchangé)")}\n" +
                             $"• Motif : {reason}";

            // Any answer but Yes stops here and leaves the form unchanged.
            var result = ModernMessageBoxHelper.Show(confirmMsg, "Confirmation de Régularisation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // 6. Build SaleReceipt DTO
            var salesRepo = SalesRepository.Instance;
            // Reliquat holds the change, never below 0. Each line item copies its cart line's
            // price, discount and total values as they stand.
            var receipt = new SaleReceipt
            {
                Date = saleTime,
                TotalAmount = grandTotal,
                TotalDiscount = discount,
                AmountPaid = amountPaid,
                Reliquat = Math.Max(0m, amountPaid - grandTotal),
                PaymentMethod = method,
                CreatedByUserId = userId,
                CreatedByUserName = userName,
                CustomerName = txtCustomerName.Text?.Trim() ?? "",
                CustomerPhone = txtCustomerPhone.Text?.Trim() ?? "",
                IsRetroactive = true,
                RetroactiveReason = reason,
                DeductedFromStock = deductStock,
                Items = _cartItems.Select(c => new SaleItem
                {
                    ArticleUgs = c.Article.Ugs,
                    Designation = c.Designation,
                    Quantity = c.Quantity,
                    UnitPrice = c.UnitPrice,
                    Discount = c.Discount,
                    DiscountPercentage = c.DiscountPercentage,
                    TotalPrice = c.TotalPrice
                }).ToList()
            };

            // 7. Save the sale
            var saveRes = salesRepo.SaveRetroactiveSale(receipt, deductStock);
            // On failure, the cart and form are kept so the user can retry.
            if (!saveRes.Success)
            {
                ModernMessageBoxHelper.Show($"Échec de l'enregistrement :\n{saveRes.ErrorMessage}",
                                "Erreur",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            // 8. Success confirmation
            var resultAfter = ModernMessageBoxHelper.Show($"✅ Vente rétroactive enregistrée avec succès !\n\n" +
                                              $"• N° Facture : {receipt.ReceiptNumber}\n" +
                                              $"• Date comptabilisée : {saleTime:dd/MM/yyyy HH:mm}\n" +
                                              $"• Montant : {grandTotal:N0} FCFA\n\n" +
                                              $"Souhaitez-vous afficher ou imprimer la facture maintenant ?",
                                              "Régularisation Effectuée",
                                              MessageBoxButton.YesNo,
                                              MessageBoxImage.Information);

            // The saved receipt is passed to the preview window. An error opening it is reported
            // but does not undo the save, and the form is cleared either way.
            if (resultAfter == MessageBoxResult.Yes)
            {
                try
                {
                    var invoiceWin = new InvoicePreviewWindow(receipt)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    invoiceWin.ShowDialog();
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show($"Impossible d'ouvrir l'aperçu de la facture : {ex.Message}", "Erreur d'Impression", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // 9. Clear Cart for next sale
            _cartItems.Clear();
            // Each reset raises its TextChanged handler. The final UpdateCartTotals writes 0 into
            // the amount paid because the cart is now empty.
            if (txtGlobalDiscount != null) txtGlobalDiscount.Text = "0";
            if (txtAmountPaid != null) txtAmountPaid.Text = "0";
            if (txtCustomerName != null) txtCustomerName.Text = "";
            if (txtCustomerPhone != null) txtCustomerPhone.Text = "";
            UpdateCartTotals();
            // Reloads articles so stock quantities reflect any deduction; this also applies the
            // current category and search again.
            LoadArticles(); // Reload in-memory stock quantities if changed
        }

        private void btnViewHistory_Click(object sender, RoutedEventArgs e)
        {
            // Queries the repository with 50 as its argument each time the modal opens, so the
            // grid includes a sale that was just saved.
            var history = SalesRepository.Instance.GetRetroactiveSales(50);
            dgHistory.ItemsSource = history;
            modalHistory.Visibility = Visibility.Visible;
        }

        private void btnCloseModalHistory_Click(object sender, RoutedEventArgs e)
        {
            modalHistory.Visibility = Visibility.Collapsed;
        }

        private void InitTimePickerGrid()
        {
            // Returns if the popup grids have not been created yet.
            if (gridHours == null || gridMinutes == null) return;

            gridHours.Children.Clear();
            // 24h

            for (int h = 0; h < 24; h++)
            {
                // Twenty-four hour buttons "00" to "23" are built.
                string hval = h.ToString("D2");
                var btn = CreateTimeButton(hval, true);
                gridHours.Children.Add(btn);
            }

            gridMinutes.Children.Clear();
            // Twelve minute buttons "00", "05" ... "55" are built. A typed minute such as "07"
            // leaves no minute button highlighted.
            for (int m = 0; m < 60; m += 5)
            {
                string mval = m.ToString("D2");
                var btn = CreateTimeButton(mval, false);
                gridMinutes.Children.Add(btn);
            }

            UpdateTimeButtonStates();
        }

        private Button CreateTimeButton(string text, bool isHour)
        {
            // Tag holds the two-digit text that UpdateTimeButtonStates compares with the boxes.
            // The style is looked up by key and stays null if it is missing.
            var btn = new Button
            {
                Content = text,
                Tag = text,
                Style = TryFindResource("TimeGridBtn") as Style
            };

            btn.Click += (s, e) =>
            {
                // Picking an hour keeps the popup open for a minute choice; picking a minute
                // closes it.
                if (isHour)
                {
                    txtHour.Text = text;
                    UpdateTimeButtonStates();
                }
                else
                {
                    txtMinute.Text = text;
                    UpdateTimeButtonStates();
                    popTimePicker.IsOpen = false; // Close popup when minutes selected
                }
            };

            return btn;
        }

        private void UpdateTimeButtonStates()
        {
            // Highlights the button whose Tag equals the trimmed box text exactly, so "7"
            // highlights nothing while "07" highlights the 07 button.
            string curH = txtHour?.Text?.Trim() ?? "12";
            string curM = txtMinute?.Text?.Trim() ?? "00";

            // New brushes are made on each call. Active buttons get the accent fill, white text
            // and bold weight.
            var purple = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4F46E5"));
            var white = Brushes.White;
            var lightNeutral = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));
            var textDark = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));

            if (gridHours != null)
            {
                foreach (var btn in gridHours.Children.OfType<Button>())
                {
                    bool isActive = (btn.Tag as string) == curH;
                    btn.Background = isActive ? purple : lightNeutral;
                    btn.Foreground = isActive ? white : textDark;
                    btn.FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold;
                }
            }

            if (gridMinutes != null)
            {
                foreach (var btn in gridMinutes.Children.OfType<Button>())
                {
                    bool isActive = (btn.Tag as string) == curM;
                    btn.Background = isActive ? purple : lightNeutral;
                    btn.Foreground = isActive ? white : textDark;
                    btn.FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold;
                }
            }
        }

        private void btnToggleTimePopup_Click(object sender, RoutedEventArgs e)
        {
            // Highlights are refreshed on opening, because the boxes may have been typed into or
            // stepped while the popup was closed.
            popTimePicker.IsOpen = !popTimePicker.IsOpen;
            if (popTimePicker.IsOpen)
            {
                UpdateTimeButtonStates();
            }
        }

        private void btnSetCurrentTime_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.Now;
            // "HH" and "mm" give zero-padded 24-hour values that match the button tags.
            txtHour.Text = now.ToString("HH");
            txtMinute.Text = now.ToString("mm");
            UpdateTimeButtonStates();
            popTimePicker.IsOpen = false;
        }

        private void btnTimeStepUp_Click(object sender, RoutedEventArgs e)
        {
            int h = int.TryParse(txtHour.Text, out int hr) ? hr : 12;
            int m = int.TryParse(txtMinute.Text, out int min) ? min : 0;

            // The step runs through a fixed-date DateTime, so it wraps across midnight: 23:50 plus
            // 15 gives 00:05, and the date is discarded. Clamping keeps bad values from throwing;
            // a minute of "75" is treated as 59.
            var parsedTime = new DateTime(2000, 1, 1, Math.Clamp(h, 0, 23), Math.Clamp(m, 0, 59), 0).AddMinutes(15);
            txtHour.Text = parsedTime.ToString("HH");
            txtMinute.Text = parsedTime.ToString("mm");
            UpdateTimeButtonStates();
        }

        private void btnTimeStepDown_Click(object sender, RoutedEventArgs e)
        {
            int h = int.TryParse(txtHour.Text, out int hr) ? hr : 12;
            int m = int.TryParse(txtMinute.Text, out int min) ? min : 0;

            // Wraps backwards the same way: 00:10 minus 15 gives 23:55.
            var parsedTime = new DateTime(2000, 1, 1, Math.Clamp(h, 0, 23), Math.Clamp(m, 0, 59), 0).AddMinutes(-15);
            txtHour.Text = parsedTime.ToString("HH");
            txtMinute.Text = parsedTime.ToString("mm");
            UpdateTimeButtonStates();
        }

        private void txtTime_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each piece of typed text must parse as an integer, so single keystrokes other than
            // digits are rejected.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void txtTime_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Selecting everything lets the next typed digits replace the value.
                tb.SelectAll();
            }
        }

        private void txtHour_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;

            // Once two hour digits are typed, values above 23 are capped and focus jumps to the
            // minutes, so "29" becomes "23". Setting Text runs this handler again with "23", which
            // passes the check.
            if (txtHour.Text.Length == 2 && int.TryParse(txtHour.Text, out int val))
            {
                if (val > 23) txtHour.Text = "23";
                txtMinute?.Focus();
                txtMinute?.SelectAll();
            }
            UpdateTimeButtonStates();
        }

        private void txtMinute_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;

            // Once two minute digits are typed, values above 59 are capped, so "75" becomes "59".
            if (txtMinute.Text.Length == 2 && int.TryParse(txtMinute.Text, out int val))
            {
                if (val > 59) txtMinute.Text = "59";
            }
            UpdateTimeButtonStates();
        }

        private void txtHour_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel steps by one hour and wraps: below 0 becomes 23, above 23 becomes 0. A
            // non-numeric value starts from 12. The text change refreshes highlights through
            // txtHour_TextChanged.
            int val = int.TryParse(txtHour.Text, out int h) ? h : 12;
            val += (e.Delta > 0 ? 1 : -1);
            if (val < 0) val = 23;
            if (val > 23) val = 0;
            txtHour.Text = val.ToString("D2");
            e.Handled = true;
        }

        private void txtMinute_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Minutes move by 5 and wrap between 0 and 55. Off-grid values keep their offset: 07
            // up gives 12, and 58 up gives 63, which wraps to 0.
            int val = int.TryParse(txtMinute.Text, out int m) ? m : 0;
            val += (e.Delta > 0 ? 5 : -5); // increment/decrement minutes in 5m steps
            if (val < 0) val = 55;
            if (val > 55) val = 0;
            txtMinute.Text = val.ToString("D2");
            e.Handled = true;
        }

        private void txtHour_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                int val = int.TryParse(txtHour.Text, out int h) ? h : 12;
                // Modular arithmetic wraps the hour: 23 up gives 00, and 00 down gives (0 + 23) %
                // 24 = 23. Adding 23 instead of subtracting 1 keeps the value non-negative.
                txtHour.Text = ((val + 1) % 24).ToString("D2");
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                int val = int.TryParse(txtHour.Text, out int h) ? h : 12;
                txtHour.Text = ((val + 23) % 24).ToString("D2");
                e.Handled = true;
            }
        }

        private void txtMinute_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                int val = int.TryParse(txtMinute.Text, out int m) ? m : 0;
                // Steps by 5 modulo 60: 55 up gives 00, and 00 down gives (0 + 55) % 60 = 55.
                // Off-grid values keep their offset, so 58 up gives 03.
                txtMinute.Text = ((val + 5) % 60).ToString("D2");
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                int val = int.TryParse(txtMinute.Text, out int m) ? m : 0;
                txtMinute.Text = ((val + 55) % 60).ToString("D2");
                e.Handled = true;
            }
        }
    }
}
