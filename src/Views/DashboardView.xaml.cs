/*
 * Holds display rows for the dashboard: activity entries, report preview lines, sales journal
 * receipts, flow journal lines and pagination buttons. Each class is plain data with preformatted
 * strings and brushes. Derived labels are getters that recompute on every read, so the currency
 * labels follow SettingsService.Current as it stands at that moment. None of the classes raises
 * change notifications, so a WPF binding only sees later edits if the item is bound again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using BelviTec.Models;
using BelviTec.Helpers;

namespace BelviTec.Views
{
    /// <summary>
    /// Only FullDateLabel is derived. TimeLabel, QuantityAfterLabel and DeltaLabel are stored
    /// strings, so whoever builds the item must keep them consistent with CreatedAt and
    /// QuantityAfter.
    /// </summary>
    public class ActivityUiItem
    {
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// The day comes before the month, and HH gives a 24-hour clock. The "/" is replaced by the
        /// current culture's date separator.
        /// </summary>
        public string FullDateLabel => CreatedAt.ToString("dd/MM/yyyy · HH:mm");

        public int QuantityAfter { get; set; }

        public string Icon { get; set; } = "";
        /// <summary>
        /// Initializers run per instance, so each item gets its own brush objects rather than
        /// sharing one.
        /// </summary>
        public Brush IconBg { get; set; } = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        public Brush IconColor { get; set; } = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        public string ArticleName { get; set; } = "";
        public string ArticleUgs { get; set; } = "";
        public string OperationType { get; set; } = "";
        public string OperationDescription { get; set; } = "";
        public Brush OperationBadgeBg { get; set; } = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        public Brush OperationBadgeFg { get; set; } = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        public string TimeLabel { get; set; } = "";
        public string QuantityAfterLabel { get; set; } = "";
        public string DeltaLabel { get; set; } = "";
        public Brush DeltaBrush { get; set; } = Brushes.Gray;
        public Brush DeltaBgBrush { get; set; } = new SolidColorBrush(Color.FromRgb(241, 245, 249));
    }

    public class ReportPreviewItem
    {
        public string Ugs { get; set; } = "";
        public string Title { get; set; } = "";
        public string Categories { get; set; } = "";
        public int Quantity { get; set; }
        public decimal SalePrice { get; set; }

        /// <summary>
        /// CurrencySymbolAfter picks which side the symbol goes on. N0 rounds to whole units and
        /// uses the culture's group separator, so 1500 shows as 1,500 followed by the symbol when
        /// the symbol goes after.
        /// </summary>
        public string SalePriceLabel =>
            SettingsService.Current.CurrencySymbolAfter
                ? $"{SalePrice:N0} {SettingsService.Current.CurrencySymbol}"
                : $"{SettingsService.Current.CurrencySymbol} {SalePrice:N0}";

        /// <summary>
        /// Quantity is promoted to decimal, so 3 × 2500 gives 7500 without int arithmetic.
        /// </summary>
        public decimal TotalValue =>
            Quantity * SalePrice;

        public string TotalValueLabel =>
            SettingsService.Current.CurrencySymbolAfter
                ? $"{TotalValue:N0} {SettingsService.Current.CurrencySymbol}"
                : $"{SettingsService.Current.CurrencySymbol} {TotalValue:N0}";
    }

    public class SalesJournalItem
    {
        public DateTime Date { get; set; }
        public string FullDateLabel => Date.ToString("dd/MM/yyyy · HH:mm");
        public string TimeLabel => Date.ToString("HH:mm");
        public string ReceiptNumber { get; set; } = "";
        public int ItemsCount { get; set; }
        /// <summary>
        /// The plural "s" is added only when the count exceeds 1, so both 0 and 1 read "article".
        /// </summary>
        public string ItemsCountLabel => $"{ItemsCount} article{(ItemsCount > 1 ? "s" : "")}";
        public string CreatedByUserName { get; set; } = "";
        public decimal Total { get; set; }
        public string TotalLabel => SettingsService.Current.CurrencySymbolAfter
            ? $"{Total:N0} {SettingsService.Current.CurrencySymbol}"
            : $"{SettingsService.Current.CurrencySymbol} {Total:N0}";
        public string PaymentMethod { get; set; } = "Espèces";
        public bool IsCancelled { get; set; }
        /// <summary>
        /// Nullable, and nothing in this class reads it.
        /// </summary>
        public SaleReceipt? OriginalReceipt { get; set; }

        public string OperationType => IsCancelled ? "ANNULÉE" : "VENTE";
        /// <summary>
        /// Cancellation takes precedence over the payment method. A blank or whitespace-only method
        /// falls back to the counter-sale wording.
        /// </summary>
        public string OperationDescription => IsCancelled ? "Vente annulée" : (string.IsNullOrWhiteSpace(PaymentMethod) ? "Vente au comptoir" : $"Vente · {PaymentMethod}");

        /// <summary>
        /// Each read allocates a fresh brush: red-tinted when cancelled, blue otherwise.
        /// </summary>
        public Brush IconBg => IsCancelled ? new SolidColorBrush(Color.FromRgb(254, 242, 242)) : new SolidColorBrush(Color.FromRgb(239, 246, 255));
        public Brush IconColor => IsCancelled ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(59, 130, 246));

        public Brush OperationBadgeBg => IsCancelled ? new SolidColorBrush(Color.FromRgb(254, 242, 242)) : new SolidColorBrush(Color.FromRgb(239, 246, 255));
        public Brush OperationBadgeFg => IsCancelled ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : new SolidColorBrush(Color.FromRgb(37, 99, 235));

        /// <summary>
        /// The total badge uses red when the receipt is cancelled and green otherwise; its border
        /// follows the same rule.
        /// </summary>
        public Brush TotalBadgeBg => IsCancelled ? new SolidColorBrush(Color.FromRgb(254, 242, 242)) : new SolidColorBrush(Color.FromRgb(236, 253, 245));
        public Brush TotalBadgeFg => IsCancelled ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : new SolidColorBrush(Color.FromRgb(5, 150, 105));
        public Brush TotalBorderBrush => IsCancelled ? new SolidColorBrush(Color.FromRgb(254, 202, 202)) : new SolidColorBrush(Color.FromRgb(167, 243, 208));
    }

    /// <summary>
    /// DateLabel and DeltaLabel arrive already formatted. DeltaBrush stays gray until the builder
    /// assigns a colour.
    /// </summary>
    public class FlowJournalItem
    {
        public string DateLabel { get; set; } = "";
        public string ArticleName { get; set; } = "";
        public string Type { get; set; } = "";
        public string DeltaLabel { get; set; } = "";
        public Brush DeltaBrush { get; set; } = Brushes.Gray;
    }

    /// <summary>
    /// The brushes are set independently of IsActive. Their defaults are a transparent background
    /// with grey text and a grey border.
    /// </summary>
    public class PaginationNum
    {
        public int Number { get; set; }
        public bool IsActive { get; set; }

        public Brush Background { get; set; } = Brushes.Transparent;
        public Brush Foreground { get; set; } = new SolidColorBrush(Color.FromRgb(111, 118, 126));
        public Brush BorderBrush { get; set; } = new SolidColorBrush(Color.FromRgb(239, 239, 239));
    }
}
