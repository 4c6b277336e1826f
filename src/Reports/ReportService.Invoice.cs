/*
 * Builds a QuestPDF invoice document for a sale receipt, picking a full-page corporate layout or a
 * POS receipt layout from the configured format string. When no settings are passed, the current
 * shared settings are used, and GenerateInvoicePdf writes the chosen document to a file.
 */
using System;
using System.Linq;
using System.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using BelviTec.Models;
using BelviTec.Helpers;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        public static QuestPDF.Infrastructure.IDocument CreateInvoiceDocument(BelviTec.Models.SaleReceipt receipt, BelviTec.Models.AppSettings? settings = null)
        {
            // License and font options are set on every call, before any layout is built.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true;
            settings ??= BelviTec.Helpers.SettingsService.Current;
            
            string format = InvoiceFormatOf(settings);
            // Any format containing "A4" or "A5", in any letter case, counts as full page. For
            // example, "a5" goes to the corporate layout and "58mm" goes to the receipt.
            bool isCorporate = IsFullPageFormat(format);

            if (isCorporate)
            {
                // The flag is true only for A4, so an A5 format passes false.
                return CreateCorporateInvoiceDocument(receipt, format.Contains("A4", StringComparison.OrdinalIgnoreCase), settings);
            }
            else
            {
                // The format string is passed on unchanged, for example the default "80mm".
                return CreatePosReceiptDocument(receipt, format, settings);
            }
        }

        // Format resolution precedence: InvoiceFormat, then TicketFormat, defaulting to 80mm
        internal static string InvoiceFormatOf(BelviTec.Models.AppSettings settings) =>
            string.IsNullOrWhiteSpace(settings.InvoiceFormat) ? (settings.TicketFormat ?? "80mm") : settings.InvoiceFormat;

        internal static bool IsFullPageFormat(string format) =>
            format.Contains("A4", StringComparison.OrdinalIgnoreCase) || format.Contains("A5", StringComparison.OrdinalIgnoreCase);

        public static void GenerateInvoicePdf(string filePath, BelviTec.Models.SaleReceipt receipt)
        {
            // No settings are passed, so the current shared settings decide the layout.
            var doc = CreateInvoiceDocument(receipt);
            doc.GeneratePdf(filePath);
        }
    }
}
