/*
 * Fills a dashboard page with stock and sales figures from the repositories and draws a
 * bar-and-line sales chart on a canvas. LoadData is the single refresh path: it sets the metric
 * cards, the low-stock, category and recent-flow lists, and then calls LoadChart for the
 * remembered period. LoadChart fetches the chart slots into _chartData, and DrawSalesChart
 * rebuilds every canvas child from that list, including when the canvas is resized. Repository
 * events queue a fresh LoadData on the dispatcher, and the subscriptions are removed when the
 * control unloads.
 */
namespace BelviTec.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BelviTec;
using BelviTec.Helpers;
using BelviTec.Models;

public partial class DashboardPage : UserControl
{
    // ── Chart margins ─────────────────────────────────────────────────────
    private const double MarginLeft   = 42.0;
    /// <summary>
    /// The margins reserve room outside the plot: the left one holds count labels 38 wide at x 0,
    /// the right one holds revenue labels 48 wide starting 6 past the plot, and the bottom one
    /// holds x-axis labels starting 6 below the baseline.
    /// </summary>
    private const double MarginRight  = 56.0;
    private const double MarginTop    = 12.0;
    private const double MarginBottom = 28.0;

    // Category gradient colours
    private static readonly string[] CatColors =
    {
        "#10B981", "#3B82F6", "#F97316", "#8B5CF6", "#EF4444", "#EC4899"
    };

    /// <summary>
    /// Kept across refreshes so LoadData redraws the chart for the same period; only Period_Click
    /// changes it.
    /// </summary>
    private string _activePeriod = "Mois";
    /// <summary>
    /// Holds the last fetched slots so a resize can redraw without querying the repository again.
    /// </summary>
    private List<ChartSlot>   _chartData    = new();
    private List<CategoryStatVm> _categoryData = new();

    /// <summary>Raised when the user asks to jump to the inventory.</summary>
    public event EventHandler? NavigateToInventoryRequested;

    /// <summary>
    /// SaleCancelled shares the OnSaleRecorded handler, so a cancellation triggers the same full
    /// reload as a new sale.
    /// </summary>
    public DashboardPage()
    {
        InitializeComponent();
        SalesRepository.Instance.SaleRecorded  += OnSaleRecorded;
        SalesRepository.Instance.SaleCancelled += OnSaleRecorded;
        InventoryRepository.InventoryChanged   += OnInventoryChanged;
        // InventoryChanged is reached through the type, so it is a static event, and its handler
        // would keep this page reachable if it were not removed on unload.
        Unloaded += UserControl_Unloaded;

        // Set session user data directly
        if (MainWindow.CurrentUser != null)
        {
            // The header fields are only set when a user is signed in; otherwise they keep their
            // markup values.
            HeaderUserName.Text = MainWindow.CurrentUser.FullName;
            HeaderUserRole.Text = MainWindow.CurrentUser.Role;

            // Generate avatar initials
            string initials = "SA";
            // Splitting on spaces with empty entries removed ignores repeated spaces, so "ab  cd"
            // gives "AC", "xyz" gives "XY" and "x" gives "X". A name of only spaces leaves no
            // parts, and the default stays.
            var parts = MainWindow.CurrentUser.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                initials = $"{parts[0][0]}{parts[1][0]}".ToUpper();
            }
            else if (parts.Length == 1 && parts[0].Length >= 2)
            {
                initials = parts[0].Substring(0, 2).ToUpper();
            }
            else if (parts.Length == 1)
            {
                initials = parts[0].Substring(0, 1).ToUpper();
            }
            HeaderUserAvatarText.Text = initials;
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        SalesRepository.Instance.SaleRecorded  -= OnSaleRecorded;
        SalesRepository.Instance.SaleCancelled -= OnSaleRecorded;
        InventoryRepository.InventoryChanged   -= OnInventoryChanged;
    }

    /// <summary>
    /// BeginInvoke queues LoadData on the UI thread and returns without waiting, so the handler
    /// works whichever thread raises the event.
    /// </summary>
    private void OnSaleRecorded(object? sender, SaleReceipt e) =>
        Dispatcher.BeginInvoke(() => LoadData());

    private void OnInventoryChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => LoadData());

    /// <summary>
    /// Loaded gives the first fill; LoadData is also public so the host can refresh on demand.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e) => LoadData();

    // ── Full data refresh ─────────────────────────────────────────────────
    public void LoadData()
    {
        var repo = InventoryRepository.Instance;
        var dm   = repo.GetDashboardMetrics();

        var s = SettingsService.Current;
        TxtStockValue.Text = s.CurrencySymbolAfter
            ? $"{dm.TotalStockValue:N0} {s.CurrencySymbol}"
            : $"{s.CurrencySymbol} {dm.TotalStockValue:N0}";
        // LoadChart runs at the end of LoadData and overwrites this text with the revenue of the
        // active period, so the card settles on the period total.
        TxtSalesValue.Text = s.CurrencySymbolAfter
            ? $"{dm.TotalSalesRevenue:N0} {s.CurrencySymbol}"
            : $"{s.CurrencySymbol} {dm.TotalSalesRevenue:N0}";
        TxtArticlesCount.Text  = $"{dm.TotalArticlesCount:N0}";
        TxtAlertsCount.Text    = $"{dm.LowStockAlertsCount}";
        // ──Header Status Summary Banner ──
        TxtHeaderStatusSummary.Text = $"ÉTAT DU JOUR : {dm.LowStockAlertsCount} alerte{(dm.LowStockAlertsCount > 1 ? "s" : "")} stock · {dm.TotalPhysicalItems:N0} unités";

        // ── Low-stock alerts ──────────────────────────────────────────
        var lowStock = repo.GetLowStockArticles().Take(8).ToList();
        // At most 8 rows are listed, while the badge below shows the full alert count, which can
        // be larger.
        ListLowStock.ItemsSource = lowStock;
        EmptyLowStockText.Visibility = lowStock.Any() ? Visibility.Collapsed : Visibility.Visible;
        TxtAlertsCountBadge.Text     = $"{dm.LowStockAlertsCount}";

        // ── Category breakdown ────────────────────────────────────────
        var cats = repo.GetCategoryStockStats().Take(6).ToList();
        // Colours are picked by row index modulo the palette size; with 6 rows and 6 colours each
        // row gets its own colour.
        _categoryData = cats.Select((c, i) => new CategoryStatVm
        {
            CategoryName = c.CategoryName,
            TotalValue   = c.TotalValue,
            Percentage   = c.Percentage,
            BarColor     = CatColors[i % CatColors.Length],
        }).ToList();
        ListCategoryStats.ItemsSource = _categoryData;
        EmptyCategoriesText.Visibility = _categoryData.Any() ? Visibility.Collapsed : Visibility.Visible;

        // Global recent transactions
        var flows = repo.GetGlobalRecentFlows().Take(10).ToList();
        ListGlobalFlows.ItemsSource = flows;
        EmptyFlowsText.Visibility    = flows.Any() ? Visibility.Collapsed : Visibility.Visible;

        // ── Chart + sales — driven by _activePeriod ───────────────────
        LoadChart(_activePeriod);
    }

    // ── Chart: reload for a given period ─────────────────────────────────
    private void LoadChart(string period)
    {
        // ToList materialises the slots once, because Any, Sum and Max each enumerate them again
        // below.
        _chartData = InventoryRepository.Instance.GetChartData(period).ToList();

        // When every slot has zero sales and zero revenue, the canvas is collapsed and nothing is
        // redrawn, so older shapes stay in it, hidden.
        bool hasData = _chartData.Any(s => s.TransactionCount > 0 || s.Revenue > 0);

        // Show/hide empty state vs canvas
        TxtChartEmpty.Visibility    = hasData ? Visibility.Collapsed : Visibility.Visible;
        SalesChartCanvas.Visibility = hasData ? Visibility.Visible   : Visibility.Collapsed;

        // Subtitle label
        TxtChartSubtitle.Text = period switch
        {
            "Jour"      => "Aujourd'hui (par heure)",
            "Semaine"   => "7 derniers jours",
            "Mois"      => "Ce mois-ci",
            "Trimestre" => "3 derniers mois",
            "Semestre"  => "6 derniers mois",
            "Année"     => "Cette année",
            _           => period,
        };

        // Update "Total vente" card header label + period total
        TxtSalesTitle.Text = "Total vente (" + period.ToLower() + ")";

        var s = SettingsService.Current;
        double periodRevenue = _chartData.Sum(st => st.Revenue);
        TxtSalesValue.Text = s.CurrencySymbolAfter
            ? $"{periodRevenue:N0} {s.CurrencySymbol}"
            : $"{s.CurrencySymbol} {periodRevenue:N0}";

        // Highlight the active period button
        ResetPeriodButtons();
        // An unknown period highlights the month button, though the chart data was still requested
        // with the unknown tag.
        var activeBtn = period switch
        {
            "Jour"     => BtnPeriodJour,
            "Semaine"  => BtnPeriodSemaine,
            "Mois"     => BtnPeriodMois,
            "Trimestre"=> BtnPeriodTrimes,
            "Semestre" => BtnPeriodSemestre,
            "Année"    => BtnPeriodAnnee,
            _          => BtnPeriodMois,
        };
        // FindResource throws if the style key cannot be found in the resource lookup.
        activeBtn.Style = (Style)FindResource("PeriodBtnActive");

        // On the first load the canvas may not have a size yet; DrawSalesChart then returns early
        // and the SizeChanged handler draws once layout gives it one.
        if (hasData) DrawSalesChart();
    }

    // ── SizeChanged ───────────────────────────────────────────────────────
    private void SalesChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // This checks only that slots exist; a collapsed canvas has zero actual size, so the draw
        // clears it and returns.
        if (_chartData.Any()) DrawSalesChart();
    }

    // ── Combined Bar + Line chart ─────────────────────────────────────────
    private void DrawSalesChart()
    {
        // Every draw starts from an empty canvas, so an early return below leaves it blank.
        SalesChartCanvas.Children.Clear();

        var sett = SettingsService.Current;
        double cW = SalesChartCanvas.ActualWidth;
        double cH = SalesChartCanvas.ActualHeight;
        if (cW < 50 || cH < 50 || !_chartData.Any()) return;

        double chartW = cW - MarginLeft - MarginRight;
        double chartH = cH - MarginTop  - MarginBottom;
        if (chartW < 20 || chartH < 20) return;

        int    count     = _chartData.Count;
        // Each slot gets an equal share of the plot width: a 600 wide canvas gives 600 − 42 − 56 =
        // 502, and 12 slots make each slot about 41.8 wide.
        double slotW     = chartW / count;
        // Both maxima are at least 1, which keeps the divisions below finite when every count or
        // revenue is zero.
        double maxBarVal = Math.Max(_chartData.Max(x => (double)x.TransactionCount), 1);
        double maxLineVal= Math.Max(_chartData.Max(x => x.Revenue),              1);

        // Horizontal grid lines + Y-axis labels
        for (int gi = 0; gi <= 4; gi++)
        {
            // Five grid lines run from the top (fraction 1) to the baseline (fraction 0); only the
            // top one is solid. With a maximum count of 10, Math.Round's default rounding to even
            // gives left labels 10, 8, 5, 2, 0.
            double frac = 1.0 - gi / 4.0;
            double y    = MarginTop + gi * (chartH / 4.0);

            // Grid line
            var gl = new Line
            {
                X1 = MarginLeft, X2 = MarginLeft + chartW,
                Y1 = y,          Y2 = y,
                StrokeThickness  = 0.8,
                Stroke           = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
                StrokeDashArray  = gi > 0 ? new DoubleCollection { 4, 3 } : null,
            };
            SalesChartCanvas.Children.Add(gl);

            // Left axis: count
            int    leftVal = (int)Math.Round(frac * maxBarVal);
            AddCanvasLabel($"{leftVal}", 0, y - 7, 38, TextAlignment.Right,
                           "#10B981", 9.5);

            // Right axis: revenue
            double rightVal = frac * maxLineVal;
            // Revenue labels are shortened with one optional decimal: a maximum of 2,500,000 gives
            // 2.5M, 1.9M (for 1,875,000), 625k (three-quarters down) and 0 at the baseline.
            string rightLbl = rightVal >= 1_000_000
                              ? $"{rightVal / 1_000_000:0.#}M"
                              : rightVal >= 1_000
                                ? $"{rightVal / 1_000:0.#}k"
                                : $"{rightVal:0}";
            AddCanvasLabel(rightLbl, MarginLeft + chartW + 6, y - 7, 48, TextAlignment.Left,
                           "#3B82F6", 9.5);
        }

        // ── Bars ──────────────────────────────────────────────────────────
        double sideGap = Math.Max(2, slotW * 0.14);
        // The bar is the slot width minus a 14 % gap on each side, at least 4 px and at most
        // MarginBottom (28). With slotW 40: sideGap 5.6, bar 28.8, limited to 28.
        double actualBarW = Math.Max(4, Math.Min(MarginBottom, slotW - 2 * sideGap));
        var   lineCenters = new List<Point>();

        // X-axis label stride
        int stride = count <= 12 ? 1 : (count <= 24 ? 4 : 6);

        double barBottom = MarginTop + chartH;

        for (int i = 0; i < count; i++)
        {
            var    slot    = _chartData[i];
            double centerX = MarginLeft + i * slotW + slotW / 2.0;
            // Bar height scales the sales count to the plot height; a zero count draws no bar, and
            // any non-zero count is raised to at least 3 so it stays visible.
            double valH    = (slot.TransactionCount / maxBarVal) * chartH;

            if (valH > 0)
            {
                var bar = new Border
                {
                    Width       = actualBarW,
                    Height      = Math.Max(3, valH),
                    Background  = new LinearGradientBrush
                    {
                        StartPoint = new Point(0.5, 0),
                        EndPoint   = new Point(0.5, 1),
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop(Color.FromRgb(0x34, 0xD3, 0x99), 0.0),
                            new GradientStop(Color.FromRgb(0x10, 0xB9, 0x81), 1.0),
                        }
                    },
                    CornerRadius = new CornerRadius(4, 4, 0, 0),
                    Opacity      = 0.88,
                    ToolTip      = sett.CurrencySymbolAfter
                                    ? $"{slot.Label}\n• Ventes : {slot.TransactionCount}\n• Chiffre d'affaires : {slot.Revenue:N0} {sett.CurrencySymbol}"
                                    : $"{slot.Label}\n• Ventes : {slot.TransactionCount}\n• Chiffre d'affaires : {sett.CurrencySymbol} {slot.Revenue:N0}",
                };
                SalesChartCanvas.Children.Add(bar);
                Canvas.SetLeft(bar, centerX - actualBarW / 2.0);
                // The top offset repeats the same minimum of 3 so the bar always sits on the
                // baseline.
                Canvas.SetTop (bar, barBottom - Math.Max(3, valH));
            }

            // Revenue is scaled against its own maximum, so the line follows the right axis while
            // the bars follow the left axis; zero revenue puts the point on the baseline.
            double lineY = barBottom - (slot.Revenue / maxLineVal) * chartH;
            lineCenters.Add(new Point(centerX, lineY));

            // X-axis label
            if (i % stride == 0 || i == count - 1)
            {
                // The label box is a whole slot wide and centred text keeps it under its bar.
                AddCanvasLabel(slot.Label,
                               centerX - slotW / 2.0, barBottom + 6,
                               slotW, TextAlignment.Center, "#64748B", 9.5);
            }
        }

        // ── Revenue line + area ───────────────────────────────────────────
        if (lineCenters.Count >= 2)
        {
            // Area fill
            var areaFig = new PathFigure { StartPoint = new Point(lineCenters[0].X, barBottom) };
            // The area climbs from the baseline under the first point, follows the curve, drops to
            // the baseline under the last point, and IsClosed shuts it along the baseline.
            areaFig.Segments.Add(new LineSegment(lineCenters[0], isStroked: true));
            for (int li = 0; li < lineCenters.Count - 1; li++)
            {
                var cp1 = lineCenters[li];
                var cp2 = lineCenters[li + 1];
                // Both control points share the Y of their own end and sit half the gap inward, so
                // the curve stays flat at each point and never goes beyond the two points'
                // heights. Points at x 60 and 100 put both controls at x 80.
                double tension = (cp2.X - cp1.X) / 2.0;
                areaFig.Segments.Add(new BezierSegment(
                    new Point(cp1.X + tension, cp1.Y),
                    new Point(cp2.X - tension, cp2.Y),
                    cp2, isStroked: true));
            }
            areaFig.Segments.Add(new LineSegment(
                new Point(lineCenters.Last().X, barBottom), isStroked: true));
            areaFig.IsClosed = true;

            var areaG = new PathGeometry();
            areaG.Figures.Add(areaFig);
            var areaGrad = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint   = new Point(0.5, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(50, 0x3B, 0x82, 0xF6), 0.0),
                    new GradientStop(Color.FromArgb( 5, 0x3B, 0x82, 0xF6), 1.0),
                }
            };
            var areaPath = new System.Windows.Shapes.Path { Data = areaG, Fill = areaGrad };
            // Children are drawn in the order added, so the area goes first and sits behind the
            // line and dots.
            SalesChartCanvas.Children.Add(areaPath);

            // Line
            var lineFig = new PathFigure { StartPoint = lineCenters[0] };
            for (int li = 0; li < lineCenters.Count - 1; li++)
            {
                var cp1 = lineCenters[li];
                var cp2 = lineCenters[li + 1];
                double tension = (cp2.X - cp1.X) / 2.0;
                lineFig.Segments.Add(new BezierSegment(
                    new Point(cp1.X + tension, cp1.Y),
                    new Point(cp2.X - tension, cp2.Y),
                    cp2, isStroked: true));
            }
            var lineG = new PathGeometry();
            lineG.Figures.Add(lineFig);
            var linePath = new System.Windows.Shapes.Path
            {
                Data              = lineG,
                Stroke            = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
                StrokeThickness   = 3.2,
                StrokeLineJoin    = PenLineJoin.Round,
                StrokeStartLineCap= PenLineCap.Round,
                StrokeEndLineCap  = PenLineCap.Round,
            };
            SalesChartCanvas.Children.Add(linePath);

            // Dots at each data point
            foreach (var pt in lineCenters)
            {
                var dot = new Ellipse
                {
                    Width  = 7, Height = 7,
                    Fill   = System.Windows.Media.Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
                    StrokeThickness = 2.2,
                };
                // Offsetting by half the 7-wide dot centres it on the data point; dots are added
                // last so they sit on top.
                Canvas.SetLeft(dot, pt.X - 3.5);
                Canvas.SetTop (dot, pt.Y - 3.5);
                SalesChartCanvas.Children.Add(dot);
            }
        }
    }

    // ── Helper: positioned text label on canvas ───────────────────────────
    private void AddCanvasLabel(string text, double x, double y, double width,
                                TextAlignment align, string hex, double fontSize)
    {
        // A new converter parses the colour string on every call; the result is cast to Brush.
        var tb = new TextBlock
        {
            Text       = text,
            FontSize   = fontSize,
            Foreground = (Brush)new BrushConverter().ConvertFromString(hex)!,
            Width      = width,
            TextAlignment = align,
            FontWeight = FontWeights.SemiBold,
        };
        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        SalesChartCanvas.Children.Add(tb);
    }

    // Period button click
    private void Period_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string period key; this reloads only the chart, not the other
        // dashboard sections.
        if (sender is Button btn && btn.Tag is string period)
        {
            _activePeriod = period;
            LoadChart(period);
        }
    }

    // Reset all period buttons to plain style
    private void ResetPeriodButtons()
    {
        // All six buttons are reset first so that LoadChart can then mark exactly one as active.
        var plainStyle = (Style)FindResource("PeriodBtn");
        BtnPeriodJour.Style     =
        BtnPeriodSemaine.Style  =
        BtnPeriodMois.Style     =
        BtnPeriodTrimes.Style   =
        BtnPeriodSemestre.Style =
        BtnPeriodAnnee.Style    = plainStyle;
    }

    // Stock shortcut
    private void BtnGoToInventory_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no handler is attached.
        NavigateToInventoryRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── View model for category rows ──────────────────────────────────────
    public class CategoryStatVm
    {
        /// <summary>
        /// Bound by the category rows; LoadData always sets BarColor, so the default is only used
        /// by other creators.
        /// </summary>
        public string  CategoryName { get; set; } = string.Empty;
        public decimal TotalValue   { get; set; }
        public double  Percentage   { get; set; }
        public string  BarColor     { get; set; } = "#10B981";
    }
}
