using BelviTec.Converters;
using BelviTec.Models;
using BelviTec.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;

namespace BelviTec.Helpers;

/// <summary>
/// Printing helpers: printer discovery, shell-based PDF printing, and direct raster printing of
/// QuestPDF documents through System.Drawing.
/// </summary>
public static class PrintHelper
{
    /// <summary>
    /// Returns distinct, non-blank queue names from local and connected queues; any spooler failure
    /// yields an empty or partial list instead of throwing.
    /// </summary>
    public static List<string> GetInstalledPrinters()
    {
        var printers = new List<string>();
        try
        {
            using var printServer = new System.Printing.LocalPrintServer();
            // Enumerate local and network queues
            var queues = printServer.GetPrintQueues(new[] { 
                System.Printing.EnumeratedPrintQueueTypes.Local, 
                System.Printing.EnumeratedPrintQueueTypes.Connections 
            });
            foreach (var q in queues)
            {
                // A printer can appear both as a local and a connection queue, so duplicates are
                // skipped by name.
                if (!string.IsNullOrWhiteSpace(q.Name) && !printers.Contains(q.Name))
                {
                    printers.Add(q.Name);
                }
            }
        }
        catch (Exception)
        {
        }
        return printers;
    }

    /// <summary>
    /// Returns an empty string, never null, when there is no default queue or the print server
    /// cannot be reached.
    /// </summary>
    public static string GetDefaultPrinter()
    {
        try
        {
            using var printServer = new System.Printing.LocalPrintServer();
            return printServer.DefaultPrintQueue?.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns true once a shell process has been launched, not when the job has actually printed.
    /// </summary>
    public static bool PrintPdf(string filePath, string? printerName = null, bool silent = true)
    {
        // A missing file is reported as false before any process is started.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;

        // Silent print to specific printer using the shell verb printto
        if (silent && !string.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = filePath,
                    Verb = "printto",
                    Arguments = $"\"{printerName}\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };
                // The printto verb needs a registered PDF handler that supports it; if launching
                // fails, the plain print verb sends the job to the handler's default printer
                // instead.
                Process.Start(psi);
                return true;
            }
            catch (Exception)
            {
                // Fallback to normal print verb
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = filePath,
                        Verb = "print",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return true;
                }
                catch (Exception) { }
            }
        }

        // Standard shell open for dialog print or PDF viewing
        try
        {
            // Reached when silent is false, no printer is named, or both print verbs failed; this
            // just opens the file with its associated application.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Generates a clean, sanitized file name for the invoice.
    /// </summary>
    public static string GenerateInvoiceFileName(Models.SaleReceipt receipt, Models.AppSettings? settings = null)
    {
        if (settings == null) settings = SettingsService.Current;

        // Missing receipt number falls back to "INVOICE", so the name always starts with
        // "Facture_".
        string receiptNum = string.IsNullOrWhiteSpace(receipt.ReceiptNumber) ? "INVOICE" : receipt.ReceiptNumber;
        string storeName = string.IsNullOrWhiteSpace(settings.StoreName) ? "" : settings.StoreName;
        string customerName = string.IsNullOrWhiteSpace(receipt.CustomerName) ? "" : receipt.CustomerName;
        // An unset date uses the current time, giving a suffix such as 20240315_1430 for 15 March
        // 14:30.
        string datePart = (receipt.Date == default(DateTime) ? DateTime.Now : receipt.Date).ToString("yyyyMMdd_HHmm");

        var parts = new List<string>();
        parts.Add($"Facture_{receiptNum}");
        if (!string.IsNullOrWhiteSpace(storeName)) parts.Add(storeName);
        if (!string.IsNullOrWhiteSpace(customerName)) parts.Add(customerName);
        parts.Add(datePart);

        string raw = string.Join("_", parts);

        // Sanitize invalid file name characters and replace spaces with underscores
        var invalidChars = Path.GetInvalidFileNameChars();
        // Every invalid file name character becomes '_', then spaces are replaced too, e.g.
        // "Facture_R-12_Ma Boutique" becomes "Facture_R-12_Ma_Boutique".
        string cleanName = new string(raw.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return cleanName.Replace(" ", "_");
    }

    /// <summary>
    /// Sends the QuestPDF IDocument directly to the thermal or A4 printer using System.Drawing.Printing.PrintDocument
    /// to render it natively as images. Highly compatible with non-ESC/POS thermal drivers.
    /// </summary>
    public static bool PrintDocumentDirect(IDocument document, string? printerName = null, AppSettings? settings = null, string? documentName = null)
    {
        try
        {
            // Printer choice order is: explicit name, then the ticket printer setting, then the
            // system default; with none of them nothing is printed.
            if (settings == null) settings = SettingsService.Current;
            string targetPrinter = string.IsNullOrWhiteSpace(printerName) ? (settings.TicketPrinterName ?? "") : printerName;

            if (string.IsNullOrWhiteSpace(targetPrinter))
            {
                targetPrinter = GetDefaultPrinter();
            }

            if (string.IsNullOrWhiteSpace(targetPrinter)) return false;

            // Generate rendered pages as image byte arrays
            var imageList = document.GenerateImages().ToList();
            if (imageList.Count == 0) return false;

            // Calculate width in hundredths of an inch (1mm = 3.93701 hundredths of an inch)
            double widthMm = settings.TicketWidthMm > 10 ? settings.TicketWidthMm : (settings.TicketFormat == "58mm" ? 58.0 : 80.0);
            // Example: 80 mm becomes round(80 × 3.93701) = 315 hundredths of an inch; widths of 10
            // mm or less fall back to 58 or 80 mm.
            int widthHundredths = (int)Math.Round(widthMm * 3.93701);

            // Paged mode: heightHundredths is set to ticket height
            // A4 and A5 invoices keep their full page, as the invoice document is built for them.
            bool isPaged = settings.TicketSizeMode?.Equals("Paged", StringComparison.OrdinalIgnoreCase) == true
                && !ReportService.IsFullPageFormat(ReportService.InvoiceFormatOf(settings));
            // Heights of 20 mm or less fall back to 150 mm, which is about 591 hundredths of an
            // inch.
            double heightMm = settings.TicketHeightMm > 20 ? settings.TicketHeightMm : 150.0;
            int? heightHundredths = isPaged ? (int)Math.Round(heightMm * 3.93701) : null;

            // Iterate and print each page sequentially to support multi-page PDFs
            for (int currentPage = 0; currentPage < imageList.Count; currentPage++)
            {
                // A new PrintDocument is built per page, so each image becomes its own spooler
                // job.
                using var printDoc = new System.Drawing.Printing.PrintDocument();
                printDoc.PrinterSettings.PrinterName = targetPrinter;

                // Render the Word/Excel-style friendly document name in the Spooler queue view
                printDoc.DocumentName = !string.IsNullOrWhiteSpace(documentName) 
                    ? documentName 
                    : $"Facture_{DateTime.Now:yyyyMMdd_HHmmss}";

                // Use StandardPrintController to bypass preview/sizing constraints
                printDoc.PrintController = new System.Drawing.Printing.StandardPrintController();

                // Configure custom paper size (0 margins to show document exactly as rendered)
                System.Drawing.Printing.PaperSize? customSize = null;
                if (isPaged && heightHundredths.HasValue)
                {
                    customSize = new System.Drawing.Printing.PaperSize(
                        "CustomTicket",
                        widthHundredths,
                        heightHundredths.Value
                    );
                    printDoc.DefaultPageSettings.PaperSize = customSize;
                    // The paper size is set on both page settings objects, and again in PrintPage,
                    // so the custom ticket size is applied whichever of them the driver reads.
                    printDoc.PrinterSettings.DefaultPageSettings.PaperSize = customSize;
                }

                printDoc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

                // The handler captures the loop variable currentPage; this is correct only because
                // Print() runs synchronously inside the same iteration.
                printDoc.PrintPage += (sender, e) =>
                {
                    if (customSize != null)
                    {
                        e.PageSettings.PaperSize = customSize;
                    }

                    // Load the rendered page image
                    using var ms = new System.IO.MemoryStream(imageList[currentPage]);
                    using var img = System.Drawing.Image.FromStream(ms);

                    if (e.Graphics != null)
                    {
                        // High-quality scaling of the rendered page to the printer resolution
                        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        // Calculate matching scaled width and height factors in hundredths of an inch
                        float printableWidth = e.PageBounds.Width > 0 ? e.PageBounds.Width : widthHundredths;
                        // In continuous mode the height keeps the image aspect ratio, e.g. a
                        // 600×1500 px image at width 315 gives 787.5 hundredths.
                        float printableHeight = (isPaged && heightHundredths.HasValue)
                            ? heightHundredths.Value
                            : img.Height * (printableWidth / img.Width);

                        // Fill white background rectangle
                        e.Graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, printableWidth, printableHeight);

                        // Draw image anchored top-left, scaled to the printable width
                        float finalHeight = (isPaged && heightHundredths.HasValue)
                            ? printableHeight
                            : img.Height * (printableWidth / img.Width);

                        e.Graphics.DrawImage(img, 0, 0, printableWidth, finalHeight);

                        // In paged mode, draw a thin light gray separator for tearing aid
                        if (isPaged && heightHundredths.HasValue)
                        {
                            using var sep = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 220, 220), 1f);
                            // The line sits 2 units above the page bottom so it stays within the
                            // drawn area.
                            e.Graphics.DrawLine(sep, 0, printableHeight - 2f, printableWidth, printableHeight - 2f);
                        }
                    }
                    // Only one page is printed per job because the loop above starts a separate
                    // job for each page.
                    e.HasMorePages = false; // Each page is triggered individually
                };

                // Print this specific page
                printDoc.Print();
            }

            return true;
        }
        catch (Exception)
        {
            // Any failure while rendering or printing, including a missing printer, is reported as
            // false instead of being thrown.
            return false;
        }
    }

    /// <summary>
    /// Prints a receipt on the ticket printer. When direct printing reports failure, a PDF of the
    /// invoice is written to the export folder (a file of the same name is overwritten) and sent
    /// to the same printer.
    /// </summary>
    public static void PrintReceiptOrPdf(SaleReceipt receipt)
    {
        var settings = SettingsService.Current;
        if (PrintReceiptDirect(receipt, settings.TicketPrinterName, settings)) return;

        string pdfPath = Path.Combine(SettingsService.GetExportDirectory(), GenerateInvoiceFileName(receipt, settings) + ".pdf");
        ReportService.GenerateInvoicePdf(pdfPath, receipt);
        PrintPdf(pdfPath, settings.TicketPrinterName, false);
    }

    /// <summary>
    /// Renders a SaleReceipt to IDocument and prints it directly.
    /// </summary>
    public static bool PrintReceiptDirect(SaleReceipt receipt, string? printerName = null, AppSettings? settings = null)
    {
        if (settings == null) settings = SettingsService.Current;

        var doc = ReportService.CreateInvoiceDocument(receipt, settings);
        string friendlyName = GenerateInvoiceFileName(receipt, settings);

        // DirectPrint rasterises and prints without a file; otherwise a PDF is written to the
        // export directory and opened through the shell.
        if (settings.DirectPrint)
        {
            return PrintDocumentDirect(doc, printerName, settings, friendlyName);
        }
        else
        {
            // Fallback to standard shell
            string exportDir = SettingsService.GetExportDirectory();
            string filePath = Path.Combine(exportDir, $"{friendlyName}.pdf");
            doc.GeneratePdf(filePath);
            // silent is false here, so this path always opens the PDF instead of using the printto
            // verb.
            return PrintPdf(filePath, printerName, false);
        }
    }

    /// <summary>
    /// Builds a test ticket document for the given format and printer.
    /// </summary>
    public static IDocument CreateTestTicketDocument(string format, string printerName, AppSettings? settings = null)
    {
        // The licence is set before any QuestPDF document is built in this path.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        if (settings == null) settings = SettingsService.Current;

        // Format is matched by substring: A4 wins over A5, and any format containing "58" counts
        // as 58 mm.
        bool isA4 = format.Contains("A4", StringComparison.OrdinalIgnoreCase);
        bool isA5 = format.Contains("A5", StringComparison.OrdinalIgnoreCase);
        bool is58mm = format.Contains("58", StringComparison.OrdinalIgnoreCase);
        
        float widthMm = (float)(settings.TicketWidthMm > 10 ? settings.TicketWidthMm : (is58mm ? 58 : 80));
        bool isPaged = settings.TicketSizeMode?.Equals("Paged", StringComparison.OrdinalIgnoreCase) == true;
        float heightMm = (float)(settings.TicketHeightMm > 20 ? settings.TicketHeightMm : 150);
        
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // 1. Configure exact paper sizes
                if (isA4) 
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                }
                else if (isA5) 
                {
                    page.Size(PageSizes.A5);
                    page.Margin(16);
                }
                else
                {
                    // Thermal 58/80mm format: user specified width, then either paged
                    // (finite height, allowing multi-page continuation) or continuous
                    // (dynamic height growth). Both expose real apply-able margins.
                    if (isPaged)
                        page.Size(widthMm, heightMm, Unit.Millimetre);
                    else
                        page.ContinuousSize(widthMm, Unit.Millimetre);
                    // The ticket margin settings apply only to thermal formats; A4 and A5 use
                    // fixed margins.
                    page.MarginLeft((float)settings.TicketMarginLeftMm, Unit.Millimetre);
                    page.MarginRight((float)settings.TicketMarginRightMm, Unit.Millimetre);
                    page.MarginTop((float)settings.TicketMarginTopMm, Unit.Millimetre);
                    page.MarginBottom((float)settings.TicketMarginBottomMm, Unit.Millimetre);
                }

                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Content().Column(col =>
                {
                    col.Item().AlignCenter().Text("BELVITEC - TEST D'IMPRESSION").FontSize(11).Bold();
                    col.Item().AlignCenter().Text("Système de Gestion Intégrée").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                    col.Item().PaddingVertical(4).LineHorizontal(1);

                    col.Item().Text($"Date : {DateTime.Now:dd/MM/yyyy HH:mm:ss}").FontSize(8);
                    col.Item().Text($"Imprimante : {printerName}").FontSize(8).Bold();
                    col.Item().Text($"Format : {format} ({widthMm}mm - {settings.TicketSizeMode})").FontSize(8);
                    col.Item().Text("Statut : Communication Directe OK").FontSize(8).FontColor(Colors.Green.Darken2);

                    col.Item().PaddingVertical(5).LineHorizontal(0.5f);

                    col.Item().Text("Test de caractères et polices :").FontSize(8).Bold();
                    col.Item().Text("ABCDEFGHIJKLMNOPQRSTUVWXYZ 0123456789").FontSize(7);
                    col.Item().Text("abcdefghijklmnopqrstuvwxyz !@#$%^&*()").FontSize(7);

                    if (settings.ShowBarcodeOnTicket)
                    {
                        try
                        {
                            // Barcode failure is swallowed so the test ticket still prints without
                            // it.
                            var testBytes = BarcodeHelper.GenerateBarcodeBytes("TEST-PRINT-123", "Code 128", 200, 35, true);
                            if (testBytes != null)
                            {
                                col.Item().PaddingVertical(5).AlignCenter().MaxWidth(120).Image(testBytes);
                            }
                        }
                        catch { }
                    }

                    col.Item().PaddingVertical(5).LineHorizontal(0.5f);
                    col.Item().AlignCenter().Text("Votre imprimante est prête à l'emploi !").FontSize(7.5f).Italic();
                    
                    col.Item().AlignCenter().Text("Nordalis Logiciels - L'Écosystème EVREZA").FontSize(7).FontColor(Colors.Grey.Medium);
                });
            });
        });
    }

    /// <summary>
    /// Writes a test ticket PDF to the export directory and returns its path.
    /// </summary>
    public static string GenerateTestTicketPdf(string format, string printerName)
    {
        string exportDir = SettingsService.GetExportDirectory();
        string filePath = Path.Combine(exportDir, $"Test_Impression_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        CreateTestTicketDocument(format, printerName).GeneratePdf(filePath);
        return filePath;
    }
}
