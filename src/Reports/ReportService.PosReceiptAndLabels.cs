/*
 * Builds QuestPDF documents for point-of-sale receipts and for sheets of barcode labels, and
 * writes them to PDF files. CreatePosReceiptDocument turns a SaleReceipt and AppSettings into a
 * layout whose width, margins, font scale and optional sections all come from the settings.
 * GeneratePosReceiptPdf and GenerateCorporateInvoicePdf only render an already built document to a
 * path. GenerateBarcodesPdf repeats each print item by its copy count and lays the copies out left
 * to right in a fixed-width table sized by a BarcodeTemplate. It hands each cell to
 * BuildLabelCell, which places a label image.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelviTec.Reports;

public partial class ReportService
{
    /// <summary>
    /// Delegates building to CreateCorporateInvoiceDocument and only writes the result to filePath.
    /// </summary>
    private static void GenerateCorporateInvoicePdf(string filePath, BelviTec.Models.SaleReceipt receipt, bool isA4, BelviTec.Models.AppSettings settings)
    {
        CreateCorporateInvoiceDocument(receipt, isA4, settings).GeneratePdf(filePath);
    }

    /// <summary>
    /// Returns the receipt layout without rendering it; every page size and margin is given in
    /// millimetres.
    /// </summary>
    public static QuestPDF.Infrastructure.IDocument CreatePosReceiptDocument(BelviTec.Models.SaleReceipt receipt, string format, BelviTec.Models.AppSettings settings)
    {
        // A configured width above 10 mm wins, and the format string is then ignored; otherwise
        // "58mm" gives 58 and any other format gives 80. Example: TicketWidthMm 0 with format
        // "58mm" gives 58, while TicketWidthMm 72 gives 72 whatever the format.
        float widthMm = (float)(settings.TicketWidthMm > 10 ? settings.TicketWidthMm : (format == "58mm" ? 58.0 : 80.0));
        // Only a TicketSizeMode equal to "Paged", in any letter case, gives fixed-height pages;
        // null or any other value gives one continuous page that grows with the content.
        bool isPaged = settings.TicketSizeMode?.Equals("Paged", StringComparison.OrdinalIgnoreCase) == true;
        // The height is used only in paged mode; a configured value of 20 mm or less falls back to
        // 150 mm.
        float heightMm = (float)(settings.TicketHeightMm > 20 ? settings.TicketHeightMm : 150.0);

        // Negative configured margins are clamped to zero before they reach QuestPDF.
        float marginLeft = (float)Math.Max(0, settings.TicketMarginLeftMm);
        float marginRight = (float)Math.Max(0, settings.TicketMarginRightMm);
        float marginTop = (float)Math.Max(0, settings.TicketMarginTopMm);
        float marginBottom = (float)Math.Max(0, settings.TicketMarginBottomMm);

        // Unknown or null scale names fall through to a factor of 1.0.
        float scale = settings.TicketFontSizeScale switch
        {
            "Compact" => 0.82f,
            "Large" => 1.15f,
            _ => 1.0f
        };

        // Widths under 65 mm, such as the 58 mm default, use the smaller font sizes and the
        // smaller logo and barcode limits. Example: a 58 mm Compact ticket gets a base size of 7.2
        // × 0.82 ≈ 5.9 pt, and an 80 mm Large ticket gets 8.2 × 1.15 ≈ 9.4 pt.
        bool isNarrow = widthMm < 65;
        float baseFontSize = (isNarrow ? 7.2f : 8.2f) * scale;
        float titleFontSize = (isNarrow ? 10.0f : 12.0f) * scale;
        float smallFontSize = (isNarrow ? 6.2f : 7.2f) * scale;
        
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                if (isPaged)
                {
                    page.Size(widthMm, heightMm, Unit.Millimetre);
                }
                else
                {
                    page.ContinuousSize(widthMm, Unit.Millimetre);
                }
                
                page.MarginLeft(marginLeft, Unit.Millimetre);
                page.MarginRight(marginRight, Unit.Millimetre);
                page.MarginTop(marginTop, Unit.Millimetre);
                page.MarginBottom(marginBottom, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily("Arial"));

                // Four stacked sections follow: the header, the item table, the totals and the
                // footer.
                page.Content().PaddingVertical(2).Column(col =>
                {
                    col.Item().Column(headerCol =>
                    {
                        // The logo is drawn only when it is enabled, a path is set and the file
                        // exists; an exception while adding the image is swallowed, so the receipt
                        // still prints without it.
                        if (settings.ShowLogoOnTicket && !string.IsNullOrEmpty(settings.StoreLogoPath) && File.Exists(settings.StoreLogoPath))
                        {
                            try { headerCol.Item().AlignCenter().MaxWidth(isNarrow ? 45 : 60).Image(settings.StoreLogoPath); } catch { }
                        }
                        headerCol.Item().AlignCenter().Text(settings.StoreName).SemiBold().FontSize(titleFontSize);
                        // Each store detail line needs details to be enabled and its own value to
                        // be non-empty.
                        if (settings.ShowStoreDetailsOnTicket)
                        {
                            if (!string.IsNullOrEmpty(settings.StoreAddress)) headerCol.Item().AlignCenter().Text(settings.StoreAddress).FontSize(smallFontSize);
                            if (!string.IsNullOrEmpty(settings.StorePhone)) headerCol.Item().AlignCenter().Text($"Tél: {settings.StorePhone}").FontSize(smallFontSize);
                            if (!string.IsNullOrEmpty(settings.StoreNif)) headerCol.Item().AlignCenter().Text($"NIF: {settings.StoreNif}").FontSize(smallFontSize);
                        }
                        headerCol.Item().PaddingVertical(3).LineHorizontal(0.8f);

                        headerCol.Item().Row(r => 
                        {
                            // A cancelled receipt is still printed, with a marker appended to its
                            // number.
                            r.RelativeItem(1).Text(receipt.IsCancelled ? $"REÇU N°: {receipt.ReceiptNumber} [ANNULÉ]" : $"REÇU N°: {receipt.ReceiptNumber}").SemiBold().FontSize(baseFontSize);
                        });
                        
                        // UTC timestamps are converted to the machine's local time; Local and
                        // Unspecified values are printed unchanged.
                        DateTime localDate = receipt.Date.Kind == DateTimeKind.Utc ? receipt.Date.ToLocalTime() : receipt.Date;
                        headerCol.Item().Text($"Date: {localDate:dd/MM/yyyy HH:mm}").FontSize(smallFontSize);
                        
                        if (!string.IsNullOrWhiteSpace(receipt.CashierName))
                        {
                            headerCol.Item().Text($"Caissier: {receipt.CashierName}").Italic().FontSize(smallFontSize);
                        }
                        if (!string.IsNullOrWhiteSpace(receipt.CustomerName))
                        {
                            headerCol.Item().Text($"Client: {receipt.CustomerName}").SemiBold().FontSize(smallFontSize);
                        }
                        headerCol.Item().PaddingVertical(3).LineHorizontal(0.5f);
                    });

                    col.Item().Table(table =>
                    {
                        // The relative widths 3.2 : 1.4 : 1 : 2 split the usable width about
                        // 42/18/13/26 percent between designation, unit price, quantity and line
                        // total.
                        table.ColumnsDefinition(columns => 
                        {
                            columns.RelativeColumn(3.2f); 
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(2f);
                        });

                        // QuestPDF repeats table headers at the top of each page, which matters
                        // when a paged receipt runs past one page.
                        table.Header(header =>
                        {
                            header.Cell().Text("Désig.").SemiBold().FontSize(smallFontSize);
                            header.Cell().AlignRight().Text("P.U").SemiBold().FontSize(smallFontSize);
                            header.Cell().AlignCenter().Text("Qté").SemiBold().FontSize(smallFontSize);
                            header.Cell().AlignRight().Text("Total").SemiBold().FontSize(smallFontSize);
                            // The rule spans all four columns, so it takes a row of its own under
                            // the headings.
                            header.Cell().ColumnSpan(4).PaddingVertical(2).LineHorizontal(0.5f);
                        });

                        // Each item fills exactly four cells in column order, which keeps the
                        // table aligned; the discount note sits under the designation inside the
                        // first cell.
                        foreach (var item in receipt.Items)
                        {
                            table.Cell().Column(c => {
                                c.Item().Text(item.Designation).FontSize(baseFontSize);
                                // N0 formats with no decimals and with the current culture's group
                                // separator.
                                if (item.Discount > 0) c.Item().Text($"R: -{item.Discount:N0} ({item.DiscountPercentage}%)").Italic().FontSize(smallFontSize - 0.5f).FontColor(Colors.Grey.Medium);
                            });
                            table.Cell().AlignRight().Text($"{item.UnitPrice:N0}").FontSize(baseFontSize);
                            table.Cell().AlignCenter().Text(item.Quantity.ToString()).FontSize(baseFontSize);
                            table.Cell().AlignRight().Text($"{item.TotalPrice:N0}").SemiBold().FontSize(baseFontSize);
                        }
                    });

                    col.Item().PaddingVertical(4).LineHorizontal(0.5f);

                    col.Item().AlignRight().Column(c =>
                    {
                        string symbol = settings.CurrencySymbol;
                        // The subtotal is rebuilt as the amount due plus the discounts. Example:
                        // TotalAmount 9000 and TotalDiscount 1000 print a subtotal of 10000 and a
                        // discount line of -1000.
                        c.Item().Text($"Sous-total: {(receipt.TotalAmount + receipt.TotalDiscount):N0} {symbol}").FontSize(baseFontSize);
                        if (receipt.TotalDiscount > 0) {
                            c.Item().Text($"Total Remises: -{receipt.TotalDiscount:N0} {symbol}").FontSize(baseFontSize).FontColor(Colors.Red.Medium);
                        }
                        c.Item().PaddingTop(2).Text($"MONTANT DÛ: {receipt.TotalAmount:N0} {symbol}").ExtraBold().FontSize(titleFontSize);
                        c.Item().PaddingTop(2).LineHorizontal(0.3f);
                        // An empty or whitespace payment method is printed as the default cash
                        // label.
                        string paymentMethod = string.IsNullOrWhiteSpace(receipt.PaymentMethod) ? "Espèces" : receipt.PaymentMethod;
                        c.Item().PaddingTop(2).Text($"Mode: {paymentMethod}").SemiBold().FontSize(baseFontSize);
                        c.Item().Text($"Montant réglé: {receipt.AmountPaid:N0} {symbol}").FontSize(baseFontSize);
                        // Change is shown only when it is positive.
                        if (receipt.Reliquat > 0) c.Item().Text($"Rendu: {receipt.Reliquat:N0} {symbol}").SemiBold().FontSize(baseFontSize + 0.5f);
                    });

                    col.Item().PaddingTop(6).AlignCenter().Column(footerCol =>
                    {
                        if (settings.ShowBarcodeOnTicket)
                        {
                            try
                            {
                                // The receipt number is encoded as Code 128 with a requested width
                                // of widthMm × 3.5, for example 280 for 80 mm or 203 for 58 mm. A
                                // null result or an exception leaves the barcode out without
                                // stopping the receipt.
                                byte[]? barcodeBytes = BelviTec.Helpers.BarcodeHelper.GenerateBarcodeBytes(receipt.ReceiptNumber, "Code 128", (int)(widthMm * 3.5), 38, true);
                                if (barcodeBytes != null) footerCol.Item().AlignCenter().MaxWidth(isNarrow ? 110 : 150).Image(barcodeBytes);
                            }
                            catch { }
                        }
                        // The custom footer is added only when it contains text other than
                        // whitespace, and the fixed software line below it is always printed.
                        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooter))
                        {
                            footerCol.Item().AlignCenter().Text(settings.ReceiptFooter).FontSize(smallFontSize);
                        }
                        footerCol.Item().AlignCenter().Text("Logiciel BelviTec").FontSize(smallFontSize - 0.5f).FontColor(Colors.Grey.Medium);
                    });
                });
            });
        });
    }

    /// <summary>
    /// Builds the receipt with CreatePosReceiptDocument and writes it to filePath.
    /// </summary>
    private static void GeneratePosReceiptPdf(string filePath, BelviTec.Models.SaleReceipt receipt, string format, BelviTec.Models.AppSettings settings)
    {
        IDocument document = CreatePosReceiptDocument(receipt, format, settings);
        document.GeneratePdf(filePath);
    }

    /// <summary>
    /// Sets QuestPDF's global licence and system-font options on every call, before the sheet is
    /// built.
    /// </summary>
    public static void GenerateBarcodesPdf(string filePath, BelviTec.Models.BarcodeTemplate template, IEnumerable<BelviTec.Models.BarcodePrintItem> printItems)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;

        // Each item is added once per copy, so an item whose Copies is 0 or less contributes
        // nothing. Example: A with 2 copies and B with 1 give A, A, B.
        var itemsToPrint = new List<BelviTec.Models.BarcodePrintItem>();
        foreach (var item in printItems)
        {
            for (int i = 0; i < item.Copies; i++)
            {
                itemsToPrint.Add(item);
            }
        }

        // With nothing to print, the method returns before a document is created, so no file is
        // written.
        if (!itemsToPrint.Any()) return;

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(new PageSize((float)template.PageWidth, (float)template.PageHeight, Unit.Millimetre));
                page.MarginTop((float)template.MarginTop, Unit.Millimetre);
                page.MarginLeft((float)template.MarginLeft, Unit.Millimetre);
                page.MarginRight((float)template.MarginRight, Unit.Millimetre);
                page.MarginBottom((float)template.MarginBottom, Unit.Millimetre);
                page.PageColor(Colors.White);

                page.Content().Table(table =>
                {
                    // Label columns alternate with gap columns, and a gap column appears only
                    // between two labels. Example: 3 columns with GapHoriz 2 give label, gap,
                    // label, gap, label, which is five table columns in all.
                    table.ColumnsDefinition(columns =>
                    {
                        for (int c = 0; c < template.Columns; c++)
                        {
                            columns.ConstantColumn((float)template.LabelWidth, Unit.Millimetre);
                            if (c < template.Columns - 1 && template.GapHoriz > 0)
                            {
                                columns.ConstantColumn((float)template.GapHoriz, Unit.Millimetre);
                            }
                        }
                    });

                    int totalCols = template.Columns;
                    // To support gaps, we split items into rows.
                    // Instead of creating empty rows for gaps (which would stretch gaps vertically),
                    // we create empty cells inside the current row for the horizontal gap.
                    int itemIndex = 0;
                    // Each pass fills one full table row, label and spacer cells alike, so
                    // QuestPDF's left-to-right cell placement never drifts. Example: 7 items on 3
                    // columns give three rows, and the last row holds one label and two empty
                    // label cells.
                    while (itemIndex < itemsToPrint.Count)
                    {
                        for (int c = 0; c < totalCols; c++)
                        {
                            if (itemIndex < itemsToPrint.Count)
                            {
                                var printItem = itemsToPrint[itemIndex];
                                table.Cell().Element(cell => BuildLabelCell(cell, printItem, template));
                                itemIndex++;
                            }
                            else
                            {
                                // Padding the last row with empty cells keeps the cell count a
                                // multiple of the table width.
                                table.Cell(); // Empty
                            }

                            // Add horizontal gap spacer cell
                            if (c < totalCols - 1 && template.GapHoriz > 0)
                            {
                                table.Cell(); // Empty Spacer
                            }
                        }
                    }
                });
            });
        });

        doc.GeneratePdf(filePath);
    }

    /// <summary>
    /// Gets the label image from RenderLabelToImage and returns the same container it was given,
    /// whether or not an image was placed.
    /// </summary>
    private static IContainer BuildLabelCell(IContainer container, BelviTec.Models.BarcodePrintItem item, BelviTec.Models.BarcodeTemplate template)
    {
        byte[]? imgBytes = RenderLabelToImage(item, template);
        if (imgBytes != null)
        {
            // The vertical gap is added as bottom padding inside each label rather than as extra
            // rows. A one-row sheet, such as a thermal page one label high, has no gap. A label
            // that fails to render leaves its cell empty but keeps the grid position.
            container.MinHeight((float)template.LabelHeight, Unit.Millimetre)
                     .PaddingBottom((float)(template.Rows > 1 ? template.GapVertic : 0), Unit.Millimetre)
                     .Image(imgBytes);
        }
        return container;
    }
}
