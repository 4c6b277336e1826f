/*
 * Declares the stored records and the data shapes that move between the stock code and the pages.
 * InventoryArticle, InventoryFlowEntry, InventoryCategory, InventoryUnit and ActivityLog carry
 * sqlite-net attributes, so each class maps to a table keyed by the marked property. The input
 * classes carry an article's editable values into a create or an update. The two result classes
 * can only be built through Ok or Fail, so Success is true exactly when an article is attached.
 * The Views import is needed because both result classes hold an ArticleItem.
 */
using System;
using SQLite;
using BelviTec.Views;

namespace BelviTec
{
    /// <summary>
    /// Article du stock (table InventoryArticle). Supprimé = IsDeleted, gardé pour la synchro.
    /// </summary>
    public class InventoryArticle
    {
        /// <summary>
        /// The key is text with an empty default; nothing in this class generates one.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// A plain [Indexed] makes a non-unique index, so the table itself does not stop two
        /// articles from sharing an Ugs.
        /// </summary>
        [Indexed]
        public string Ugs { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public int Quantity { get; set; }
        public int LastRestockQuantity { get; set; }
        public string ImagePath { get; set; } = string.Empty;
        public double PromoDiscountPercentage { get; set; }
        public DateTime? PromoStartUtc { get; set; }
        public DateTime? PromoExpiryUtc { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
    }

    /// <summary>
    /// Mouvement de stock d'un article (table InventoryFlowEntry).
    /// </summary>
    public class InventoryFlowEntry
    {
        [PrimaryKey]
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// A movement refers to its article by Ugs, not by Id.
        /// </summary>
        [Indexed]
        public string ArticleUgs { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public int Delta { get; set; }
        public int QuantityAfter { get; set; }
        public string Description { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// The name itself is the key, so each category is stored once; SQLite compares text keys
    /// case-sensitively by default, so "Food" and "food" are two rows.
    /// </summary>
    public class InventoryCategory
    {
        [PrimaryKey]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Same keying as InventoryCategory: one row per distinct unit name.
    /// </summary>
    public class InventoryUnit
    {
        [PrimaryKey]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Journal des actions des utilisateurs (table ActivityLog).
    /// </summary>
    public class ActivityLog
    {
        /// <summary>
        /// SQLite assigns the Id on insert, so it stays 0 on a new object until then.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Defaults to local time at construction, unlike the *Utc fields of the other tables.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string UserName { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    public class ArticleMetrics
    {
        public int SoldQuantity { get; set; }
        public decimal TotalSalesValue { get; set; }
        public decimal StockValue { get; set; }
        public decimal CurrentRevenueValue { get; set; }
    }

    public class NewArticleInput
    {
        /// <summary>
        /// Optional here, unlike the required text key of InventoryArticle.
        /// </summary>
        public string? Id { get; set; }
        public string Ugs { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public int Quantity { get; set; }
        public string? ImagePath { get; set; }
        public double PromoDiscountPercentage { get; set; }
        public DateTime? PromoStartUtc { get; set; }
        public DateTime? PromoExpiryUtc { get; set; }
    }

    public class UpdateArticleInput
    {
        public string Ugs { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        /// <summary>
        /// Nullable, unlike the plain int in NewArticleInput, so an update can leave the quantity
        /// unset.
        /// </summary>
        public int? Quantity { get; set; }
        public string? ImagePath { get; set; }
        public double PromoDiscountPercentage { get; set; }
        public DateTime? PromoStartUtc { get; set; }
        public DateTime? PromoExpiryUtc { get; set; }
        public DateTime? IncomingUpdatedAtUtc { get; set; }
    }

    public class ArticleSaveResult
    {
        /// <summary>
        /// The private setters mean a result is only made by Ok or Fail: Ok sets Success and the
        /// article, and Fail leaves Success false and the article null.
        /// </summary>
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; } = string.Empty;
        public ArticleItem? CreatedArticle { get; private set; }

        public static ArticleSaveResult Ok(ArticleItem article) => new() { Success = true, CreatedArticle = article };
        public static ArticleSaveResult Fail(string message) => new() { ErrorMessage = message };
    }

    public class QuantityAdjustResult
    {
        /// <summary>
        /// Built the same way as ArticleSaveResult: Ok carries the adjusted article, and Fail
        /// carries only the message.
        /// </summary>
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; } = string.Empty;
        public ArticleItem? Article { get; private set; }

        public static QuantityAdjustResult Ok(ArticleItem article) => new() { Success = true, Article = article };
        public static QuantityAdjustResult Fail(string message) => new() { ErrorMessage = message };
    }

    public enum NotificationType
    {
        Info,
        Success,
        Warning,
        Error,
        Question
    }
}

namespace BelviTec.Models
{
    /// <summary>
    /// Stock réel compté par le téléphone (POST de l'inventaire mobile).
    /// </summary>
    public class InventorySyncItem
    {
        public string Ugs { get; set; } = string.Empty;
        public int RealStock { get; set; }
    }

    public class LowStockItem
    {
        public string Ugs { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public string Unit { get; set; } = string.Empty;
    }

    public class GlobalFlowItem
    {
        public string Icon { get; set; } = string.Empty;
        public string IconColor { get; set; } = string.Empty;
        public string ArticleName { get; set; } = string.Empty;
        public string FlowType { get; set; } = string.Empty;
        /// <summary>
        /// Held as preformatted text, not a number, so it is shown as given.
        /// </summary>
        public string Delta { get; set; } = string.Empty;
        public string DateLabel { get; set; } = string.Empty;
    }
}

namespace BelviTec.Licensing
{
    /// <summary>
    /// Unactivated is the first member and so the value 0, which makes it the default of an unset
    /// LicenseStatus field.
    /// </summary>
    public enum LicenseStatus
    {
        Unactivated,
        Active,
        InGracePeriod,
        Expired,
        FraudDetected,
        RegressionAttempt,
        MissingOrInvalid
    }
}
