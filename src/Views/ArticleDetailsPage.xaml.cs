/*
 * Shows one article's details, today's metrics and its stock movement history, and can delete the
 * article or export a one-page PDF sheet. The constructor fills text blocks from the given
 * article, or from a built-in demo article, then loads metrics and flows from InventoryRepository
 * by the article's UGS, which stays fixed for the control's lifetime. It subscribes to the static
 * InventoryRepository.InventoryChanged event and unsubscribes on Unloaded. Each change re-reads
 * the article and refreshes the text, metrics and flows on the UI thread. The filter buttons,
 * LoadFlows and ApplyActiveFilterStyle share one filter string, and when the control is embedded,
 * back navigation is hidden and NavigateBack does nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelviTec.Helpers;
using BelviTec.Licensing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Color = System.Windows.Media.Color;
using Colors = QuestPDF.Helpers.Colors;

namespace BelviTec.Views
{
    public partial class ArticleDetailsPage: UserControl
    {
        /// <summary>
        /// Set once in the constructor. When true, the breadcrumb and back link are collapsed and
        /// NavigateBack returns at once, so a deletion leaves the user on the same view.
        /// </summary>
        private readonly bool _isEmbedded;
        /// <summary>
        /// The key for every repository call here: metrics, flows, delete and reload. It is read
        /// from the article at construction and never changes, even though ReloadData copies other
        /// fields.
        /// </summary>
        private readonly string _articleUgs;
        /// <summary>
        /// Holds the Content text of the last clicked filter button. "Tous" is both the starting
        /// value and the fallback when a button has no content.
        /// </summary>
        private string _currentFlowFilter = "Tous";
        
        public ArticleDetailsPage(ArticleItem? article = null, bool isEmbedded = false)
        {
            // Must run first: it creates the named elements, such as TxtUgs, that are assigned
            // below.
            InitializeComponent();
            _isEmbedded = isEmbedded;
            
            // Si aucun article n'est fourni, utiliser des données de démonstration  
            var currentArticle = article ?? GetDemoArticle();
            _articleUgs = currentArticle.Ugs;
            
            TxtUgs.Text = currentArticle.Ugs;
            TxtNom.Text = currentArticle.Title;
            TxtCategories.Text = currentArticle.Categories;
            TxtUnite.Text = currentArticle.Unit;
            // Prices are strings joined to " Fcfa" as they are, so "2500" shows as "2500 Fcfa"
            // with no number formatting. The metrics use fr-FR grouping instead.
            TxtCout.Text = currentArticle.PurchasePrice + " Fcfa";
            TxtPrix.Text = currentArticle.SalePrice + " Fcfa";
            // Both quantity blocks show the same raw quantity string.
            TxtQuantiteDispo.Text = currentArticle.Quantity;
            TxtQuantiteActuelle.Text = currentArticle.Quantity;

            // ReloadData later changes this same instance field by field instead of replacing it.
            DataContext = currentArticle;

            // Metrics and flows are queried by UGS from the repository, not read from the article
            // object. The style call then highlights the tab whose text matches the starting
            // filter.
            LoadMetrics();
            LoadFlows();
            ApplyActiveFilterStyle();

            if (_isEmbedded)
            {
                // Hide breadcrumb/back navigation when embedded in the article list.
                BreadcrumbRow.Height = new GridLength(0);
                BreadcrumbBlock.Visibility = Visibility.Collapsed;
                RetourLink.Visibility = Visibility.Collapsed;
            }

            // The event is static, so the repository keeps a reference to this control until the
            // Unloaded handler removes it.
            InventoryRepository.InventoryChanged += InventoryRepository_InventoryChanged;
            this.Unloaded += ArticleDetailsPage_Unloaded;
        }

        private void InventoryRepository_InventoryChanged(object? sender, EventArgs e)
        {
            // The event may be raised off the UI thread. Invoke marshals the reload to the
            // dispatcher thread synchronously, so the raiser waits until the refresh has finished.
            Dispatcher.Invoke(() => ReloadData());
        }

        private void ArticleDetailsPage_Unloaded(object? sender, RoutedEventArgs e)
        {
            InventoryRepository.InventoryChanged -= InventoryRepository_InventoryChanged;
        }

        /// <summary>
        /// Finds the article by UGS with a linear search. If it is no longer found, for example
        /// after a deletion, the displayed fields keep their old values, but metrics and flows are
        /// still reloaded.
        /// </summary>
        private void ReloadData()
        {
            var allArticles = InventoryRepository.Instance.GetArticles();
            var updated = allArticles.FirstOrDefault(a => a.Ugs == _articleUgs);
            if (updated != null)
            {
                // The DataContext is updated in place rather than replaced so the image binding
                // sees the new ImagePath; the text fields are plain assignments, not bindings,
                // so they are copied by hand below.
                var context = this.DataContext as ArticleItem;
                // If the DataContext is not an ArticleItem, nothing is copied, and the text blocks
                // are not updated either.
                if (context != null)
                {
                    context.Title = updated.Title;
                    context.Categories = updated.Categories;
                    context.Unit = updated.Unit;
                    context.PurchasePrice = updated.PurchasePrice;
                    context.SalePrice = updated.SalePrice;
                    context.Quantity = updated.Quantity;
                    context.ImagePath = updated.ImagePath;
                    context.ImageSource = updated.ImageSource;
                    context.PromoDiscountPercentage = updated.PromoDiscountPercentage;
                    context.PromoStartUtc = updated.PromoStartUtc;
                    context.PromoExpiryUtc = updated.PromoExpiryUtc;

                    TxtNom.Text = updated.Title;
                    TxtCategories.Text = updated.Categories;
                    TxtUnite.Text = updated.Unit;
                    TxtCout.Text = updated.PurchasePrice + " Fcfa";
                    TxtPrix.Text = updated.SalePrice + " Fcfa";
                    TxtQuantiteDispo.Text = updated.Quantity;
                    TxtQuantiteActuelle.Text = updated.Quantity;
                }
            }
            LoadMetrics();
            LoadFlows();
        }
        
        /// <summary>
        /// Used only when the constructor receives null; its values are fixed literals.
        /// </summary>
        private static ArticleItem GetDemoArticle()
        {
            return new ArticleItem
            {
                Ugs = "SKU-C1ZC351Y",
                Title = "riz parfumé Gino 10 kg",
                Categories = "Céréales",
                Unit = "Kg",
                PurchasePrice = "2500",
                SalePrice = "5000",
                Quantity = "151"
            };
        }

        /// <summary>
        /// The back link raises a mouse button event and the breadcrumb a routed click, and both
        /// lead to NavigateBack.
        /// </summary>
        private void Retour_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateBack();
        }
        
        private void BreadcrumbListe_Click(object sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        /// <summary>
        /// Editing is disabled: the button only shows an information message and changes nothing.
        /// </summary>
        private void Modifier_Click(object sender, RoutedEventArgs e)
        {
            BelviTec.Helpers.ModernMessageBoxHelper.Show(
                "La fonctionnalité de modification est temporairement désactivée.",
                "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        
        /// <summary>
        /// Runs in this order: write permission check, confirmation, delete, success message, then
        /// navigation back. A refusal or a "No" stops before anything is deleted.
        /// </summary>
        private void Supprimer_Click(object sender, RoutedEventArgs e)
        {
            // Vérifier si l'écriture est autorisée
            if (!LicensingService.Instance.IsWriteAllowed)
            {
                ModernMessageBoxHelper.Show(
                    "L'application est en LECTURE SEULE. La suppression d'articles est désactivée.",
                    "Lecture Seule",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The name in the prompt comes from TxtNom, which ReloadData keeps current.
            var result = ModernMessageBoxHelper.Show(
                $"Êtes-vous sûr de vouloir supprimer l'article '{TxtNom.Text}' ?",
                "Confirmation de suppression",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
                
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Any exception from the delete skips the success message and the navigation
                    // and is shown by the catch below, so the page stays open.
                    InventoryRepository.Instance.DeleteArticle(_articleUgs);
                    
                    ModernMessageBoxHelper.Show(
                        $"Article supprimé avec succès.",
                        "Succès",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    
                    // Retourner à la liste des articles
                    NavigateBack();
                }
                catch (Exception ex)
                {
                    ModernMessageBoxHelper.Show(
                        $"Erreur lors de la suppression : {ex.Message}",
                        "Erreur",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Navigates only when the control is not embedded and is hosted in a MainWindow. In every
        /// other case it silently does nothing.
        /// </summary>
        private void NavigateBack()
        {
            if (_isEmbedded)
                return;

            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.NavigateToListeArticles();
            }
        }

        /// <summary>
        /// Only Button senders are handled. The button's visible text becomes the filter, then the
        /// list is reloaded and the tab styles are updated.
        /// </summary>
        private void FlowFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            _currentFlowFilter = button.Content?.ToString() ?? "Tous";
            LoadFlows();
            ApplyActiveFilterStyle();
        }

        private void LoadFlows()
        {
            // The "Ventes" tab label is mapped, ignoring case, to the stored flow type "Vente".
            // Other labels such as "Ajustement" or "Tous" are passed to the repository unchanged.
            var typeFilter = _currentFlowFilter;
            if (string.Equals(typeFilter, "Ventes", StringComparison.OrdinalIgnoreCase))
                typeFilter = "Vente";

            // Each repository flow becomes a display row. For example, a Delta of -3 gives "-3"
            // with a red brush, a Delta of 5 gives "+5", and a Delta of 0 gives "+0" in the green
            // resource brush.
            var flows = InventoryRepository.Instance.GetArticleFlows(_articleUgs, typeFilter)
                .Select(f => new FlowUiItem
                {
                    Type = f.Type,
                    DateLabel = f.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR")),
                    DeltaLabel = $"{(f.Delta >= 0 ? "+" : string.Empty)}{f.Delta}",
                    QuantityAfterLabel = $"Stock {f.QuantityAfter}",
                    DeltaBrush = f.Delta >= 0 ? (Brush)FindResource("BelviTecGreen") : new SolidColorBrush(Color.FromRgb(217, 83, 79)),
                    Icon = f.Type switch
                    {
                        "Stockage" => "\uE74B",
                        "Restockage" => "\uE74B",
                        "Vente" => "\uE7BF",
                        "Ajustement" => "\uE8AB",
                        "Correction" => "\uE8AB",
                        "Perte" => "\uE814",
                        "Modification" => "\uE70F",
                        _ => "\uE946"
                    }
                })
                .ToList();

            // A new list is assigned on each load, so the ItemsSource is replaced rather than
            // updated.
            FlowsList.ItemsSource = flows;
            // The empty-state text is visible only when the filtered list has no rows.
            EmptyFlowText.Visibility = flows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyActiveFilterStyle()
        {
            // A tab counts as active when its text equals the current filter, ignoring case. An
            // active tab gets a light green background, the green resource foreground and no
            // border; the others get white, dark grey and a one-unit border.
            var buttons = new[] { TabTous, TabVente, TabAjustement, TabModification };
            foreach (var btn in buttons)
            {
                var isActive = string.Equals(btn.Content?.ToString(), _currentFlowFilter, StringComparison.OrdinalIgnoreCase);
                btn.Background = isActive
                    ? new SolidColorBrush(Color.FromRgb(240, 247, 242))
                    : Brushes.White;
                btn.Foreground = isActive
                    ? (Brush)FindResource("BelviTecGreen")
                    : new SolidColorBrush(Color.FromRgb(51, 51, 51));
                btn.BorderThickness = isActive ? new Thickness(0) : new Thickness(1);
            }
        }

        /// <summary>
        /// Fetches fresh metrics for the UGS. The header date uses the local clock.
        /// </summary>
        private void LoadMetrics()
        {
            var metrics = InventoryRepository.Instance.GetArticleMetrics(_articleUgs);

            TxtStatsDate.Text = $"Statistiques du jour ({DateTime.Now:dd/MM/yyyy})";
            // The sold quantity uses invariant culture. The money values use "#,0.##" with fr-FR,
            // which groups thousands and keeps at most two decimals, so 1234567.5 shows as 1 234
            // 567,5 followed by " Fcfa".
            TxtSoldQty.Text = metrics.SoldQuantity.ToString(CultureInfo.InvariantCulture);
            TxtSalesValue.Text = metrics.TotalSalesValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa";
            TxtStockValue.Text = metrics.StockValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa";
            TxtCurrentRevenue.Text = metrics.CurrentRevenueValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa";
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Metrics are re-read at print time, but the article fields in the PDF come from the
            // on-screen text blocks. The sheet therefore matches what is displayed.
            var metrics = InventoryRepository.Instance.GetArticleMetrics(_articleUgs);

            try
            {
                // The library license and font settings are set every time, before the document is
                // built.
                QuestPDF.Settings.License = LicenseType.Community;
                QuestPDF.Settings.UseSystemFonts = true;

                // Splitting on invalid file-name characters and rejoining with "_" replaces each
                // such character, so "A/B" becomes "A_B". Adjacent invalid characters give
                // repeated underscores.
                var safeFileName = string.Join("_", TxtUgs.Text.Split(Path.GetInvalidFileNameChars()));
                // The file goes to the directory returned by SettingsService, with a name derived
                // from the displayed UGS.
                var filePath = Path.Combine(SettingsService.GetExportDirectory(), $"Fiche_Article_{safeFileName}.pdf");

                // Lays out an A4 page: a header with the UGS, then a column with the print date
                // and three two-column label/value tables, and a footer showing the page number
                // out of the total.
                QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(2, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(12).FontFamily("Segoe UI"));

                        page.Header()
                            .PaddingBottom(10)
                            .BorderBottom(2)
                            .BorderColor(Colors.Green.Darken2)
                            .Text($"Fiche Détails Article - {TxtUgs.Text}")
                            .SemiBold().FontSize(24).FontColor(Colors.Green.Darken2);

                        page.Content()
                            .PaddingVertical(1, Unit.Centimetre)
                            .Column(x =>
                            {
                                x.Spacing(20);

                                x.Item().AlignRight().Text($"Date d'impression: {DateTime.Now:dd/MM/yyyy HH:mm}").FontColor(Colors.Grey.Medium);

                                x.Item().Text("Informations Générales").SemiBold().FontSize(18).FontColor(Colors.Green.Darken2);

                                x.Item().Table(t =>
                                {
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.RelativeColumn();
                                        c.RelativeColumn();
                                    });
                                    // Cells fill the two-column table row by row, so each label is
                                    // followed by its value.
                                    t.Cell().PaddingBottom(8).Text("UGS").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtUgs.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Nom").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtNom.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Catégories").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtCategories.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Unité").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtUnite.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Quantité disponible").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtQuantiteDispo.Text).SemiBold();
                                });

                                x.Item().Text("Informations Financières").SemiBold().FontSize(18).FontColor(Colors.Green.Darken2);
                                x.Item().Table(t =>
                                {
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.RelativeColumn();
                                        c.RelativeColumn();
                                    });
                                    t.Cell().PaddingBottom(8).Text("Prix d'achat").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtCout.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Prix de vente").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(TxtPrix.Text).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Valeur du stock disponible").FontColor(Colors.Grey.Darken2);
                                    // Uses the same fr-FR "#,0.##" format as the on-screen stock
                                    // value.
                                    t.Cell().PaddingBottom(8).Text(metrics.StockValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa").SemiBold();
                                });

                                x.Item().Text("Statistiques de Vente").SemiBold().FontSize(18).FontColor(Colors.Green.Darken2);
                                x.Item().Table(t =>
                                {
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.RelativeColumn();
                                        c.RelativeColumn();
                                    });
                                    t.Cell().PaddingBottom(8).Text("Quantité vendue").FontColor(Colors.Grey.Darken2);
                                    // This call uses the current culture, while the on-screen sold
                                    // quantity uses invariant culture.
                                    t.Cell().PaddingBottom(8).Text(metrics.SoldQuantity.ToString()).SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Valeur totale des ventes").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(metrics.TotalSalesValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa").SemiBold();
                                    t.Cell().PaddingBottom(8).Text("Chiffre d'affaires réel actuel").FontColor(Colors.Grey.Darken2);
                                    t.Cell().PaddingBottom(8).Text(metrics.CurrentRevenueValue.ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR")) + " Fcfa").SemiBold();
                                });
                            });

                        page.Footer()
                            .AlignCenter()
                            .Text(x =>
                            {
                                x.Span("Page ").FontColor(Colors.Grey.Medium);
                                x.CurrentPageNumber().FontColor(Colors.Grey.Medium);
                                x.Span(" sur ").FontColor(Colors.Grey.Medium);
                                x.TotalPages().FontColor(Colors.Grey.Medium);
                            });
                    });
                }).GeneratePdf(filePath);

                // Opens the generated PDF with the shell's default handler. A failure here, or
                // during generation, is reported by the catch below.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show($"Erreur lors de la génération du PDF: {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// A display-only row for FlowsList. Its values are fixed at creation through init-only
        /// setters, and the defaults only apply to properties that are not set.
        /// </summary>
        private sealed class FlowUiItem
        {
            public string Type { get; init; } = string.Empty;
            public string DateLabel { get; init; } = string.Empty;
            public string DeltaLabel { get; init; } = string.Empty;
            public string QuantityAfterLabel { get; init; } = string.Empty;
            public Brush DeltaBrush { get; init; } = Brushes.Black;
            public string Icon { get; init; } = string.Empty;
        }
    }
}
