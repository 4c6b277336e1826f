/*
 * Renders a register of inventory movements to an A4 PDF file with QuestPDF. GenerateFlowsReport
 * sets QuestPDF's global options and hands the flows to a FlowsReportDocument, whose Compose
 * passes ComposePage to QuestPDF as the page template. ComposePage stacks a store header built
 * from SettingsService.Current, a divider, a four-column table and a paged footer. The table drops
 * zero-delta flows, sorts the rest newest first and labels each flow with an article title looked
 * up by UGS in InventoryRepository. Each row gets its own FlowCellStyle, whose alternating
 * background is shared by all four of that row's cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BelviTec.Views;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        /// <summary>
        /// Writes the stock-movement register as an A4 PDF to filePath, newest first; flows with a
        /// zero delta are left out of the table.
        /// </summary>
        public static void GenerateFlowsReport(string filePath, IEnumerable<InventoryFlowEntry> flows)
        {
            // Both settings are process-wide QuestPDF statics, assigned on each call before the
            // document is built; QuestPDF needs a license type set before it will generate.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true;
            FlowsReportDocument report = new FlowsReportDocument { flows = flows };
            // Compose and the layout lambdas run inside this call, so settings, repository
            // articles and DateTime.Now are read when the PDF is generated.
            QuestPDF.Fluent.Document.Create(new Action<IDocumentContainer>(report.Compose)).GeneratePdf(filePath);
        }

        // Header cell of the flows table: the dark band of the sales report header.
        private static IContainer FlowHeaderStyle(IContainer container) => HeaderStyle(container);

        /// <summary>
        /// Carries the flows for one report; the three delegate fields cache lambdas built on first
        /// use, so later calls reuse the same delegate instances.
        /// </summary>
        private sealed class FlowsReportDocument
        {
            /// <summary>
            /// Enumerated more than once: three times for the header count and once more for the
            /// table query.
            /// </summary>
            public IEnumerable<InventoryFlowEntry> flows;
            public Action<ColumnDescriptor> headerRightColumn;
            public Action<TableDescriptor> flowTable;
            public Action<PageDescriptor> pageComposer;

            internal void Compose(IDocumentContainer container)
            {
                // The ??= pattern creates the ComposePage delegate only once per document
                // instance.
                QuestPDF.Fluent.PageExtensions.Page(container, this.pageComposer ?? (this.pageComposer = new Action<PageDescriptor>(this.ComposePage)));
            }

            internal void ComposePage(PageDescriptor page)
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(1f, Unit.Centimetre);
                page.PageColor(QuestPDF.Helpers.Colors.White);
                // Sets 10 pt Arial as the base text style; cells that set their own size, mostly 8
                // to 8.5 pt, override it.
                page.DefaultTextStyle(new Func<TextStyle, TextStyle>((QuestPDF.Infrastructure.TextStyle x) =>
                {
                    return QuestPDF.Fluent.TextStyleExtensions.FontFamily(QuestPDF.Fluent.TextStyleExtensions.FontSize(x, 10f), new string[]
                    {
                "Arial"
                    });
                }));
                // Read once per page composition and captured by the header closures below.
                BelviTec.Models.AppSettings settings = BelviTec.Helpers.SettingsService.Current;
                // The content column stacks three items in order: the header row, the divider line
                // and the table.
                QuestPDF.Fluent.ColumnExtensions.Column(QuestPDF.Fluent.PaddingExtensions.PaddingVertical(page.Content(), 10f, Unit.Point), new Action<ColumnDescriptor>(delegate (ColumnDescriptor col)
                {
                    QuestPDF.Fluent.RowExtensions.Row(col.Item(), new Action<RowDescriptor>(delegate (RowDescriptor row)
                    {
                        // Both halves of the header row use RelativeItem(3f), so the store block
                        // and the title block each take half the width.
                        QuestPDF.Fluent.RowExtensions.Row(row.RelativeItem(3f), new Action<RowDescriptor>(delegate (RowDescriptor storeRow)
                        {
                            // The logo is drawn only when a path is configured and the file exists
                            // on disk; otherwise the text column starts at the left edge.
                            if (!string.IsNullOrEmpty(settings.StoreLogoPath) && System.IO.File.Exists(settings.StoreLogoPath))
                            {
                                try
                                {
                                    // The logo sits in a 55 × 55 pt box with 12 pt of space before
                                    // the text, and FitArea scales it to fit that box. Any
                                    // exception thrown while adding it is discarded, so the header
                                    // is still laid out with the store text alone.
                                    QuestPDF.Fluent.ImageExtensions.Image(QuestPDF.Fluent.ConstrainedExtensions.Width(QuestPDF.Fluent.ConstrainedExtensions.Height(QuestPDF.Fluent.PaddingExtensions.PaddingRight(storeRow.AutoItem(), 12f, Unit.Point), 55f, Unit.Point), 55f, Unit.Point), settings.StoreLogoPath).FitArea();
                                }
                                catch
                                {
                                }
                            }
                            // RelativeItem(1f) is the only relative item in this row, so the text
                            // column takes whatever width the logo leaves.
                            QuestPDF.Fluent.ColumnExtensions.Column(storeRow.RelativeItem(1f), new Action<ColumnDescriptor>(delegate (ColumnDescriptor c)
                            {
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.ExtraBold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(c.Item(), settings.StoreName), 17f)), QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                QuestPDF.Fluent.ColumnExtensions.Column(QuestPDF.Fluent.PaddingExtensions.PaddingTop(c.Item(), 2f, Unit.Point), new Action<ColumnDescriptor>(delegate (ColumnDescriptor subCol)
                                {
                                    // Address, phone and NIF lines are each added only when
                                    // non-empty, so missing values leave no blank lines.
                                    if (!string.IsNullOrEmpty(settings.StoreAddress))
                                    {
                                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(subCol.Item(), settings.StoreAddress), 8.5f), QuestPDF.Helpers.Colors.Grey.Darken2);
                                    }
                                    if (!string.IsNullOrEmpty(settings.StorePhone))
                                    {
                                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(subCol.Item(), "Tél: " + settings.StorePhone), 8.5f), QuestPDF.Helpers.Colors.Grey.Darken2);
                                    }
                                    if (!string.IsNullOrEmpty(settings.StoreNif))
                                    {
                                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(subCol.Item(), "NIF: " + settings.StoreNif), 8.5f), QuestPDF.Helpers.Colors.Grey.Darken2);
                                    }
                                }));
                            }));
                        }));
                        QuestPDF.Infrastructure.IContainer rightContainer = QuestPDF.Fluent.AlignmentExtensions.AlignRight(row.RelativeItem(3f));
                        Action<ColumnDescriptor> rightColumn;
                        // The right-hand column delegate is built on the first pass and stored in
                        // headerRightColumn for reuse.
                        if ((rightColumn = this.headerRightColumn) == null)
                        {
                            rightColumn = (this.headerRightColumn = new Action<ColumnDescriptor>(delegate (ColumnDescriptor c)
                            {
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingHorizontal(QuestPDF.Fluent.PaddingExtensions.PaddingVertical(QuestPDF.Fluent.StyledBoxExtensions.Background(c.Item(), QuestPDF.Helpers.Colors.BlueGrey.Lighten5), 3f, Unit.Point), 8f, Unit.Point), "RAPPORT OFFICIEL DE STOCK"), 7.5f)), QuestPDF.Helpers.Colors.BlueGrey.Darken3);
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.ExtraBold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingTop(c.Item(), 4f, Unit.Point), "REGISTRE DES MOUVEMENTS"), 20f)), QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                // In the format string, "à" is copied as a literal, and the date
                                // and time come from DateTime.Now in local time.
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingTop(c.Item(), 2f, Unit.Point), $"Édité le {System.DateTime.Now:dd/MM/yyyy à HH:mm}"), 8f), QuestPDF.Helpers.Colors.Grey.Medium);
                                // Counts every entry in flows, zero-delta ones included, because
                                // the Delta filter applies only to the table. The plural suffix is
                                // added only above one: a count of 1 gives "1 mouvement
                                // répertorié", and a count of 3 gives "3 mouvements répertoriés".
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.SemiBold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(c.Item(), $"{System.Linq.Enumerable.Count<InventoryFlowEntry>(this.flows)} mouvement{((System.Linq.Enumerable.Count<InventoryFlowEntry>(this.flows) > 1) ? "s" : "")} répertorié{((System.Linq.Enumerable.Count<InventoryFlowEntry>(this.flows) > 1) ? "s" : "")}"), 8.5f)), QuestPDF.Helpers.Colors.BlueGrey.Darken2);
                            }));
                        }
                        QuestPDF.Fluent.ColumnExtensions.Column(rightContainer, rightColumn);
                    }));
                    // The 1.5 pt rule has 10 pt of space above it and 12 pt below it, separating
                    // the header from the table.
                    QuestPDF.Fluent.LineExtensions.LineHorizontal(QuestPDF.Fluent.PaddingExtensions.PaddingBottom(QuestPDF.Fluent.PaddingExtensions.PaddingTop(col.Item(), 10f, Unit.Point), 12f, Unit.Point), 1.5f, Unit.Point).LineColor(QuestPDF.Helpers.Colors.BlueGrey.Lighten3);
                    IContainer tableContainer = col.Item();
                    Action<TableDescriptor> tableBuilder;
                    if ((tableBuilder = this.flowTable) == null)
                    {
                        tableBuilder = (this.flowTable = new Action<TableDescriptor>(delegate (TableDescriptor table)
                        {
                            // A4 is about 595 pt wide, and the 1 cm margins take about 57 pt,
                            // leaving about 538 pt. The fixed columns use 120 + 120 + 90 = 330 pt,
                            // so the article column gets about 208 pt.
                            table.ColumnsDefinition(new Action<TableColumnsDefinitionDescriptor>(delegate (TableColumnsDefinitionDescriptor columns)
                            {
                                columns.ConstantColumn(120f, Unit.Point);
                                columns.RelativeColumn(1f);
                                columns.ConstantColumn(120f, Unit.Point);
                                columns.ConstantColumn(90f, Unit.Point);
                            }));
                            // Header cells fill the columns left to right, so their order must
                            // match the column definitions above.
                            table.Header(new Action<TableCellDescriptor>(delegate (TableCellDescriptor header)
                            {
                                QuestPDF.Elements.Table.ITableCellContainer dateCell = header.Cell();
                                QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.ElementExtensions.Element(dateCell, FlowHeaderStyle), "DATE & HEURE");
                                QuestPDF.Elements.Table.ITableCellContainer articleCell = header.Cell();
                                QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.ElementExtensions.Element(articleCell, FlowHeaderStyle), "ARTICLE (UGS)");
                                QuestPDF.Elements.Table.ITableCellContainer typeCell = header.Cell();
                                QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.ElementExtensions.Element(typeCell, FlowHeaderStyle), "TYPE D'OPÉRATION");
                                QuestPDF.Elements.Table.ITableCellContainer variationCell = header.Cell();
                                QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignRight(QuestPDF.Fluent.ElementExtensions.Element(variationCell, FlowHeaderStyle)), "VARIATION");
                            }));
                            // The article list is fetched each time the table is built; a null
                            // result falls back to an empty dictionary on the next line.
                            IReadOnlyList<BelviTec.Views.ArticleItem> articles = InventoryRepository.Instance.GetArticles();
                            // ToDictionary throws if two articles share the same Ugs value or if a
                            // Ugs value is null.
                            Dictionary<string, string> titles = articles?.ToDictionary(x => x.Ugs, x => x.Title) ?? new Dictionary<string, string>();
                            int rowIndex = 0;
                            // Zero deltas are removed before sorting. OrderByDescending is stable,
                            // so flows with the same timestamp keep their input order.
                            IOrderedEnumerable<InventoryFlowEntry> flows_ordered = this.flows
                                .Where((InventoryFlowEntry x) => x.Delta != 0)
                                .OrderByDescending((InventoryFlowEntry x) => x.CreatedAtUtc);
                            foreach (InventoryFlowEntry flow in flows_ordered)
                            {
                                // A new style object per row holds that row's background, so all
                                // four of its cells share one color.
                                ReportService.FlowCellStyle cellStyle = new ReportService.FlowCellStyle();
                                rowIndex++;
                                // rowIndex is incremented before this test, so the first row (1)
                                // is white, the second (2) is Grey.Lighten5, and the pattern
                                // alternates from there.
                                cellStyle.flowBg = ((rowIndex % 2 == 0) ? QuestPDF.Helpers.Colors.Grey.Lighten5 : QuestPDF.Helpers.Colors.White);
                                string articleLabel;
                                // A known UGS becomes "Title (UGS)". An unknown UGS is shown on
                                // its own, and a null UGS is shown as "-".
                                if (flow.ArticleUgs != null && titles.TryGetValue(flow.ArticleUgs, out var title))
                                {
                                    articleLabel = title + " (" + flow.ArticleUgs + ")";
                                }
                                else
                                {
                                    articleLabel = flow.ArticleUgs ?? "-";
                                }
                                // Cells are added in date, article, type, variation order; the
                                // table places them left to right and wraps to a new row after the
                                // fourth.
                                QuestPDF.Infrastructure.IContainer dateContainer = QuestPDF.Fluent.ElementExtensions.Element(table.Cell(), new Func<IContainer, IContainer>(cellStyle.Apply));
                                Color deltaColor;
                                string deltaText;
                                // CreatedAtUtc is converted to the machine's local time zone
                                // before it is formatted as dd/MM/yy HH:mm.
                                DateTime localDate = flow.CreatedAtUtc.ToLocalTime();
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(dateContainer, localDate.ToString("dd/MM/yy HH:mm")), 8f);
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.SemiBold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.ElementExtensions.Element(table.Cell(), new Func<IContainer, IContainer>(cellStyle.Apply)), articleLabel), 8f)), QuestPDF.Helpers.Colors.BlueGrey.Darken4);
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.ElementExtensions.Element(table.Cell(), new Func<IContainer, IContainer>(cellStyle.Apply)), flow.Type), 8f);
                                // Zero deltas were filtered out, so the >= 0 branch only sees
                                // positive values. A delta of 5 prints a green "+5"; a delta of -3
                                // prints a red "-3", with the sign coming from ToString.
                                deltaColor = ((flow.Delta >= 0) ? QuestPDF.Helpers.Colors.Green.Darken2 : QuestPDF.Helpers.Colors.Red.Medium);
                                deltaText = ((flow.Delta >= 0) ? "+" : "") + flow.Delta.ToString();
                                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.Bold<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignRight(QuestPDF.Fluent.ElementExtensions.Element(table.Cell(), new Func<IContainer, IContainer>(cellStyle.Apply))), deltaText), deltaColor)), 8.5f);
                            }
                        }));
                    }
                    // Runs the cached table builder, so the repository lookup and the row loop
                    // execute here, once per composition.
                    QuestPDF.Fluent.TableExtensions.Table(tableContainer, tableBuilder);
                }));
                // The footer has a 0.5 pt light top border and 5 pt of space above its text, and
                // it is split into three equal parts.
                QuestPDF.Fluent.RowExtensions.Row(QuestPDF.Fluent.PaddingExtensions.PaddingTop(QuestPDF.Fluent.StyledBoxExtensions.BorderColor(QuestPDF.Fluent.StyledBoxExtensions.BorderTop(page.Footer(), 0.5f, Unit.Point), QuestPDF.Helpers.Colors.Grey.Lighten3), 5f, Unit.Point), new Action<RowDescriptor>(delegate (RowDescriptor row)
                {
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(row.RelativeItem(1f), "BelviTec ERP · Gestion Commerciale & Points de Vente"), 7.5f), QuestPDF.Helpers.Colors.Grey.Medium);
                    // CurrentPageNumber and TotalPages are filled in by QuestPDF during rendering,
                    // giving text such as "Page 2 sur 5".
                    QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignCenter(row.RelativeItem(1f)), new Action<TextDescriptor>(delegate (TextDescriptor x)
                    {
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(x.Span("Page "), QuestPDF.Helpers.Colors.Grey.Darken1);
                        x.CurrentPageNumber();
                        QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(x.Span(" sur "), QuestPDF.Helpers.Colors.Grey.Darken1);
                        x.TotalPages();
                    }));
                    QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<TextSpanDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<TextSpanDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignRight(row.RelativeItem(1f)), "Document certifié conforme"), 7.5f), QuestPDF.Helpers.Colors.Grey.Medium);
                }));
            }
        }
        private sealed class FlowCellStyle
        {
            /// <summary>
            /// Background color for one row, set by the table loop before any of that row's cells
            /// are styled.
            /// </summary>
            public Color flowBg;

            /// <summary>
            /// Background is applied first, so the color fills the 4 pt vertical and 6 pt
            /// horizontal padding. The 0.5 pt bottom border then draws the line between rows.
            /// </summary>
            internal IContainer Apply(IContainer container)
            {
                return QuestPDF.Fluent.StyledBoxExtensions.BorderColor(QuestPDF.Fluent.StyledBoxExtensions.BorderBottom(QuestPDF.Fluent.PaddingExtensions.PaddingHorizontal(QuestPDF.Fluent.PaddingExtensions.PaddingVertical(QuestPDF.Fluent.StyledBoxExtensions.Background(container, this.flowBg), 4f, Unit.Point), 6f, Unit.Point), 0.5f, Unit.Point), QuestPDF.Helpers.Colors.Grey.Lighten3);
            }
        }
    }
}
