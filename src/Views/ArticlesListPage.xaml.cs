/*
 * Shows the inventory's articles as a searchable, groupable list with a details panel and an
 * inline form for adding articles. ArticleItem holds one article's values, mostly as raw strings,
 * and builds price labels from them using SettingsService.Current. The page copies
 * InventoryRepository.Instance.GetArticles() into an observable collection and wraps it in one
 * collection view. The list, the search filter, the grouping and the counters all work through
 * that view. The collection is reloaded whenever the repository raises InventoryChanged, and it is
 * also changed directly when an article is saved from the form or deleted.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BelviTec.Helpers;
using BelviTec.Licensing;

namespace BelviTec.Views
{
    /// <summary>
    /// A bindable model for one article. Only the properties with backing fields raise
    /// PropertyChanged. Changing an auto-property such as Status, Revenue or the stock counts after
    /// binding does not refresh the UI.
    /// </summary>
    public class ArticleItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = string.Empty;
        private string _title = string.Empty;
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(SalePriceLabel)); OnPropertyChanged(nameof(PromoPriceLabel)); } }
        public string Category { get; set; } = string.Empty;
        private string _quantity = string.Empty;
        public string Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(nameof(Quantity)); } }
        public int LastRestockQuantity { get; set; } = 0;
        public int OpeningStock { get; set; }
        public int ReceivedQuantity { get; set; }
        public int AdjustedQuantity { get; set; }
        public int TheoreticalStock { get; set; }
        public int Discrepancy { get; set; }
        public string Ugs { get; set; } = string.Empty;
        private string _categories = string.Empty;
        public string Categories { get => _categories; set { _categories = value; OnPropertyChanged(nameof(Categories)); } }
        private string _unit = string.Empty;
        public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(nameof(Unit)); } }
        private string _purchasePrice = string.Empty;
        /// <summary>
        /// PurchasePriceLabel is computed from PurchasePrice, so bindings to the label are notified
        /// here.
        /// </summary>
        public string PurchasePrice { get => _purchasePrice; set { _purchasePrice = value; OnPropertyChanged(nameof(PurchasePrice)); OnPropertyChanged(nameof(PurchasePriceLabel)); } }
        private string _salePrice = string.Empty;
        /// <summary>
        /// Both SalePriceLabel and PromoPriceLabel are derived from SalePrice, so both are notified
        /// along with it.
        /// </summary>
        public string SalePrice { get => _salePrice; set { _salePrice = value; OnPropertyChanged(nameof(SalePrice)); OnPropertyChanged(nameof(SalePriceLabel)); OnPropertyChanged(nameof(PromoPriceLabel)); } }
        private string _imagePath = string.Empty;
        public string ImagePath { get => _imagePath; set { _imagePath = value; OnPropertyChanged(nameof(ImagePath)); } }
        private ImageSource? _imageSource;
        /// <summary>
        /// Keeps the loaded image out of System.Text.Json serialization.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ImageSource? ImageSource { get => _imageSource; set { _imageSource = value; OnPropertyChanged(nameof(ImageSource)); } }
        public string Icon { get; set; } = "\uE1D3";
        public string IconColor { get; set; } = "#5C5C5C";
        public string Status { get; set; } = "In Stock";
        public string StatusColor { get; set; } = "#00BF63";
        public string StatusBg { get; set; } = "#E6F9EF";

        public double PromoDiscountPercentage { get; set; } = 0;
        public DateTime? PromoStartUtc { get; set; }
        public DateTime? PromoExpiryUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>
        /// True only when the discount is positive and both dates are set, and now falls inside the
        /// inclusive range from start to expiry. Dates of Unspecified kind are taken as UTC, and
        /// other dates are converted with ToUniversalTime. The value is recomputed on every read,
        /// and no notification is raised when a promotion starts or ends over time.
        /// </summary>
        public bool IsPromoActive
        {
            get
            {
                if (PromoDiscountPercentage <= 0 || !PromoStartUtc.HasValue || !PromoExpiryUtc.HasValue)
                    return false;
                DateTime now = DateTime.UtcNow;
                DateTime start = PromoStartUtc.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(PromoStartUtc.Value, DateTimeKind.Utc) : PromoStartUtc.Value.ToUniversalTime();
                DateTime expiry = PromoExpiryUtc.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(PromoExpiryUtc.Value, DateTimeKind.Utc) : PromoExpiryUtc.Value.ToUniversalTime();
                return now >= start && now <= expiry;
            }
        }


        /// <summary>
        /// Accepts only an optional sign and a decimal point, read with the invariant culture.
        /// "1500.75" parses and N0 rounds it to a whole number with the current culture's group
        /// separator, giving "1,501" under en-US. "1,500" fails to parse and is shown as typed,
        /// beside the symbol.
        /// </summary>
        public string PurchasePriceLabel
        {
            get
            {
                var settings = SettingsService.Current;
                if (decimal.TryParse(PurchasePrice, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value))
                {
                    if (!settings.CurrencySymbolAfter)
                        return $"{settings.CurrencySymbol} {value:N0}";
                    return $"{value:N0} {settings.CurrencySymbol}";
                }
                if (!settings.CurrencySymbolAfter)
                    return $"{settings.CurrencySymbol} {PurchasePrice}";
                return $"{PurchasePrice} {settings.CurrencySymbol}";
            }
        }

        /// <summary>
        /// Uses the same parsing and formatting as PurchasePriceLabel, applied to SalePrice.
        /// </summary>
        public string SalePriceLabel
        {
            get
            {
                var settings = SettingsService.Current;
                if (decimal.TryParse(SalePrice, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal value))
                {
                    if (!settings.CurrencySymbolAfter)
                        return $"{settings.CurrencySymbol} {value:N0}";
                    return $"{value:N0} {settings.CurrencySymbol}";
                }
                if (!settings.CurrencySymbolAfter)
                    return $"{settings.CurrencySymbol} {SalePrice}";
                return $"{SalePrice} {settings.CurrencySymbol}";
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any, which is looser than SalePriceLabel, so text such as
        /// "1,500" formats here even though the sale label shows it raw. If parsing fails, it falls
        /// back to SalePriceLabel.
        /// </summary>
        public string PromoPriceLabel
        {
            get
            {
                var settings = SettingsService.Current;
                if (decimal.TryParse(SalePrice, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal value))
                {
                    if (IsPromoActive)
                    {
                        // The percentage is converted through double. For example, SalePrice
                        // "2000" with a 25 percent discount gives 2000 * 0.75 = 1500.
                        decimal promoPrice = value * (decimal)(1.0 - PromoDiscountPercentage / 100.0);
                        if (!settings.CurrencySymbolAfter)
                            return $"{settings.CurrencySymbol} {promoPrice:N0}";
                        return $"{promoPrice:N0} {settings.CurrencySymbol}";
                    }
                    else
                    {
                        if (!settings.CurrencySymbolAfter)
                            return $"{settings.CurrencySymbol} {value:N0}";
                        return $"{value:N0} {settings.CurrencySymbol}";
                    }
                }
                return SalePriceLabel;
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public decimal Revenue { get; set; } = 0;
        public int SalesCount { get; set; } = 0;

        /// <summary>
        /// Reads the currency settings on every call. Revenue has no change notification, so a
        /// bound label shows the value present when the binding read it.
        /// </summary>
        public string RevenueLabel
        {
            get
            {
                if (!SettingsService.Current.CurrencySymbolAfter)
                    return $"{SettingsService.Current.CurrencySymbol} {Revenue:N0}";
                return $"{Revenue:N0} {SettingsService.Current.CurrencySymbol}";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every caller passes nameof explicitly, so the CallerMemberName default is not relied on
        /// here.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class ArticlesListPage : UserControl
    {
        /// <summary>
        /// The single store behind the view. Saves and deletes change it directly, and
        /// InventoryChanged replaces its whole contents.
        /// </summary>
        private readonly ObservableCollection<ArticleItem> _articles = new();
        /// <summary>
        /// The default view of _articles. Its sort, group and filter settings drive ArticlesList,
        /// and UpdateCounters counts what passes through it, so the counters follow the search.
        /// </summary>
        private readonly ICollectionView _articlesView;
        /// <summary>
        /// A single form instance is created with the page and hosted in
        /// FormNouvelArticleContainer. Its events are wired once, in the constructor.
        /// </summary>
        private readonly NouvelArticlePage FormNouvelArticle = new();

        public ArticlesListPage()
        {
            InitializeComponent();

            FormNouvelArticle.FermerRequested += FormNouvelArticle_FermerRequested;
            FormNouvelArticle.ArticleSaved += FormNouvelArticle_ArticleSaved;
            FormNouvelArticleContainer.Content = FormNouvelArticle;

            foreach (var a in InventoryRepository.Instance.GetArticles())
                _articles.Add(a);

            _articlesView = System.Windows.Data.CollectionViewSource.GetDefaultView(_articles);
            ArticlesList.ItemsSource = _articlesView;
            ArticlesList.SelectionChanged += ArticlesList_SelectionChanged;
            // Placed after _articlesView is assigned, because GrouperParList_SelectionChanged
            // reaches that view through ApplyGrouping.
            GrouperParList.SelectedIndex = 0; // Aucun
            
            // The SelectionChanged handler was attached just above, so this fills the details
            // panel with the first article.
            if (_articles.Count > 0) ArticlesList.SelectedIndex = 0;

            UpdateCounters();

            // The event is raised on the type, so the repository keeps a reference to this page
            // until the Unloaded handler removes it.
            InventoryRepository.InventoryChanged += InventoryRepository_InventoryChanged;
            this.Unloaded += ArticlesListPage_Unloaded;

            if (MainWindow.CurrentUser != null)
            {
                HeaderUserName.Text = MainWindow.CurrentUser.FullName;
                HeaderUserEmail.Text = MainWindow.CurrentUser.UserName;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke moves the reload onto the UI thread and blocks the caller until it
        /// finishes. The reload adds new item instances, so clearing drops the current selection
        /// and the details panel falls back to the empty message.
        /// </summary>
        private void InventoryRepository_InventoryChanged(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                _articles.Clear();
                foreach (var a in InventoryRepository.Instance.GetArticles())
                    _articles.Add(a);
                UpdateCounters();
            });
        }

        private void ArticlesListPage_Unloaded(object sender, RoutedEventArgs e)
        {
            InventoryRepository.InventoryChanged -= InventoryRepository_InventoryChanged;
        }

        private void GrouperParButton_Click(object sender, RoutedEventArgs e)
        {
            GrouperParPopup.IsOpen = !GrouperParPopup.IsOpen;
        }

        private void GrouperParList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GrouperParList.SelectedItem is ListBoxItem item)
            {
                // A null Content is treated like the "show everything" entry, which removes any
                // grouping.
                string selectedText = item.Content?.ToString() ?? "Aucun (tout voir)";
                ApplyGrouping(selectedText);
                GrouperParPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// A new ArticleDetailsPage is built for each selection, and true is always passed as its
        /// second argument.
        /// </summary>
        private void ArticlesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ArticlesList.SelectedItem is ArticleItem article)
            {
                DetailsEmptyMessage.Visibility = Visibility.Collapsed;
                DetailsContainer.Visibility = Visibility.Visible;
                
                // Toujours editable = true pour cette page
                DetailsPanel.Content = new ArticleDetailsPage(article, true);
            }
            else
            {
                DetailsContainer.Visibility = Visibility.Collapsed;
                DetailsEmptyMessage.Visibility = Visibility.Visible;
                DetailsPanel.Content = null;
            }
        }

        private void BtnAjouterArticle_Click(object? sender, RoutedEventArgs e)
        {
            ListContent.Visibility = Visibility.Collapsed;
            AddArticleLayout.Visibility = Visibility.Visible;
        }

        private void FormNouvelArticle_FermerRequested(object sender, RoutedEventArgs e)
        {
            AddArticleLayout.Visibility = Visibility.Collapsed;
            ListContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The article is inserted only into the local collection. Once a sort is active, the view
        /// places it by Title rather than at the top. Selecting it shows it in the details panel.
        /// </summary>
        private void FormNouvelArticle_ArticleSaved(object sender, ArticleItem article)
        {
            _articles.Insert(0, article);
            UpdateCounters();
            ArticlesList.SelectedItem = article; // Ajout pour montrer dans le panneau de détails
            AddArticleLayout.Visibility = Visibility.Collapsed;
            ListContent.Visibility = Visibility.Visible;
        }

        private void QuickEdit_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button has its article as its DataContext, so clicking it just selects
            // that row.
            if (sender is Button btn && btn.DataContext is ArticleItem article)
            {
                ArticlesList.SelectedItem = article;
            }
        }

        private void QuickDelete_Click(object sender, RoutedEventArgs e)
        {
            // The license check comes before the confirmation, so read-only mode never shows the
            // delete prompt.
            if (!BelviTec.Licensing.LicensingService.Instance.IsWriteAllowed)
            {
                BelviTec.Helpers.ModernMessageBoxHelper.Show("L'application est en LECTURE SEULE. La suppression d'articles est désactivée.", "Lecture Seule", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (sender is Button btn && btn.DataContext is ArticleItem article)
            {
                var confirm = BelviTec.Helpers.ModernMessageBoxHelper.Show($"Êtes-vous sûr de vouloir supprimer l'article '{article.Title}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The article is removed from the list only if the repository delete by
                        // Ugs does not throw. On failure, the list is left as it was and the error
                        // message is shown.
                        InventoryRepository.Instance.DeleteArticle(article.Ugs);
                        _articles.Remove(article);
                        UpdateCounters();
                    }
                    catch (Exception ex)
                    {
                        BelviTec.Helpers.ModernMessageBoxHelper.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ApplyGrouping(string selectedGroup)
        {
            // DeferRefresh applies all the changes below in one refresh when the block is
            // disposed, including on the early return.
            using (_articlesView.DeferRefresh())
            {
                _articlesView.SortDescriptions.Clear();
                _articlesView.GroupDescriptions.Clear();

                // On Trie d'abord par Nom
                _articlesView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Title", System.ComponentModel.ListSortDirection.Ascending));

                // When no grouping is chosen, only the ascending sort by Title remains.
                if (selectedGroup == "Aucun (tout voir)") return;

                // Unrecognised labels fall back to grouping by Title. Every grouping key is a raw
                // property value, so each distinct string forms its own group. For example, prices
                // "10" and "10.0" end up in separate groups.
                string propName = selectedGroup switch
                {
                    "Nom de l'article" => "Title",
                    "UGS" => "Ugs",
                    "Catégorie" => "Categories",
                    "Unité" => "Unit",
                    "Prix d'achat" => "PurchasePrice",
                    "Prix de vente" => "SalePrice",
                    "Quantité disponible" => "Quantity",
                    _ => "Title"
                };

                // Group description
                _articlesView.GroupDescriptions.Add(new PropertyGroupDescription(propName));
            }
        }

        /// <summary>
        /// The filter captures the trimmed query and matches it case-insensitively within Title,
        /// Ugs or Categories. For example, "ab" matches "Cable".
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = SearchBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(query))
            {
                _articlesView.Filter = null;
            }
            else
            {
                _articlesView.Filter = obj =>
                {
                    if (obj is ArticleItem item)
                    {
                        return item.Title.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
                               item.Ugs.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
                               item.Categories.Contains(query, System.StringComparison.OrdinalIgnoreCase);
                    }
                    // Objects that are not ArticleItem are hidden.
                    return false;
                };
            }

            // Runs after the filter is set, so the counts reflect only the articles that match.
            UpdateCounters();

            // Each keystroke reselects the first visible article, or clears the selection when
            // nothing matches. This rebuilds or empties the details panel.
            if (ArticlesList.Items.Count > 0)
            {
                ArticlesList.SelectedIndex = 0;
            }
            else
            {
                ArticlesList.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Counts the items that pass the view's filter and writes the same text to both the main
        /// and the side labels. The plural "s" is added only when the count is above one, so zero
        /// items reads "0 article".
        /// </summary>
        private void UpdateCounters()
        {
            var items = _articlesView.Cast<ArticleItem>().ToList();
            int count = items.Count;
            // A quantity that does not parse as an invariant integer counts as 0. For example,
            // "3", "2.5" and "5" give a total of 8.
            int totalQuantity = items.Sum(a => { int.TryParse(a.Quantity, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int q); return q; });

            string countStr = $"{count} article{(count > 1 ? "s" : string.Empty)}";
            string totalStr = $"Total {totalQuantity}";

            MainCountText.Text = countStr;
            MainTotalText.Text = totalStr;

            SideCountText.Text = countStr;
            SideTotalText.Text = totalStr;
        }
    }
}
