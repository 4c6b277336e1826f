/*
 * Builds a printable QuestPDF invoice from a sale receipt and the store settings, on an A4 or A5
 * page chosen by a flag. The page has three parts. The header puts an optional logo and store
 * details beside the invoice number, date and cashier. The content area holds an optional customer
 * block, the line-item table, and a row with payment details on one side and totals on the other.
 * The footer has a message and page numbering. The layout callbacks are stored by Document.Create
 * and run by QuestPDF only when the document is generated, so receipt and settings are read at
 * that time.
 */
using System;
using System.IO;
using BelviTec.Models;
using QuestPDF.Fluent;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        /// <summary>
        /// Returns the document description without rendering it; the caller generates the PDF.
        /// Receipt and settings are dereferenced inside the callbacks without null checks, so a
        /// null argument fails at generation time rather than here.
        /// </summary>
        public static QuestPDF.Infrastructure.IDocument CreateCorporateInvoiceDocument(SaleReceipt receipt, bool isA4, AppSettings settings)
        {
            // Layout: A5 or A4 sizes
            return QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    if (isA4)
                        page.Size(QuestPDF.Helpers.PageSizes.A4);
                    else
                        page.Size(QuestPDF.Helpers.PageSizes.A5);

                    // Margins are in points: 24 on A4 and 16 on A5. Smaller fonts on A5 keep the
                    // same layout readable on the narrower sheet.
                    page.Margin(isA4 ? 24 : 16);
                    page.PageColor(QuestPDF.Helpers.Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(isA4 ? 9f : 8f).FontFamily("Arial"));

                    // QuestPDF repeats the header on every page, so the store block and invoice
                    // reference appear on each page of a long invoice.
                    page.Header().Column(col =>
                    {
                        // The header row splits its width 3:2 between store and invoice reference;
                        // on A4 (about 595 pt wide, minus 48 pt of margins) that is roughly 328 pt
                        // and 219 pt.
                        col.Item().Row(row =>
                        {
                            // 1. Colonne Gauche : Logo & Infos Magasin
                            row.RelativeItem(3).Row(storeRow =>
                            {
                                // Insertion du logo si actif
                                if (settings.ShowLogoOnTicket && !string.IsNullOrEmpty(settings.StoreLogoPath) && File.Exists(settings.StoreLogoPath))
                                {
                                    // The logo is only attempted when the flag is on, the path is
                                    // non-empty and the file exists. Any exception thrown here
                                    // while adding the image is discarded, so the store text is
                                    // still laid out without a logo.
                                    try
                                    {
                                        // The logo gets a fixed 50×50 box plus 10 pt of spacing,
                                        // and FitArea scales the image to fit inside it while
                                        // keeping its aspect ratio.
                                        storeRow.AutoItem()
                                            .PaddingRight(10)
                                            .Width(50)
                                            .Height(50)
                                            .Image(settings.StoreLogoPath)
                                            .FitArea();
                                    }
                                    catch { }
                                }

                                // The store text column takes whatever width the logo leaves, or
                                // the full left column when there is no logo.
                                storeRow.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(settings.StoreName)
                                     .FontSize(isA4 ? 16f : 13f)
                                     .ExtraBold()
                                     .FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4);

                                    // Each detail line is printed only when its setting is
                                    // non-empty, so missing address, phone or NIF leave no blank
                                    // line.
                                    if (settings.ShowStoreDetailsOnTicket)
                                    {
                                        if (!string.IsNullOrEmpty(settings.StoreAddress))
                                            c.Item().Text(settings.StoreAddress).FontSize(8.0f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                        if (!string.IsNullOrEmpty(settings.StorePhone))
                                            c.Item().Text($"Tél: {settings.StorePhone}").FontSize(8.0f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                        if (!string.IsNullOrEmpty(settings.StoreNif))
                                            c.Item().Text($"NIF: {settings.StoreNif}").FontSize(8.0f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                    }
                                });
                            });

                            // 2. Colonne Droite : Reference facturation
                            row.RelativeItem(2).AlignRight().Column(c =>
                            {
                                // A cancelled receipt still renders in full; only the title text
                                // and its colour change to red.
                                c.Item().Text(receipt.IsCancelled ? "FACTURE [ANNULÉE]" : "FACTURE")
                                 .FontSize(isA4 ? 18f : 14f)
                                 .Black()
                                 .FontColor(receipt.IsCancelled ? QuestPDF.Helpers.Colors.Red.Darken2 : QuestPDF.Helpers.Colors.BlueGrey.Darken3);

                                c.Item().Text($"N° : {receipt.ReceiptNumber}").FontSize(isA4 ? 10f : 9f).SemiBold();
                                // Only UTC dates are converted to local time. Local or Unspecified
                                // values print as stored; for example, 10:00 UTC prints as 11:00
                                // on a machine at UTC+1.
                                var localTime = receipt.Date.Kind == DateTimeKind.Utc ? receipt.Date.ToLocalTime() : receipt.Date;
                                c.Item().Text($"Date : {localTime:dd/MM/yyyy HH:mm}").FontSize(8.5f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                if (!string.IsNullOrWhiteSpace(receipt.CashierName))
                                {
                                    c.Item().Text("Établie par : " + receipt.CashierName).FontSize(8.0f).Italic().FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                                }
                            });
                        });

                        // An empty item with only a bottom border draws the rule separating the
                        // header from the content.
                        col.Item().PaddingTop(8).BorderBottom(1.5f).BorderColor(QuestPDF.Helpers.Colors.BlueGrey.Medium);
                    });

                    // The content column flows onto further pages when the item table is too long
                    // for one page.
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        // Bloc facturation client
                        if (!string.IsNullOrWhiteSpace(receipt.CustomerName))
                        {
                            // The customer block appears only for a non-blank name, and its phone
                            // line only when the phone is also non-blank.
                            col.Item().PaddingBottom(10).Border(1f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Background(QuestPDF.Helpers.Colors.Grey.Lighten5).Padding(8).Row(custRow =>
                            {
                                custRow.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("FACTURÉ À :").Bold().FontSize(7.5f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                    c.Item().Text(receipt.CustomerName).FontSize(11f).Bold().FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                    if (!string.IsNullOrWhiteSpace(receipt.CustomerPhone))
                                        c.Item().Text("Tél : " + receipt.CustomerPhone).FontSize(8.5f);
                                });
                            });
                        }

                        col.Item().Table(table =>
                        {
                            // The column weights sum to 7, so the designation takes 50% of the
                            // width, the unit price about 17%, the quantity about 11% and the
                            // total about 21%.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3.5f); // Designation
                                columns.RelativeColumn(1.2f); // Prix unitaire
                                columns.RelativeColumn(0.8f); // Qté
                                columns.RelativeColumn(1.5f); // Total
                            });

                            // The table header is repeated at the top of each page the table
                            // spans.
                            table.Header(header =>
                            {
                                header.Cell().Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).PaddingVertical(4).PaddingHorizontal(5).Text("DÉSIGNATION").Bold().FontSize(8).FontColor(QuestPDF.Helpers.Colors.White);
                                header.Cell().Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).PaddingVertical(4).PaddingHorizontal(5).AlignRight().Text("P. UNITAIRE").Bold().FontSize(8).FontColor(QuestPDF.Helpers.Colors.White);
                                header.Cell().Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).PaddingVertical(4).PaddingHorizontal(5).AlignCenter().Text("QTÉ").Bold().FontSize(8).FontColor(QuestPDF.Helpers.Colors.White);
                                header.Cell().Background(QuestPDF.Helpers.Colors.BlueGrey.Darken4).PaddingVertical(4).PaddingHorizontal(5).AlignRight().Text("TOTAL").Bold().FontSize(8).FontColor(QuestPDF.Helpers.Colors.White);
                            });

                            // The rows are striped: the first is white, the second light grey, and
                            // so on, toggling after each background is chosen.
                            bool alternate = false;
                            foreach (var item in receipt.Items)
                            {
                                var bg = alternate ? QuestPDF.Helpers.Colors.Grey.Lighten5 : QuestPDF.Helpers.Colors.White;
                                alternate = !alternate;

                                // Cells fill the four columns in order, so each item must add
                                // exactly four cells; adding or removing one shifts every
                                // following row.
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(5).Column(c =>
                                {
                                    c.Item().Text(item.Designation).FontSize(8.5f).SemiBold();
                                    // The discount note shows only for a positive discount. N0
                                    // rounds to whole units with the current culture's separators,
                                    // so 1500.6 prints as "1,501" under en-US.
                                    if (item.Discount > 0)
                                    {
                                        c.Item().Text($"Remise appliquée : -{item.Discount:N0} ({item.DiscountPercentage}%)").FontSize(7.0f).Italic().FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                                    }
                                });

                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(5).AlignRight().Text($"{item.UnitPrice:N0}").FontSize(8.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(5).AlignCenter().Text(item.Quantity.ToString()).FontSize(8.5f);
                                // The line total is printed from the receipt as given, not
                                // recomputed from unit price and quantity.
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(5).AlignRight().Text($"{item.TotalPrice:N0}").FontSize(8.5f).SemiBold();
                            }
                        });

                        col.Item().PaddingTop(12).Row(botRow =>
                        {
                            // Infos gauche : Modalité de règlement en caisse
                            botRow.RelativeItem(3).Column(payCol =>
                            {
                                payCol.Item().Text("MODALITÉS DE RÈGLEMENT").Bold().FontSize(8).FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken2);
                                // A blank payment method is shown as cash.
                                string payMethod = string.IsNullOrWhiteSpace(receipt.PaymentMethod) ? "Espèces" : receipt.PaymentMethod;
                                payCol.Item().Text("Mode : " + payMethod).FontSize(8.5f);
                                payCol.Item().Text($"Montant reçu : {receipt.AmountPaid:N0} {settings.CurrencySymbol}").FontSize(8.5f);
                                // Change is printed only when positive; zero or negative values
                                // are omitted.
                                if (receipt.Reliquat > 0)
                                {
                                    payCol.Item().Text($"Rendu de monnaie : {receipt.Reliquat:N0} {settings.CurrencySymbol}").FontSize(8.5f).SemiBold();
                                }

                                // Insertion du code-barres si actif
                                if (settings.ShowBarcodeOnTicket)
                                {
                                    try
                                    {
                                        // The barcode encodes the receipt number. A null result or
                                        // any thrown exception simply leaves the barcode out.
                                        byte[]? barcodeBytes = Helpers.BarcodeHelper.GenerateBarcodeBytes(receipt.ReceiptNumber, "Code 128", 220, 45, true);
                                        if (barcodeBytes != null)
                                        {
                                            // MaxWidth caps the barcode at 140 pt so it stays
                                            // within the payment column.
                                            payCol.Item().PaddingTop(8).MaxWidth(140).Image(barcodeBytes);
                                        }
                                    }
                                    catch { }
                                }
                            });

                            // Totaux & Net à payer
                            botRow.RelativeItem(2).Column(totCol =>
                            {
                                string cur = settings.CurrencySymbol;
                                // The gross subtotal is rebuilt by adding the discounts back: with
                                // TotalAmount 9000 and TotalDiscount 1000, it shows 10,000, then
                                // −1,000, then a net of 9,000.
                                decimal subtotal = receipt.TotalAmount + receipt.TotalDiscount;
                                totCol.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Sous-total Brut :").FontSize(8.5f);
                                    r.RelativeItem().AlignRight().Text($"{subtotal:N0} {cur}").FontSize(8.5f);
                                });

                                // The discount line is printed only when there is a positive total
                                // discount; otherwise the gross and net amounts are equal.
                                if (receipt.TotalDiscount > 0)
                                {
                                    totCol.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text("Total Remises :").FontSize(8.5f).FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                                        r.RelativeItem().AlignRight().Text($"-{receipt.TotalDiscount:N0} {cur}").FontSize(8.5f).FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                                    });
                                }

                                totCol.Item().PaddingVertical(4).LineHorizontal(1).LineColor(QuestPDF.Helpers.Colors.BlueGrey.Lighten2);

                                totCol.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("NET À PAYER :").FontSize(11f).ExtraBold().FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                    // The net amount is the receipt's TotalAmount, taken directly
                                    // and not recomputed from the item rows.
                                    r.RelativeItem().AlignRight().Text($"{receipt.TotalAmount:N0} {cur}").FontSize(11f).ExtraBold().FontColor(QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                });
                            });
                        });
                    });

                    // The footer splits into three equal columns: the message, the page counter
                    // and a fixed label. A blank footer setting falls back to a default thank-you
                    // message.
                    page.Footer().PaddingTop(5).BorderTop(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3).Row(row =>
                    {
                        row.RelativeItem().Text(string.IsNullOrWhiteSpace(settings.ReceiptFooter) ? "Merci de votre fidélité !" : settings.ReceiptFooter)
                           .FontSize(7.5f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);

                        // QuestPDF fills in the current and total page numbers when the document
                        // is generated, for example "Page 1 sur 2".
                        row.RelativeItem().AlignCenter().Text(x =>
                        {
                            x.Span("Page ").FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                            x.CurrentPageNumber();
                            x.Span(" sur ").FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                            x.TotalPages();
                        });

                        row.RelativeItem().AlignRight().Text("BelviTec ERP · Gestion Commerciale").FontSize(7.5f).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                    });
                });
            });
        }
    }
}
