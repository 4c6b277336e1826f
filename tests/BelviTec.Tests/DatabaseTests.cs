/*
 * Tests the SQLite database setup: the schema a fresh database has, the one-time import of legacy
 * inventory.json and sales.json files from the data directory, and the sample store seed. Each
 * import test writes a legacy file and builds a second DatabaseContext to rerun the start-up work.
 * It then checks through the shared Instance connection that the rows arrived and that the file
 * was renamed with a .migrated suffix. All tests share the singleton's database file, so each
 * import test first empties the tables it counts and deletes leftover legacy files, and deletes
 * them again in finally.
 */
using System.Text.Json;
using BelviTec.Models;
using Xunit;

namespace BelviTec.Tests;

public class DatabaseTests
{
    /// <summary>
    /// The legacy files are written here because this is the directory the constructor reads them
    /// from.
    /// </summary>
    private static string DataDir => DatabaseContext.Instance.DataDirectory;

    /// <summary>
    /// Runs the DatabaseContext constructor again on the same database file, as a new start of
    /// the program does, then closes that second connection.
    /// </summary>
    private static void StartProgramAgain()
    {
        // With nonPublic: true, Activator can call the constructor even if it is not public, so
        // start-up runs again against the same file as Instance.
        var second = (DatabaseContext)Activator.CreateInstance(typeof(DatabaseContext), nonPublic: true)!;
        // The second instance is closed at once, and every check afterwards reads through
        // Instance.Db. The imported rows must therefore be stored in the shared file, not only in
        // this connection.
        second.CloseAndFlush();
    }

    private static void RemoveLegacyFiles(string name)
    {
        // File.Delete does not throw for a missing file, so this also works when no earlier run
        // left anything behind.
        File.Delete(Path.Combine(DataDir, name));
        File.Delete(Path.Combine(DataDir, name + ".migrated"));
    }

    [Fact]
    public void FreshDatabaseHasItsTablesColumnsAndIndex()
    {
        var db = DatabaseContext.Instance.Db;

        // QueryScalars takes the first column of each row, so this yields the names of all tables.
        var tables = db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
        foreach (string table in new[] { "SaleReceipt", "SaleItem", "InventoryArticle", "InventoryFlowEntry",
                     "InventoryCategory", "InventoryUnit", "User", "ActivityLog", "CloudStockAppliedItem" })
        {
            Assert.Contains(table, tables);
        }

        var articleColumns = db.GetTableInfo("InventoryArticle").Select(c => c.Name).ToList();
        Assert.Contains("IsDeleted", articleColumns);
        Assert.Contains("DeletedAtUtc", articleColumns);
        var receiptColumns = db.GetTableInfo("SaleReceipt").Select(c => c.Name).ToList();
        Assert.Contains("IsRetroactive", receiptColumns);
        Assert.Contains("DeductedFromStock", receiptColumns);
        Assert.Contains("IsCancellationSynced", receiptColumns);
        Assert.Contains("PurchasePrice", db.GetTableInfo("SaleItem").Select(c => c.Name));

        // Exactly one index with this name is expected, not merely at least one.
        Assert.Equal(1, db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = 'idx_salereceipt_number'"));
    }

    [Fact]
    public void LegacyInventoryJsonIsImportedOnceAndRenamed()
    {
        var db = DatabaseContext.Instance.Db;
        // These tables are emptied first so that the counts after the import come only from the
        // legacy file.
        db.DeleteAll<InventoryArticle>();
        db.DeleteAll<InventoryFlowEntry>();
        db.DeleteAll<InventoryCategory>();
        db.DeleteAll<InventoryUnit>();
        RemoveLegacyFiles("inventory.json");
        string legacyFile = Path.Combine(DataDir, "inventory.json");
        // The payload nests articles, flows, categories and units under one object, and categories
        // and units are plain strings.
        File.WriteAllText(legacyFile, JsonSerializer.Serialize(new
        {
            Articles = new[]
            {
                new InventoryArticle { Id = "old-1", Ugs = "1000000000001", Name = "Riz 5kg", Category = "Céréales", Unit = "Sac", SalePrice = 4500, Quantity = 12 },
                new InventoryArticle { Id = "old-2", Ugs = "1000000000002", Name = "Huile 1L", Category = "Huiles", Unit = "Bidon", SalePrice = 1500, Quantity = 3 }
            },
            Flows = new[] { new InventoryFlowEntry { Id = "flow-1", ArticleUgs = "1000000000001", Type = "Stockage", Delta = 12, QuantityAfter = 12 } },
            Categories = new[] { "Céréales", "Huiles" },
            Units = new[] { "Sac", "Bidon" }
        }));

        try
        {
            StartProgramAgain();

            Assert.False(File.Exists(legacyFile));
            Assert.True(File.Exists(legacyFile + ".migrated"));
            // OrderBy runs on the table query, and ToList materialises the rows before the
            // in-memory Select.
            Assert.Equal(new[] { "1000000000001", "1000000000002" },
                db.Table<InventoryArticle>().OrderBy(a => a.Ugs).ToList().Select(a => a.Ugs));
            Assert.Equal(12, db.Find<InventoryArticle>("old-1").Quantity);
            Assert.Equal("flow-1", Assert.Single(db.Table<InventoryFlowEntry>().ToList()).Id);
            Assert.Equal(new[] { "Céréales", "Huiles" }, InventoryRepository.Instance.GetCategories());
            // The units were written as Sac, Bidon but are expected back as Bidon, Sac, so this
            // checks the repository's order rather than the file's.
            Assert.Equal(new[] { "Bidon", "Sac" }, InventoryRepository.Instance.GetUnits());

            // The next start finds no legacy file and imports nothing again.
            StartProgramAgain();
            // The counts stay at 2 articles, 1 flow and 2 categories, because only the .migrated
            // file remains and it is not read again.
            Assert.Equal(2, db.Table<InventoryArticle>().Count());
            Assert.Equal(1, db.Table<InventoryFlowEntry>().Count());
            Assert.Equal(2, db.Table<InventoryCategory>().Count());
        }
        finally
        {
            RemoveLegacyFiles("inventory.json");
        }
    }

    [Fact]
    public void LegacySalesJsonImportKeepsReceiptsAndTheirLines()
    {
        var db = DatabaseContext.Instance.Db;
        db.DeleteAll<SaleReceipt>();
        db.DeleteAll<SaleItem>();
        RemoveLegacyFiles("sales.json");
        string legacyFile = Path.Combine(DataDir, "sales.json");
        File.WriteAllText(legacyFile, JsonSerializer.Serialize(new
        {
            LastReceiptNumberSequence = 2,
            Receipts = new[]
            {
                new SaleReceipt
                {
                    // Receipt r1 totals 10500, which is 2 × 4500 + 1 × 1500 from its two lines.
                    Id = "r1", ReceiptNumber = "BON-20240105-0001", Date = new DateTime(2024, 1, 5, 10, 0, 0), TotalAmount = 10500,
                    Items =
                    {
                        new SaleItem { Id = "line-1", ArticleUgs = "1000000000001", Designation = "Riz 5kg", Quantity = 2, UnitPrice = 4500, TotalPrice = 9000 },
                        new SaleItem { Id = "", ArticleUgs = "1000000000002", Designation = "Huile 1L", Quantity = 1, UnitPrice = 1500, TotalPrice = 1500 }
                    }
                },
                new SaleReceipt
                {
                    Id = "r2", ReceiptNumber = "BON-20240106-0002", Date = new DateTime(2024, 1, 6, 9, 30, 0), TotalAmount = 1500,
                    Items = { new SaleItem { Id = "line-3", ArticleUgs = "1000000000002", Designation = "Huile 1L", Quantity = 1, UnitPrice = 1500, TotalPrice = 1500 } }
                }
            }
        }));

        try
        {
            StartProgramAgain();

            Assert.False(File.Exists(legacyFile));
            Assert.True(File.Exists(legacyFile + ".migrated"));
            Assert.Equal(new[] { "r1", "r2" }, db.Table<SaleReceipt>().OrderBy(r => r.Id).ToList().Select(r => r.Id));

            var lines = db.Table<SaleItem>().ToList();
            Assert.Equal(3, lines.Count);
            // Lines are nested inside receipts in the JSON, so the import must set ReceiptId on
            // each stored line for these filters to match.
            Assert.Equal(2, lines.Count(l => l.ReceiptId == "r1"));
            Assert.Equal("r2", lines.Single(l => l.Id == "line-3").ReceiptId);
            // The second line of r1 was written with an empty Id, so this checks that the import
            // gives it a non-blank one.
            Assert.All(lines, l => Assert.False(string.IsNullOrWhiteSpace(l.Id)));

            // The program reads the receipt back with its lines.
            var first = SalesRepository.Instance.GetAllSales().Single(r => r.Id == "r1");
            // The quantities come back as 2 and 1 and are sorted here to 1, 2, so the repository's
            // line order does not matter.
            Assert.Equal(new[] { 1, 2 }, first.Items.Select(i => i.Quantity).OrderBy(q => q));
            Assert.Equal(10500m, first.Items.Sum(i => i.TotalPrice));
        }
        finally
        {
            RemoveLegacyFiles("sales.json");
        }
    }

    [Fact]
    public void SampleStoreSeedGivesEachStoreItsOwnStaffPins()
    {
        static string SeededPins()
        {
            // An in-memory connection keeps the seed away from the shared database file, and each
            // call gets its own empty database.
            using var db = new SQLite.SQLiteConnection(":memory:");
            db.CreateTables(SQLite.CreateFlags.None, typeof(InventoryArticle), typeof(InventoryFlowEntry), typeof(InventoryCategory),
                typeof(InventoryUnit), typeof(User), typeof(SaleReceipt), typeof(SaleItem));
            DataSeeder.SeedRealisticStore(db);
            // Users are ordered by name so that both runs list their PINs for the same users in
            // the same order.
            return string.Join(",", db.Table<User>().OrderBy(u => u.UserName).ToList().Select(u => u.PinCode));
        }

        // Two separate seeds must produce different PIN lists, so the seeded PINs cannot be fixed
        // values.
        Assert.NotEqual(SeededPins(), SeededPins());
    }
}
