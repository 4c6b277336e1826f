/*
 * Builds a one-page-layout PDF sales performance report for a date range with QuestPDF and writes
 * it to the given path. The product and employee sequences are each sorted once by revenue, and
 * the totals and top entries used by the KPI cards, the product ranking table and the optional
 * employee table all come from those sorted lists. Store identity comes from the current
 * application settings. The cell helpers at the bottom give data rows their stripe and reuse the
 * sales report's header and totals styles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BelviTec.Models;
using BelviTec.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        /// <summary>
        /// Renders the whole report in one call. Sorting, totals and the top product and employee
        /// are computed first, then the layout lambdas read them. Any exception from writing the
        /// file leaves GeneratePdf and reaches the caller.
        /// </summary>
        public static void GeneratePerformanceReport(string filePath, DateTime start, DateTime end, IEnumerable<ProductPerformance> products, IEnumerable<EmployeePerformance> employees)
        {
            // These are process-wide QuestPDF settings, so setting them here also affects every
            // other document generated afterwards.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            // Lets QuestPDF resolve the Arial family used below from the fonts installed on the
            // machine.
            QuestPDF.Settings.UseSystemFonts = true;

            // ToList enumerates each input once. The list order fixes the rank shown in each
            // table: position 1 has the highest TotalRevenue.
            var productList = products.OrderByDescending(p => p.TotalRevenue).ToList();
            var employeeList = employees.OrderByDescending(e => e.TotalRevenue).ToList();

            // Employee revenue is used whenever any employee is present, otherwise product
            // revenue. Example: employees 300 and 200 and products summing to 480 give 500. That
            // 500 then appears in the KPI card, in the product table footer and in the team
            // footer.
            decimal totalRevenue = employeeList.Count > 0
                ? employeeList.Sum(e => e.TotalRevenue)
                : productList.Sum(p => p.TotalRevenue);

            // LINQ's int Sum uses checked arithmetic and throws OverflowException instead of
            // wrapping. Both sums are 0 for empty lists.
            int totalUnitsSold = productList.Sum(p => p.QuantitySold);
            int totalSalesCount = employeeList.Sum(e => e.SalesCount);

            // On an empty list these are null, and the KPI cards below then show "-".
            var topProduct = productList.FirstOrDefault();
            var topEmployee = employeeList.FirstOrDefault();

            // Settings are read once through this reference, and the header reads store name,
            // logo, address, phone and tax number from it.
            var settings = SettingsService.Current;
            string currency = settings.CurrencySymbol;

            QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.2f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // Every text element on the page inherits this 9 pt style unless it overrides
                    // size, family or colour.
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial").FontColor(Colors.BlueGrey.Darken4));

                    // 1. Header Section
                    page.Content().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(3).Row(storeRow =>
                            {
                                // The logo is drawn only when a non-empty path points to an
                                // existing file.
                                if (!string.IsNullOrEmpty(settings.StoreLogoPath) && File.Exists(settings.StoreLogoPath))
                                {
                                    // Any exception thrown while adding the image is discarded, so
                                    // the report is still produced with the text block alone.
                                    try
                                    {
                                        storeRow.AutoItem().PaddingRight(12).Height(55).Width(55).Image(settings.StoreLogoPath).FitArea();
                                    }
                                    catch
                                    {
                                    }
                                }

                                // RelativeItem takes whatever width the optional 55-point logo
                                // leaves in this half of the header.
                                storeRow.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(settings.StoreName).FontSize(17).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                                    c.Item().PaddingTop(2).Column(subCol =>
                                    {
                                        // Each contact line is skipped when its setting is null or
                                        // empty, so the block shrinks instead of showing blank
                                        // labels.
                                        if(!string.IsNullOrEmpty(settings.StoreAddress))
                                            subCol.Item().Text(settings.StoreAddress).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                        if(!string.IsNullOrEmpty(settings.StorePhone))
                                            subCol.Item().Text("Tél: " + settings.StorePhone).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                        if(!string.IsNullOrEmpty(settings.StoreNif))
                                            subCol.Item().Text("NIF: " + settings.StoreNif).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                    });
                                });
                            });

                            // Both header halves are RelativeItem(3), so they split the width
                            // equally.
                            row.RelativeItem(3).AlignRight().Column(c =>
                            {
                                c.Item().Background(Colors.Indigo.Lighten5).PaddingVertical(3).PaddingHorizontal(8).Text("ANALYSE & PERFORMANCE COMMERCIALE").FontSize(7.5f).Bold().FontColor(Colors.Indigo.Darken2);
                                c.Item().PaddingTop(4).Text("RAPPORT DE PERFORMANCE").FontSize(20).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                                c.Item().PaddingTop(2).Text(t =>
                                {
                                    t.Span("Période : ").FontColor(Colors.Grey.Darken1);
                                    // In custom formats "/" is the current culture's date
                                    // separator, so the output uses that culture's separator
                                    // rather than a fixed slash.
                                    t.Span($"du {start:dd/MM/yyyy} au {end:dd/MM/yyyy}").Bold().FontColor(Colors.BlueGrey.Darken3);
                                });
                                // The stamp is local machine time at generation. The "à" is copied
                                // literally and ":" is the culture's time separator.
                                c.Item().PaddingTop(2).Text($"Édité le {DateTime.Now:dd/MM/yyyy à HH:mm}").FontSize(8).FontColor(Colors.Grey.Medium);
                            });
                        });

                        col.Item().PaddingTop(10).PaddingBottom(12).LineHorizontal(1.5f).LineColor(Colors.Indigo.Lighten3);

                        // 2. Executive Performance KPIs Row
                        col.Item().Row(row =>
                        {
                            // The four KPI cards are equal RelativeItem(1) columns. Outer padding
                            // on the first and last cards and 2.5 on the middle ones leave equal
                            // gaps between them.
                            row.RelativeItem(1).PaddingRight(5).Background(Colors.Green.Lighten5).Border(1.5f).BorderColor(Colors.Green.Lighten3).Padding(8).Column(c =>
                            {
                                c.Item().Text("CHIFFRE D'AFFAIRES ANALYSÉ").FontSize(7.5f).Bold().FontColor(Colors.Green.Darken3);
                                // N0 rounds to whole units with the current culture's group
                                // separator. For example, 1234.6 shows as "1,235" under en-US.
                                c.Item().PaddingTop(2).Text($"{totalRevenue:N0} {currency}").FontSize(13).ExtraBold().FontColor(Colors.Green.Darken2);
                                c.Item().PaddingTop(1).Text($"Total des ventes générées").FontSize(7).FontColor(Colors.Green.Darken3);
                            });

                            row.RelativeItem(1).PaddingHorizontal(2.5f).Background(Colors.Indigo.Lighten5).Border(1).BorderColor(Colors.Indigo.Lighten4).Padding(8).Column(c =>
                            {
                                c.Item().Text("ARTICLES ÉCOULÉS").FontSize(7.5f).Bold().FontColor(Colors.Indigo.Darken2);
                                c.Item().PaddingTop(2).Text($"{totalUnitsSold:N0} unités").FontSize(12.5f).Bold().FontColor(Colors.Indigo.Darken3);
                                // This counts the products passed in, not only those with a
                                // non-zero quantity.
                                c.Item().PaddingTop(1).Text($"{productList.Count} références vendues").FontSize(7).FontColor(Colors.Indigo.Medium);
                            });

                            row.RelativeItem(1).PaddingHorizontal(2.5f).Background(Colors.BlueGrey.Lighten5).Border(1).BorderColor(Colors.BlueGrey.Lighten4).Padding(8).Column(c =>
                            {
                                c.Item().Text("PRODUIT N°1 EN VENTES").FontSize(7.5f).Bold().FontColor(Colors.BlueGrey.Darken3);
                                // Names longer than 18 characters are cut to 16 plus "...". A
                                // 25-character name becomes 19 characters, while 17- or
                                // 18-character names stay whole.
                                string pName = topProduct != null 
                                    ? (topProduct.Name.Length > 18 ? topProduct.Name.Substring(0, 16) + "..." : topProduct.Name) 
                                    : "-";
                                c.Item().PaddingTop(2).Text(pName).FontSize(12).Bold().FontColor(Colors.BlueGrey.Darken4);
                                c.Item().PaddingTop(1).Text(topProduct != null ? $"{topProduct.TotalRevenue:N0} {currency} ({topProduct.QuantitySold} qté)" : "-").FontSize(7).FontColor(Colors.BlueGrey.Darken1);
                            });

                            row.RelativeItem(1).PaddingLeft(5).Background(Colors.Grey.Lighten5).Border(1).BorderColor(Colors.Grey.Lighten3).Padding(8).Column(c =>
                            {
                                c.Item().Text("MEILLEUR VENDEUR").FontSize(7.5f).Bold().FontColor(Colors.BlueGrey.Darken3);
                                // Employee names are not truncated, so a long name can wrap inside
                                // the card.
                                string empName = topEmployee != null ? topEmployee.Name : "-";
                                c.Item().PaddingTop(2).Text(empName).FontSize(12).Bold().FontColor(Colors.BlueGrey.Darken4);
                                c.Item().PaddingTop(1).Text(topEmployee != null ? $"{topEmployee.TotalRevenue:N0} {currency} ({topEmployee.SalesCount} ventes)" : "-").FontSize(7).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        // 3. Product Sales Table
                        col.Item().PaddingTop(16).Row(r =>
                        {
                            // A narrow dark bar acts as the accent mark before the section title.
                            r.AutoItem().Height(14).Width(4).Background(Colors.BlueGrey.Darken4);
                            r.RelativeItem().PaddingLeft(6).Text("CLASSEMENT DES PRODUITS LES PLUS VENDUS").FontSize(11).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                        });

                        col.Item().PaddingTop(6).Table(table =>
                        {
                            // The fixed columns take 330 points. On A4 (595 pt) with 1.2 cm
                            // margins on each side (about 34 pt), the name column gets roughly 197
                            // points.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(40);   // Rank
                                columns.ConstantColumn(95);   // UGS
                                columns.RelativeColumn();     // Name
                                columns.ConstantColumn(85);   // Sold quantity
                                columns.ConstantColumn(110);  // Turnover
                            });

                            // QuestPDF repeats a table header on every page the table spans, so
                            // long product lists keep their column titles.
                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).AlignCenter().Text("#");
                                header.Cell().Element(CellStyle).Text("UGS");
                                header.Cell().Element(CellStyle).Text("DÉSIGNATION DU PRODUIT");
                                header.Cell().Element(CellStyle).AlignCenter().Text("QTÉ VENDUE");
                                header.Cell().Element(CellStyle).AlignRight().Text("CHIFFRE D'AFFAIRES");
                            });

                            // The rank counter is incremented before use, so the first row is #1.
                            int i = 0;
                            foreach(var p in productList)
                            {
                                i++;
                                // Odd rows are white and even rows light grey, so row 1 is white.
                                string rowBg = i % 2 == 0 ? Colors.Grey.Lighten5 : Colors.White;
                                // Ranks 1, 2 and 3 each get their own colour, and every later rank
                                // gets the same grey.
                                Color rankColor = i == 1 ? Colors.Amber.Darken3 : (i == 2 ? Colors.BlueGrey.Darken1 : (i == 3 ? Colors.Brown.Medium : Colors.Grey.Darken1));

                                // QuestPDF places cells left to right across the defined columns.
                                // These five calls must stay in column order and stay five in
                                // number, or every later cell shifts.
                                table.Cell().Element(c => BodyStyle(c, rowBg)).AlignCenter().Text($"#{i}").FontSize(8).Bold().FontColor(rankColor);
                                table.Cell().Element(c => BodyStyle(c, rowBg)).Text(p.Ugs).FontSize(8).FontColor(Colors.Grey.Darken2);
                                table.Cell().Element(c => BodyStyle(c, rowBg)).Text(p.Name).FontSize(8.5f).SemiBold().FontColor(Colors.BlueGrey.Darken4);
                                table.Cell().Element(c => BodyStyle(c, rowBg)).AlignCenter().Text($"{p.QuantitySold:N0}").FontSize(8.5f);
                                table.Cell().Element(c => BodyStyle(c, rowBg)).AlignRight().Text($"{p.TotalRevenue:N0} {currency}").FontSize(8.5f).Bold().FontColor(Colors.BlueGrey.Darken4);
                            }

                            // Totals
                            table.Cell().ColumnSpan(3).Element(FooterStyle).Text($"TOTAL CUMULÉ ({productList.Count} PRODUITS)").Bold();
                            // The label cell spans three columns, and these two cells complete the
                            // five-column row.
                            table.Cell().Element(FooterStyle).AlignCenter().Text($"{totalUnitsSold:N0} unités").Bold();
                            table.Cell().Element(FooterStyle).AlignRight().Text($"{totalRevenue:N0} {currency}").ExtraBold().FontColor(Colors.Green.Darken3);
                        });

                        // 4. Employee Performance Table
                        if (employeeList.Count > 0)
                        {
                            // The whole employee section, title included, is omitted when no
                            // employee was passed.
                            col.Item().PaddingTop(20).Row(r =>
                            {
                                r.AutoItem().Height(14).Width(4).Background(Colors.Indigo.Darken2);
                                r.RelativeItem().PaddingLeft(6).Text("PERFORMANCE DES COLLABORATEURS & VENDEURS").FontSize(11).ExtraBold().FontColor(Colors.BlueGrey.Darken4);
                            });

                            col.Item().PaddingTop(6).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The fixed columns here total 390 points, leaving the name
                                    // column about 137 points on A4.
                                    columns.ConstantColumn(40);   // Rank
                                    columns.RelativeColumn();     // Username / Name
                                    columns.ConstantColumn(120);  // Sales count
                                    columns.ConstantColumn(100);  // Avg basket
                                    columns.ConstantColumn(130);  // Total revenue
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(CellStyle).AlignCenter().Text("#");
                                    header.Cell().Element(CellStyle).Text("AGENT / VENDEUR");
                                    header.Cell().Element(CellStyle).AlignCenter().Text("VENTES RÉALISÉES");
                                    header.Cell().Element(CellStyle).AlignRight().Text("PANIER MOYEN");
                                    header.Cell().Element(CellStyle).AlignRight().Text("TOTAL ENCAISSÉ");
                                });

                                // This is a separate 1-based rank counter for the employee table,
                                // with the same striping rule as the product table.
                                int j = 0;
                                foreach(var e in employeeList)
                                {
                                    j++;
                                    string rowBg = j % 2 == 0 ? Colors.Grey.Lighten5 : Colors.White;
                                    // The division is guarded so an employee with zero sales shows
                                    // 0 instead of throwing DivideByZeroException. Example: 150000
                                    // over 4 sales gives 37500.
                                    decimal avgBasket = e.SalesCount > 0 ? e.TotalRevenue / e.SalesCount : 0;

                                    // Only the first employee gets the highlighted rank colour.
                                    table.Cell().Element(c => BodyStyle(c, rowBg)).AlignCenter().Text($"#{j}").FontSize(8).Bold().FontColor(j == 1 ? Colors.Amber.Darken3 : Colors.Grey.Darken1);
                                    table.Cell().Element(c => BodyStyle(c, rowBg)).Text(e.Name).FontSize(8.5f).SemiBold().FontColor(Colors.BlueGrey.Darken4);
                                    // The plural "s" is added only above one sale, so both 0 and 1
                                    // read as singular.
                                    table.Cell().Element(c => BodyStyle(c, rowBg)).AlignCenter().Text($"{e.SalesCount:N0} vente{(e.SalesCount > 1 ? "s" : "")}").FontSize(8.5f);
                                    table.Cell().Element(c => BodyStyle(c, rowBg)).AlignRight().Text($"{avgBasket:N0} {currency}").FontSize(8).FontColor(Colors.Grey.Darken2);
                                    table.Cell().Element(c => BodyStyle(c, rowBg)).AlignRight().Text($"{e.TotalRevenue:N0} {currency}").FontSize(8.5f).Bold().FontColor(Colors.BlueGrey.Darken4);
                                }

                                // Two spanned columns plus three cells fill the five columns.
                                table.Cell().ColumnSpan(2).Element(FooterStyle).Text($"TOTAL ÉQUIPE ({employeeList.Count} VENDEURS)").Bold();
                                table.Cell().Element(FooterStyle).AlignCenter().Text($"{totalSalesCount:N0} ventes").Bold();
                                
                                // The team basket is weighted by sales count, not a mean of each
                                // row's basket. Example: A earns 1000 over 1 sale and B earns 1000
                                // over 9 sales. The rows show 1000 and 111, but the footer shows
                                // 2000/10 = 200. This block runs only when employees exist, so
                                // totalRevenue here is the employee sum.
                                decimal totalAvgBasket = totalSalesCount > 0 ? totalRevenue / totalSalesCount : 0;
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{totalAvgBasket:N0} {currency}").FontColor(Colors.Grey.Darken2);
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{totalRevenue:N0} {currency}").ExtraBold().FontColor(Colors.Green.Darken3);
                            });
                        }
                    });

                    // 5. Page Footer
                    page.Footer()
                        .BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3)
                        .PaddingTop(5)
                        .Row(row =>
                        {
                            // The footer is split into three equal columns. It is drawn on every
                            // page, below the content area.
                            row.RelativeItem().Text("BelviTec ERP · Gestion Commerciale & Statistiques").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in at render time, so the numbers are correct even when the
                            // tables overflow onto more pages.
                            row.RelativeItem().AlignCenter().Text(t => { t.Span("Page ").FontColor(Colors.Grey.Darken1); t.CurrentPageNumber(); t.Span(" sur ").FontColor(Colors.Grey.Darken1); t.TotalPages(); });
                            row.RelativeItem().AlignRight().Text("Document certifié conforme").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(filePath);
        }

        // Header cells of both ranking tables: the dark band of the sales table header.
        private static IContainer CellStyle(IContainer container) => HeaderStyle(container);

        // Data cells take the row's stripe colour, so every cell of a row shares it.
        private static IContainer BodyStyle(IContainer container, string rowBg) => container
            .Background(rowBg)
            .PaddingVertical(4.5f)
            .PaddingHorizontal(6)
            .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3);

        // Totals row under each table, as in the sales report.
        private static IContainer FooterStyle(IContainer container) => TotalStyle(container);
    }
}
