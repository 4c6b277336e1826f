/*
 * Builds a landscape A4 PDF inventory report from a sequence of articles with QuestPDF and writes
 * it to the given path. The page has a store header drawn from the current settings, a nine-column
 * table with one row per article and a footer with page numbering. Each row parses the article's
 * text quantity and prices, multiplies them into purchase and sale values and picks a stock status
 * label. The two totals under the table re-parse the same fields, so they equal the sum of the
 * printed row values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Views;

namespace BelviTec.Reports;

public partial class ReportService
{
    public void GenerateInventoryPdf(string filePath, IEnumerable<ArticleItem> articles, string reportTitle)
    {
        // The license and the system-font switch are global QuestPDF settings, so they are set
        // before the document is described and rendered.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                // Marges professionnelles
                page.Margin(1f, Unit.Centimetre); 
                page.PageColor(Colors.White);

                // Définition d'une base cohérente pour toutes les polices du rapport
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // Read once and shared by the header lambdas and by the low-stock check in every
                // row.
                var settings = SettingsService.Current;

                // Corps de page (En-tête puis tableau récapitulatif)
                page.Content().PaddingVertical(10).Column(col =>
                {
                    // En-tête
                    col.Item().Row(row =>
                    {
                        // Bloc Logo + Identité de la boutique
                        row.RelativeItem(3).Row(storeRow =>
                        {
                            // Logo
                            if (!string.IsNullOrEmpty(settings.StoreLogoPath) && File.Exists(settings.StoreLogoPath))
                            {
                                // If loading the image throws, the logo cell is dropped and the
                                // store name and details still render.
                                try
                                {
                                    storeRow.AutoItem().PaddingRight(12).Height(55).Width(55)
                                        .Image(settings.StoreLogoPath).FitArea();
                                }
                                catch { }
                            }

                            // Adresse & Coordonnées sous le logo
                            storeRow.RelativeItem().Column(c =>
                            {
                                c.Item().Text(settings.StoreName)
                                    .FontSize(17).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                                
                                c.Item().PaddingTop(2).Column(subCol =>
                                {
                                    // Empty or missing address, phone or NIF lines are skipped
                                    // rather than printed as blank labels.
                                    if (!string.IsNullOrEmpty(settings.StoreAddress))
                                        subCol.Item().Text(settings.StoreAddress).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                    if (!string.IsNullOrEmpty(settings.StorePhone))
                                        subCol.Item().Text($"Tél: {settings.StorePhone}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                    if (!string.IsNullOrEmpty(settings.StoreNif))
                                        subCol.Item().Text($"NIF: {settings.StoreNif}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                });
                            });
                        });

                        // Bloc Titre du Rapport Aligné à Droite
                        row.RelativeItem(3).AlignRight().Column(c =>
                        {
                            c.Item().Background(Colors.Green.Lighten5).PaddingVertical(3).PaddingHorizontal(8)
                                .Text("RAPPORT OFFICIEL D'INVENTAIRE")
                                .FontSize(7.5f).Bold().FontColor(Colors.Green.Darken3);

                            c.Item().PaddingTop(4).Text("INVENTAIRE DES STOCKS")
                                .FontSize(20).ExtraBold().FontColor(Colors.BlueGrey.Darken4);

                            c.Item().PaddingTop(2).Text(reportTitle.ToUpper())
                                .FontSize(11).SemiBold().FontColor(Colors.BlueGrey.Darken2);

                            // Count() walks the article sequence; the row loop and both totals
                            // walk it again afterwards.
                            c.Item().PaddingTop(2).Text($"Édité le {DateTime.Now:dd/MM/yyyy à HH:mm} · {articles.Count()} articles")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // Ligne de séparation principale
                    col.Item().PaddingTop(10).PaddingBottom(12).LineHorizontal(1.5f).LineColor(Colors.BlueGrey.Lighten3);

                    // Tableau récapitulatif
                    col.Item().Table(table =>
                    {
                        // Définition des colonnes
                        table.ColumnsDefinition(columns =>
                        {
                            // The seven fixed columns take 550 points; on A4 landscape with 1 cm
                            // margins (about 785 points) the two relative columns share the
                            // remaining ~235 in a 2 to 1.2 ratio, about 147 and 88 points.
                            columns.ConstantColumn(80); // UGS
                            columns.RelativeColumn(2);  // Designation
                            columns.RelativeColumn(1.2f); // Categorie
                            columns.ConstantColumn(60); // Stock
                            columns.ConstantColumn(70); // Etat
                            columns.ConstantColumn(80); // P. Achat
                            columns.ConstantColumn(80); // P. Vente
                            columns.ConstantColumn(90); // Valeur Achat
                            columns.ConstantColumn(90); // Valeur Vente
                        });

                        // En-tête de tableau
                        table.Header(header =>
                        {
                            // Each header cell goes through the shared dark header style, and
                            // alignments match the data cells below so numbers line up under their
                            // titles.
                            header.Cell().Element(HeaderCellStyle).Text("UGS");
                            header.Cell().Element(HeaderCellStyle).Text("DÉSIGNATION");
                            header.Cell().Element(HeaderCellStyle).Text("CATÉGORIE");
                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("STOCK");
                            header.Cell().Element(HeaderCellStyle).AlignCenter().Text("ÉTAT");
                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("P. ACHAT");
                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("P. VENTE");
                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("VAL. ACHAT");
                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("VAL. VENTE");
                        });

                        // Contenu du tableau
                        int rowIndex = 0;
                        foreach (var article in articles)
                        {
                            // Incremented before use, so the first row gets index 1 and a white
                            // background and the second gets the light grey one.
                            rowIndex++;
                            // A quantity that is null or not an integer leaves qty at 0, which
                            // then shows as 0 and as sold out.
                            int.TryParse(article.Quantity, out int qty);
                            // Commas become dots so "1500,50" parses as 1500.50 under the
                            // invariant culture; text that still fails to parse, such as
                            // "1.500,50" turned into "1.500.50", leaves the price at 0.
                            decimal.TryParse(article.PurchasePrice?.Replace(',', '.') ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pa);
                            decimal.TryParse(article.SalePrice?.Replace(',', '.') ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pv);

                            // Example: quantity "12" and purchase price "1500,50" give 12 ×
                            // 1500.50 = 18006.00.
                            decimal valAchat = qty * pa;
                            decimal valVente = qty * pv;

                            var rowBg = rowIndex % 2 == 0 ? Colors.Grey.Lighten5 : Colors.White;

                            // Style utilitaire pour la factorisation propre du tableau
                            IContainer ContainerStyle(IContainer container) => container.Background(rowBg).PaddingVertical(4).PaddingHorizontal(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3);

                            // The cells must be added in the same order as the column definitions,
                            // because QuestPDF fills the table left to right and wraps after nine
                            // cells; ContainerStyle captures this row's background colour.
                            table.Cell().Element(ContainerStyle).Text(article.Ugs).FontSize(8).SemiBold().FontColor(Colors.BlueGrey.Darken4);
                            table.Cell().Element(ContainerStyle).Text(article.Title).FontSize(8);
                            table.Cell().Element(ContainerStyle).Text(article.Categories).FontSize(8).FontColor(Colors.Grey.Darken2);
                            table.Cell().Element(ContainerStyle).AlignRight().Text(qty.ToString()).FontSize(8);
                            
                            // Colorisation intelligente de l'état du produit dans le rapport
                            var statusColor = Colors.Green.Medium;
                            string statusStr = "Normal";
                            // The zero-or-negative test comes first, so unparsed or negative
                            // quantities are labelled sold out before the low-stock rule is asked.
                            if (qty <= 0) { statusColor = Colors.Red.Medium; statusStr = "Épuisé"; }
                            else if (InventoryRepository.IsLowStock(qty, article.LastRestockQuantity, settings.GlobalLowStockThresholdPercent)) { statusColor = Colors.Orange.Medium; statusStr = "Critique"; }
                            
                            table.Cell().Element(ContainerStyle).AlignCenter().Text(statusStr).FontSize(7.5f).Bold().FontColor(statusColor);
                            // N0 prints the amount with no decimals and the current culture's
                            // digit grouping.
                            table.Cell().Element(ContainerStyle).AlignRight().Text($"{pa:N0}").FontSize(8);
                            table.Cell().Element(ContainerStyle).AlignRight().Text($"{pv:N0}").FontSize(8);
                            table.Cell().Element(ContainerStyle).AlignRight().Text($"{valAchat:N0}").FontSize(8);
                            table.Cell().Element(ContainerStyle).AlignRight().Text($"{valVente:N0}").FontSize(8).Bold();
                        }

                        // Pied de tableau (Totaux)
                        decimal totalValAchat = articles.Sum(a => { int.TryParse(a.Quantity, out int q); decimal.TryParse((a.PurchasePrice ?? "0").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal p); return q * p; });
                        // Uses the same parsing rules as the rows, so an article that shows 0 in a
                        // row also adds 0 here.
                        decimal totalValVente = articles.Sum(a => { int.TryParse(a.Quantity, out int q); decimal.TryParse((a.SalePrice ?? "0").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal p); return q * p; });

                        table.Footer(footer =>
                        {
                            // Spanning the first seven columns leaves exactly the two value
                            // columns for the purchase and sale totals.
                            table.Cell().ColumnSpan(7).PaddingVertical(10).AlignRight().Text("TOTAUX GÉNÉRAUX :").SemiBold();
                            table.Cell().PaddingVertical(10).AlignRight().Text($"{totalValAchat:N0}").SemiBold().FontColor(Colors.Blue.Medium);
                            table.Cell().PaddingVertical(10).AlignRight().Text($"{totalValVente:N0}").SemiBold().FontColor(Colors.Green.Darken2);
                        });
                    });
                });

                // Pied de page (Footer)
                page.Footer().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingTop(5).Row(row =>
                {
                    row.RelativeItem().Text("BelviTec ERP · Gestion Commerciale & Points de Vente").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                    row.RelativeItem().AlignCenter().Text(x =>
                    {
                        x.Span("Page ").FontColor(Colors.Grey.Darken1);
                        // The page number and total page count are placeholders that QuestPDF
                        // fills in at render time, so the text reads "Page 2 sur 5" on each page.
                        x.CurrentPageNumber();
                        x.Span(" sur ").FontColor(Colors.Grey.Darken1);
                        x.TotalPages();
                    });
                    row.RelativeItem().AlignRight().Text("Document certifié conforme").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                });
            });
        })
        .GeneratePdf(filePath);
    }

    // Dark header band of the inventory table, as in the sales report.
    private static IContainer HeaderCellStyle(IContainer container) => HeaderStyle(container);
}
