/*
 * Checks the sales repository against the shared singleton database. Each test first empties the
 * receipt, line, article and stock-flow tables, writes rows straight into the database, then calls
 * the repository. Date-range queries, product and seller rankings, retroactive sales and
 * cancellations are checked against hand-computed numbers. Tests depend on that shared state and
 * on the order clear, write, then query.
 */
using BelviTec.Models;
using Xunit;

namespace BelviTec.Tests;

public class SalesTests
{
    private static SalesRepository Sales => SalesRepository.Instance;
    /// <summary>
    /// Fixed reference day; the ranges below run from its midnight to one tick before the next
    /// midnight.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 10);

    private static SQLite.SQLiteConnection ClearedDb()
    {
        // Rows left by earlier tests in the process-wide database would otherwise change the
        // counts and totals asserted here.
        var db = DatabaseContext.Instance.Db;
        db.DeleteAll<SaleReceipt>();
        db.DeleteAll<SaleItem>();
        db.DeleteAll<InventoryArticle>();
        db.DeleteAll<InventoryFlowEntry>();
        return db;
    }

    private static SaleReceipt Receipt(string number, DateTime date, string seller, decimal total, params SaleItem[] items)
    {
        var receipt = new SaleReceipt { ReceiptNumber = number, Date = date, CreatedByUserName = seller, TotalAmount = total };
        var db = DatabaseContext.Instance.Db;
        // The receipt is inserted before its lines so each line can take its Id as ReceiptId.
        // Stock is not touched here, so DeductedFromStock keeps the model's default.
        db.Insert(receipt);
        foreach (var item in items)
        {
            item.ReceiptId = receipt.Id;
            db.Insert(item);
        }
        return receipt;
    }

    /// <summary>
    /// UnitPrice is derived from the line total: Line(..., 2, 6000m) gives 3000. A quantity of zero
    /// would throw DivideByZeroException.
    /// </summary>
    private static SaleItem Line(string ugs, string name, int quantity, decimal total) =>
        new() { ArticleUgs = ugs, Designation = name, Quantity = quantity, UnitPrice = total / quantity, TotalPrice = total };

    private static InventoryArticle StockArticle(SQLite.SQLiteConnection db, string ugs, int quantity)
    {
        // A fresh 32-digit hex GUID as Id keeps articles from colliding across tests.
        var article = new InventoryArticle { Id = Guid.NewGuid().ToString("N"), Ugs = ugs, Name = "Savon", Quantity = quantity, LastRestockQuantity = quantity, PurchasePrice = 300, SalePrice = 500 };
        db.Insert(article);
        return article;
    }

    /// <summary>Two valid sales on Day, one cancelled sale on Day and one sale the day before.</summary>
    private static void WriteSalesOfTheDay()
    {
        ClearedDb();
        // Lines 6000 + 4000 paid 8000: a receipt discount of 20% spread over the lines.
        Receipt("FAC-1", Day.AddHours(10), "Awa", 8000m, Line("3000000000001", "Riz 5kg", 2, 6000m), Line("3000000000002", "Huile 1L", 1, 4000m));
        // The padded UGS checks that product totals trim it.
        Receipt("FAC-2", Day.AddHours(18), "Moussa", 9000m, Line(" 3000000000001 ", "Riz 5kg", 3, 9000m));
        var cancelled = Receipt("FAC-3", Day.AddHours(12), "Awa", 50000m, Line("3000000000002", "Huile 1L", 10, 50000m));
        // The flag is set after insert, so an Update is needed to store it.
        cancelled.IsCancelled = true;
        DatabaseContext.Instance.Db.Update(cancelled);
        // 23:00 on the previous day falls just outside the range.
        Receipt("FAC-0", Day.AddDays(-1).AddHours(23), "Awa", 70000m, Line("3000000000003", "Sucre", 7, 70000m));
    }

    [Fact]
    public void SalesByDateRangeReturnsTheReceiptsOfTheRangeWithTheirLines()
    {
        WriteSalesOfTheDay();

        // The end bound is the last tick of Day, so FAC-0 is excluded but the cancelled FAC-3 is
        // still returned.
        var sales = Sales.GetSalesByDateRange(Day, Day.AddDays(1).AddTicks(-1));

        // Newest first: 18:00, 12:00, 10:00.
        Assert.Equal(new[] { "FAC-2", "FAC-3", "FAC-1" }, sales.Select(s => s.ReceiptNumber));
        Assert.Equal(2, sales.Single(s => s.ReceiptNumber == "FAC-1").Items.Count);
        Assert.Equal(10, Assert.Single(sales.Single(s => s.ReceiptNumber == "FAC-3").Items).Quantity);
        // Both bounds are included.
        Assert.Equal(new[] { "FAC-2", "FAC-1" }, Sales.GetSalesByDateRange(Day.AddHours(10), Day.AddHours(18)).Where(s => !s.IsCancelled).Select(s => s.ReceiptNumber));
    }

    [Fact]
    public void ProductAndSellerPerformanceCountOnlyValidSalesOfTheRange()
    {
        WriteSalesOfTheDay();
        var end = Day.AddDays(1).AddTicks(-1);

        var products = Sales.GetProductPerformance(Day, end);

        Assert.Equal(2, products.Count);
        // The same UGS with surrounding spaces counts as one product.
        var riz = products[0];
        // FAC-1's lines total 10000 but it was paid 8000, a factor of 0.8. Riz gets 6000 × 0.8 =
        // 4800 plus 9000 from FAC-2, giving 13800, and quantity 2 + 3 = 5.
        Assert.Equal(("Riz 5kg", 5, 13800m), (riz.Name, riz.QuantitySold, riz.TotalRevenue));
        // Percentage follows quantity against the top product: 5 of 5 is 100, so Huile's 1 of 5 is
        // 20.
        Assert.Equal(100d, riz.Percentage, 6);
        var huile = products[1];
        // Huile gets 4000 × 0.8 = 3200; the 10 units of cancelled FAC-3 are left out.
        Assert.Equal(("Huile 1L", 1, 3200m), (huile.Name, huile.QuantitySold, huile.TotalRevenue));
        Assert.Equal(20d, huile.Percentage, 6);

        var sellers = Sales.GetEmployeePerformance(Day, end);

        // Ranked by revenue. Awa has only FAC-1, since FAC-3 is cancelled and FAC-0 falls on the
        // previous day.
        Assert.Equal(new[] { "Moussa", "Awa" }, sellers.Select(s => s.Name));
        Assert.Equal((1, 9000m, 100d), (sellers[0].SalesCount, sellers[0].TotalRevenue, sellers[0].Percentage));
        Assert.Equal((1, 8000m), (sellers[1].SalesCount, sellers[1].TotalRevenue));
        // Seller percentage is revenue against the top seller: 8000 / 9000 × 100 ≈ 88.9.
        Assert.Equal(8000d / 9000d * 100, sellers[1].Percentage, 6);
    }

    [Fact]
    public void RetroactiveSaleWithoutDeductionIsStoredAndLeavesStockAlone()
    {
        var db = ClearedDb();
        var article = StockArticle(db, "3000000000010", 5);
        var receipt = new SaleReceipt
        {
            Date = new DateTime(2025, 1, 15, 14, 30, 0),
            TotalAmount = 4000m,
            CreatedByUserName = "Awa",
            RetroactiveReason = "Vente du marché oubliée",
            // More than the 5 in stock: without deduction no stock check is made.
            Items = { new SaleItem { ArticleUgs = "3000000000010", Designation = "Savon", Quantity = 8, UnitPrice = 500, PurchasePrice = 300, TotalPrice = 4000 } }
        };

        // No ReceiptNumber is set, so the repository builds one from the sale date with a per-day
        // counter, checked below as REG-20250115-0001.
        var result = Sales.SaveRetroactiveSale(receipt, deductStock: false);

        Assert.True(result.Success, result.ErrorMessage);
        var stored = db.Find<SaleReceipt>(receipt.Id);
        Assert.True(stored.IsRetroactive);
        Assert.False(stored.DeductedFromStock);
        Assert.Equal("REG-20250115-0001", stored.ReceiptNumber);
        Assert.Equal(new DateTime(2025, 1, 15, 14, 30, 0), stored.Date);
        Assert.Equal(8, Assert.Single(Assert.Single(Sales.GetRetroactiveSales()).Items).Quantity);
        Assert.Equal(5, db.Find<InventoryArticle>(article.Id).Quantity);
        Assert.Empty(db.Table<InventoryFlowEntry>().ToList());

        // Saving the same receipt number again returns the stored receipt without a second copy.
        var again = Sales.SaveRetroactiveSale(new SaleReceipt { ReceiptNumber = "REG-20250115-0001", Items = { new SaleItem { ArticleUgs = "3000000000010", Quantity = 1, PurchasePrice = 300 } } }, deductStock: false);
        Assert.True(again.Success);
        Assert.Equal(receipt.Id, again.Receipt!.Id);
        Assert.Equal(1, db.Table<SaleReceipt>().Count());

        // An empty receipt is refused.
        Assert.False(Sales.SaveRetroactiveSale(new SaleReceipt(), deductStock: false).Success);
    }

    [Fact]
    public void CancellationWithoutStockRestoreCancelsOnceAndLeavesStockAlone()
    {
        var db = ClearedDb();
        var article = StockArticle(db, "3000000000020", 7);
        var receipt = Receipt("FAC-20", Day, "Awa", 1500m, Line("3000000000020", "Savon", 3, 1500m));
        // This comes from the model's default, since Receipt never sets it. The cancellation below
        // must still leave all 7 units in stock.
        Assert.True(receipt.DeductedFromStock);

        var result = Sales.CancelSale(receipt.Id, "Gérant", syncToCloud: false, restoreStock: false);

        Assert.True(result.Success, result.ErrorMessage);
        var stored = db.Find<SaleReceipt>(receipt.Id);
        Assert.True(stored.IsCancelled);
        Assert.Equal("Gérant", stored.CancelledBy);
        Assert.NotNull(stored.CancelledAt);
        // The cancellation counts as synced even though syncToCloud is false.
        Assert.True(stored.IsCancellationSynced);
        Assert.Equal(7, db.Find<InventoryArticle>(article.Id).Quantity);

        var twice = Sales.CancelSale(receipt.Id, "Gérant", syncToCloud: false, restoreStock: false);
        // A second cancel of the same receipt fails, and so does an unknown id. The stock stays at
        // 7 throughout.
        Assert.False(twice.Success);
        Assert.Contains("déjà annulée", twice.ErrorMessage);
        Assert.False(Sales.CancelSale("inconnu", "Gérant", syncToCloud: false, restoreStock: false).Success);
        Assert.Equal(7, db.Find<InventoryArticle>(article.Id).Quantity);
    }
}
