/*
 * Owns the single SQLite connection to AppData\BelviTec\Data\BelviTec.db3 and prepares the schema
 * the first time Instance is read. The constructor opens the connection with WAL settings and
 * creates each model table. It then applies additive column migrations whose errors are ignored,
 * imports legacy JSON files once, and backfills SaleItem rows from receipts. BackupToFile,
 * CloseAndFlush and ReopenConnection all take the static SyncLock, so a backup, a close and a
 * reopen never overlap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SQLite;
using BelviTec.Models;

namespace BelviTec
{
    public sealed class DatabaseContext
    {
        /// <summary>
        /// Lazy&lt;T&gt; uses thread-safe initialization by default, so concurrent first reads of
        /// Instance run the constructor and its migrations only once.
        /// </summary>
        private static readonly Lazy<DatabaseContext> LazyInstance = new Lazy<DatabaseContext>(() => new DatabaseContext());
        public static DatabaseContext Instance => LazyInstance.Value;

        /// <summary>
        /// ReopenConnection replaces this connection, and a reference read earlier still points to
        /// the closed one.
        /// </summary>
        public SQLiteConnection Db { get; private set; }
        public string DbPath { get; }
        public string DataDirectory { get; }
        /// <summary>
        /// Static and public, so code outside this class can serialize its own work with the
        /// backup, close and reopen calls by taking the same lock.
        /// </summary>
        public static readonly object SyncLock = new object();

        private DatabaseContext()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appData))
            {
                appData = AppDomain.CurrentDomain.BaseDirectory;
            }
            DataDirectory = Path.Combine(appData, "BelviTec", "Data");
            Directory.CreateDirectory(DataDirectory);

            DbPath = Path.Combine(DataDirectory, "BelviTec.db3");
            // The connection must be open before the tables below can be created.
            Db = OpenConfiguredConnection(DbPath);

            Db.CreateTable<SaleReceipt>();
            Db.CreateTable<SaleItem>();
            Db.CreateTable<InventoryArticle>();
            Db.CreateTable<InventoryFlowEntry>();
            Db.CreateTable<InventoryCategory>();
            Db.CreateTable<InventoryUnit>();
            Db.CreateTable<User>();
            Db.CreateTable<ActivityLog>();
            Db.CreateTable<CloudStockAppliedItem>();

            // Migration: Add UpdatedAtUtc to existing InventoryArticle tables if missing
            try { Db.Execute("ALTER TABLE InventoryArticle ADD COLUMN UpdatedAtUtc DATETIME"); } catch { }
            // Migration: Add IsDeleted to existing InventoryArticle tables if missing
            try { Db.Execute("ALTER TABLE InventoryArticle ADD COLUMN IsDeleted INTEGER DEFAULT 0"); } catch { }
            // Migration: Add DeletedAtUtc to existing InventoryArticle tables if missing
            try { Db.Execute("ALTER TABLE InventoryArticle ADD COLUMN DeletedAtUtc DATETIME"); } catch { }
            // Migration: Add PurchasePrice to existing SaleItem tables if missing
            try { Db.Execute("ALTER TABLE SaleItem ADD COLUMN PurchasePrice REAL DEFAULT 0"); } catch { }
            // Migrations: Add Retroactive sales fields
            try { Db.Execute("ALTER TABLE SaleReceipt ADD COLUMN IsSyncedToCloud INTEGER DEFAULT 0"); } catch { }
            // Each ALTER throws once its column exists, and the catch ignores that, so all of them
            // run safely on every start. DEFAULT fills existing rows: older receipts get
            // IsSyncedToCloud 0, IsRetroactive 0, DeductedFromStock 1 and IsCancellationSynced 1.
            try { Db.Execute("ALTER TABLE SaleReceipt ADD COLUMN IsRetroactive INTEGER DEFAULT 0"); } catch { }
            try { Db.Execute("ALTER TABLE SaleReceipt ADD COLUMN RetroactiveReason TEXT"); } catch { }
            try { Db.Execute("ALTER TABLE SaleReceipt ADD COLUMN DeductedFromStock INTEGER DEFAULT 1"); } catch { }
            try { Db.Execute("ALTER TABLE SaleReceipt ADD COLUMN IsCancellationSynced INTEGER DEFAULT 1"); } catch { }
            // Index sur ReceiptNumber pour les recherches par numéro.
            try { Db.Execute("CREATE INDEX IF NOT EXISTS idx_salereceipt_number ON SaleReceipt(ReceiptNumber)"); } catch { }

            // JSON import writes receipts from sales.json together with their lines in the
            // SaleItem table; MigrateSaleItems then copies lines from the old ItemsBlob column.
            MigrateJsonToSqlite(DataDirectory);
            MigrateSaleItems();
            // SeedUsers has an empty body, so no user rows are created here.
            SeedUsers();
        }

        private static SQLiteConnection OpenConfiguredConnection(string dbPath)
        {
            var conn = new SQLiteConnection(dbPath);
            // With a busy timeout, a locked database is retried for up to 5 seconds before an
            // error is raised.
            conn.BusyTimeout = TimeSpan.FromSeconds(5);
            try { conn.ExecuteScalar<string>("PRAGMA journal_mode=WAL;"); } catch { }
            try { conn.Execute("PRAGMA synchronous=NORMAL;"); } catch { }
            try { conn.Execute("PRAGMA temp_store=MEMORY;"); } catch { }
            return conn;
        }

        /// <summary>
        /// Copies the live database to destDbPath through the connection's Backup method while
        /// holding SyncLock, so it cannot overlap a close or a reopen.
        /// </summary>
        public void BackupToFile(string destDbPath)
        {
            lock (SyncLock)
            {
                string dir = Path.GetDirectoryName(destDbPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Any existing file at the destination is deleted first, so the backup always
                // starts from an empty target.
                if (File.Exists(destDbPath)) File.Delete(destDbPath);
                // Force a WAL checkpoint so the backup file is self-contained
                try { Db.ExecuteScalar<string>("PRAGMA wal_checkpoint(PASSIVE);"); } catch { }
                Db.Backup(destDbPath, "main");
            }
        }

        /// <summary>
        /// After this Db is closed, and every later call through Db fails until ReopenConnection
        /// runs.
        /// </summary>
        public void CloseAndFlush()
        {
            lock (SyncLock)
            {
                // A TRUNCATE checkpoint copies the WAL contents into the main file and empties the
                // WAL, leaving the .db3 file complete on its own.
                try { Db.ExecuteScalar<string>("PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }
                try { Db.Close(); } catch { }
            }
        }

        /// <summary>
        /// Used to get a fresh connection, for example after CloseAndFlush. The close error is
        /// ignored because the old connection may already be closed.
        /// </summary>
        public void ReopenConnection()
        {
            lock (SyncLock)
            {
                try { Db.Close(); } catch { }
                Db = OpenConfiguredConnection(DbPath);
            }
        }

        private void SeedUsers()
        {
            // Ne pas créer de compte par défaut.
        }

        /// <summary>
        /// Migrate old SaleItems stored in the Items List/Json property into the SaleItem table. Safe & idempotent.
        /// </summary>
        private void MigrateSaleItems()
        {
            // This only runs while the SaleItem table is empty. Once any rows exist, later starts
            // skip it.
            try
            {
                if (Db.Table<SaleItem>().Count() == 0)
                {
                    var receipts = Db.Table<SaleReceipt>().ToList();
                    var itemsToInsert = new List<SaleItem>();
                    foreach (var r in receipts)
                    {
                        if (r.Items != null && r.Items.Count > 0)
                        {
                            foreach (var it in r.Items)
                            {
                                it.ReceiptId = r.Id;
                                itemsToInsert.Add(it);
                            }
                        }
                    }
                    if (itemsToInsert.Count > 0)
                    {
                        Db.InsertAll(itemsToInsert, runInTransaction: true);
                        // Receipts are written back only after their items were inserted, and only
                        // when at least one item was found. If no receipt carries items, nothing
                        // is written and the check repeats on the next start.
                        Db.UpdateAll(receipts, runInTransaction: true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// One-time migration: if legacy JSON files exist, import them into SQLite then move them to .migrated.
        /// </summary>
        private void MigrateJsonToSqlite(string dataDirectory)
        {
            // ---- inventory.json → InventoryArticle, InventoryFlowEntry, InventoryCategory, InventoryUnit ----
            string oldInventory = Path.Combine(dataDirectory, "inventory.json");
            // Each table is filled only while it is empty, so data already in SQLite is never
            // overwritten.
            if (File.Exists(oldInventory))
            {
                try
                {
                    string json = File.ReadAllText(oldInventory);
                    var data = System.Text.Json.JsonSerializer.Deserialize<InventoryDataFile>(json);
                    if (data != null)
                    {
                        if (data.Articles.Count > 0 && Db.Table<InventoryArticle>().Count() == 0)
                            Db.InsertAll(data.Articles);
                        if (data.Flows.Count > 0 && Db.Table<InventoryFlowEntry>().Count() == 0)
                            Db.InsertAll(data.Flows);
                        // Categories and units are plain strings in the JSON; each becomes one row
                        // holding that Name.
                        if (Db.Table<InventoryCategory>().Count() == 0)
                            foreach (var c in data.Categories) Db.Insert(new InventoryCategory { Name = c });
                        if (Db.Table<InventoryUnit>().Count() == 0)
                            foreach (var u in data.Units) Db.Insert(new InventoryUnit { Name = u });
                    }
                    // The rename makes later starts skip this file. If reading, inserting or the
                    // move throws, the file stays in place and the import runs again next start,
                    // where the emptiness checks skip tables that already have rows.
                    File.Move(oldInventory, oldInventory + ".migrated");
                }
                catch { }
            }

            // ---- sales.json → SaleReceipt ----
            string oldSales = Path.Combine(dataDirectory, "sales.json");
            if (File.Exists(oldSales))
            {
                try
                {
                    string json = File.ReadAllText(oldSales);
                    var data = System.Text.Json.JsonSerializer.Deserialize<Models.SalesDataFile>(json);
                    // Receipts are imported only while SaleReceipt is empty, and receipts are
                    // inserted before their items.
                    if (data != null && data.Receipts.Count > 0 && Db.Table<SaleReceipt>().Count() == 0)
                    {
                        Db.InsertAll(data.Receipts);
                        var itemsToInsert = new List<SaleItem>();
                        foreach (var receipt in data.Receipts)
                        {
                            foreach (var item in receipt.Items ?? new List<SaleItem>())
                            {
                                // An item with a blank Id gets a new GUID in "N" format, which is
                                // 32 hex digits without dashes.
                                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
                                item.ReceiptId = receipt.Id;
                                itemsToInsert.Add(item);
                            }
                        }
                        Db.InsertAll(itemsToInsert);
                    }
                    // The file is renamed even when nothing was imported, for example when
                    // SaleReceipt already had rows, so it is not read again.
                    File.Move(oldSales, oldSales + ".migrated");
                }
                catch { }
            }
        }
    }

    // Shape of the legacy inventory.json file.
    internal sealed class InventoryDataFile
    {
        /// <summary>
        /// The initializers mean a property missing from the JSON leaves an empty list, which the
        /// Count checks in MigrateJsonToSqlite can read without a null check.
        /// </summary>
        public List<InventoryArticle> Articles { get; set; } = new();
        public List<string> Categories { get; set; } = new();
        public List<string> Units { get; set; } = new();
        public List<InventoryFlowEntry> Flows { get; set; } = new();
    }

    // Enregistre les mouvements de stock déjà appliqués depuis le backup cloud.
    public sealed class CloudStockAppliedItem
    {
        /// <summary>
        /// Key is the primary key, so no two rows share a Key.
        /// </summary>
        [PrimaryKey]
        public string Key { get; set; } = string.Empty;
        public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
