/*
 * Checks the inventory repository against the shared SQLite database. Each data test first wipes
 * the inventory, flow, category, unit and sale tables through ClearedDb, seeds rows directly with
 * db.Insert, and then checks what the repository's queries and commands return. The database and
 * repository are process-wide singletons, so every data test relies on that wipe to drop rows left
 * by earlier tests. The low-stock rule checks call static helpers and need no data.
 */
using BelviTec.Models;
using Xunit;

namespace BelviTec.Tests;

public class InventoryTests
{
    private static InventoryRepository Repo => InventoryRepository.Instance;

    /// <summary>
    /// Sale tables are emptied too because the dashboard metrics sum receipts. The connection is
    /// returned so tests can seed rows directly.
    /// </summary>
    private static SQLite.SQLiteConnection ClearedDb()
    {
        var db = DatabaseContext.Instance.Db;
        db.DeleteAll<InventoryArticle>();
        db.DeleteAll<InventoryFlowEntry>();
        db.DeleteAll<InventoryCategory>();
        db.DeleteAll<InventoryUnit>();
        db.DeleteAll<SaleReceipt>();
        db.DeleteAll<SaleItem>();
        return db;
    }

    /// <summary>
    /// Only the UGS, quantities, price and deleted flag vary between rows. A lastRestock of 0
    /// leaves no restock reference, so the current quantity serves as the reference.
    /// </summary>
    private static InventoryArticle Article(string ugs, int quantity, int lastRestock = 0, decimal salePrice = 0, bool deleted = false) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Ugs = ugs,
        Name = "Article " + ugs,
        Category = "Divers",
        Unit = "Pièce",
        Quantity = quantity,
        LastRestockQuantity = lastRestock,
        SalePrice = salePrice,
        CreatedAtUtc = DateTime.UtcNow,
        UpdatedAtUtc = DateTime.UtcNow,
        IsDeleted = deleted
    };

    [Fact]
    public void CategoriesAndUnitsAreAddedAndRemoved()
    {
        var db = ClearedDb();

        // Names are trimmed, and adding an existing name returns it instead of failing, so the
        // list below holds one entry per name.
        Assert.Equal("Boissons", Repo.AddCategory("  Boissons "));
        Assert.Equal("Boissons", Repo.AddCategory("Boissons"));
        Repo.AddCategory("Conserves");
        Assert.Equal(new[] { "Boissons", "Conserves" }, Repo.GetCategories());
        Assert.Throws<ArgumentException>(() => Repo.AddCategory("   "));

        // Removing a category moves its articles to "Divers", which is then created.
        var soda = Article("2000000000001", 5);
        soda.Category = "Boissons";
        db.Insert(soda);
        Repo.DeleteCategory("Boissons");
        Assert.Equal(new[] { "Conserves", "Divers" }, Repo.GetCategories());
        // The row is re-read from the database to show the move was written.
        Assert.Equal("Divers", db.Find<InventoryArticle>(soda.Id).Category);

        // Units follow the same trim, duplicate and blank rules as categories.
        Assert.Equal("Kg", Repo.AddUnit(" Kg"));
        Repo.AddUnit("Kg");
        Repo.AddUnit("Litre");
        Assert.Equal(new[] { "Kg", "Litre" }, Repo.GetUnits());
        Assert.Throws<ArgumentException>(() => Repo.AddUnit(""));
        Repo.DeleteUnit("Kg");
        Assert.Equal(new[] { "Litre" }, Repo.GetUnits());
    }

    [Fact]
    public void SoftDeletedArticleIsHiddenButKeptAndListed()
    {
        var db = ClearedDb();
        var article = Article("2000000000010", 8, 8, 100);
        db.Insert(article);

        // A live UGS cannot be added twice, and a blank one is refused.
        var duplicate = Repo.AddArticle(new NewArticleInput { Ugs = " 2000000000010 ", Name = "Doublon", Quantity = 1 });
        Assert.False(duplicate.Success);
        Assert.Contains("déjà utilisé", duplicate.ErrorMessage);
        Assert.False(Repo.AddArticle(new NewArticleInput { Ugs = "  ", Name = "Sans code" }).Success);

        // Deletion goes by UGS and only flags the row. Every live query then skips it, while
        // GetSoftDeletedUgs still reports it.
        Repo.DeleteArticle("2000000000010");

        Assert.Empty(Repo.GetArticles());
        Assert.Empty(Repo.GetArticlesWithMetrics());
        Assert.False(Repo.UgsExists("2000000000010"));
        Assert.Equal(new[] { "2000000000010" }, Repo.GetSoftDeletedUgs());
        // The row stays in the table with its flag, its deletion time and its quantity of 8.
        var row = db.Find<InventoryArticle>(article.Id);
        Assert.True(row.IsDeleted);
        Assert.NotNull(row.DeletedAtUtc);
        Assert.Equal(8, row.Quantity);
    }

    [Fact]
    public void LowStockRuleBoundaries()
    {
        // Reference 25 at 10%: ceil(2.5) = 3, so 3 is low and 4 is not.
        Assert.True(InventoryRepository.IsLowStock(3, 25, 10));
        Assert.False(InventoryRepository.IsLowStock(4, 25, 10));
        // A single unit left is always low.
        Assert.True(InventoryRepository.IsLowStock(1, 5, 10));
        // With reference 5 at 10%, ceil(0.5) = 1, so a quantity of 2 is above the cut-off.
        Assert.False(InventoryRepository.IsLowStock(2, 5, 10));
        // A threshold of 0 or less means 10%.
        Assert.True(InventoryRepository.IsLowStock(3, 25, 0));
        // A negative threshold falls back to 10% like zero, giving the same cut-off of 3.
        Assert.False(InventoryRepository.IsLowStock(4, 25, -5));
        // Without a restock reference the current quantity is the reference.
        Assert.False(InventoryRepository.IsLowStock(5, 0, 10));
        // At 100% the cut-off is the reference itself (5), so a quantity of 5 is low.
        Assert.True(InventoryRepository.IsLowStock(5, 0, 100));
        // Empty stock is not "low" but is an alert; an alert also covers low stock.
        Assert.False(InventoryRepository.IsLowStock(0, 25, 10));
        Assert.True(InventoryRepository.IsStockAlert(0, 25, 10));
        Assert.True(InventoryRepository.IsStockAlert(-2, 25, 10));
        // A quantity of 3 against 25 at 10% is low, so it alerts; 4 is neither low nor an alert.
        Assert.True(InventoryRepository.IsStockAlert(3, 25, 10));
        Assert.False(InventoryRepository.IsStockAlert(4, 25, 10));
    }

    [Fact]
    public void DashboardMetricsCountLiveStockAndValidSales()
    {
        var db = ClearedDb();
        db.Insert(Article("2000000000031", 100, 100, 10m));   // healthy
        db.Insert(Article("2000000000032", 1, 50, 20m));      // low
        db.Insert(Article("2000000000033", 0, 40, 30m));      // out of stock
        db.Insert(Article("2000000000034", 0, 40, 999m, deleted: true));
        var now = DateTime.Now;
        db.Insert(new SaleReceipt { ReceiptNumber = "FAC-1", Date = now, TotalAmount = 300m });
        db.Insert(new SaleReceipt { ReceiptNumber = "FAC-2", Date = now, TotalAmount = 999m, IsCancelled = true });
        db.Insert(new SaleReceipt { ReceiptNumber = "FAC-3", Date = now.AddMonths(-2), TotalAmount = 200m });

        var metrics = Repo.GetDashboardMetrics();

        // Stock value sums quantity times sale price: 100x10 + 1x20 + 0x30 = 1020.
        Assert.Equal(1020m, metrics.TotalStockValue);
        Assert.Equal(101, metrics.TotalPhysicalItems);
        // Only the three live articles count; the soft-deleted one is left out.
        Assert.Equal(3, metrics.TotalArticlesCount);
        // The low row (1 of 50) and the empty row (0 of 40) both alert, hence 2.
        Assert.Equal(2, metrics.LowStockAlertsCount);
        // Revenue sums the non-cancelled receipts of any date: 300 + 200 = 500.
        Assert.Equal(500m, metrics.TotalSalesRevenue);
        // Only the valid receipt of the current month counts; the one dated two months back is
        // excluded.
        Assert.Equal(300m, metrics.TotalMonthlySales);
    }

    [Fact]
    public void GlobalRecentFlowsShowTheLatestFifteenNewestFirst()
    {
        var db = ClearedDb();
        var riz = Article("2000000000041", 10);
        riz.Name = "Riz 5kg";
        db.Insert(riz);
        // Sales start a day back, one minute apart, and the other four entries come hours later,
        // so timestamps fix the expected order.
        var start = DateTime.UtcNow.AddDays(-1);
        for (int i = 0; i < 13; i++)
        {
            db.Insert(new InventoryFlowEntry { Id = "old" + i, ArticleUgs = riz.Ugs, Type = "Vente", Delta = -1, CreatedAtUtc = start.AddMinutes(i) });
        }
        // This UGS matches no article, so the entry is shown under a placeholder name.
        db.Insert(new InventoryFlowEntry { Id = "unknown", ArticleUgs = "9999999999999", Type = "Perte", Delta = -2, CreatedAtUtc = start.AddHours(1) });
        db.Insert(new InventoryFlowEntry { Id = "edit", ArticleUgs = riz.Ugs, Type = "Modification", Delta = 4, CreatedAtUtc = start.AddHours(2) });
        db.Insert(new InventoryFlowEntry { Id = "out", ArticleUgs = riz.Ugs, Type = "Ajustement", Delta = -3, CreatedAtUtc = start.AddHours(3) });
        db.Insert(new InventoryFlowEntry { Id = "in", ArticleUgs = riz.Ugs, Type = "Stockage", Delta = 5, CreatedAtUtc = start.AddHours(4) });

        var flows = Repo.GetGlobalRecentFlows();

        Assert.Equal(15, flows.Count);
        Assert.Equal(("Riz 5kg", "Stockage", "+5", "#00bf63"), (flows[0].ArticleName, flows[0].FlowType, flows[0].Delta, flows[0].IconColor));
        Assert.Equal(("Ajustement", "-3", "#e74c3c"), (flows[1].FlowType, flows[1].Delta, flows[1].IconColor));
        // An edit entry gets an empty delta label even though its stored delta is 4.
        Assert.Equal(("Modification", ""), (flows[2].FlowType, flows[2].Delta));
        Assert.Equal(("Article inconnu", "-2"), (flows[3].ArticleName, flows[3].Delta));
        Assert.Equal(start.AddHours(4).ToLocalTime().ToString("dd/MM/yyyy HH:mm"), flows[0].DateLabel);
        // Of the 17 movements, the two oldest are left out.
        Assert.Equal(11, flows.Count(f => f.FlowType == "Vente"));
    }
}
