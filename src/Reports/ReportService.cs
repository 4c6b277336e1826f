/*
 * Renders a sales journal PDF for a date range and writes it to a given path. GenerateSalesReport
 * sorts the receipts by date and computes every total once. It then builds the document with
 * QuestPDF's fluent builders: a store header drawn from the current application settings, four
 * summary cards, a seven-column receipt table that ends in a totals row, and a footer with page
 * numbers. The two private style helpers are passed to Element so that the header cells share one
 * look and the totals cells share another. The final GeneratePdf call produces the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BelviTec.Models;
using BelviTec.Helpers;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        /// <summary>
        /// Expects the receipts to be already limited to the period, because start and end are only
        /// printed in the header and never used as a filter. Errors raised while writing the file
        /// are not caught here and reach the caller.
        /// </summary>
        public static void GenerateSalesReport(string filePath, DateTime start, DateTime end, IEnumerable<SaleReceipt> receipts)
        {
            // QuestPDF will not generate a document until a license type is chosen, so this must
            // be set before Document.Create. UseSystemFonts lets the Arial family named below be
            // found among the fonts installed on the machine.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true;

            // Sorting once and materialising the list puts the table rows oldest first and keeps
            // the sums below from re-enumerating the caller's sequence.
            var salesList = receipts.OrderBy(x => x.Date).ToList();
            decimal totalAmount = salesList.Sum(r => r.TotalAmount);
            decimal totalDiscount = salesList.Sum(r => r.TotalDiscount);
            // Gross is rebuilt from net plus discount. For example, a net of 90 000 with 10 000 in
            // discounts gives a gross of 100 000 on the first card.
            decimal totalBrut = totalAmount + totalDiscount;
            int salesCount = salesList.Count;
            // Counts units, not item lines: a receipt holding two items with quantities 3 and 1
            // adds 4.
            int totalArticles = salesList.Sum(r => r.Items.Sum(i => i.Quantity));
            // The guard makes an empty receipt list show 0 instead of throwing on decimal division
            // by zero. A net of 90 000 over 4 receipts gives 22 500.
            decimal avgTicket = salesCount > 0 ? totalAmount / salesCount : 0;

            // Load active company profile info from application settings
            var settings = SettingsService.Current;
            // The same settings object also supplies the store name, address, phone, NIF and logo
            // path used in the header.
            string currency = settings.CurrencySymbol;

            Document.Create(container =>
            {
                // One page template serves the whole report. Content that overflows continues on
                // further pages with the same size, margins, default text style and footer.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.2f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial").FontColor(Colors.BlueGrey.Darken4));

                    page.Content().Column(col =>
                    {
                        // Beautifully formatted branded "Header Block" using company profile settings
                        col.Item().Row(row =>
                        {
                            // Left business block
                            row.RelativeItem(3).Row(storeRow =>
                            {
                                // If store logo path is set, render the logo image
                                if (!string.IsNullOrEmpty(settings.StoreLogoPath) && System.IO.File.Exists(settings.StoreLogoPath))
                                {
                                    // The logo is drawn only when a path is set and the file
                                    // exists. Any exception thrown by the image call is swallowed,
                                    // so the report is still produced with the text block alone.
                                    try
                                    {
                                        storeRow.AutoItem().PaddingRight(12).Height(55).Width(55).Image(settings.StoreLogoPath).FitArea();
                                    }
                                    catch { /* skip broken image logo formats */ }
                                }

                                // This relative item takes the rest of the left block after the
                                // optional 55-point logo and its 12-point gap.
                                storeRow.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(settings.StoreName).FontSize(17).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                                    c.Item().PaddingTop(2).Column(subCol =>
                                    {
                                        // Each contact line is added only when its setting is
                                        // non-empty, so missing details leave no blank rows.
                                        if (!string.IsNullOrEmpty(settings.StoreAddress))
                                        {
                                            subCol.Item().Text(settings.StoreAddress).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                        }
                                        if (!string.IsNullOrEmpty(settings.StorePhone))
                                        {
                                            subCol.Item().Text($"Tél: {settings.StorePhone}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                        }
                                        if (!string.IsNullOrEmpty(settings.StoreNif))
                                        {
                                            subCol.Item().Text($"NIF: {settings.StoreNif}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                });
                            });

                            // Right report details block
                            row.RelativeItem(3).AlignRight().Column(c =>
                            {
                                c.Item().Background(Colors.Indigo.Lighten5).PaddingVertical(3).PaddingHorizontal(8).Text("RAPPORT COMMERCIAL OFFICIEL").FontSize(7.5f).Bold().FontColor(Colors.Indigo.Darken2);
                                c.Item().PaddingTop(4).Text($"JOURNAL DES VENTES").FontSize(20).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                                c.Item().PaddingTop(2).Text(t =>
                                {
                                    t.Span("Période : ").FontColor(Colors.Grey.Darken1);
                                    // The period dates use a fixed day/month/year pattern whatever
                                    // the culture. The print time below comes from the local clock
                                    // at the moment of generation.
                                    t.Span($"du {start:dd/MM/yyyy} au {end:dd/MM/yyyy}").Bold().FontColor(Colors.BlueGrey.Darken3);
                                });
                                c.Item().PaddingTop(2).Text($"Édité le {DateTime.Now:dd/MM/yyyy à HH:mm}").FontSize(8).FontColor(Colors.Grey.Medium);
                            });
                        });

                        // Separator line
                        col.Item().PaddingTop(10).PaddingBottom(12).LineHorizontal(1.5f).LineColor(Colors.Indigo.Lighten3);

                        // Sales summary cards
                        col.Item().Row(row =>
                        {
                            // Card 1: Gross amount
                            row.RelativeItem(1).PaddingRight(5)
                                .Background(Colors.Grey.Lighten5)
                                .Border(1, Colors.Grey.Lighten3)
                                .Padding(8)
                                .Column(c =>
                                {
                                    c.Item().Text("TOTAL VENTES (BRUT)").FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken1);
                                    // N0 rounds to whole units and adds group separators from the
                                    // current culture, so 1234.5 prints as 1,235 or 1 235
                                    // depending on the culture.
                                    c.Item().PaddingTop(2).Text($"{totalBrut:N0} {currency}").FontSize(12.5f).Bold().FontColor(Colors.BlueGrey.Darken3);
                                    c.Item().PaddingTop(1).Text("Avant remises").FontSize(7f).FontColor(Colors.Grey.Medium);
                                });

                            // Card 2: Discounts
                            row.RelativeItem(1).PaddingHorizontal(2.5f)
                                .Background(Colors.Red.Lighten5)
                                .Border(1, Colors.Red.Lighten4)
                                .Padding(8)
                                .Column(c =>
                                {
                                    c.Item().Text("REMISES ACCORDÉES").FontSize(7.5f).Bold().FontColor(Colors.Red.Darken2);
                                    // Discounts are treated as positive amounts, since they are
                                    // added to net to get gross, so the minus sign is added only
                                    // for display.
                                    c.Item().PaddingTop(2).Text($"-{totalDiscount:N0} {currency}").FontSize(12.5f).Bold().FontColor(Colors.Red.Medium);
                                    c.Item().PaddingTop(1).Text("Réductions clients").FontSize(7f).FontColor(Colors.Red.Darken1);
                                });

                            // Card 3: Net amount (primary green focus card)
                            row.RelativeItem(1).PaddingHorizontal(2.5f)
                                .Background(Colors.Green.Lighten5)
                                .Border(1.5f, Colors.Green.Lighten3)
                                .Padding(8)
                                .Column(c =>
                                {
                                    c.Item().Text("NET ENCAISSÉ").FontSize(7.5f).Bold().FontColor(Colors.Green.Darken3);
                                    // Net is the sum of each receipt's TotalAmount and matches the
                                    // grand total printed in the last cell of the table.
                                    c.Item().PaddingTop(2).Text($"{totalAmount:N0} {currency}").FontSize(13.5f).ExtraBold().FontColor(Colors.Green.Darken2);
                                    c.Item().PaddingTop(1).Text("Chiffre d'affaires net").FontSize(7f).FontColor(Colors.Green.Darken3);
                                });

                            // Card 4: Number of transactions / Avg ticket
                            row.RelativeItem(1).PaddingLeft(5)
                                .Background(Colors.Indigo.Lighten5)
                                .Border(1, Colors.Indigo.Lighten4)
                                .Padding(8)
                                .Column(c =>
                                {
                                    c.Item().Text("TRANSACTIONS").FontSize(7.5f).Bold().FontColor(Colors.Indigo.Darken2);
                                    c.Item().PaddingTop(2).Text($"{salesCount} reçus").FontSize(12.5f).Bold().FontColor(Colors.Indigo.Darken3);
                                    c.Item().PaddingTop(1).Text($"{totalArticles} articles · Moy: {avgTicket:N0} F").FontSize(7f).FontColor(Colors.Indigo.Medium);
                                });
                        });

                        // Main Table
                        col.Item().PaddingTop(14).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The six fixed widths add up to 475 points. The relative Seller
                                // column takes what is left of the content width: on A4 (about 595
                                // points wide) less two 1.2 cm margins (about 34 points each),
                                // that is roughly 52 points.
                                columns.ConstantColumn(85); // Date & Time
                                columns.ConstantColumn(120); // Receipt Number
                                columns.ConstantColumn(45); // Articles Count
                                columns.ConstantColumn(75); // Payment Method
                                columns.RelativeColumn(1); // Seller
                                columns.ConstantColumn(65); // Discount
                                columns.ConstantColumn(85); // Net Total
                            });

                            // Table Header
                            table.Header(header =>
                            {
                                // Cells declared inside Header repeat at the top of every page the
                                // table spans. This header has seven cells, one per defined
                                // column.
                                header.Cell().Element(HeaderStyle).Text("DATE & HEURE");
                                header.Cell().Element(HeaderStyle).Text("N° REÇU / FACTURE");
                                header.Cell().Element(HeaderStyle).AlignCenter().Text("ART.");
                                header.Cell().Element(HeaderStyle).AlignCenter().Text("PAIEMENT");
                                header.Cell().Element(HeaderStyle).Text("VENDEUR");
                                header.Cell().Element(HeaderStyle).AlignRight().Text("REMISE");
                                header.Cell().Element(HeaderStyle).AlignRight().Text("TOTAL NET");
                            });

                            // Table Data rows
                            int rowIndex = 0;
                            // Each iteration must add exactly seven cells in column order. The
                            // table places cells left to right and starts a new row after the
                            // seventh, so a skipped cell would shift every later value into the
                            // wrong column.
                            foreach (var item in salesList)
                            {
                                rowIndex++;
                                // rowIndex is incremented before the test, so the first row (1) is
                                // white and the second (2) gets the grey stripe.
                                var rowBg = (rowIndex % 2 == 0) ? Colors.Grey.Lighten5 : Colors.White;
                                // Declared inside the loop so that it captures this iteration's
                                // rowBg. Every cell of the row shares the same stripe and the same
                                // thin bottom border.
                                IContainer CellStyle(IContainer container) => container.Background(rowBg).PaddingVertical(4.5f).PaddingHorizontal(6).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3);

                                // Only timestamps marked UTC are converted to local time. Local
                                // and Unspecified values are printed as stored.
                                var dateStr = item.Date.Kind == DateTimeKind.Utc ? item.Date.ToLocalTime() : item.Date;
                                table.Cell().Element(CellStyle).Text(dateStr.ToString("dd/MM/yy HH:mm")).FontSize(8).FontColor(Colors.Grey.Darken2);
                                table.Cell().Element(CellStyle).Text(item.ReceiptNumber).FontSize(8).SemiBold().FontColor(Colors.BlueGrey.Darken4);
                                // The article count is recomputed per receipt with the same
                                // quantity sum used for the overall totalArticles.
                                table.Cell().Element(CellStyle).AlignCenter().Text(item.Items.Sum(i => i.Quantity).ToString()).FontSize(8);
                                // An empty payment method is shown as cash (Espèces), and an empty
                                // seller name on the next line is shown as a dash.
                                table.Cell().Element(CellStyle).AlignCenter().Text(string.IsNullOrEmpty(item.PaymentMethod) ? "Espèces" : item.PaymentMethod).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                table.Cell().Element(CellStyle).Text(string.IsNullOrEmpty(item.CreatedByUserName) ? "-" : item.CreatedByUserName).FontSize(8);
                                
                                // A discount of zero or below shows a dimmed dash instead of a
                                // number, so only real discounts appear in red.
                                if (item.TotalDiscount > 0)
                                {
                                    table.Cell().Element(CellStyle).AlignRight().Text($"-{item.TotalDiscount:N0}").FontSize(8).FontColor(Colors.Red.Medium);
                                }
                                else
                                {
                                    table.Cell().Element(CellStyle).AlignRight().Text("-").FontSize(8).FontColor(Colors.Grey.Lighten1);
                                }

                                table.Cell().Element(CellStyle).AlignRight().Text($"{item.TotalAmount:N0}").FontSize(8.5f).Bold().FontColor(Colors.BlueGrey.Darken4);
                            }

                            // Table Totals Row (Final Folded Summary)
                            table.Cell().ColumnSpan(5).Element(TotalStyle).Text($"TOTAL ({salesCount} VENTES)").Bold();
                            // The label cell before this one spans the first five columns, so
                            // these two cells complete a seven-column totals row. Bold and colour
                            // here are layered on top of the base text style set by TotalStyle.
                            table.Cell().Element(TotalStyle).AlignRight().Text(totalDiscount > 0 ? $"-{totalDiscount:N0}" : "0").Bold().FontColor(Colors.Red.Medium);
                            // Only this cell and the first three summary cards carry the currency
                            // symbol. The row amounts above are bare numbers.
                            table.Cell().Element(TotalStyle).AlignRight().Text($"{totalAmount:N0} {currency}").ExtraBold().FontColor(Colors.Green.Darken3);
                        });
                    });

                    // High-quality footer
                    page.Footer().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingTop(5)
                        .Row(row =>
                        {
                            row.RelativeItem().Text("BelviTec ERP · Gestion Commerciale & Points de Vente").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                            row.RelativeItem().AlignCenter().Text(x =>
                            {
                                x.Span("Page ").FontColor(Colors.Grey.Darken1);
                                // CurrentPageNumber and TotalPages are filled in for each page
                                // when the document is rendered, giving for example "Page 2 sur
                                // 3".
                                x.CurrentPageNumber();
                                x.Span(" sur ").FontColor(Colors.Grey.Darken1);
                                x.TotalPages();
                            });
                            row.RelativeItem().AlignRight().Text("Document certifié conforme").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(filePath);
        }

        // Dark header band of the sales table; the text style applies to every header cell.
        private static IContainer HeaderStyle(IContainer container) => container
            .Background(Colors.BlueGrey.Darken4)
            .PaddingVertical(5)
            .PaddingHorizontal(6)
            .DefaultTextStyle(x => x.FontSize(7.5f).Bold().FontColor(Colors.White));

        // Totals row: light grey band set off from the last data row by a top border.
        private static IContainer TotalStyle(IContainer container) => container
            .Background(Colors.Grey.Lighten4)
            .BorderTop(1).BorderColor(Colors.BlueGrey.Darken2)
            .PaddingVertical(6)
            .PaddingHorizontal(6)
            .DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.BlueGrey.Darken4));
    }
}
