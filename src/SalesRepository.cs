/*
 * Stores and reads sales receipts and their line items in the local database, changes article
 * stock when sales are saved or cancelled, and builds product, cashier and daily reports from
 * stored sales. Each query and write method takes the lock shared with DatabaseContext, so they
 * run one at a time; reports that call GetSalesByDateRange lock again, which works because C#
 * locks are reentrant. Receipts are read first and their items are attached afterwards by
 * PopulateSaleItems. Saving and cancelling change the database inside one transaction. Only after
 * that do they notify inventory listeners, raise SaleRecorded or SaleCancelled, and start a cloud
 * push.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelviTec.Models;
using BelviTec.Networking;
using BelviTec.Views;

namespace BelviTec
{
    /// <summary>
    /// Manages sales receipts, transactions, and sales history.
    /// </summary>
    public sealed class SalesRepository
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, on first access to
        /// Instance, even when several threads ask for it at the same time.
        /// </summary>
        private static readonly System.Lazy<SalesRepository> LazyInstance = new System.Lazy<SalesRepository>(() => new SalesRepository());
        /// <summary>
        /// This is the same object DatabaseContext exposes as its lock, so work here is serialized
        /// with any other code that locks on it, not only with this repository.
        /// </summary>
        private static readonly object _sync = DatabaseContext.SyncLock;

        public static SalesRepository Instance => LazyInstance.Value;

        /// <summary>
        /// Raised by SaveSale and SaveRetroactiveSale after the transaction succeeds, while the
        /// lock is still held, so handlers run under the lock.
        /// </summary>
        public event System.EventHandler<SaleReceipt> SaleRecorded;
        /// <summary>
        /// Raised by CancelSale after the cancellation transaction succeeds, also while the lock is
        /// held.
        /// </summary>
        public event System.EventHandler<SaleReceipt> SaleCancelled;

        /// <summary>
        /// These let other code raise the events with a receipt of its own choosing, without going
        /// through a save or cancel.
        /// </summary>
        public void NotifySaleRecorded(SaleReceipt receipt) => SaleRecorded?.Invoke(this, receipt);
        public void NotifySaleCancelled(SaleReceipt receipt) => SaleCancelled?.Invoke(this, receipt);
        /// <summary>
        /// The private constructor leaves Instance as the only way to get the repository.
        /// </summary>
        private SalesRepository()
        {
        }

        /// <summary>
        /// Gets recent sales ordered by date descending.
        /// </summary>
        public IReadOnlyList<SaleReceipt> GetRecentSales(int count = 50)
        {
            // Take(count) is applied after the descending sort, so the newest count receipts are
            // returned; count 0 yields an empty list and PopulateSaleItems then returns at once.
            lock (_sync)
            {
                var sales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                    .OrderByDescending(r => r.Date)
                    .Take(count)
                    .ToList();
                PopulateSaleItems(sales);
                return sales;
            }
        }

        /// <summary>
        /// Gets sales for a specific date range.
        /// </summary>
        public IReadOnlyList<SaleReceipt> GetSalesByDateRange(System.DateTime start, System.DateTime end)
        {
            lock (_sync)
            {
                // Both bounds are inclusive and compared with their time parts. An end value at
                // midnight therefore leaves out later sales on that day.
                var sales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                    .Where(r => r.Date >= start && r.Date <= end)
                    .OrderByDescending(r => r.Date)
                    .ToList();
                PopulateSaleItems(sales);
                return sales;
            }
        }

        /// <summary>
        /// Returns every receipt, newest first, with its items attached. This includes cancelled
        /// and retroactive ones.
        /// </summary>
        public IReadOnlyList<SaleReceipt> GetAllSales()
        {
            lock (_sync)
            {
                var sales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                    .OrderByDescending(r => r.Date)
                    .ToList();
                PopulateSaleItems(sales);
                return sales;
            }
        }

        /// <summary>
        /// Callers already hold the lock. Receipts whose ids match no SaleItem row keep whatever
        /// Items value they already had.
        /// </summary>
        private void PopulateSaleItems(System.Collections.Generic.List<SaleReceipt> receipts)
        {
            if (receipts.Count == 0) return;

            var db = DatabaseContext.Instance.Db;
            var receiptIds = receipts.Select(r => r.Id).ToList();
            var allItems = new System.Collections.Generic.List<SaleItem>();

            // Ids are sent as SQL parameters in batches of at most 250. For example, 600 receipts
            // produce three queries with 250, 250 and 100 placeholders, which keeps each statement
            // under the database's parameter limit.
            const int chunkSize = 250;
            for (int i = 0; i < receiptIds.Count; i += chunkSize)
            {
                var chunk = receiptIds.Skip(i).Take(chunkSize).ToList();
                // Builds one "?" per id in this batch. The ids themselves go in as bound
                // arguments, so nothing from the data is pasted into the SQL text.
                var placeholders = string.Join(",", System.Linq.Enumerable.Repeat("?", chunk.Count));
                var chunkItems = db.Query<SaleItem>(
                    $"SELECT * FROM SaleItem WHERE ReceiptId IN ({placeholders})",
                    chunk.Cast<object>().ToArray());
                allItems.AddRange(chunkItems);
            }

            // Grouping by ReceiptId lets each receipt find its items with one dictionary lookup
            // instead of scanning all fetched items.
            var itemsByReceipt = allItems
                .GroupBy(i => i.ReceiptId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList()
                );

            foreach (var receipt in receipts)
            {
                if (itemsByReceipt.TryGetValue(receipt.Id, out var items))
                {
                    receipt.Items = items;
                }
            }
        }

        /// <summary>
        /// Gets product performance (top selling articles).
        /// </summary>
        public IReadOnlyList<ProductPerformance> GetProductPerformance(System.DateTime start, System.DateTime end)
        {
            lock (_sync)
            {
                // Cancelled sales are left out, so they add nothing to quantities or revenue.
                var sales = GetSalesByDateRange(start, end).Where(s => !s.IsCancelled);
                // The key comparer ignores case, and keys are trimmed below, so "ab1 " and "AB1"
                // add up in the same entry.
                var performanceMap = new Dictionary<string, ProductPerformance>(System.StringComparer.OrdinalIgnoreCase);

                foreach (var sale in sales)
                {
                    // Ratio of the amount actually paid to the sum of the item prices, used to spread the revenue per article.
                    decimal itemsTotal = sale.Items.Sum(i => i.TotalPrice);
                    // The ratio spreads a discounted total over the items. If items sum to 200 and
                    // 150 was paid, the ratio is 0.75, and an item priced 80 counts for 60.00.
                    // When nothing was discounted, the total is negative or the items sum to zero,
                    // the ratio stays 1.
                    decimal ratio = (itemsTotal > 0 && sale.TotalAmount >= 0 && sale.TotalAmount < itemsTotal) ? (sale.TotalAmount / itemsTotal) : 1m;

                    foreach (var item in sale.Items)
                    {
                        // Normalize key: trim whitespace, case-insensitive lookup
                        var ugsKey = (item.ArticleUgs ?? string.Empty).Trim();
                        // The entry is created on the first sighting of a key. It keeps that
                        // item's untrimmed UGS and designation even if later items spell them
                        // differently.
                        if (!performanceMap.ContainsKey(ugsKey))
                        {
                            performanceMap[ugsKey] = new ProductPerformance
                            {
                                Ugs = item.ArticleUgs ?? string.Empty,
                                Name = item.Designation ?? string.Empty
                            };
                        }

                        performanceMap[ugsKey].QuantitySold += item.Quantity;
                        // Each line is rounded to cents on its own, away from zero, before it is
                        // added. Per-article totals can therefore differ by a cent from rounding
                        // the sum once.
                        performanceMap[ugsKey].TotalRevenue += System.Math.Round(item.TotalPrice * ratio, 2, System.MidpointRounding.AwayFromZero);
                    }
                }

                // Articles are ranked by units sold, not by revenue.
                var list = performanceMap.Values.OrderByDescending(p => p.QuantitySold).ToList();

                if (list.Any())
                {
                    int maxQty = list.Max(p => p.QuantitySold);
                    if (maxQty > 0)
                    {
                        foreach (var item in list)
                        {
                            // The percentage is relative to the best seller, not to the total.
                            // With a top quantity of 40, an article with 10 sold gets 25. If every
                            // quantity is 0 or below, Percentage keeps its default.
                            item.Percentage = (double)item.QuantitySold / maxQty * 100;
                        }
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Gets employee (cashier) performance.
        /// </summary>
        public IReadOnlyList<EmployeePerformance> GetEmployeePerformance(System.DateTime start, System.DateTime end)
        {
            lock (_sync)
            {
                // Cancelled sales are excluded, as in the product report.
                var sales = GetSalesByDateRange(start, end).Where(s => !s.IsCancelled);
                // Grouping uses the default, case-sensitive string comparison on the cashier name.
                // Null or empty names are displayed as "Inconnu".
                var performances = sales.GroupBy(s => s.CreatedByUserName)
                    .Select(g => new EmployeePerformance
                    {
                        Name = string.IsNullOrEmpty(g.Key) ? "Inconnu" : g.Key,
                        SalesCount = g.Count(),
                        TotalRevenue = g.Sum(s => s.TotalAmount)
                    })
                    .OrderByDescending(e => e.TotalRevenue)
                    .ToList();

                if (performances.Any())
                {
                    // Percentages are measured against the top cashier's revenue. For example, a
                    // max of 2000 and a cashier at 500 gives 25. If the top revenue is 0 or less,
                    // no percentage is set.
                    decimal maxRevenue = performances.Max(e => e.TotalRevenue);
                    if (maxRevenue > 0)
                    {
                        foreach (var item in performances)
                        {
                            item.Percentage = (double)(item.TotalRevenue / maxRevenue) * 100;
                        }
                    }
                }

                return performances;
            }
        }

        /// <summary>
        /// Saves a new receipt and updates stock.
        /// </summary>
        public SaleResult SaveSale(SaleReceipt receipt)
        {
            lock (_sync)
            {
                // A receipt without items, or with any quantity of zero or less, is rejected
                // before anything is read or written.
                if (receipt.Items == null || receipt.Items.Count == 0)
                    return SaleResult.Fail("Le reçu ne contient aucun article.");

                if (receipt.Items.Any(i => i.Quantity <= 0))
                    return SaleResult.Fail("Toutes les quantités vendues doivent être strictement positives.");

                // A receipt number that is already stored makes the call idempotent. The stored
                // receipt is returned as success, with its items loaded. Nothing is inserted and
                // stock is not touched, even if the new items differ.
                if (!string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
                {
                    var existing = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                        .FirstOrDefault(r => r.ReceiptNumber == receipt.ReceiptNumber);
                    if (existing != null)
                    {
                        PopulateSaleItems(new System.Collections.Generic.List<SaleReceipt> { existing });
                        return SaleResult.Ok(existing);
                    }
                }

                if (string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
                {
                    // The sequence part is the total number of stored receipts plus one, padded to
                    // four digits. With 41 receipts already stored, the number ends in -0042,
                    // whatever day they were made on.
                    var count = DatabaseContext.Instance.Db.Table<SaleReceipt>().Count();
                    receipt.ReceiptNumber = $"FAC-{System.DateTime.Now:yyyyMMdd}-{count + 1:D4}";
                }

                // An unset date becomes the current local time. A UTC date is converted to local
                // time. Local and unspecified dates are kept as given.
                if (receipt.Date == default)
                {
                    receipt.Date = System.DateTime.Now;
                }
                else if (receipt.Date.Kind == System.DateTimeKind.Utc)
                {
                    receipt.Date = receipt.Date.ToLocalTime();
                }

                // A new sale has no cancellation waiting to be sent, so the flag starts as true.
                receipt.IsCancellationSynced = true;

                // The lambda cannot return a result, so a failure inside the transaction is passed
                // out through this variable.
                string stockError = null;

                DatabaseContext.Instance.Db.RunInTransaction(() =>
                {
                    var articlesCache = new Dictionary<string, ArticleItem>(System.StringComparer.OrdinalIgnoreCase);
                    // Lines are grouped by trimmed UGS, ignoring case, so split lines of one
                    // article are checked against stock together. For example, lines of 3 and 4
                    // against a stock of 6 ask for 7 and fail.
                    var groupedItems = receipt.Items.GroupBy(i => (i.ArticleUgs ?? string.Empty).Trim(), System.StringComparer.OrdinalIgnoreCase);

                    foreach (var group in groupedItems)
                    {
                        int totalRequested = group.Sum(x => x.Quantity);
                        var firstItem = group.First();

                        // The fetched articles are cached under the group key. The insert loop can
                        // then fill in missing purchase prices without a second lookup.
                        var article = InventoryRepository.Instance.GetArticleByUgs(group.Key);
                        if (article == null)
                        {
                            stockError = $"Article introuvable: {firstItem.Designation} ({group.Key})";
                            // Leaving the lambda here happens before any insert, so a failed check
                            // writes nothing.
                            return;
                        }

                        articlesCache[group.Key] = article;

                        // If the stored quantity does not parse as an integer, the stock check for
                        // that article is skipped and the sale goes ahead.
                        if (int.TryParse(article.Quantity, out var currentQty) && currentQty < totalRequested)
                        {
                            stockError = $"Stock insuffisant pour l'article: {firstItem.Designation}. Demandé: {totalRequested}, Disponible: {currentQty}";
                            return;
                        }
                    }

                    // The receipt row is inserted before its items. Each item then takes its
                    // ReceiptId from receipt.Id.
                    DatabaseContext.Instance.Db.Insert(receipt);

                    foreach (var item in receipt.Items)
                    {
                        if (string.IsNullOrWhiteSpace(item.Id))
                        {
                            item.Id = System.Guid.NewGuid().ToString("N");
                        }
                        item.ReceiptId = receipt.Id;

                        // A missing purchase price, zero or below, is copied from the article's
                        // stored purchase price, parsed with invariant culture. The line keeps a
                        // cost even if the article's price changes later.
                        if (item.PurchasePrice <= 0)
                        {
                            if (articlesCache.TryGetValue((item.ArticleUgs ?? string.Empty).Trim(), out var article))
                            {
                                if (decimal.TryParse(article.PurchasePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var pp))
                                    item.PurchasePrice = pp;
                            }
                        }

                        DatabaseContext.Instance.Db.Insert(item);

                        // The quantity is passed as a negative number, so each line lowers stock
                        // by what it sold.
                        InventoryRepository.Instance.AdjustArticleQuantity(
                            item.ArticleUgs ?? string.Empty,
                            -item.Quantity,
                            "Vente",
                            $"Vente - Reçu {receipt.ReceiptNumber}",
                            recordMovement: false);
                    }
                });

                if (stockError != null)
                {
                    return SaleResult.Fail(stockError);
                }

                // Listeners are told only after the transaction has finished and no stock error
                // was recorded.
                InventoryRepository.Instance.NotifyChanges();
                SaleRecorded?.Invoke(this, receipt);

                // The returned task is not awaited, so the method returns before the push
                // finishes.
                CloudSyncService.Instance.PushSaleAndMarkSyncedAsync(receipt);

                return SaleResult.Ok(receipt);
            }
        }

        /// <summary>
        /// Saves a post-facto retroactive sale and optionally deducts from stock.
        /// </summary>
        public SaleResult SaveRetroactiveSale(SaleReceipt receipt, bool deductStock)
        {
            // The sale is recorded after the fact. Stock is checked and lowered only when
            // deductStock is true, and any stock movement is dated at the receipt's own date.
            lock (_sync)
            {
                if (receipt.Items == null || receipt.Items.Count == 0)
                    return SaleResult.Fail("La régularisation ne contient aucun article.");

                // The duplicate check works as in SaveSale: a matching stored number returns that
                // receipt as success and writes nothing.
                if (!string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
                {
                    var existing = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                        .FirstOrDefault(r => r.ReceiptNumber == receipt.ReceiptNumber);
                    if (existing != null)
                    {
                        PopulateSaleItems(new System.Collections.Generic.List<SaleReceipt> { existing });
                        return SaleResult.Ok(existing);
                    }
                }

                receipt.IsRetroactive = true;
                // DeductedFromStock records whether stock was lowered. CancelSale reads it to
                // decide whether to put the stock back.
                receipt.DeductedFromStock = deductStock;
                receipt.IsCancellationSynced = true;

                if (string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
                {
                    var count = DatabaseContext.Instance.Db.Table<SaleReceipt>().Count();
                    // The number uses the "REG-" prefix and the receipt's own date instead of
                    // today. Its sequence is still the count of all stored receipts plus one.
                    receipt.ReceiptNumber = $"REG-{receipt.Date:yyyyMMdd}-{count + 1:D4}";
                }

                if (receipt.Date == default)
                {
                    receipt.Date = System.DateTime.Now;
                }

                string stockError = null;

                DatabaseContext.Instance.Db.RunInTransaction(() =>
                {
                    // Without stock deduction, no article lookup or quantity check is done, so
                    // items for unknown articles are still saved.
                    if (deductStock)
                    {
                        var groupedItems = receipt.Items.GroupBy(i => (i.ArticleUgs ?? string.Empty).Trim(), System.StringComparer.OrdinalIgnoreCase);
                        foreach (var group in groupedItems)
                        {
                            int totalRequested = group.Sum(x => x.Quantity);
                            var firstItem = group.First();

                            var article = InventoryRepository.Instance.GetArticleByUgs(group.Key);
                            if (article == null)
                            {
                                stockError = $"Article introuvable: {firstItem.Designation} ({group.Key})";
                                return;
                            }
                            if (int.TryParse(article.Quantity, out var currentQty) && currentQty < totalRequested)
                            {
                                stockError = $"Stock insuffisant pour '{firstItem.Designation}'. Demandé: {totalRequested}, Disponible actuel: {currentQty}";
                                return;
                            }
                        }
                    }

                    DatabaseContext.Instance.Db.Insert(receipt);

                    foreach (var item in receipt.Items)
                    {
                        if (string.IsNullOrWhiteSpace(item.Id))
                        {
                            item.Id = System.Guid.NewGuid().ToString("N");
                        }
                        item.ReceiptId = receipt.Id;

                        if (item.PurchasePrice <= 0)
                        {
                            // Unlike SaveSale, this looks the article up again for each line and
                            // passes the UGS untrimmed.
                            var article = InventoryRepository.Instance.GetArticleByUgs(item.ArticleUgs);
                            if (article != null && decimal.TryParse(article.PurchasePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var pp))
                                item.PurchasePrice = pp;
                        }

                        DatabaseContext.Instance.Db.Insert(item);

                        if (deductStock)
                        {
                            // The movement is recorded at receipt.Date, so stock history shows the
                            // change when the sale actually happened.
                            InventoryRepository.Instance.AdjustArticleQuantityAt(
                                item.ArticleUgs,
                                -item.Quantity,
                                "Vente",
                                $"Régularisation Vente ({receipt.Date:dd/MM/yyyy HH:mm}) - Reçu {receipt.ReceiptNumber}",
                                receipt.Date,
                                recordMovement: false);
                        }
                    }
                });

                if (stockError != null)
                {
                    return SaleResult.Fail(stockError);
                }

                InventoryRepository.Instance.NotifyChanges();
                SaleRecorded?.Invoke(this, receipt);

                // As in SaveSale, the push runs in the background and the method does not wait for
                // it.
                CloudSyncService.Instance.PushSaleAndMarkSyncedAsync(receipt);

                return SaleResult.Ok(receipt);
            }
        }

        /// <summary>
        /// Gets all registered post-facto retroactive sales.
        /// </summary>
        public IReadOnlyList<SaleReceipt> GetRetroactiveSales(int limit = 50)
        {
            lock (_sync)
            {
                // Only receipts flagged as retroactive are returned, newest first, at most limit
                // of them.
                var sales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                    .Where(r => r.IsRetroactive)
                    .OrderByDescending(r => r.Date)
                    .Take(limit)
                    .ToList();
                PopulateSaleItems(sales);
                return sales;
            }
        }

        /// <summary>
        /// Creates about a year of sample sales from the current articles. It does nothing if more
        /// than 10 receipts exist or there are no articles. The rows are not written in a
        /// transaction.
        /// </summary>
        public void SeedAnnualData()
        {
            lock (_sync)
            {
                var count = DatabaseContext.Instance.Db.Table<SaleReceipt>().Count();
                if (count > 10) return; // Évite de remplir plusieurs fois si des données manuelles existent déjà en grand nombre

                var articles = InventoryRepository.Instance.GetArticles().ToList();
                if (!articles.Any()) return;

                var random = new System.Random();
                var now = System.DateTime.Now;
                // Génére des ventes sur les 12 derniers mois
                var d = now.AddYears(-1);

                while (d <= now)
                {
                    // Random.Next treats the upper bound as exclusive. A receipt gets 1 to 3 lines
                    // here, and each line gets 1 or 2 units below.
                    int txCount = random.Next(1, 4); // 1 à 3 articles par reçu
                    var items = new List<SaleItem>();
                    decimal totalAmount = 0m;

                    for (int i = 0; i < txCount; i++)
                    {
                        var art = articles[random.Next(articles.Count)];
                        decimal price = 0m;
                        // The sale price is parsed with the current culture. If parsing fails, the
                        // price is 0 and the line is worth nothing.
                        decimal.TryParse(art.SalePrice, out price);
                        int qty = random.Next(1, 3);

                        items.Add(new SaleItem
                        {
                            ArticleUgs = art.Ugs,
                            Designation = art.Title,
                            UnitPrice = price,
                            Quantity = qty,
                            TotalPrice = price * qty
                        });
                        totalAmount += price * qty;
                    }

                    // Counting again on every pass makes the sequence part of each sample number
                    // grow along with the stored receipts.
                    var totalCount = DatabaseContext.Instance.Db.Table<SaleReceipt>().Count();
                    var rc = new SaleReceipt
                    {
                        ReceiptNumber = $"FAC-{d:yyyyMMdd}-{totalCount + 1:D4}",
                        Date = d,
                        Items = items,
                        TotalAmount = totalAmount,
                        TotalDiscount = 0
                    };

                    DatabaseContext.Instance.Db.Insert(rc);

                    foreach (var item in items)
                    {
                        item.ReceiptId = rc.Id;
                        DatabaseContext.Instance.Db.Insert(item);

                        // Sample sales lower stock at their own timestamps and record a movement,
                        // unlike the real save paths, which pass false.
                        InventoryRepository.Instance.AdjustArticleQuantityAt(
                            item.ArticleUgs,
                            -item.Quantity,
                            "Vente",
                            $"Vente Seed - {rc.ReceiptNumber}",
                            d,
                            recordMovement: true);
                    }

                    // Avance de 8 à 15 heures
                    d = d.AddHours(random.Next(8, 16));
                }
            }
        }

        /// <summary>
        /// A sale that cannot be found, or is already cancelled, fails before anything changes.
        /// Items are loaded first because restoring stock needs them.
        /// </summary>
        public SaleResult CancelSale(string id, string cancelledBy, bool syncToCloud = true, bool restoreStock = true)
        {
            lock (_sync)
            {
                var receipt = DatabaseContext.Instance.Db.Table<SaleReceipt>().FirstOrDefault(r => r.Id == id);
                if (receipt == null)
                    return SaleResult.Fail("Vente introuvable.");

                if (receipt.IsCancelled)
                    return SaleResult.Fail("Cette vente est déjà annulée.");

                PopulateSaleItems(new System.Collections.Generic.List<SaleReceipt> { receipt });

                try
                {
                    DatabaseContext.Instance.Db.RunInTransaction(() =>
                    {
                        // 1. Mark the sale as cancelled
                        receipt.IsCancelled = true;
                        receipt.CancelledAt = System.DateTime.Now;
                        receipt.CancelledBy = cancelledBy;
                        // The cancellation stays pending until it has been sent to the cloud.
                        receipt.IsCancellationSynced = !syncToCloud;

                        DatabaseContext.Instance.Db.Update(receipt);

                        // 2. Restore stock levels only for sales that successfully deducted from stock
                        if (restoreStock && receipt.DeductedFromStock)
                        {
                            foreach (var item in receipt.Items)
                            {
                                InventoryRepository.Instance.AdjustArticleQuantity(
                                    item.ArticleUgs,
                                    item.Quantity,
                                    "Annulation",
                                    "Annulation Reçu " + receipt.ReceiptNumber,
                                    recordMovement: false);
                            }
                        }
                    });

                    InventoryRepository.Instance.NotifyChanges();
                    // The event and the cloud call run only after the transaction returns without
                    // throwing.
                    SaleCancelled?.Invoke(this, receipt);

                    // Synchronize the cancellation status to the cloud server.
                    if (syncToCloud)
                    {
                        CloudSyncService.Instance.CancelSaleAndMarkSyncedAsync(receipt);
                    }

                    return SaleResult.Ok(receipt);
                }
                catch (System.Exception ex)
                {
                    // An exception from the transaction is turned into a failure result with its
                    // message, instead of being thrown to the caller.
                    return SaleResult.Fail("Erreur lors de l'annulation: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Calculates day-by-day performance metric for the given period.
        /// </summary>
        public IReadOnlyList<DailyPerformance> GetDailyPerformance(System.DateTime start, System.DateTime end)
        {
            lock (_sync)
            {
                var sales = GetSalesByDateRange(start, end).Where(s => !s.IsCancelled);
                
                // Deleted articles are included so that old sales of removed products can still
                // find a purchase price.
                var allArticles = InventoryRepository.Instance.GetAllArticlesIncludingDeleted();
                // Each UGS, matched without case, maps to the purchase price of the first article
                // with that code. A price that does not parse maps to 0.
                var priceMap = allArticles
                    .Where(a => !string.IsNullOrEmpty(a.Ugs))
                    .GroupBy(a => a.Ugs, System.StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => 
                    {
                        decimal pp;
                        decimal.TryParse(g.First().PurchasePrice, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out pp);
                        return pp;
                    }, System.StringComparer.OrdinalIgnoreCase);
                
                var dailyMap = new System.Collections.Generic.Dictionary<System.DateTime, DailyPerformance>();

                // Every calendar day from start to end gets an entry first, so days without sales
                // appear with zero values.
                for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
                {
                    dailyMap[d] = new DailyPerformance { Date = d };
                }

                foreach (var sale in sales)
                {
                    var day = sale.Date.Date;
                    // Only sales that fall on one of the prepared days are counted.
                    if (dailyMap.ContainsKey(day))
                    {
                        dailyMap[day].TransactionCount++;
                        dailyMap[day].Revenue += sale.TotalAmount;
                        
                        decimal costOfGoods = 0m;
                        foreach (var item in sale.Items)
                        {
                            // The price stored on the line is preferred. The article map is used
                            // only when that price is zero or less.
                            decimal pp = item.PurchasePrice;
                            if (pp <= 0 && !string.IsNullOrWhiteSpace(item.ArticleUgs))
                            {
                                // On a miss, TryGetValue sets pp to 0, so the line is treated as
                                // having no known cost.
                                priceMap.TryGetValue(item.ArticleUgs.Trim(), out pp);
                            }
                            if (pp > 0)
                            {
                                // For example, 3 units at a purchase price of 4 add 12. Lines
                                // without a known cost add nothing, so their whole sale amount
                                // counts as profit.
                                costOfGoods += item.Quantity * pp;
                            }
                        }
                        
                        // Profit is the amount actually paid minus cost. A sale of 20 with a cost
                        // of 12 adds 8 to the day.
                        dailyMap[day].Profit += (sale.TotalAmount - costOfGoods);
                    }
                }

                // Days are returned in ascending date order, unlike the other lists here, which
                // are newest first.
                return dailyMap.Values.OrderBy(d => d.Date).ToList();
            }
        }
    }
}
