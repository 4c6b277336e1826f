/*
 * Builds each report or printed document from in-memory receipts, performance rows, articles or
 * flow entries, and writes it under the test root. The PDF text is read back through
 * ReportTestSupport, and amounts are matched with N and the configured currency symbol. Settings
 * that shape the output are changed on the shared SettingsService.Current and put back in finally
 * blocks. These are the low-stock threshold, the invoice and ticket formats, the ticket width and
 * the export folder. Page widths are checked by rendering PNGs and reading the width from the
 * image header.
 */
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Reports;
using BelviTec.Views;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Xunit;
using static BelviTec.Tests.ReportTestSupport;

namespace BelviTec.Tests;

/// <summary>
/// Each report is written from data the test builds and read back with pdftotext; the figures the
/// test put in (and the totals the report derives from them) must be on the page.
/// </summary>
public class ReportTests
{
    /// <summary>
    /// Read on each use, so expectations follow whatever symbol the settings hold.
    /// </summary>
    private static string Currency => SettingsService.Current.CurrencySymbol;

    /// <summary>
    /// Every report needs the font registered before rendering; the registration runs only once per
    /// process.
    /// </summary>
    public ReportTests() => RegisterArial();

    [Fact]
    public void SalesJournalListsReceiptsByDateWithTotalsAndHandlesAnEmptyPeriod()
    {
        var start = new DateTime(2026, 3, 1);
        var end = new DateTime(2026, 3, 31);
        // Receipts are given out of date order so the report's own sorting is tested. They hold 1
        // unit and 5 units, and only the second has a 1000 discount.
        var receipts = new[]
        {
            new SaleReceipt
            {
                ReceiptNumber = "BON-20260305-0002", Date = new DateTime(2026, 3, 5, 16, 0, 0),
                TotalAmount = 4500, PaymentMethod = "Mobile Money",
                Items = { new SaleItem { Quantity = 1 } },
            },
            new SaleReceipt
            {
                ReceiptNumber = "BON-20260304-0001", Date = new DateTime(2026, 3, 4, 9, 15, 0),
                TotalAmount = 9000, TotalDiscount = 1000, PaymentMethod = "", CreatedByUserName = "Awa",
                Items = { new SaleItem { Quantity = 2 }, new SaleItem { Quantity = 3 } },
            },
        };
        string path = OutputPath("journal.pdf");

        ReportService.GenerateSalesReport(path, start, end, receipts);

        string text = PdfText(path);
        Assert.Contains("JOURNAL DES VENTES", text);
        Assert.Contains("du 01/03/2026 au 31/03/2026", text);
        // Net is 4500 + 9000 = 13500, and adding the 1000 discount gives 14500.
        Assert.Contains($"{N(14500)} {Currency}", text);          // gross = net + discounts
        Assert.Contains($"-{N(1000)} {Currency}", text);
        Assert.Contains($"{N(13500)} {Currency}", text);
        Assert.Contains("2 reçus", text);
        // Units are 1 + 2 + 3 = 6, and the average is 13500 / 2 = 6750. This line uses a literal
        // F, not Currency.
        Assert.Contains($"6 articles · Moy: {N(6750)} F", text);  // units, not lines; 13 500 / 2
        // Finds the table row by receipt number, so the checks below apply to that row alone.
        string first = LineWith(text, "BON-20260304-0001")!;
        Assert.Contains("04/03/26 09:15", first);
        Assert.Contains("Espèces", first);                       // empty payment method
        Assert.Contains("Awa", first);
        Assert.Contains($"-{N(1000)}", first);
        Assert.Contains(N(9000), first);
        Assert.Contains("Mobile Money", LineWith(text, "BON-20260305-0002"));
        Assert.True(text.IndexOf("BON-20260304-0001") < text.IndexOf("BON-20260305-0002"), "rows are in date order");
        Assert.Contains($"{N(13500)} {Currency}", LineWith(text, "TOTAL (2 VENTES)"));

        string emptyPath = OutputPath("journal-empty.pdf");
        // With no receipts, the page must still show zero totals and an average of 0.
        ReportService.GenerateSalesReport(emptyPath, start, end, Array.Empty<SaleReceipt>());
        string empty = PdfText(emptyPath);
        Assert.Contains("TOTAL (0 VENTES)", empty);
        Assert.Contains("0 reçus", empty);
        Assert.Contains("0 articles · Moy: 0 F", empty);
    }

    [Fact]
    public void PerformanceReportRanksProductsAndSellersAndDropsTheSellerSectionWithoutSellers()
    {
        // Products are given in ascending revenue so the report must reorder them. The second name
        // is longer than the summary card shows.
        var products = new[]
        {
            new ProductPerformance { Name = "Huile 1L", Ugs = "HUI-1", QuantitySold = 10, TotalRevenue = 30000 },
            new ProductPerformance { Name = "Riz parfumé 25kg sac premium", Ugs = "RIZ-25", QuantitySold = 4, TotalRevenue = 50000 },
        };
        // Sellers are also given lowest revenue first.
        var employees = new[]
        {
            new EmployeePerformance { Name = "Koffi", SalesCount = 1, TotalRevenue = 20000 },
            new EmployeePerformance { Name = "Awa Diop", SalesCount = 5, TotalRevenue = 60000 },
        };
        string path = OutputPath("performance.pdf");

        ReportService.GeneratePerformanceReport(path, new DateTime(2026, 3, 1), new DateTime(2026, 3, 7), products, employees);

        string text = PdfText(path);
        Assert.Contains("du 01/03/2026 au 07/03/2026", text);
        // Total revenue is 30000 + 50000 = 80000, and units are 10 + 4 = 14.
        Assert.Contains($"{N(80000)} {Currency}", text);
        Assert.Contains("14 unités", text);
        Assert.Contains("2 références vendues", text);
        // The card shows the first 16 characters of the name and an ellipsis; the ranking table
        // keeps the full name.
        Assert.Contains("Riz parfumé 25kg...", text);               // card name cut to 16 chars
        // The best-product card goes by revenue: 50000 beats 30000 despite 4 units against 10.
        Assert.Contains($"{N(50000)} {Currency} (4 qté)", text);
        Assert.Contains($"{N(60000)} {Currency} (5 ventes)", text);  // best seller card
        Assert.Contains("Riz parfumé 25kg sac premium", LineWith(text, "#1", "RIZ-25"));
        Assert.NotNull(LineWith(text, "#2", "HUI-1", $"{N(30000)} {Currency}"));
        Assert.Contains($"{N(80000)} {Currency}", LineWith(text, "TOTAL CUMULÉ (2 PRODUITS)", "14 unités"));
        // Seller rows show revenue per sale: 60000 / 5 = 12000 for the leader.
        Assert.NotNull(LineWith(text, "#1", "Awa Diop", "5 ventes", $"{N(12000)} {Currency}"));
        // The trailing space in "1 vente " checks the singular form; "1 ventes" would not match.
        Assert.NotNull(LineWith(text, "#2", "Koffi", "1 vente ", $"{N(20000)} {Currency}"));
        // The team average is total revenue over total sales: 80000 / 6 = 13333.33, shown as
        // 13333.
        Assert.NotNull(LineWith(text, "TOTAL ÉQUIPE (2 VENDEURS)", "6 ventes", $"{N(13333)} {Currency}", $"{N(80000)} {Currency}"));

        string noSellersPath = OutputPath("performance-no-sellers.pdf");
        // An empty seller list drops that section but must leave the product totals unchanged.
        ReportService.GeneratePerformanceReport(noSellersPath, new DateTime(2026, 3, 1), new DateTime(2026, 3, 7), products, Array.Empty<EmployeePerformance>());
        string noSellers = PdfText(noSellersPath);
        Assert.DoesNotContain("PERFORMANCE DES COLLABORATEURS", noSellers);
        Assert.Contains($"{N(80000)} {Currency}", LineWith(noSellers, "TOTAL CUMULÉ (2 PRODUITS)")); // revenue from products
    }

    [Fact]
    public void InventoryReportValuesStockAndFlagsOutOfStockAndLowStockRows()
    {
        var settings = SettingsService.Current;
        // The threshold is a shared setting, so the old value is restored in finally.
        int oldThreshold = settings.GlobalLowStockThresholdPercent;
        settings.GlobalLowStockThresholdPercent = 10;
        try
        {
            // The rows cover a plain line, an empty stock, a stock below its restock reference, an
            // unreadable quantity and a healthy stock with a reference.
            var articles = new[]
            {
                new ArticleItem { Ugs = "INV-A", Title = "Savon Lux", Categories = "Hygiène", Quantity = "12", PurchasePrice = "1500,25", SalePrice = "2000" },
                new ArticleItem { Ugs = "INV-B", Title = "Bougie", Quantity = "0", PurchasePrice = "100", SalePrice = "150" },
                new ArticleItem { Ugs = "INV-C", Title = "Sucre 1kg", Quantity = "3", LastRestockQuantity = 100, PurchasePrice = "500", SalePrice = "700" },
                new ArticleItem { Ugs = "INV-D", Title = "Stock illisible", Quantity = "n/a", PurchasePrice = "900", SalePrice = "990" },
                new ArticleItem { Ugs = "INV-E", Title = "Lait 1L", Quantity = "50", LastRestockQuantity = 60, PurchasePrice = "200", SalePrice = "300" },
            };
            string path = OutputPath("inventory.pdf");

            new ReportService().GenerateInventoryPdf(path, articles, "inventaire de mars");

            string text = PdfText(path);
            // The given title appears upper-cased as the heading.
            Assert.Contains("INVENTAIRE DE MARS", text);
            Assert.Contains("· 5 articles", text);
            // "1500,25" is read with a decimal comma: 12 x 1500.25 = 18 003.
            Assert.NotNull(LineWith(text, "INV-A", "Savon Lux", "Hygiène", "Normal", N(18003), N(24000)));
            Assert.NotNull(LineWith(text, "INV-B", "Épuisé"));
            // At cost 3 x 500 = 1500 and at sale price 3 x 700 = 2100.
            Assert.NotNull(LineWith(text, "INV-C", "Critique", N(1500), N(2100)));   // 3 <= 10% of 100
            Assert.NotNull(LineWith(text, "INV-D", "Épuisé"));                      // unreadable quantity counts as 0
            // The cut-off is 10% of 60, which is 6, and 50 is above it. The values are 50 x 200
            // and 50 x 300.
            Assert.NotNull(LineWith(text, "INV-E", "Normal", N(10000), N(15000)));
            // Totals: cost 18003 + 1500 + 10000 = 29503 and sale 24000 + 2100 + 15000 = 41100. The
            // empty and unreadable rows add nothing.
            Assert.NotNull(LineWith(text, "TOTAUX GÉNÉRAUX", N(29503), N(41100)));
        }
        finally
        {
            settings.GlobalLowStockThresholdPercent = oldThreshold;
        }
    }

    [Fact]
    public void InvoiceFollowsTheConfiguredFormatA4A5AndTicketWidths()
    {
        var settings = SettingsService.Current;
        var (oldInvoice, oldTicket, oldWidth) = (settings.InvoiceFormat, settings.TicketFormat, settings.TicketWidthMm);
        // Page width in pixels at 72 dpi (1 px = 1 pt): A4 595, A5 420, 80 mm 227, 58 mm 164.
        var cases = new (string Invoice, string Ticket, double WidthMm, int Px, bool Corporate, bool Cancelled)[]
        {
            ("A4", "80mm", 80, 595, true, false),
            ("", "A5", 80, 420, true, true),          // blank InvoiceFormat falls back to TicketFormat
            ("80mm", "80mm", 80, 227, false, false),
            ("58mm", "58mm", 58, 164, false, true),   // as the settings page saves a 58 mm choice
        };
        try
        {
            foreach (var c in cases)
            {
                (settings.InvoiceFormat, settings.TicketFormat, settings.TicketWidthMm) = (c.Invoice, c.Ticket, c.WidthMm);
                var receipt = SampleReceipt(c.Cancelled);

                // In every format the document must fit on one page.
                var pages = ReportService.CreateInvoiceDocument(receipt, settings)
                    .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = 72 }).ToList();
                Assert.Single(pages);
                // One pixel either side allows for rounding when millimetres are converted to
                // points.
                Assert.InRange(PngWidth(pages[0]), c.Px - 1, c.Px + 1);

                string path = OutputPath($"invoice-{c.Px}.pdf");
                // No settings are passed here, so this PDF reads the shared settings that were
                // just changed.
                ReportService.GenerateInvoicePdf(path, receipt);
                string text = PdfText(path);
                Assert.Contains("05/03/2026 14:30", text);
                Assert.Contains("Riz 5kg", text);
                if (c.Corporate)
                {
                    Assert.Contains(c.Cancelled ? "FACTURE [ANNULÉE]" : "FACTURE", text);
                    Assert.Contains("N° : BON-20260305-0042", text);
                    Assert.Contains("Établie par : Awa", text);
                    Assert.Contains("FACTURÉ À :", text);
                    Assert.Contains("Client Test", text);
                    // The second line's 500 discount is printed with its 25%.
                    Assert.Contains("Remise appliquée : -500 (25%)", text);
                    Assert.Contains($"{N(10000)} {Currency}", LineWith(text, "Sous-total Brut :"));
                    Assert.Contains($"-500 {Currency}", LineWith(text, "Total Remises :"));
                    Assert.Contains($"{N(9500)} {Currency}", LineWith(text, "NET À")); // the label wraps on A5
                    Assert.Contains("Mode : Espèces", text);
                    // The empty payment method prints as Espèces. Paying 10000 against 9500 leaves
                    // 500 change.
                    Assert.Contains($"Rendu de monnaie : 500 {Currency}", text);
                }
                else
                {
                    // The ticket layout prints the same figures under shorter labels.
                    Assert.Contains(c.Cancelled ? "REÇU N°: BON-20260305-0042 [ANNULÉ]" : "REÇU N°: BON-20260305-0042", text);
                    Assert.Contains("Caissier: Awa", text);
                    Assert.Contains("Client: Client Test", text);
                    Assert.Contains("R: -500 (25%)", text);
                    Assert.Contains($"Sous-total: {N(10000)} {Currency}", text);
                    Assert.Contains($"Total Remises: -500 {Currency}", text);
                    Assert.Contains($"MONTANT DÛ: {N(9500)} {Currency}", text);
                    Assert.Contains($"Montant réglé: {N(10000)} {Currency}", text);
                    Assert.Contains($"Rendu: 500 {Currency}", text);
                }
            }
        }
        finally
        {
            (settings.InvoiceFormat, settings.TicketFormat, settings.TicketWidthMm) = (oldInvoice, oldTicket, oldWidth);
        }
    }

    [Fact]
    public void PrinterTestTicketTakesTheChosenFormatAndIsSavedInTheExportFolder()
    {
        var settings = SettingsService.Current;
        // Ticket width and export folder are shared settings and are put back in finally.
        var (oldWidth, oldBackupPath) = (settings.TicketWidthMm, settings.BackupPath);
        string? written = null;
        try
        {
            settings.TicketWidthMm = 58;
            // An existing BackupPath is the export folder (the default, Documents/BelviTec/Exports,
            // clashes on Linux with the BelviTec apphost file in the test's working directory).
            settings.BackupPath = Path.Combine(TestEnvironment.Root, "exports-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(settings.BackupPath);
            // Built with an explicit 58 mm format, so the page is about 164 points wide.
            var pages = PrintHelper.CreateTestTicketDocument("58mm", "POS-58", settings)
                .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = 72 }).ToList();
            Assert.InRange(PngWidth(pages[0]), 163, 165);

            // This PDF is checked only for its folder and its text, not its width.
            written = PrintHelper.GenerateTestTicketPdf("A4", "Caisse principale");

            Assert.Equal(settings.BackupPath, Path.GetDirectoryName(written));
            string text = PdfText(written);
            Assert.Contains("BELVITEC - TEST D'IMPRESSION", text);
            Assert.Contains("Imprimante : Caisse principale", text);
            Assert.Contains("Format : A4", text);
        }
        finally
        {
            (settings.TicketWidthMm, settings.BackupPath) = (oldWidth, oldBackupPath);
        }
    }

    [Fact]
    public void StockMovementReportOnEmptyCatalogueAndFlowsReportNewestFirstWithoutZeroMoves()
    {
        string stockPath = OutputPath("stock-movements.pdf");
        // An empty catalogue gives a zero count in the title and no table header.
        new ReportService().GenerateStockMovementReport(Array.Empty<ArticleItem>(), stockPath);
        string stock = PdfText(stockPath);
        Assert.Contains("Rapport Articles exInventaire (0 materiels)", stock);
        Assert.DoesNotContain("Article ID", stock);

        // Flow labels look titles up in the catalogue; an empty one leaves the bare UGS.
        DatabaseContext.Instance.Db.DeleteAll<InventoryArticle>();
        var received = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        var sold = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        // The entries are an intake, a later sale, and a zero-delta correction a day after that.
        var flows = new[]
        {
            new InventoryFlowEntry { ArticleUgs = "UGS-REC", Type = "Réception", Delta = 5, CreatedAtUtc = received },
            new InventoryFlowEntry { ArticleUgs = "UGS-VTE", Type = "Vente", Delta = -2, CreatedAtUtc = sold },
            new InventoryFlowEntry { ArticleUgs = "UGS-NUL", Type = "Correction", Delta = 0, CreatedAtUtc = sold.AddDays(1) },
        };
        string flowsPath = OutputPath("flows.pdf");

        ReportService.GenerateFlowsReport(flowsPath, flows);

        string text = PdfText(flowsPath);
        Assert.Contains("RAPPORT OFFICIEL DE STOCK", text);
        // Times are shown in local time from the UTC stamps, and intakes carry a plus sign.
        Assert.NotNull(LineWith(text, received.ToLocalTime().ToString("dd/MM/yy HH:mm"), "UGS-REC", "Réception", "+5"));
        Assert.NotNull(LineWith(text, sold.ToLocalTime().ToString("dd/MM/yy HH:mm"), "UGS-VTE", "Vente", "-2"));
        Assert.True(text.IndexOf("UGS-VTE") < text.IndexOf("UGS-REC"), "newest movement first");
        // The zero-delta movement is left out although it is the newest.
        Assert.DoesNotContain("UGS-NUL", text);
    }

    /// <summary>
    /// The lines come to 8000 + 2000 = 10000 before the 500 discount on the second line, leaving
    /// 9500 due.
    /// </summary>
    private static SaleReceipt SampleReceipt(bool cancelled) => new()
    {
        ReceiptNumber = "BON-20260305-0042",
        Date = new DateTime(2026, 3, 5, 14, 30, 0),
        TotalAmount = 9500,
        TotalDiscount = 500,
        AmountPaid = 10000,
        Reliquat = 500,
        PaymentMethod = "",
        CreatedByUserName = "Awa",
        CustomerName = "Client Test",
        CustomerPhone = "0700000000",
        IsCancelled = cancelled,
        Items =
        {
            new SaleItem { Designation = "Riz 5kg", Quantity = 2, UnitPrice = 4000, TotalPrice = 8000 },
            new SaleItem { Designation = "Huile 1L", Quantity = 1, UnitPrice = 2000, Discount = 500, DiscountPercentage = 25, TotalPrice = 1500 },
        },
    };
}
