/*
 * Builds two PDF reports with QuestPDF from in-memory article and movement data and writes each
 * one straight to a file path. Each public method sets QuestPDF's global license and font
 * settings. It then describes one A4 page template: a header banner, a title with counts and the
 * current time, a content table and a footer. QuestPDF flows that template over as many pages as
 * the table needs. The first report prints one row per article across thirteen columns. The second
 * prints inventory movements newest first, with alternating row shading. Each input sequence is
 * enumerated several times, through Count, Any and foreach.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelviTec.Models;
using BelviTec.Views;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;

namespace BelviTec.Reports;

public partial class ReportService
{
    /// <summary>
    /// Holds no state, so each report method builds its document only from its own arguments.
    /// </summary>
    public ReportService()
    {
    }

    /// <summary>
    /// Writes one table row per article to filePath. The articles sequence is walked up to three
    /// times: Count for the title, Any for the guard and foreach for the rows. An empty sequence
    /// still produces a page with header and footer.
    /// </summary>
    public void GenerateStockMovementReport(IEnumerable<ArticleItem> articles, string filePath)
    {
        // These are static QuestPDF settings shared by the whole process. They are set on every
        // call so they are in place before GeneratePdf renders.
        QuestPDF.Settings.License = LicenseType.Community;
        // Allows text to use fonts installed on the machine.
        QuestPDF.Settings.UseSystemFonts = true;
        // The count is taken once, before layout; 42 articles give "(42 materiels)".
        string reportTitle = $"Rapport Articles exInventaire ({articles.Count()} materiels)";

        // Document.Create only records the layout callbacks. They run, and the file is written,
        // when GeneratePdf at the end of the chain is called.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(10));

                // QuestPDF draws the header on every page, so the banner, title and timestamp
                // repeat on each page.
                page.Header()
                    .Padding(20)
                    .Column(column =>
                    {
                        column.Item().Element(x => x.Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).Padding(12).AlignCenter().Text("EVREZA GYM BOUTIQUE")
                            .FontColor(QuestPDF.Helpers.Colors.White)
                            .FontSize(16)
                            .Bold());
                        column.Item().Text(reportTitle)
                            .FontSize(12)
                            .Light();
                        // Uses local time at the moment the layout is built, as day/month/year
                        // with a 24-hour clock.
                        column.Item().Text($"Date: {DateTime.Now:dd/MM/yyyy HH:mm}")
                            .FontSize(9)
                            .Light();
                    });

                page.Content()
                    .PaddingVertical(10)
                    .Column(column =>
                    {
                        column.Spacing(5);

                        // When there are no articles, no table is added, so not even the column
                        // headings appear.
                        if (articles.Any())
                        {
                            column.Item().Table(table =>
                            {
                                // Thirteen relative weights, which must match the thirteen header
                                // cells and the thirteen cells added per row. A missing or extra
                                // cell would shift every later cell into the wrong column. The
                                // weights sum to 12.8, so Name gets 2.0/12.8, about 15.6% of the
                                // width, and each 1.0 column about 7.8%.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(0.5f);
                                    columns.RelativeColumn(0.5f);
                                    columns.RelativeColumn(0.8f);
                                    columns.RelativeColumn(2.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                });

                                // The table header repeats at the top of each page when the table
                                // spans several pages.
                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderStyle).Text("Article ID").Bold();
                                    header.Cell().Element(HeaderStyle).Text("Category").Bold();
                                    header.Cell().Element(HeaderStyle).Text("SKU").Bold();
                                    header.Cell().Element(HeaderStyle).Text("Name").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Ouverture").Bold();
                                    header.Cell().Element(HeaderStyle).Text("Unit").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Received").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Sold").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Adjusted").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Theoretical").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Actual").Bold();
                                    header.Cell().Element(HeaderStyle).AlignRight().Text("Gap").Bold();
                                    header.Cell().Element(HeaderStyle).Text("Status").Bold();
                                });

                                // Cells fill the table left to right and wrap after the
                                // thirteenth, so the call order here must follow the header order
                                // exactly.
                                foreach (var item in articles)
                                {
                                    // Invariant culture keeps numbers formatted the same on every
                                    // machine, for example a decimal point rather than a comma.
                                    table.Cell().Element(CellStyle).Text(item.Id.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).Text(item.Categories);
                                    table.Cell().Element(CellStyle).Text(item.Ugs);
                                    table.Cell().Element(CellStyle).Text(item.Title);
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.OpeningStock.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).Text(item.Unit);
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.ReceivedQuantity.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.SalesCount.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.AdjustedQuantity.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.TheoreticalStock.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.Quantity);
                                    table.Cell().Element(CellStyle).AlignRight().Text(item.Discrepancy.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(CellStyle).Text(item.Status);
                                }
                            });
                        }
                    });

                // The footer repeats on every page, in the same dark banner style as the header.
                page.Footer()
                    .PaddingTop(20)
                    .Element(x => x.Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).Padding(8).AlignCenter().Text("Page ").FontSize(9).FontColor(QuestPDF.Helpers.Colors.White));

                // Local static functions may be declared after their use. Being static, they
                // cannot capture page or articles. Passing one to Element applies background,
                // padding and default text style to the cell before its text is added.
                static IContainer HeaderStyle(IContainer container) => container
                    .Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4)
                    .PaddingVertical(6)
                    .PaddingHorizontal(5)
                    .DefaultTextStyle(x => x.FontSize(8).SemiBold().FontColor(QuestPDF.Helpers.Colors.White));

                // Every article row gets the same light grey fill, with a 1.5-point top border
                // separating it from the row above.
                static IContainer CellStyle(IContainer container) => container
                    .Background(QuestPDF.Helpers.Colors.Grey.Lighten4).BorderTop(1.5f).BorderColor(QuestPDF.Helpers.Colors.BlueGrey.Darken2)
                    .PaddingVertical(6)
                    .PaddingHorizontal(5)
                    .DefaultTextStyle(x => x.FontSize(8.5f).FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Renders only the movements as a table. The articles argument contributes just its count to
    /// the title. Movements are enumerated for both counts, the Any guard and the sorted loop.
    /// </summary>
    public void GenerateComprehensiveStockReport(IEnumerable<ArticleItem> articles, IEnumerable<InventoryMovement> movements, string filePath)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        // For example, 10 articles and 25 movements give "(10 materiels, 25 mouvements)".
        string reportTitle = $"Rapport stock complet ({articles.Count()} materiels, {movements.Count()} mouvements)";
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header()
                    .Padding(20)
                    .Column(column =>
                    {
                        column.Item().Element(x => x.Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).Padding(12).AlignCenter().Text("EVREZA GYM BOUTIQUE")
                            .FontColor(QuestPDF.Helpers.Colors.White)
                            .FontSize(16)
                            .Bold());
                        column.Item().Text(reportTitle)
                            .FontSize(12)
                            .Light();
                        column.Item().Text($"Date: {DateTime.Now:dd/MM/yyyy HH:mm}")
                            .FontSize(9)
                            .Light();
                    });

                page.Content()
                    .PaddingVertical(10)
                    .Column(column =>
                    {
                        column.Spacing(10);

                        // This line is shown even when there are no movements, so an empty report
                        // reads "Mouvements stock: 0" with no table below.
                        column.Item().Text($"Mouvements stock: {movements.Count()}")
                            .FontSize(12)
                            .Bold();

                        if (movements.Any())
                        {
                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // Eight relative weights, matching the eight header cells and
                                    // the eight cells per row. They sum to 11.2, so Nom gets
                                    // 2.0/11.2, about 17.9%, and Raison 2.2/11.2, about 19.6%.
                                    columns.RelativeColumn(1.5f);
                                    columns.RelativeColumn(0.8f);
                                    columns.RelativeColumn(1.2f);
                                    columns.RelativeColumn(2.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(1.0f);
                                    columns.RelativeColumn(2.2f);
                                    columns.RelativeColumn(1.5f);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(StyleHeaderCell).Text("Date");
                                    header.Cell().Element(StyleHeaderCell).Text("Type");
                                    header.Cell().Element(StyleHeaderCell).Text("SKU");
                                    header.Cell().Element(StyleHeaderCell).Text("Nom");
                                    header.Cell().Element(StyleHeaderCell).AlignRight().Text("Avant");
                                    header.Cell().Element(StyleHeaderCell).AlignRight().Text("Mouvement");
                                    header.Cell().Element(StyleHeaderCell).AlignRight().Text("Apres");
                                    header.Cell().Element(StyleHeaderCell).Text("Raison");
                                });

                                // The row counter drives the alternating shading. It is
                                // incremented before a row's cells are added, so the first row is
                                // 1 (white) and the second is 2 (grey).
                                int movementRow = 0;
                                // Sorts newest first by At. OrderByDescending is stable, so
                                // movements with equal timestamps keep their input order.
                                foreach (var movement in movements.OrderByDescending(m => m.At))
                                {
                                    movementRow++;
                                    // Unlike the numeric columns, this formats with the current
                                    // culture, so "/" becomes that culture's date separator.
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).Text(movement.At.ToString("dd/MM/yyyy HH:mm"));
                                    // Null text fields print as "-" so the cell is never empty.
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).Text(movement.Kind ?? "-");
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).Text(movement.Sku ?? "-");
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).Text(movement.Name ?? "-");
                                    // Before, change and after are printed exactly as stored and
                                    // are not recomputed from each other.
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).AlignRight().Text(movement.QuantityBefore.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).AlignRight().Text(movement.QuantityChange.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).AlignRight().Text(movement.QuantityAfter.ToString(CultureInfo.InvariantCulture));
                                    table.Cell().Element(e => StyleDataCell(e, movementRow)).Text(movement.Reason ?? "-");
                                }
                            });
                        }
                    });

                page.Footer()
                    .PaddingTop(20)
                    .Element(x => x.Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).Padding(8).AlignCenter().Text("Page ").FontSize(9).FontColor(QuestPDF.Helpers.Colors.White));

                // Same look as the article report's header cells, but with 6 points of horizontal
                // padding instead of 5.
                static IContainer StyleHeaderCell(IContainer container) => container
                    .Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4)
                    .PaddingVertical(6)
                    .PaddingHorizontal(6)
                    .DefaultTextStyle(x => x.FontSize(8).SemiBold().FontColor(QuestPDF.Helpers.Colors.White));

                // An even rowIndex gives light grey and an odd one gives white. For example, rows
                // 1, 2, 3 come out white, grey, white. All rows share the 1.5-point top border.
                static IContainer StyleDataCell(IContainer container, int rowIndex) => container
                    .Element(c => c.Background(rowIndex % 2 == 0 ? QuestPDF.Helpers.Colors.Grey.Lighten4 : QuestPDF.Helpers.Colors.White).BorderTop(1.5f).BorderColor(QuestPDF.Helpers.Colors.BlueGrey.Darken2))
                    .PaddingVertical(6)
                    .PaddingHorizontal(6)
                    .DefaultTextStyle(x => x.FontSize(8.5f).FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4));
            });
        }).GeneratePdf(filePath);
    }
}
