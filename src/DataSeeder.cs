/*
 * Fills the store database with demo data: categories, units, four user accounts, a fixed set of
 * articles with opening stock movements, and 61 days of random sales receipts. A bulk method can
 * also add 1000 generated articles. SeedRealisticStore does all of its writes inside one
 * transaction on either the given connection or the shared DatabaseContext connection. Articles
 * are created first, and the sales loop then picks from them, so each receipt line and its stock
 * movement points at a seeded article code. Randomness comes from fixed seeds, so a fresh process
 * produces the same sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using BelviTec.Models;

namespace BelviTec
{
    public static class DataSeeder
    {
        /// <summary>
        /// Shared by every call in the process with a fixed seed. The first seeding in a process is
        /// repeatable, but a second forced seed continues the sequence and produces a different
        /// history.
        /// </summary>
        private static readonly Random _rng = new Random(2025);

        /// <summary>
        /// Does nothing when articles already exist unless force is set. A null connection falls
        /// back to the shared context database.
        /// </summary>
        public static void SeedRealisticStore(SQLiteConnection? dbConn = null, bool force = false)
        {
            var db = dbConn ?? DatabaseContext.Instance.Db;
            if (db.Table<InventoryArticle>().Count() > 0 && !force)
            {
                return;
            }

            // If the lambda throws, the whole seed is rolled back, including the forced deletes,
            // so a partial seed is never committed.
            db.RunInTransaction(() =>
            {
                if (force)
                {
                    // Dependent rows are cleared before the rows they refer to: sale lines before
                    // receipts, and stock movements before articles. User accounts are kept, so a
                    // forced reseed keeps existing PINs.
                    db.DeleteAll<SaleItem>();
                    db.DeleteAll<SaleReceipt>();
                    db.DeleteAll<InventoryFlowEntry>();
                    db.DeleteAll<InventoryArticle>();
                    db.DeleteAll<InventoryCategory>();
                    db.DeleteAll<InventoryUnit>();
                }

                // 1. Seed Categories
                string[] cats = new[] { "Céréales & Pâtes", "Boissons", "Huiles & Sauces", "Lait & Sucre", "Conserves", "Entretien & Hygiène", "Épices & Bouillons", "Biscuits & Confiseries", "Snacks & Friandises", "Produits Frais", "Divers" };
                foreach (var cat in cats)
                {
                    // Existing names are skipped. Without force, this step only runs when no
                    // articles exist, so categories that are already present stay as they are.
                    if (db.Table<InventoryCategory>().FirstOrDefault(c => c.Name == cat) == null)
                    {
                        db.Insert(new InventoryCategory { Name = cat });
                    }
                }

                // 2. Seed Units
                string[] units = new[] { "Pièce", "Bouteille", "Sachet", "Boîte", "Bocal", "Brique", "Tube", "Kg", "Litre", "Pack", "Carton" };
                foreach (var unit in units)
                {
                    if (db.Table<InventoryUnit>().FirstOrDefault(u => u.Name == unit) == null)
                    {
                        db.Insert(new InventoryUnit { Name = unit });
                    }
                }

                // 3. Seed Users
                if (db.Table<User>().Count() == 0)
                {
                    // Each account gets its own random six-digit PIN, shown and changed on the users
                    // page.
                    string NewPin() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                    // Only the first two accounts set IsAdmin. The third can only sell, and the
                    // fourth can manage products but not sell. Users are seeded only when the
                    // table is empty.
                    var admin = new User { FullName = "Suppra Admin", UserName = "suppra", Role = "SUPER ADMIN", Email = "supra.admin@store.example", Phone = "+000 00 00 00 01", PinCode = NewPin(), IsActive = true, CanSell = true, CanAddSearchProducts = true, CanModifyProducts = true, IsAdmin = true };
                    var manager = new User { FullName = "Agent Administratif", UserName = "admin", Role = "GÉRANT", Email = "admin@store.example", Phone = "+000 00 00 00 02", PinCode = NewPin(), IsActive = true, CanSell = true, CanAddSearchProducts = true, CanModifyProducts = true, IsAdmin = true };
                    var cashier = new User { FullName = "Vendeur Principal", UserName = "vendeur", Role = "VENDEUR", Email = "vendeur@store.example", Phone = "+000 00 00 00 03", PinCode = NewPin(), IsActive = true, CanSell = true };
                    var storage = new User { FullName = "Agent de Stock", UserName = "stock", Role = "MAGASINIER", Email = "stock@store.example", Phone = "+000 00 00 00 04", PinCode = NewPin(), IsActive = true, CanAddSearchProducts = true, CanModifyProducts = true };
                    db.Insert(admin);
                    db.Insert(manager);
                    db.Insert(cashier);
                    db.Insert(storage);
                }

                // 4. Seed articles
                string imgDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Products");
                string rootAssets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                // Looks in Assets/Products first and then in Assets. It returns an empty string
                // when neither file exists, so an article with a missing image is stored with an
                // empty ImagePath instead of failing.
                string FindImg(string file) {
                    string p = Path.Combine(imgDir, file);
                    if (File.Exists(p)) return p;
                    string r = Path.Combine(rootAssets, file);
                    if (File.Exists(r)) return r;
                    return "";
                }

                // Each tuple holds the code, name, category, unit, purchase price, sale price,
                // current quantity, last restock quantity and image path. Category and unit are
                // stored as names, matching the lists seeded above.
                var seedArticles = new[] {
                    ("6181100000018", "Riz parfumé Gino 5kg", "Céréales & Pâtes", "Sachet", 3200m, 3800m, 85, 100, FindImg("prod_riz.png")),
                    ("6181100000025", "Coca-Cola 1.5L", "Boissons", "Bouteille", 800m, 1000m, 140, 150, FindImg("prod_coca.png")),
                    ("6181100000032", "Eau Minérale Voltic 1.5L", "Boissons", "Bouteille", 300m, 400m, 190, 200, FindImg("prod_eau.png")),
                    ("6181100000049", "Huile de Palme Aïcha 1L", "Huiles & Sauces", "Bouteille", 1100m, 1350m, 95, 80, FindImg("prod_huile.png")),
                    ("6181100000056", "Lait Concentré Sucré Peak 170g", "Lait & Sucre", "Boîte", 450m, 550m, 220, 250, FindImg("prod_lait.png")),
                    ("6181100000063", "Sardines à l'huile Titus", "Conserves", "Boîte", 450m, 550m, 160, 180, FindImg("prod_sardine.png")),
                    ("6181100000070", "Savon de Marseille BF Pur", "Entretien & Hygiène", "Pièce", 350m, 450m, 130, 120, FindImg("prod_savon.png")),
                    ("6181100000087", "Tablette Cube Maggi", "Épices & Bouillons", "Pièce", 20m, 25m, 850, 600, FindImg("prod_maggi.png")),
                    ("6181100000094", "Biscuits Belvita Déjeuner", "Biscuits & Confiseries", "Sachet", 180m, 250m, 115, 150, FindImg("prod_biscuit.png")),
                    ("6181100000100", "Spaghetti Randa 500g", "Céréales & Pâtes", "Sachet", 350m, 450m, 140, 120, FindImg("prod_spaghetti.png")),
                    ("6181100000117", "Jus de Fruit Mangue Ceres 1L", "Boissons", "Brique", 1100m, 1400m, 60, 80, FindImg("juice.png")),
                    ("6181100000124", "Chips Plantain Salé Croustillant", "Snacks & Friandises", "Sachet", 200m, 300m, 80, 100, FindImg("chips.png")),
                    ("6181100000131", "Sucre en Morceaux Saint Louis 1kg", "Lait & Sucre", "Boîte", 850m, 1050m, 75, 90, ""),
                    ("6181100000148", "Pâte Tomate Concentré Gino 70g", "Conserves", "Sachet", 100m, 150m, 300, 350, ""),
                    ("6181100000155", "Mayonnaise Calvé 450g", "Huiles & Sauces", "Bocal", 1400m, 1750m, 45, 50, ""),
                    ("6181100000162", "Café Soluble Nescafé 50g", "Boissons", "Bocal", 1200m, 1500m, 50, 60, ""),
                    ("6181100000179", "Dentifrice Colgate Total 75ml", "Entretien & Hygiène", "Tube", 600m, 800m, 90, 100, ""),
                    ("6181100000186", "Détergent Omo Fraîcheur 500g", "Entretien & Hygiène", "Sachet", 650m, 800m, 110, 120, ""),
                    ("6181100000193", "Farine de Blé Grands Moulins 1kg", "Céréales & Pâtes", "Sachet", 550m, 700m, 85, 100, ""),
                    ("6181100000209", "Poudre Chocolatée Nesquik 400g", "Lait & Sucre", "Boîte", 1800m, 2200m, 35, 40, "")
                };

                // Kept so the sales loop can draw random articles. The sale price and code on each
                // receipt line come from these objects.
                var createdArticles = new List<InventoryArticle>();
                var initialMovements = new List<InventoryFlowEntry>();
                // One timestamp is used for every article. Each article is dated 30 days back at
                // creation and now at update.
                var now = DateTime.UtcNow;
                var thirtyDaysAgo = now.AddDays(-30);

                foreach (var art in seedArticles)
                {
                    // A tuple has nine elements, so its eighth and ninth are reached through
                    // Rest.Item1 and Rest.Item2.
                    var newArt = new InventoryArticle
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Ugs = art.Item1,
                        Name = art.Item2,
                        Category = art.Item3,
                        Unit = art.Item4,
                        PurchasePrice = art.Item5,
                        SalePrice = art.Item6,
                        Quantity = art.Item7,
                        LastRestockQuantity = art.Rest.Item1,
                        ImagePath = art.Rest.Item2,
                        CreatedAtUtc = thirtyDaysAgo,
                        UpdatedAtUtc = now
                    };
                    createdArticles.Add(newArt);
                    // Articles are inserted one at a time, while receipts, lines and movements are
                    // collected and inserted in bulk at the end.
                    db.Insert(newArt);

                    // The opening movement records the current quantity plus 50 as both delta and
                    // resulting stock. For the first row, 85 gives 135.
                    initialMovements.Add(new InventoryFlowEntry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ArticleUgs = art.Item1,
                        Type = "Stockage",
                        Delta = art.Item7 + 50,
                        QuantityAfter = art.Item7 + 50,
                        Description = $"Stock initial magasin",
                        CreatedAtUtc = thirtyDaysAgo
                    });
                }

                // 5. Generate 61 days of sales history
                var cashiers = new[] { "Suppra Admin", "Agent Administratif", "Vendeur Principal" };

                // Receipt numbers count up from 1001 across every day. They don't restart each
                // day, so the numeric suffix stays unique for the whole run.
                var rcpts = new List<SaleReceipt>();
                var itms = new List<SaleItem>();
                int recc = 1000;

                // Counting d from 60 down to 0 covers 61 days, oldest first, with today included.
                for (int d = 60; d >= 0; d--)
                {
                    DateTime dt = now.AddDays(-d);
                    // The upper bound of Random.Next is exclusive, so each day gets 2 to 4
                    // receipts.
                    int dailyRcpts = _rng.Next(2, 5);

                    for (int i = 0; i < dailyRcpts; i++)
                    {
                        recc++;
                        // Hours run from 8 to 18 and minutes from 0 to 58. The time is built on
                        // the calendar day of the shifted UTC timestamp.
                        int hh = _rng.Next(8, 19);
                        int mm = _rng.Next(0, 59);
                        DateTime recDate = new DateTime(dt.Year, dt.Month, dt.Day, hh, mm, 0, DateTimeKind.Utc);

                        var rcpt = new SaleReceipt
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            ReceiptNumber = $"REC-{dt:yyyyMMdd}-{recc:D4}",
                            Date = recDate,
                            CreatedByUserName = cashiers[_rng.Next(cashiers.Length)],
                            CreatedByUserId = "seed",
                            IsCancelled = false
                        };

                        int itemCount = _rng.Next(1, 4);
                        // Shuffling by random keys and taking 1 to 3 gives distinct articles on
                        // each receipt, so no article appears twice on one receipt.
                        var selectedArts = createdArticles.OrderBy(_ => _rng.Next()).Take(itemCount).ToList();
                        decimal totalRcpt = 0;

                        foreach (var art in selectedArts)
                        {
                            // Each line sells 1 or 2 units at the article's sale price with no
                            // discount.
                            int qty = _rng.Next(1, 3);
                            decimal lineTotal = qty * art.SalePrice;
                            totalRcpt += lineTotal;

                            var itm = new SaleItem
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                ReceiptId = rcpt.Id,
                                ArticleUgs = art.Ugs,
                                Designation = art.Name,
                                Quantity = qty,
                                UnitPrice = art.SalePrice,
                                Discount = 0m,
                                DiscountPercentage = 0,
                                TotalPrice = lineTotal
                            };
                            itms.Add(itm);

                            initialMovements.Add(new InventoryFlowEntry
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                ArticleUgs = art.Ugs,
                                Type = "Vente",
                                Delta = -qty,
                                QuantityAfter = Math.Max(0, art.Quantity - qty),
                                Description = $"Vente {rcpt.ReceiptNumber}",
                                CreatedAtUtc = recDate
                            });
                        }

                        rcpt.TotalAmount = totalRcpt;
                        rcpt.TotalDiscount = 0m;
                        // Payment is rounded up to the next multiple of 500 and the difference is
                        // stored as change. For example, a total of 1350 gives 1500 paid and 150
                        // back, and a total of 1000 gives exactly 1000 and no change.
                        decimal paid = Math.Ceiling(totalRcpt / 500m) * 500m;
                        if (paid < totalRcpt) paid = totalRcpt + 500m;
                        rcpt.AmountPaid = paid;
                        rcpt.Reliquat = paid - totalRcpt;

                        rcpts.Add(rcpt);
                    }
                }

                // Receipts go in before their lines and movements. All three bulk inserts still
                // run inside the outer transaction, so a failure in any one undoes the whole seed.
                db.InsertAll(rcpts, runInTransaction: true);
                db.InsertAll(itms, runInTransaction: true);
                db.InsertAll(initialMovements, runInTransaction: true);

            });
        }

        /// <summary>
        /// Convenience entry point that uses the shared connection and never forces. It is a no-op
        /// when articles already exist.
        /// </summary>
        public static void SeedTogoStore() => SeedRealisticStore(null, false);

        public static void Seed1000MockArticles()
        {
            var db = DatabaseContext.Instance.Db;
            // The guard counts every article, including real and seeded ones. With fewer than 1000
            // present, another full batch of 1000 is added on top.
            if (db.Table<InventoryArticle>().Count() >= 1000) return;

            var cats = new[] { "Céréales & Pâtes", "Boissons", "Huiles & Sauces", "Lait & Sucre", "Conserves", "Entretien & Hygiène", "Épices & Bouillons", "Biscuits & Confiseries", "Divers" };
            var units = new[] { "Kg", "Litre", "Pièce", "Sachet", "Boîte", "Bouteille", "Pack" };
            // Uses its own local generator with a fixed seed, so the batch is the same on every
            // call and doesn't use up the shared _rng sequence.
            var random = new Random(2025);
            var arts = new List<InventoryArticle>();

            for (int i = 0; i < 1000; i++)
            {
                // Codes run from MK-0000 to MK-0999.
                string ugs = $"MK-{i:D4}";
                // Purchase prices are multiples of 10 from 100 to 4990. The sale price adds a
                // margin of 50 to 450 in steps of 50.
                decimal pPrice = (random.Next(10, 500)) * 10m;
                decimal sPrice = pPrice + (random.Next(1, 10) * 50m);
                string cat = cats[random.Next(cats.Length)];
                string unit = units[random.Next(units.Length)];

                arts.Add(new InventoryArticle
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Ugs = ugs,
                    Name = $"Article Fictif {i} ({cat})",
                    Category = cat,
                    Unit = unit,
                    PurchasePrice = pPrice,
                    SalePrice = sPrice,
                    Quantity = random.Next(0, 1000),
                    LastRestockQuantity = random.Next(50, 200),
                    CreatedAtUtc = DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow,
                    ImagePath = ""
                });
            }

            // The whole batch goes in with one bulk insert in its own transaction, so either all
            // 1000 rows are stored or none are.
            db.InsertAll(arts, runInTransaction: true);
        }
    }
}
