/*
 * Keeps inventory articles, categories, units and stock movements in a shared SQLite connection.
 * It also computes sales and stock figures for the dashboard, lists and charts. One lazily created
 * instance serves every caller, and database work runs inside a lock on the object shared with
 * DatabaseContext. Articles are found by trimmed UGS and are soft-deleted rather than removed.
 * Local edits write the article, add a flow entry and make sure category and unit rows exist, then
 * stamp LastUpdateTimestamp, mark both cloud sync services dirty and raise InventoryChanged.
 * Cloud-sync upserts and deletes follow last-writer-wins on timestamps and only refresh
 * LastUpdateTimestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BelviTec.Models;
using BelviTec.Sync;
using BelviTec.Helpers;
using BelviTec.Views;
using SQLite;
using System.IO;

namespace BelviTec
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to get an object, so every caller
    /// shares one LastUpdateTimestamp and one set of notifications.
    /// </summary>
    public sealed class InventoryRepository
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode builds the instance once, on the first
        /// read of Instance, even if several threads ask at the same moment.
        /// </summary>
        private static readonly Lazy<InventoryRepository> LazyInstance = new Lazy<InventoryRepository>(() => new InventoryRepository());
        /// <summary>
        /// This holds the same object reference as DatabaseContext.SyncLock. Each lock here
        /// therefore also excludes any other code that locks that object, which keeps shared use of
        /// the single connection one call at a time.
        /// </summary>
        private static readonly object _sync = BelviTec.DatabaseContext.SyncLock;

        /// <summary>
        /// Unix time in milliseconds, first set when the instance is built. MarkDataMutated,
        /// NotifyUiOnly, NotifyChanges and the two cloud-sync methods refresh it, so a reader can
        /// compare two values to tell whether inventory changed in between.
        /// </summary>
        public long LastUpdateTimestamp { get; private set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static InventoryRepository Instance => LazyInstance.Value;
        /// <summary>
        /// Static event raised by NotifyUiOnly and NotifyChanges with the instance as sender. Most
        /// callers raise it while still holding _sync. A handler that calls back into the
        /// repository on the same thread re-enters the lock, since Monitor locks are re-entrant.
        /// </summary>
        public static event EventHandler? InventoryChanged;

        private InventoryRepository()
        {
            EnsureDefaults();
        }

        /// <summary>
        /// Stock bas : quantité ≤ ⌈dernière quantité restockée × (seuil% / 100)⌉ (minimum 1 unité), hors stock nul géré à part.
        /// </summary>
        public static bool IsLowStock(int quantity, int lastRestockQuantity, int thresholdPercent)
        {
            // Stock at or below zero is not counted as low here. IsStockAlert reports that case
            // separately, so the two states stay apart.
            if (quantity <= 0)
                return false;

            // A zero or negative setting falls back to 10 percent.
            int pct = thresholdPercent > 0 ? thresholdPercent : 10;
            // When no restock has been recorded, the current quantity is the reference. Then only
            // very small stock qualifies: with 10 percent, a quantity of 1 gives a limit of max(1,
            // ceil(0.1)) = 1, which is low, while a quantity of 5 gives a limit of 1, which is
            // not.
            int reference = lastRestockQuantity > 0 ? lastRestockQuantity : quantity;
            // Worked example: last restock 45 at 10 percent gives 4.5, rounded up to 5, so
            // quantities 1 to 5 are low. The floor of 1 means a small restock still flags its last
            // unit: a restock of 3 gives ceil(0.3) = 1.
            int maxStockForAlert = Math.Max(1, (int)Math.Ceiling(reference * (pct / 100.0)));

            return quantity <= maxStockForAlert;
        }

        /// <summary>
        /// True when the article is out of stock or low. The dashboard count and the low-stock list
        /// use this wider test, so both include articles at zero.
        /// </summary>
        public static bool IsStockAlert(int quantity, int lastRestockQuantity, int thresholdPercent)
        {
            if (quantity <= 0) return true;
            return IsLowStock(quantity, lastRestockQuantity, thresholdPercent);
        }

        /// <summary>
        /// The UGS must already be trimmed, and a blank one returns null. An exact match is tried
        /// first and a match on LOWER() of both sides second, so "ab12" still finds a row stored as
        /// "AB12". Soft-deleted rows count only when includeDeleted is true. The "IS NULL" test
        /// lets rows whose IsDeleted column was never set count as live.
        /// </summary>
        private static InventoryArticle? FindArticleByUgs(SQLiteConnection db, string normalizedUgs, bool includeDeleted = false)
        {
            if (string.IsNullOrWhiteSpace(normalizedUgs))
                return null;

            var exact = db.Table<InventoryArticle>().FirstOrDefault(a =>
                a.Ugs == normalizedUgs && (includeDeleted || !a.IsDeleted));
            if (exact != null)
                return exact;

            // SQLite's built-in LOWER folds ASCII letters, so this case-insensitive fallback
            // covers letter-case differences in plain ASCII codes.
            return db.Query<InventoryArticle>(
                    includeDeleted
                        ? "SELECT * FROM InventoryArticle WHERE LOWER(Ugs) = LOWER(?) LIMIT 1"
                        : "SELECT * FROM InventoryArticle WHERE LOWER(Ugs) = LOWER(?) AND (IsDeleted IS NULL OR IsDeleted = 0) LIMIT 1",
                    normalizedUgs)
                .FirstOrDefault();
        }

        /// <summary>
        /// The first ToList runs the query. Sorting then happens in memory with the default string
        /// comparer, not in SQL.
        /// </summary>
        public IReadOnlyList<string> GetCategories()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryCategory>()
                    .Select(c => c.Name)
                    .ToList()
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Same pattern as GetCategories: names are read from the table, then sorted in memory.
        /// </summary>
        public IReadOnlyList<string> GetUnits()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryUnit>()
                    .Select(u => u.Name)
                    .ToList()
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Only live articles, newest CreatedAtUtc first. Filtering and ordering run in SQL.
        /// Mapping runs after ToList because MapToViewItem does file checks that cannot become SQL.
        /// </summary>
        public IReadOnlyList<ArticleItem> GetArticles()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryArticle>()
                    .Where(a => !a.IsDeleted)
                    .OrderByDescending(a => a.CreatedAtUtc)
                    .ToList()
                    .Select(MapToViewItem)
                    .ToList();
            }
        }

        /// <summary>
        /// Returns live and soft-deleted rows in table order, with no sorting, so a caller can
        /// compare against remote data that includes deletions.
        /// </summary>
        public IReadOnlyList<ArticleItem> GetAllArticlesIncludingDeleted()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryArticle>()
                    .ToList()
                    .Select(MapToViewItem)
                    .ToList();
            }
        }

        /// <summary>
        /// Blank UGS values are dropped. Values that differ only in letter case collapse to the
        /// first one seen, which gives one entry per deleted code.
        /// </summary>
        public IReadOnlyList<string> GetSoftDeletedUgs()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryArticle>()
                    .Where(a => a.IsDeleted)
                    .Select(a => a.Ugs)
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Returns null for a blank code, an unknown code or a soft-deleted article. Otherwise it
        /// returns the live article mapped for display.
        /// </summary>
        public BelviTec.Views.ArticleItem? GetArticleByUgs(string ugs)
        {
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
                return null;

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var a = FindArticleByUgs(db, normalizedUgs);
                return a == null ? null : MapToViewItem(a);
            }
        }

        /// <summary>
        /// Flows are matched on the exact trimmed UGS. Unlike article lookup, there is no
        /// case-insensitive fallback here. A null, blank or "Tous" filter keeps every type. The
        /// result is newest first.
        /// </summary>
        public IReadOnlyList<InventoryFlowEntry> GetArticleFlows(string ugs, string? flowType = null)
        {
            var normalized = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalized))
                return Array.Empty<InventoryFlowEntry>();

            lock (_sync)
            {
                var query = BelviTec.DatabaseContext.Instance.Db.Table<InventoryFlowEntry>().Where(f => f.ArticleUgs == normalized);
                var list = query.ToList();
                if (!string.IsNullOrWhiteSpace(flowType) && !string.Equals(flowType, "Tous", StringComparison.OrdinalIgnoreCase))
                {
                    // "Ajustement" acts as a group. Filtering on it returns Ajustement,
                    // Correction, Restockage and Perte entries, so manual corrections and losses
                    // appear together.
                    if (string.Equals(flowType, "Ajustement", StringComparison.OrdinalIgnoreCase))
                    {
                        list = list.Where(f => string.Equals(f.Type, "Ajustement", StringComparison.OrdinalIgnoreCase) || string.Equals(f.Type, "Correction", StringComparison.OrdinalIgnoreCase) || string.Equals(f.Type, "Restockage", StringComparison.OrdinalIgnoreCase) || string.Equals(f.Type, "Perte", StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                    else
                    {
                        // Any other filter value must equal the flow type, ignoring case. "vente"
                        // returns only Vente entries.
                        list = list.Where(f => string.Equals(f.Type, flowType, StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                }
                return list.OrderByDescending(f => f.CreatedAtUtc).ToList();
            }
        }

        /// <summary>
        /// Every flow of every article, including soft-deleted ones, newest first.
        /// </summary>
        public IReadOnlyList<InventoryFlowEntry> GetAllFlows()
        {
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryFlowEntry>().OrderByDescending(f => f.CreatedAtUtc).ToList();
            }
        }

        /// <summary>
        /// Builds, per UGS, the units sold and the revenue actually collected, from lines of
        /// non-cancelled receipts. Lines whose receipt is cancelled or missing are ignored. Keys
        /// are trimmed and compared without case, so sale lines written as "ab1" and "AB1 " add up
        /// under one entry. Each caller rebuilds the whole map, so the cost grows with the full
        /// sales history.
        /// </summary>
        private static Dictionary<string, (int Quantity, decimal Revenue)> ComputeRealSalesMetricsByUgs(SQLiteConnection db)
        {
            var allReceipts = db.Table<SaleReceipt>().Where(r => !r.IsCancelled).ToList();
            if (allReceipts.Count == 0)
                return new Dictionary<string, (int Quantity, decimal Revenue)>(StringComparer.OrdinalIgnoreCase);

            // Receipt Ids serve as dictionary keys. ToDictionary throws ArgumentException if two
            // non-cancelled receipts share an Id.
            var validReceiptMap = allReceipts.ToDictionary(r => r.Id, r => r);
            var allItems = db.Table<SaleItem>().ToList();

            var validItemsByReceipt = allItems
                .Where(i => validReceiptMap.ContainsKey(i.ReceiptId))
                .GroupBy(i => i.ReceiptId);

            var result = new Dictionary<string, (int Quantity, decimal Revenue)>(StringComparer.OrdinalIgnoreCase);

            foreach (var group in validItemsByReceipt)
            {
                var rawReceipt = validReceiptMap[group.Key];
                var itemsList = group.ToList();
                decimal itemsSum = itemsList.Sum(i => i.TotalPrice);

                // A receipt total below the sum of its lines, such as after a discount, spreads
                // that reduction over the lines. If the lines sum to 200 and the total is 150, the
                // factor is 0.75, so a 120 line counts 90 and an 80 line counts 60. A total at or
                // above the sum, a negative total or a zero sum keeps a factor of 1, so revenue
                // never rises above the line prices.
                decimal scaleFactor = (itemsSum > 0 && rawReceipt.TotalAmount >= 0 && rawReceipt.TotalAmount < itemsSum) 
                    ? (rawReceipt.TotalAmount / itemsSum) 
                    : 1.0m;

                foreach (var item in itemsList)
                {
                    // Lines without a UGS cannot be tied to an article and are skipped. Their
                    // receipt's scale factor still includes them.
                    if (string.IsNullOrWhiteSpace(item.ArticleUgs)) continue;
                    var ugsKey = item.ArticleUgs.Trim();
                    // Each line is rounded to two decimals, with halves away from zero, before it
                    // is added. Three lines of 1.00 on a receipt of 2.00 each become 0.67, so the
                    // article totals show 2.01.
                    decimal scaledRevenue = Math.Round(item.TotalPrice * scaleFactor, 2, MidpointRounding.AwayFromZero);

                    if (result.TryGetValue(ugsKey, out var existing))
                    {
                        result[ugsKey] = (existing.Quantity + item.Quantity, existing.Revenue + scaledRevenue);
                    }
                    else
                    {
                        result[ugsKey] = (item.Quantity, scaledRevenue);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns an empty ArticleMetrics for a blank code, an unknown code or a soft-deleted
        /// article. Sales come from the full map, so one call still reads every receipt and line.
        /// CurrentRevenueValue holds the same figure as TotalSalesValue.
        /// </summary>
        public ArticleMetrics GetArticleMetrics(string ugs)
        {
            var normalized = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalized))
                return new ArticleMetrics();

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalized, false);
                if (article == null) return new ArticleMetrics();
                var metricsMap = ComputeRealSalesMetricsByUgs(db);
                int totalSoldQuantity = 0;
                decimal totalSalesValue = 0m;
                // The stored UGS is looked up in a case-insensitive map, so sale lines whose code
                // differs only in case or surrounding spaces still count for this article.
                if (metricsMap.TryGetValue(article.Ugs, out var m))
                {
                    totalSoldQuantity = m.Quantity;
                    totalSalesValue = m.Revenue;
                }
                // Stock value uses the sale price, not the purchase price: 12 units at 2.50 give
                // 30.00.
                decimal totalStockValue = (decimal)article.Quantity * article.SalePrice;

                return new ArticleMetrics
                {
                    SoldQuantity = totalSoldQuantity,
                    TotalSalesValue = totalSalesValue,
                    StockValue = totalStockValue,
                    CurrentRevenueValue = totalSalesValue
                };
            }
        }

        /// <summary>
        /// Builds view items by hand instead of through MapToViewItem so it can add Revenue and
        /// SalesCount. Prices keep the decimal's own scale rather than the "0.##" pattern. Icon,
        /// IconColor and the combined Category text stay unset. Articles come back in table order,
        /// and one sales map serves the whole list.
        /// </summary>
        public IReadOnlyList<ArticleItem> GetArticlesWithMetrics()
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var allArticles = db.Table<InventoryArticle>().Where(a => !a.IsDeleted).ToList();
                var metricsMap = ComputeRealSalesMetricsByUgs(db);

                var result = new List<ArticleItem>();
                foreach (var a in allArticles)
                {
                    int soldQty = 0;
                    decimal totalRevenue = 0m;
                    if (metricsMap.TryGetValue(a.Ugs, out var m))
                    {
                        soldQty = m.Quantity;
                        totalRevenue = m.Revenue;
                    }

                    var viewItem = new ArticleItem
                    {
                        Id = a.Id,
                        Ugs = a.Ugs,
                        Title = a.Name,
                        Categories = a.Category,
                        Unit = a.Unit,
                        PurchasePrice = a.PurchasePrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        SalePrice = a.SalePrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Quantity = a.Quantity.ToString(),
                        LastRestockQuantity = a.LastRestockQuantity,
                        ImagePath = ResolveLocalImagePath(a.ImagePath, a.Category),
                        PromoDiscountPercentage = a.PromoDiscountPercentage,
                        PromoStartUtc = a.PromoStartUtc,
                        PromoExpiryUtc = a.PromoExpiryUtc,
                        UpdatedAtUtc = a.UpdatedAtUtc,
                        Revenue = totalRevenue,
                        SalesCount = soldQty
                    };
                    result.Add(viewItem);
                }
                return result;
            }
        }

        /// <summary>
        /// Stock figures cover live articles only. Sales totals come straight from receipts, so
        /// sales of articles deleted later still count. PeriodicSalesRevenue is set to 0 here.
        /// </summary>
        public BelviTec.Models.DashboardMetrics GetDashboardMetrics()
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                int threshold = BelviTec.Helpers.SettingsService.Current.GlobalLowStockThresholdPercent;
                var allArticles = db.Table<InventoryArticle>().Where(a => !a.IsDeleted).ToList();

                decimal totalStockValue = allArticles.Sum(a => (decimal)a.Quantity * a.SalePrice);
                int totalPhysicalItems = allArticles.Sum(a => a.Quantity);
                int totalArticlesCount = allArticles.Count;
                // Counts articles that are out of stock or low, with the global threshold from
                // settings.
                int lowStockAlertsCount = allArticles.Count(a => IsStockAlert(a.Quantity, a.LastRestockQuantity, threshold));

                var now = DateTime.Now;
                // Local midnight on the first day of the current month. It starts the monthly
                // total.
                var startOfMonth = new DateTime(now.Year, now.Month, 1);

                // COALESCE turns the SUM over no rows, which would be NULL, into 0, so an empty
                // receipt table reads as zero.
                decimal totalSalesRevenue = db.ExecuteScalar<decimal>(
                    "SELECT COALESCE(SUM(TotalAmount), 0) FROM SaleReceipt WHERE IsCancelled = 0");

                // The bound value is the tick count of that local midnight. The comparison
                // therefore assumes the Date column holds ticks.
                decimal totalMonthlySales = db.ExecuteScalar<decimal>(
                    "SELECT COALESCE(SUM(TotalAmount), 0) FROM SaleReceipt WHERE IsCancelled = 0 AND Date >= ?",
                    startOfMonth.Ticks);

                return new BelviTec.Models.DashboardMetrics
                {
                    TotalStockValue = totalStockValue,
                    TotalSalesRevenue = totalSalesRevenue,
                    TotalMonthlySales = totalMonthlySales,
                    PeriodicSalesRevenue = 0m,
                    TotalArticlesCount = totalArticlesCount,
                    TotalPhysicalItems = totalPhysicalItems,
                    LowStockAlertsCount = lowStockAlertsCount
                };
            }
        }

        /// <summary>
        /// Returns at most ten live articles that are out of stock or low, lowest quantity first,
        /// so out-of-stock ones lead. The threshold is read before taking the lock because it comes
        /// from settings, not from the database.
        /// </summary>
        public IReadOnlyList<BelviTec.Models.LowStockItem> GetLowStockArticles()
        {
            int threshold = BelviTec.Helpers.SettingsService.Current.GlobalLowStockThresholdPercent;
            lock (_sync)
            {
                return BelviTec.DatabaseContext.Instance.Db.Table<InventoryArticle>()
                    .Where(a => !a.IsDeleted)
                    .ToList()
                    .Where(a => IsStockAlert(a.Quantity, a.LastRestockQuantity, threshold))
                    .OrderBy(a => a.Quantity)
                    .Take(10)
                    .ToList()
                    .Select(a => new BelviTec.Models.LowStockItem
                    {
                        Ugs = a.Ugs,
                        Name = a.Name,
                        Quantity = a.Quantity,
                        Unit = a.Unit
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Ranks live articles by units sold. Sales whose UGS matches no live article are dropped.
        /// If fewer than count remain, the list is filled with the newest unsold articles: with
        /// count 8 and three sold articles, five recent ones are added. Equal sale counts keep the
        /// map's enumeration order.
        /// </summary>
        public IReadOnlyList<BelviTec.Views.ArticleItem> GetTopSellingArticles(int count = 8)
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var metricsMap = ComputeRealSalesMetricsByUgs(db);

                var allArticles = db.Table<InventoryArticle>()
                    .Where(a => !a.IsDeleted)
                    .ToList();

                // Grouping on the case-insensitive UGS before ToDictionary keeps the first article
                // per code. Two rows whose codes differ only in case would otherwise make
                // ToDictionary throw.
                var articleByUgs = allArticles.GroupBy(a => a.Ugs, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                var orderedTop = metricsMap
                    .OrderByDescending(kv => kv.Value.Quantity)
                    .Select(kv => articleByUgs.TryGetValue(kv.Key, out var a) ? a : null!)
                    .Where(a => a != null)
                    .Cast<InventoryArticle>()
                    .Take(count)
                    .ToList();

                if (orderedTop.Count < count)
                {
                    // The set stops a top seller from being added a second time during padding.
                    var usedUgs = new HashSet<string>(orderedTop.Select(a => a.Ugs), StringComparer.OrdinalIgnoreCase);
                    var extra = allArticles
                        .Where(a => !usedUgs.Contains(a.Ugs))
                        .OrderByDescending(a => a.CreatedAtUtc)
                        .Take(count - orderedTop.Count);
                    orderedTop.AddRange(extra);
                }

                return orderedTop.Select(MapToViewItem).ToList();
            }
        }

        /// <summary>
        /// Splits the total stock value, quantity times sale price, across categories, highest
        /// value first. A zero total returns an empty list before any percentage is computed, so
        /// there is no division by zero. With a total of 1000, a category worth 250 shows 25.0.
        /// </summary>
        public IReadOnlyList<BelviTec.Models.CategoryStockStat> GetCategoryStockStats()
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var allArticles = db.Table<InventoryArticle>().Where(a => !a.IsDeleted).ToList();
                var totalValue = allArticles.Sum(a => (decimal)a.Quantity * a.SalePrice);

                if (totalValue <= 0)
                    return Array.Empty<BelviTec.Models.CategoryStockStat>();

                return allArticles
                    .GroupBy(a => string.IsNullOrWhiteSpace(a.Category) ? "Divers" : a.Category)
                    .Select(g =>
                    {
                        decimal catValue = g.Sum(x => (decimal)x.Quantity * x.SalePrice);
                        var pct = (double)(catValue / totalValue) * 100.0;
                        return new BelviTec.Models.CategoryStockStat
                        {
                            CategoryName = g.Key,
                            TotalValue = catValue,
                            Percentage = pct
                        };
                    })
                    .OrderByDescending(x => x.TotalValue)
                    .ToList();
            }
        }

        /// <summary>
        /// Shows the 15 most recent flows with display details. Each flow runs its own article
        /// query on the exact UGS without an IsDeleted filter, so flows of deleted articles keep
        /// their name. A flow with no matching article shows "Article inconnu".
        /// </summary>
        public IReadOnlyList<BelviTec.Models.GlobalFlowItem> GetGlobalRecentFlows()
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var rawFlows = db.Table<InventoryFlowEntry>()
                    .OrderByDescending(f => f.CreatedAtUtc)
                    .Take(15)
                    .ToList();

                var list = new List<BelviTec.Models.GlobalFlowItem>();
                foreach (var f in rawFlows)
                {
                    var art = db.Table<InventoryArticle>().FirstOrDefault(a => a.Ugs == f.ArticleUgs);
                    // Icon and colour depend on the flow type. For Ajustement they depend on the
                    // sign of Delta. Unlisted types, including Correction and Restockage, get the
                    // fallback icon and colour.
                    string icon = f.Type switch
                    {
                        "Stockage" => "\uE896",
                        "Vente" => "\uE7BF",
                        "Ajustement" => f.Delta >= 0 ? "\uE896" : "\uE898",
                        "Modification" => "\uE70F",
                        _ => "\uE81C"
                    };
                    string colorHex = f.Type switch
                    {
                        "Stockage" => "#00bf63",
                        "Vente" => "#2196F3",
                        "Ajustement" => f.Delta >= 0 ? "#00bf63" : "#e74c3c",
                        "Modification" => "#F39C12",
                        _ => "#888888"
                    };
                    // Modification entries show no quantity. Otherwise a positive delta gets a "+"
                    // sign: 5 shows "+5", -3 shows "-3" and 0 shows "0".
                    string deltaStr = f.Type == "Modification" ? "" : (f.Delta > 0 ? $"+{f.Delta}" : $"{f.Delta}");

                    list.Add(new BelviTec.Models.GlobalFlowItem
                    {
                        Icon = icon,
                        IconColor = colorHex,
                        ArticleName = art?.Name ?? "Article inconnu",
                        FlowType = f.Type,
                        Delta = deltaStr,
                        DateLabel = f.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    });
                }
                return list;
            }
        }

        /// <summary>
        /// Slot bounds are built in local time and converted to UTC. A receipt falls in a slot when
        /// Start &lt;= date &lt; End, so a sale exactly on a boundary counts once. The period names
        /// are French. Any other value, including null, selects the days of the current month.
        /// </summary>
        public IReadOnlyList<ChartSlot> GetChartData(string period)
        {
            var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            var localNow = DateTime.Now;
            var slots = new List<(string Label, DateTime Start, DateTime End)>();

            switch (period)
            {
                case "Jour":
                    // Twenty-four hourly slots of today, labelled "0h" to "23h".
                    slots = Enumerable.Range(0, 24).Select(h =>
                    {
                        var dt = localNow.Date.AddHours(h);
                        return (h + "h", dt.ToUniversalTime(), dt.AddHours(1).ToUniversalTime());
                    }).ToList();
                    break;
                case "Semaine":
                    // Seven days ending today. The oldest comes first because d - 6 runs from -6
                    // to 0. Labels are French short day names with the trailing period removed.
                    slots = Enumerable.Range(0, 7).Select(d =>
                    {
                        var dt = localNow.Date.AddDays(d - 6);
                        return (dt.ToString("ddd", fr).TrimEnd('.'), dt.ToUniversalTime(), dt.AddDays(1).ToUniversalTime());
                    }).ToList();
                    break;
                case "Trimestre":
                    // First month of the current quarter: in May, (5 - 1) / 3 * 3 + 1 = 4, so the
                    // slots are April, May and June. Integer division does the rounding down.
                    int qStart = (localNow.Month - 1) / 3 * 3 + 1;
                    slots = Enumerable.Range(0, 3).Select(m =>
                    {
                        var dt = new DateTime(localNow.Year, qStart + m, 1);
                        return (dt.ToString("MMM", fr), dt.ToUniversalTime(), dt.AddMonths(1).ToUniversalTime());
                    }).ToList();
                    break;
                case "Semestre":
                    // January to June in the first half of the year, July to December in the
                    // second.
                    int sStart = localNow.Month > 6 ? 7 : 1;
                    slots = Enumerable.Range(0, 6).Select(m =>
                    {
                        var dt = new DateTime(localNow.Year, sStart + m, 1);
                        return (dt.ToString("MMM", fr), dt.ToUniversalTime(), dt.AddMonths(1).ToUniversalTime());
                    }).ToList();
                    break;
                case "Année":
                    slots = Enumerable.Range(1, 12).Select(m =>
                    {
                        var dt = new DateTime(localNow.Year, m, 1);
                        return (dt.ToString("MMM", fr), dt.ToUniversalTime(), dt.AddMonths(1).ToUniversalTime());
                    }).ToList();
                    break;
                default: // Mois
                    // One slot per day of the current month, so a 30-day month gives labels "1" to
                    // "30".
                    int daysInMonth = DateTime.DaysInMonth(localNow.Year, localNow.Month);
                    slots = Enumerable.Range(1, daysInMonth).Select(d =>
                    {
                        var dt = new DateTime(localNow.Year, localNow.Month, d);
                        return (d.ToString(), dt.ToUniversalTime(), dt.AddDays(1).ToUniversalTime());
                    }).ToList();
                    break;
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                // All non-cancelled receipts are loaded once. Each slot then scans the whole list,
                // so the work grows with slots times receipts.
                var validSales = db.Table<SaleReceipt>().Where(r => !r.IsCancelled).ToList();

                return slots.Select(slot =>
                {
                    var receipts = validSales.Where(r =>
                    {
                        // Dates that are not already UTC go through ToUniversalTime, which treats
                        // Local and Unspecified values as local time, to match the UTC slot
                        // bounds.
                        var d = r.Date.Kind == DateTimeKind.Utc ? r.Date : r.Date.ToUniversalTime();
                        return d >= slot.Start && d < slot.End;
                    }).ToList();

                    // Revenue sums whole receipt totals, so discounts applied to the receipt are
                    // already included. It is converted to double for the chart.
                    double revenue = receipts.Sum(r => (double)r.TotalAmount);

                    return new ChartSlot
                    {
                        Label = slot.Label,
                        TransactionCount = receipts.Count,
                        Revenue = revenue
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// Only live articles count. A soft-deleted code returns false, and AddArticle revives such
        /// a row instead of refusing it.
        /// </summary>
        public bool UgsExists(string ugs)
        {
            var normalized = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            lock (_sync)
            {
                return FindArticleByUgs(BelviTec.DatabaseContext.Instance.Db, normalized) != null;
            }
        }

        /// <summary>
        /// Returns the stored name when a category with exactly this trimmed name exists. Otherwise
        /// it inserts one. The lookup is case-sensitive in SQL, so "Boissons" and "boissons" can
        /// both exist. A blank name throws ArgumentException.
        /// </summary>
        public string AddCategory(string categoryName)
        {
            var normalized = Normalize(categoryName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new ArgumentException("La catégorie ne peut pas être vide.", nameof(categoryName));
            }

            lock (_sync)
            {
                var existing = BelviTec.DatabaseContext.Instance.Db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == normalized);
                if (existing != null)
                {
                    return existing.Name;
                }

                BelviTec.DatabaseContext.Instance.Db.Insert(new InventoryCategory { Name = normalized });
                return normalized;
            }
        }

        /// <summary>
        /// Removes a category and moves its articles to "Divers". Matching ignores case, and
        /// soft-deleted articles are moved too because every row is loaded. Deleting "Divers"
        /// itself reassigns its own articles to "Divers" and then re-creates that category.
        /// </summary>
        public void DeleteCategory(string categoryName)
        {
            var normalized = Normalize(categoryName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var existing = db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == normalized);
                if (existing != null)
                {
                    // Delete<T> removes the row whose primary key equals the value given, here the
                    // category name.
                    db.Delete<InventoryCategory>(existing.Name);

                    var articles = db.Table<InventoryArticle>().ToList();
                    bool updated = false;
                    foreach (var article in articles)
                    {
                        if (string.Equals(article.Category, existing.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            article.Category = "Divers";
                            db.Update(article);
                            updated = true;
                        }
                    }

                    // "Divers" is created only when an article was actually moved, so every
                    // article keeps pointing at an existing category.
                    if (updated)
                    {
                        var diversExists = db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == "Divers");
                        if (diversExists == null)
                        {
                            db.Insert(new InventoryCategory { Name = "Divers" });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as AddCategory: an exact trimmed match returns the existing name, a blank
        /// name throws, and otherwise a new unit row is inserted.
        /// </summary>
        public string AddUnit(string unitName)
        {
            var normalized = Normalize(unitName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new ArgumentException("L'unité ne peut pas être vide.", nameof(unitName));
            }

            lock (_sync)
            {
                var existing = BelviTec.DatabaseContext.Instance.Db.Table<InventoryUnit>().FirstOrDefault(c => c.Name == normalized);
                if (existing != null)
                {
                    return existing.Name;
                }

                BelviTec.DatabaseContext.Instance.Db.Insert(new InventoryUnit { Name = normalized });
                return normalized;
            }
        }

        /// <summary>
        /// Only the unit row is removed. Articles that use the unit keep its name, and a later save
        /// of such an article inserts the row again.
        /// </summary>
        public void DeleteUnit(string unitName)
        {
            var normalized = Normalize(unitName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            lock (_sync)
            {
                var existing = BelviTec.DatabaseContext.Instance.Db.Table<InventoryUnit>().FirstOrDefault(c => c.Name == normalized);
                if (existing != null)
                {
                    BelviTec.DatabaseContext.Instance.Db.Delete<InventoryUnit>(existing.Name);
                }
            }
        }

        /// <summary>
        /// Creates an article, or brings back a soft-deleted one with the same code, and returns a
        /// failure result for a blank or live duplicate code. Negative quantities and prices are
        /// clamped to zero. A blank category or unit becomes "Divers" or "Unité". Each success
        /// writes a Stockage flow for the starting quantity, even when it is zero. input.Name must
        /// not be null, because Normalize calls Trim on it.
        /// </summary>
        public ArticleSaveResult AddArticle(NewArticleInput input)
        {
            var normalizedUgs = Normalize(input.Ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return ArticleSaveResult.Fail("Le champ UGS est obligatoire.");
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var existing = FindArticleByUgs(db, normalizedUgs, includeDeleted: true);
                if (existing != null && !existing.IsDeleted)
                {
                    return ArticleSaveResult.Fail($"L'UGS {normalizedUgs} est déjà utilisé.");
                }

                // The starting quantity also becomes LastRestockQuantity, which serves as the
                // reference for the low-stock percentage.
                int parsedQty = Math.Max(0, input.Quantity);
                string normalizedCategory = string.IsNullOrWhiteSpace(input.Category) ? "Divers" : Normalize(input.Category);
                string normalizedUnit = string.IsNullOrWhiteSpace(input.Unit) ? "Unité" : Normalize(input.Unit);
                InventoryArticle article;

                if (existing != null && existing.IsDeleted)
                {
                    // Reusing the deleted row keeps its Id and CreatedAtUtc. Its code keeps
                    // existing flows and sales tied to it.
                    article = existing;
                    article.Name = Normalize(input.Name);
                    article.Category = normalizedCategory;
                    article.Unit = normalizedUnit;
                    article.PurchasePrice = Math.Max(0, input.PurchasePrice);
                    article.SalePrice = Math.Max(0, input.SalePrice);
                    article.Quantity = parsedQty;
                    article.LastRestockQuantity = parsedQty;
                    
                    // The old image stays when no new file is given or the copy yields nothing.
                    string localImgPath = CopyImageToLocalStorage(input.ImagePath ?? string.Empty, normalizedUgs);
                    if (!string.IsNullOrEmpty(localImgPath))
                    {
                        article.ImagePath = localImgPath;
                    }

                    article.PromoDiscountPercentage = input.PromoDiscountPercentage;
                    article.PromoStartUtc = input.PromoStartUtc;
                    article.PromoExpiryUtc = input.PromoExpiryUtc;
                    article.IsDeleted = false;
                    article.DeletedAtUtc = null;
                    article.UpdatedAtUtc = DateTime.UtcNow;

                    db.Update(article);
                }
                else
                {
                    article = new InventoryArticle
                    {
                        Id = !string.IsNullOrEmpty(input.Id) ? input.Id : Guid.NewGuid().ToString("N"),
                        Ugs = normalizedUgs,
                        Name = Normalize(input.Name),
                        Category = normalizedCategory,
                        Unit = normalizedUnit,
                        PurchasePrice = Math.Max(0, input.PurchasePrice),
                        SalePrice = Math.Max(0, input.SalePrice),
                        Quantity = parsedQty,
                        LastRestockQuantity = parsedQty,
                        ImagePath = CopyImageToLocalStorage(input.ImagePath ?? string.Empty, normalizedUgs),
                        CreatedAtUtc = DateTime.UtcNow,
                        PromoDiscountPercentage = input.PromoDiscountPercentage,
                        PromoStartUtc = input.PromoStartUtc,
                        PromoExpiryUtc = input.PromoExpiryUtc,
                        IsDeleted = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    };

                    db.Insert(article);
                }

                // Custom categories and units get their own rows so they appear in GetCategories
                // and GetUnits.
                if (db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == article.Category) == null)
                {
                    db.Insert(new InventoryCategory { Name = article.Category });
                }

                if (db.Table<InventoryUnit>().FirstOrDefault(c => c.Name == article.Unit) == null)
                {
                    db.Insert(new InventoryUnit { Name = article.Unit });
                }

                db.Insert(new InventoryFlowEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ArticleUgs = article.Ugs,
                    Type = "Stockage",
                    Delta = article.Quantity,
                    QuantityAfter = article.Quantity,
                    CreatedAtUtc = DateTime.UtcNow,
                    Description = "Creation de l'article"
                });
                // MarkDataMutated and NotifyChanges both refresh the timestamp and the dirty
                // flags. Only NotifyChanges raises InventoryChanged, and the item is mapped before
                // handlers run.
                MarkDataMutated();
                var item = MapToViewItem(article);
                NotifyChanges();
                return ArticleSaveResult.Ok(item);
            }
        }

        /// <summary>
        /// Updates a live article found by code. Soft-deleted or unknown codes fail. Name, prices,
        /// category, unit, image and promotion always apply. Quantity applies only when the
        /// incoming stamp is not older than the stored one. A blank category or unit keeps the
        /// current value. UpdatedAtUtc is always set to now, even when quantity is skipped.
        /// </summary>
        public ArticleSaveResult UpdateArticle(UpdateArticleInput input)
        {
            var normalizedUgs = Normalize(input.Ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return ArticleSaveResult.Fail("Le champ UGS est obligatoire.");
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalizedUgs);
                if (article == null)
                {
                    return ArticleSaveResult.Fail("Article introuvable.");
                }

                // If the stored UpdatedAtUtc is five minutes later than IncomingUpdatedAtUtc, the
                // stock change is ignored so an older copy cannot overwrite newer stock. A missing
                // incoming stamp or a default stored stamp never counts as older.
                bool incomingIsOlder = input.IncomingUpdatedAtUtc.HasValue && article.UpdatedAtUtc != default &&
                                       input.IncomingUpdatedAtUtc.Value.ToUniversalTime() < article.UpdatedAtUtc.ToUniversalTime();

                article.Name = Normalize(input.Name);
                article.Category = string.IsNullOrWhiteSpace(input.Category) ? article.Category : Normalize(input.Category);
                article.Unit = string.IsNullOrWhiteSpace(input.Unit) ? article.Unit : Normalize(input.Unit);
                article.PurchasePrice = Math.Max(0, input.PurchasePrice);
                article.SalePrice = Math.Max(0, input.SalePrice);

                if (db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == article.Category) == null)
                {
                    db.Insert(new InventoryCategory { Name = article.Category });
                }

                if (db.Table<InventoryUnit>().FirstOrDefault(c => c.Name == article.Unit) == null)
                {
                    db.Insert(new InventoryUnit { Name = article.Unit });
                }
                // An empty path removes the image and a null one keeps it. URL image paths are
                // ignored. Only local files are copied into app storage.
                if (input.ImagePath == string.Empty)
                {
                    article.ImagePath = string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(input.ImagePath) &&
                    !input.ImagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !input.ImagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    string localImgPath = CopyImageToLocalStorage(input.ImagePath, normalizedUgs);
                    if (!string.IsNullOrEmpty(localImgPath))
                    {
                        article.ImagePath = localImgPath;
                    }
                }

                if (!incomingIsOlder)
                {
                    // A null or negative quantity leaves stock unchanged. Going from 4 to 20
                    // records a Modification flow of +16 and sets LastRestockQuantity to 20. Going
                    // from 20 to 15 records -5 and keeps the restock reference.
                    if (input.Quantity.HasValue && input.Quantity.Value >= 0)
                    {
                        if (input.Quantity.Value != article.Quantity)
                        {
                            var delta = input.Quantity.Value - article.Quantity;
                            article.Quantity = input.Quantity.Value;
                            if (delta > 0)
                                article.LastRestockQuantity = article.Quantity;

                            db.Insert(new InventoryFlowEntry
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                ArticleUgs = article.Ugs,
                                Type = "Modification",
                                Delta = delta,
                                QuantityAfter = article.Quantity,
                                CreatedAtUtc = DateTime.UtcNow,
                                Description = "Mise a jour article / stock"
                            });
                        }
                    }
                }

                article.PromoDiscountPercentage = input.PromoDiscountPercentage;
                article.PromoStartUtc = input.PromoStartUtc;
                article.PromoExpiryUtc = input.PromoExpiryUtc;
                article.UpdatedAtUtc = DateTime.UtcNow;

                db.Update(article);
                MarkDataMutated();
                var item = MapToViewItem(article);
                NotifyChanges();
                return ArticleSaveResult.Ok(item);
            }
        }

        /// <summary>
        /// Applies the change at the current time with the default flags. AdjustArticleQuantityAt
        /// has the full rules.
        /// </summary>
        public QuantityAdjustResult AdjustArticleQuantity(string ugs, int delta, string flowType = "Ajustement", string description = "Ajustement de quantite", bool notify = true, bool recordMovement = true)
        {
            return AdjustArticleQuantityAt(ugs, delta, flowType, description, DateTime.UtcNow, notify, recordMovement);
        }

        /// <summary>
        /// Turns an absolute count into a delta. Equal counts return at once, with no flow entry
        /// and no dirty mark. The call below takes the same lock again on this thread, which
        /// Monitor allows. The event is always raised.
        /// </summary>
        public QuantityAdjustResult SetArticleQuantity(string ugs, int targetStock, string flowType = "Correction", string description = "Correction d'inventaire")
        {
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return QuantityAdjustResult.Fail("UGS invalide.");
            }

            if (targetStock < 0)
            {
                return QuantityAdjustResult.Fail("La quantité ne peut pas être négative.");
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalizedUgs);
                if (article == null)
                {
                    return QuantityAdjustResult.Fail("Article introuvable.");
                }

                int currentStock = article.Quantity;
                int delta = targetStock - currentStock;
                if (delta == 0)
                {
                    return QuantityAdjustResult.Ok(MapToViewItem(article));
                }

                // The stored code is passed so the inner lookup finds the same row.
                return AdjustArticleQuantityAt(article.Ugs, delta, flowType, description, DateTime.UtcNow, notify: true);
            }
        }

        /// <summary>
        /// Rejects negative counts here, so the error text differs from SetArticleQuantity's. The
        /// flow is tagged "Inventaire Mobile" by default, which can raise LastRestockQuantity on an
        /// increase.
        /// </summary>
        public QuantityAdjustResult SyncArticleQuantity(string ugs, int realStock, string flowType = "Inventaire Mobile", string description = "Synchronisation depuis mobile")
        {
            if (realStock < 0)
            {
                return QuantityAdjustResult.Fail("Stock négatif refusé.");
            }

            return SetArticleQuantity(ugs, realStock, flowType, description);
        }

        /// <summary>
        /// Adds delta to stock with a floor of zero and records the change that actually happened:
        /// stock 3 with delta -5 becomes 0 and logs -3. The flow carries atUtc, while UpdatedAtUtc
        /// gets the real current time. It marks cloud sync dirty but raises only the UI event
        /// through NotifyUiOnly, and only when notify is true.
        /// </summary>
        public QuantityAdjustResult AdjustArticleQuantityAt(string ugs, int delta, string flowType, string description, DateTime atUtc, bool notify = true, bool recordMovement = true)
        {
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return QuantityAdjustResult.Fail("UGS invalide.");
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalizedUgs);
                if (article == null)
                {
                    return QuantityAdjustResult.Fail("Article introuvable.");
                }

                int newQuantity = article.Quantity + delta;
                if (newQuantity < 0)
                {
                    newQuantity = 0;
                }

                int realDelta = newQuantity - article.Quantity;
                article.Quantity = newQuantity;
                // Restockage and Stockage always reset the reference, even on a decrease.
                // Correction and Inventaire Mobile reset it only when stock rose. Going from 2 to
                // 40 by Correction gives a reference of 40, so 4 units is low at 10 percent.
                if (flowType == "Restockage" || flowType == "Stockage" || (realDelta > 0 && (flowType == "Correction" || flowType == "Inventaire Mobile")))
                    article.LastRestockQuantity = newQuantity;

                article.UpdatedAtUtc = DateTime.UtcNow;
                db.Update(article);

                // With recordMovement false, stock changes and no flow row is written, for callers
                // that log the movement in some other way.
                if (recordMovement) db.Insert(new InventoryFlowEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ArticleUgs = article.Ugs,
                    Type = flowType,
                    Delta = realDelta,
                    QuantityAfter = newQuantity,
                    CreatedAtUtc = atUtc.Kind == DateTimeKind.Utc ? atUtc : atUtc.ToUniversalTime(),
                    Description = description
                });

                MarkDataMutated();
                var item = MapToViewItem(article);
                if (notify) NotifyUiOnly();
                return QuantityAdjustResult.Ok(item);
            }
        }

        /// <summary>
        /// Applies an article from cloud sync and returns true, with stockAdopted also true, only
        /// when the local row was inserted or overwritten. Stamps equal to or older than local data
        /// are ignored, so replaying the same change does nothing. This refreshes
        /// LastUpdateTimestamp but does not mark cloud data dirty or raise the event, so applied
        /// changes are not flagged for sync again.
        /// </summary>
        public bool UpsertFromCloudSync(
            string id,
            string ugs,
            string name,
            string category,
            string unit,
            decimal purchasePrice,
            decimal salePrice,
            int stockQuantity,
            int lastRestockQuantity,
            double promoDiscountPercentage,
            DateTime? promoStartUtc,
            DateTime? promoExpiryUtc,
            DateTime remoteUpdatedAtUtc,
            out bool stockAdopted)
        {
            stockAdopted = false;
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return false;
            }

            // Non-UTC stamps are treated as local time by ToUniversalTime before any comparison.
            DateTime incomingUpdatedAtUtc = remoteUpdatedAtUtc.Kind == DateTimeKind.Utc ? remoteUpdatedAtUtc : remoteUpdatedAtUtc.ToUniversalTime();

            string normalizedCategory = string.IsNullOrWhiteSpace(category) ? "Divers" : Normalize(category);
            string normalizedUnit = string.IsNullOrWhiteSpace(unit) ? "Unité" : Normalize(unit);
            int parsedQty = Math.Max(0, stockQuantity);
            // The remote restock reference is kept when positive. Otherwise the quantity stands
            // in. The test further down is false only when both are zero, which keeps the local
            // reference.
            int storedRestock = lastRestockQuantity > 0 ? lastRestockQuantity : parsedQty;

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var existing = FindArticleByUgs(db, normalizedUgs, includeDeleted: true);

                if (existing == null)
                {
                    // The remote Id is reused, trimmed, unless it is blank or already held by
                    // another row, in which case a new GUID avoids a key clash.
                    string newImportedId = string.IsNullOrWhiteSpace(id) || db.Table<InventoryArticle>().FirstOrDefault(a => a.Id == id) != null
                        ? Guid.NewGuid().ToString("N")
                        : id.Trim();

                    var article = new InventoryArticle
                    {
                        Id = newImportedId,
                        Ugs = normalizedUgs,
                        Name = string.IsNullOrWhiteSpace(name) ? normalizedUgs : Normalize(name),
                        Category = normalizedCategory,
                        Unit = normalizedUnit,
                        PurchasePrice = Math.Max(0, purchasePrice),
                        SalePrice = Math.Max(0, salePrice),
                        Quantity = parsedQty,
                        LastRestockQuantity = storedRestock,
                        ImagePath = string.Empty,
                        PromoDiscountPercentage = promoDiscountPercentage,
                        PromoStartUtc = promoStartUtc,
                        PromoExpiryUtc = promoExpiryUtc,
                        IsDeleted = false,
                        CreatedAtUtc = incomingUpdatedAtUtc,
                        UpdatedAtUtc = incomingUpdatedAtUtc
                    };

                    db.Insert(article);

                    if (db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == normalizedCategory) == null)
                    {
                        db.Insert(new InventoryCategory { Name = normalizedCategory });
                    }

                    if (db.Table<InventoryUnit>().FirstOrDefault(x => x.Name == normalizedUnit) == null)
                    {
                        db.Insert(new InventoryUnit { Name = normalizedUnit });
                    }

                    db.Insert(new InventoryFlowEntry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ArticleUgs = article.Ugs,
                        Type = "Stockage",
                        Delta = parsedQty,
                        QuantityAfter = parsedQty,
                        CreatedAtUtc = incomingUpdatedAtUtc,
                        Description = "Synchronisation Mobile / Cloud"
                    });

                    LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    stockAdopted = true;
                    return true;
                }

                if (existing.IsDeleted)
                {
                    // A deleted row with no deletion stamp falls back to its last update time.
                    DateTime existingDeletedStamp = existing.DeletedAtUtc.HasValue
                        ? existing.DeletedAtUtc.Value
                        : existing.UpdatedAtUtc;
                    var existingDeletedUtc = existingDeletedStamp.ToUniversalTime();
                    // A remote change dated no later than the deletion loses: an edit stamped
                    // before the delete keeps the row deleted.
                    if (incomingUpdatedAtUtc <= existingDeletedUtc)
                    {
                        return false;
                    }

                    // The cleared flags reach the database only through the Update below. If the
                    // next stamp check returns early, the stored row stays deleted.
                    existing.IsDeleted = false;
                    existing.DeletedAtUtc = null;
                }

                // A default stamp becomes DateTime.MinValue, so any remote stamp wins.
                DateTime existingUpdatedUtc = existing.UpdatedAtUtc != default
                    ? (existing.UpdatedAtUtc.Kind == DateTimeKind.Utc
                        ? existing.UpdatedAtUtc
                        : existing.UpdatedAtUtc.ToUniversalTime())
                    : DateTime.MinValue;

                if (incomingUpdatedAtUtc <= existingUpdatedUtc)
                {
                    return false;
                }

                // The delta is taken before Quantity is overwritten. It feeds the Correction flow,
                // which is written only when stock actually changed.
                int delta = parsedQty - existing.Quantity;
                existing.Name = string.IsNullOrWhiteSpace(name) ? existing.Name : Normalize(name);
                existing.Category = normalizedCategory;
                existing.Unit = normalizedUnit;
                existing.PurchasePrice = Math.Max(0, purchasePrice);
                existing.SalePrice = Math.Max(0, salePrice);
                existing.Quantity = parsedQty;
                if (storedRestock > 0)
                {
                    existing.LastRestockQuantity = storedRestock;
                }

                existing.PromoDiscountPercentage = promoDiscountPercentage;
                existing.PromoStartUtc = promoStartUtc;
                existing.PromoExpiryUtc = promoExpiryUtc;
                existing.UpdatedAtUtc = incomingUpdatedAtUtc;

                db.Update(existing);

                if (db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == normalizedCategory) == null)
                {
                    db.Insert(new InventoryCategory { Name = normalizedCategory });
                }

                if (db.Table<InventoryUnit>().FirstOrDefault(x => x.Name == normalizedUnit) == null)
                {
                    db.Insert(new InventoryUnit { Name = normalizedUnit });
                }

                if (delta != 0)
                {
                    db.Insert(new InventoryFlowEntry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ArticleUgs = existing.Ugs,
                        Type = "Correction",
                        Delta = delta,
                        QuantityAfter = parsedQty,
                        CreatedAtUtc = incomingUpdatedAtUtc,
                        Description = "Synchronisation stock Cloud / Mobile"
                    });
                }

                LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                stockAdopted = true;
                return true;
            }
        }

        /// <summary>
        /// Soft-deletes a live article when the remote deletion is at least as recent as the local
        /// update, so equal stamps delete. Unlike the upsert, it writes no flow and clears neither
        /// prices nor stock. Unknown or already deleted codes return false.
        /// </summary>
        public bool SoftDeleteFromCloudSync(string ugs, DateTime deletedAtUtc)
        {
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return false;
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalizedUgs);
                if (article == null)
                {
                    return false;
                }

                DateTime localUpdatedUtc = article.UpdatedAtUtc.Kind == DateTimeKind.Utc ? article.UpdatedAtUtc : article.UpdatedAtUtc.ToUniversalTime();
                DateTime incomingUpdatedUtc = deletedAtUtc.Kind == DateTimeKind.Utc ? deletedAtUtc : deletedAtUtc.ToUniversalTime();
                if (incomingUpdatedUtc < localUpdatedUtc)
                {
                    return false;
                }

                article.IsDeleted = true;
                article.DeletedAtUtc = incomingUpdatedUtc;
                article.UpdatedAtUtc = incomingUpdatedUtc;
                db.Update(article);

                LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return true;
            }
        }
        /// <summary>
        /// Copies the file into app storage and stores the new path. A blank, missing or unreadable
        /// source gives an empty path, which clears the image. A blank code finds no article and
        /// returns false. A null code throws in Normalize.
        /// </summary>
        public bool UpdateArticleImagePath(string ugs, string path)
        {
            var normalizedUgs = Normalize(ugs);

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var article = FindArticleByUgs(db, normalizedUgs);
                if (article == null)
                {
                    return false;
                }
                article.ImagePath = CopyImageToLocalStorage(path, normalizedUgs);
                article.UpdatedAtUtc = DateTime.UtcNow;
                db.Update(article);
                MarkDataMutated();
                NotifyChanges();
                return true;
            }
        }

        /// <summary>
        /// Records a local change for sync without raising the UI event. Callers that also call
        /// NotifyChanges set the same flags twice.
        /// </summary>
        private void MarkDataMutated()
        {
            LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            BelviTec.Networking.CloudSyncService.MarkInventoryDirty();
            BelviTec.Sync.CloudSyncService.MarkDataDirty();
        }
        /// <summary>
        /// Raises InventoryChanged without marking sync data dirty. Stock adjustments use it after
        /// MarkDataMutated has already set those flags.
        /// </summary>
        public void NotifyUiOnly()
        {
            LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            InventoryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Refreshes the timestamp, marks both sync services dirty and raises InventoryChanged, in
        /// that order, so handlers already see the dirty state.
        /// </summary>
        public void NotifyChanges()
        {
            LastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            BelviTec.Networking.CloudSyncService.MarkInventoryDirty();
            BelviTec.Sync.CloudSyncService.MarkDataDirty();
            InventoryChanged?.Invoke(this, EventArgs.Empty);
        }



        public void Flush()
        {
        }

        /// <summary>
        /// Gives each article, deleted ones included, whose UGS is not exactly 13 characters that
        /// parse as a long a new random 13-digit code. It then rewrites the old code in flows,
        /// receipt items and sale line rows through the mapping. It neither marks sync dirty nor
        /// raises the event.
        /// </summary>
        public void MigrateUgsTo13Digits()
        {
            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var allArticles = db.Table<InventoryArticle>().ToList();
                var rng = new System.Random();
                var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var art in allArticles)
                {
                    if (art.Ugs.Length != 13 || !long.TryParse(art.Ugs, out _))
                    {
                        string newUgs;
                        do
                        {
                            // NextDouble is below 1, so the value lies in 0 to 9999999999999. D13
                            // pads with zeros, so 42 becomes "0000000000042" and every code has 13
                            // digits.
                            var val = (long)(rng.NextDouble() * 10000000000000L);
                            newUgs = val.ToString("D13");
                        } while (BelviTec.DatabaseContext.Instance.Db.Table<InventoryArticle>().FirstOrDefault(a => a.Ugs == newUgs) != null ||
                                 mapping.Values.Contains(newUgs));

                        string oldUgs = art.Ugs;
                        mapping[oldUgs] = newUgs;
                        art.Ugs = newUgs;
                        db.Update(art);
                        Console.WriteLine($"[MIGRATION] Article '{art.Name}': {oldUgs} -> {newUgs}");
                    }
                }

                if (mapping.Count > 0)
                {
                    var flows = db.Table<InventoryFlowEntry>().ToList();
                    foreach (var flow in flows)
                    {
                        if (mapping.TryGetValue(flow.ArticleUgs, out var newUgs))
                        {
                            flow.ArticleUgs = newUgs;
                            db.Update(flow);
                        }
                    }

                    var receipts = db.Table<SaleReceipt>().ToList();
                    foreach (var receipt in receipts)
                    {
                        bool changed = false;
                        foreach (var item in receipt.Items)
                        {
                            if (mapping.TryGetValue(item.ArticleUgs, out var newUgs))
                            {
                                item.ArticleUgs = newUgs;
                                changed = true;
                            }
                        }
                        if (changed)
                        {
                            db.Update(receipt);
                        }
                    }

                    // Sale line rows are stored in their own table, so each one is saved directly.
                    var saleItems = db.Table<SaleItem>().ToList();
                    foreach (var saleItem in saleItems)
                    {
                        // The null check is needed because Dictionary.TryGetValue throws
                        // ArgumentNullException on a null key.
                        if (saleItem.ArticleUgs != null && mapping.TryGetValue(saleItem.ArticleUgs, out var newItemUgs))
                        {
                            saleItem.ArticleUgs = newItemUgs;
                            db.Update(saleItem);
                        }
                    }
                }
            }
        }

        private void EnsureDefaults()
        {
        }

        /// <summary>
        /// The displayed Category combines category and unit, such as "Boissons / Pack". Prices use
        /// "0.##" with the invariant culture, so 2.50 shows "2.5" and 3.00 shows "3". ImageSource
        /// stays null and only the resolved path is filled in.
        /// </summary>
        private static BelviTec.Views.ArticleItem MapToViewItem(InventoryArticle article)
        {
            var imagePath = ResolveLocalImagePath(article.ImagePath, article.Category);

            System.Windows.Media.Imaging.BitmapSource? imageSource = null;
            return new BelviTec.Views.ArticleItem
            {
                Id = article.Id,
                Title = article.Name,
                Category = article.Category + " / " + article.Unit,
                Quantity = article.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Ugs = article.Ugs,
                LastRestockQuantity = article.LastRestockQuantity,
                Categories = article.Category,
                Unit = article.Unit,
                PurchasePrice = article.PurchasePrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                SalePrice = article.SalePrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                ImagePath = imagePath,
                ImageSource = imageSource,
                Icon = GetIconForCategory(article.Category),
                IconColor = GetColorForCategory(article.Category),
                PromoDiscountPercentage = article.PromoDiscountPercentage,
                PromoStartUtc = article.PromoStartUtc,
                PromoExpiryUtc = article.PromoExpiryUtc,
                UpdatedAtUtc = article.UpdatedAtUtc
            };
        }

        /// <summary>
        /// Matches keywords in the lowercased category in a fixed order, and the first hit wins:
        /// "Boissons et lait" gives the drinks image because that test comes first. Accented and
        /// unaccented spellings are both listed. Returns empty when no keyword matches or the asset
        /// file is missing under the app's Assets/Categories folder.
        /// </summary>
        private static string GetImagePathForCategory(string category)
        {
            var folder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Categories");
            string file;
            var catLower = category.ToLowerInvariant();
            if (catLower.Contains("boisso")) file = "cat_boissons.png";
            else if (catLower.Contains("céréale") || catLower.Contains("pâte") || catLower.Contains("cereale") || catLower.Contains("pate")) file = "cat_cereales.png";
            else if (catLower.Contains("huile") || catLower.Contains("sauce")) file = "cat_huiles.png";
            else if (catLower.Contains("lait") || catLower.Contains("sucre")) file = "cat_lait.png";
            else if (catLower.Contains("conserve")) file = "cat_conserves.png";
            else if (catLower.Contains("entretien") || catLower.Contains("hygiène") || catLower.Contains("hygiene")) file = "cat_entretien.png";
            else if (catLower.Contains("épice") || catLower.Contains("bouillon") || catLower.Contains("epice")) file = "cat_epices.png";
            else if (catLower.Contains("biscuit") || catLower.Contains("confis")) file = "cat_biscuits.png";
            else file = string.Empty;

            if (string.IsNullOrEmpty(file)) return string.Empty;
            var path = System.IO.Path.Combine(folder, file);
            return System.IO.File.Exists(path) ? path : string.Empty;
        }

        /// <summary>
        /// Needs an exact lowercase match, unlike the keyword search for images, so "Boissons"
        /// matches but "Boissons fraîches" gets the fallback glyph. ToLower follows the current
        /// culture.
        /// </summary>
        private static string GetIconForCategory(string category)
        {
            return category.ToLower() switch
            {
                "boissons" or "juice" or "water" => "\uE8D6",
                "cereales" or "bread" or "food" => "\uE1D3",
                "soap" or "hygiene" or "beauty" => "\uE706",
                "tech" or "electronique" => "\uE722",
                _ => "\uE1D3"
            };
        }

        /// <summary>
        /// Same exact lowercase matching as the icons. Any other category gets the neutral fallback
        /// colour.
        /// </summary>
        private static string GetColorForCategory(string category)
        {
            return category.ToLower() switch
            {
                "boissons" => "#2196F3",
                "cereales" => "#FF9800",
                "hygiene" => "#E91E63",
                "electronique" => "#9C27B0",
                _ => "#5C5C5C"
            };
        }

        /// <summary>
        /// Soft-deletes a live article and sets both DeletedAtUtc and UpdatedAtUtc, which
        /// SoftDeleteFromCloudSync and UpsertFromCloudSync later compare. No flow entry is written.
        /// The dirty marks and the event run even when no article matched.
        /// </summary>
        public void DeleteArticle(string ugs)
        {
            var normalizedUgs = Normalize(ugs);
            if (string.IsNullOrWhiteSpace(normalizedUgs))
            {
                return;
            }

            lock (_sync)
            {
                var db = BelviTec.DatabaseContext.Instance.Db;
                var existing = FindArticleByUgs(db, normalizedUgs);
                if (existing != null)
                {
                    existing.IsDeleted = true;
                    existing.DeletedAtUtc = DateTime.UtcNow;
                    existing.UpdatedAtUtc = DateTime.UtcNow;
                    db.Update(existing);
                }
                MarkDataMutated();
                NotifyChanges();
            }
        }

        /// <summary>
        /// Tries the stored path first. Then it looks for the same file name under the
        /// ProductImages and ProductPhotos folders in the user's application data, so a path saved
        /// under another profile can still resolve. Then it tries the category image, and finally
        /// returns an empty string.
        /// </summary>
        public static string ResolveLocalImagePath(string? storedPath, string category = "")
        {
            if (!string.IsNullOrWhiteSpace(storedPath))
            {
                if (System.IO.File.Exists(storedPath))
                    return storedPath;

                var fileName = System.IO.Path.GetFileName(storedPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    
                    var inProductImages = System.IO.Path.Combine(appDataBase, "BelviTec", "ProductImages", fileName);
                    if (System.IO.File.Exists(inProductImages)) return inProductImages;

                    var inProductPhotos = System.IO.Path.Combine(appDataBase, "BelviTec", "ProductPhotos", fileName);
                    if (System.IO.File.Exists(inProductPhotos)) return inProductPhotos;
                }
            }

            if (!string.IsNullOrWhiteSpace(category))
            {
                return GetImagePathForCategory(category);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns empty for a blank or missing source. A file already in ProductImages is returned
        /// unchanged. Any other file is copied as the code, an underscore, eight hex characters and
        /// the original extension, so repeated uploads for one article never overwrite each other.
        /// If the copy fails, the original path is returned.
        /// </summary>
        private static string CopyImageToLocalStorage(string sourcePath, string ugs)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
                return string.Empty;

            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var productImagesDir = System.IO.Path.Combine(appData, "BelviTec", "ProductImages");

                // This prefix test stops an image that was already imported from being copied
                // again on every save.
                if (sourcePath.StartsWith(productImagesDir, StringComparison.OrdinalIgnoreCase))
                    return sourcePath;

                System.IO.Directory.CreateDirectory(productImagesDir);

                var ext = System.IO.Path.GetExtension(sourcePath);
                var safeName = $"{ugs}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{ext}";

                var destPath = System.IO.Path.Combine(productImagesDir, safeName);
                System.IO.File.Copy(sourcePath, destPath, overwrite: true);

                return destPath;
            }
            catch (Exception)
            {
                return sourcePath;
            }
        }

        /// <summary>
        /// Only trims; case is kept. A null value throws NullReferenceException, so callers pass
        /// non-null strings.
        /// </summary>
        private static string Normalize(string value)
        {
            return value.Trim();
        }

        public class FlowMetricResult
        {
            public string ArticleUgs { get; set; } = string.Empty;
            public int SoldQuantity { get; set; }
        }
    }
}
