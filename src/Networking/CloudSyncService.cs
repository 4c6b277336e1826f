/*
 * Keeps the local SQLite data and a cloud sync API in step over HTTP. It pushes inventory
 * snapshots, user lists, single and batched sales, and cancellations, and it pulls remote
 * inventory and sales back into local tables. One lazily created instance owns a single HttpClient
 * and a background loop that runs every 30 seconds while a tenant id is configured: heartbeat,
 * sales retry, inventory and sales pulls, inventory and user pushes, then a scheduled backup.
 * Static version counters let the pushes skip the network when nothing changed. Semaphores stop
 * each push or pull from running twice at once, and CloudStockAppliedItem keys keep remote stock
 * changes from being applied twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelviTec.Helpers;
using BelviTec.Licensing;
using BelviTec.Models;
using BelviTec.Views;
using SQLite;

namespace BelviTec.Networking
{
    /// <summary>
    /// Instances can only be obtained through Instance, because the constructor is private.
    /// </summary>
    public class CloudSyncService
    {
        private static CloudSyncService? _instance;
        /// <summary>
        /// The first read creates the instance and stores it. Later reads return that same object,
        /// so the HttpClient, the semaphores and the loop state are shared by every caller.
        /// </summary>
        public static CloudSyncService Instance => _instance ?? (_instance = new CloudSyncService());

        // Dirty flag — utilisateurs
        private static long _usersDirtyVersion = 1;
        /// <summary>
        /// Starts at 0 while the dirty counter starts at 1, so the first PushUsersSnapshotAsync in
        /// a process always sees a difference and pushes.
        /// </summary>
        private static long _lastPushedUsersVersion = 0;
        /// <summary>
        /// Holds the time of the last successful user push. MinValue means the 5-minute refresh
        /// window has already expired before the first push.
        /// </summary>
        private static DateTime _lastUsersPush = DateTime.MinValue;
        /// <summary>
        /// Each call bumps the counter atomically. The next PushUsersSnapshotAsync finds it
        /// different from the last pushed version and sends the full user table, whatever the time
        /// since the last push.
        /// </summary>
        public static void MarkUsersDirty() => Interlocked.Increment(ref _usersDirtyVersion);

        // Dirty flag — stocks (modèle identique à celui des utilisateurs)
        private static long _inventoryDirtyVersion = 1;
        /// <summary>
        /// Holds the inventory version recorded by the last successful push. Like the users
        /// counter, it starts below the dirty version, so the first inventory push is never
        /// skipped.
        /// </summary>
        private static long _lastPushedDirtyVersion = 0;
        /// <summary>
        /// Holds the time of the last successful or empty inventory push, which the 15-minute
        /// refresh check measures against.
        /// </summary>
        private static DateTime _lastInventoryPush = DateTime.MinValue;
        /// <summary>
        /// Each call bumps the counter atomically, so the next PushInventorySnapshotAsync sends
        /// data even inside the 15-minute window.
        /// </summary>
        public static void MarkInventoryDirty() => Interlocked.Increment(ref _inventoryDirtyVersion);

        /// <summary>
        /// Sets the pause between two passes of BackgroundLoopAsync. A pass that takes long adds to
        /// this delay; the two do not overlap.
        /// </summary>
        private const int RETRY_INTERVAL_SECONDS = 30;
        /// <summary>
        /// StartSyncLoop replaces this source each time, so a stopped loop can be started again
        /// with a token that is not already cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// This flag is read and written only under _loopLock, so concurrent Start and Stop calls
        /// see a consistent value.
        /// </summary>
        private bool _isRunning;
        private readonly object _loopLock = new object();
        /// <summary>
        /// The single-sale push, the cancel push and the batch retry all share this lock. They wait
        /// for it without a timeout, so a sale is never being sent by two of them at once.
        /// </summary>
        private readonly SemaphoreSlim _salesSyncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This lock is taken with a zero timeout. A second inventory push that finds it held
        /// returns false at once instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _inventoryPushLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This lock is also taken with a zero timeout. An overlapping pull returns 0 at once.
        /// </summary>
        private readonly SemaphoreSlim _inventoryPullLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The user push uses the same zero-timeout pattern: a concurrent call returns false
        /// without sending anything.
        /// </summary>
        private readonly SemaphoreSlim _usersPushLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One client serves every request, so the 20-second timeout set in the constructor applies
        /// to all sync calls, heartbeats included.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Anonymous payload properties are written in camelCase, as in tenantId and receiptNumber.
        /// Reading is case-insensitive, and the output has no whitespace.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        /// <summary>
        /// Builds the sync root from the licensing server setting. When that setting is blank it
        /// uses a fixed host instead.
        /// </summary>
        private static string GetBaseSyncUrl()
        {
            var baseUrl = SettingsService.Current.LicensingServerUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://sync-services.example";
            }

            // Trimming trailing slashes first keeps a configured value that ends in "/" from
            // producing a double slash before the fixed sync path.
            return baseUrl.TrimEnd('/') + "/api/evreza/sync";
        }

        /// <summary>Retourne la version courante de l'application (depuis l'assembly principal, source unique : .csproj).</summary>
        public static string GetCurrentAppVersion()
        {
            // Any failure while reading the assembly version falls through to the fixed fallback
            // string below.
            try
            {
                // Formats the version as Major.Minor.Build. Version.Build is -1 when undefined, so
                // Math.Max clamps it: a 2.4 assembly version gives "2.4.0". A major of 0 is
                // treated as unset and falls through.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null && v.Major > 0)
                    return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
            }
            catch { }

            return "13.0.0";
        }

        private CloudSyncService()
        {
            // The client is created once per instance and never replaced. Its 20-second timeout is
            // what turns a hung server into an exception, which each caller catches and turns into
            // a failed result.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
        }

        // Ajoute les en-têtes Cloud (X-Tenant-Id, X-Store-Id, X-Api-Key, X-Device-Type) à une requête.
        // tenantOverride explicite utilisé par le heartbeat pour remonter l'appareil dans une autre boutique
        // que celle de l'admin (un compte = plusieurs boutiques, chacune son PC).
        private HttpRequestMessage CreateAuthRequest(HttpMethod method, string url, HttpContent? content = null, string? tenantOverride = null)
        {
            // An explicit override wins over the configured tenant. The heartbeat uses this so the
            // header matches the tenant named in its body.
            var tenantId = tenantOverride ?? SettingsService.Current.CloudTenantId;
            var req = new HttpRequestMessage(method, url);
            if (content != null)
                req.Content = content;

            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                // The same tenant id goes out under both the tenant and the store header.
                // TryAddWithoutValidation adds the value without header-format checks. When no
                // tenant is known, neither header is sent.
                req.Headers.TryAddWithoutValidation("X-Tenant-Id", tenantId);
                req.Headers.TryAddWithoutValidation("X-Store-Id", tenantId);
            }

            if (!string.IsNullOrWhiteSpace(SettingsService.Current.CloudConnectionCode))
            {
                // The connection code is sent as the API key only when it is set. Otherwise the
                // request goes out without that header.
                req.Headers.TryAddWithoutValidation("X-Api-Key", SettingsService.Current.CloudConnectionCode);
            }

            // Every request from this class identifies the device type as PC, matching the
            // deviceType field in the payloads.
            req.Headers.TryAddWithoutValidation("X-Device-Type", "PC");

            return req;
        }

        /// <summary>
        /// EVREZA 1 → EVREZA 2 : publie les articles, les UGS supprimées et les ventes déjà déduites du stock.
        /// </summary>
        public async Task<bool> PushInventorySnapshotAsync(bool force = false)
        {
            // Returns false without any work when no tenant id is configured. The same guard opens
            // every public sync method.
            if (!HasCloudConfig()) return false;

            // A snapshot counts as dirty when the current version differs from the last pushed
            // one. Example: versions 5 and 5 with the last push 10 minutes ago returns true with
            // no request. After 20 minutes the same data is pushed again. A force call always goes
            // on.
            long versionBefore = Interlocked.Read(ref _inventoryDirtyVersion);
            bool isDirty = versionBefore != Interlocked.Read(ref _lastPushedDirtyVersion);
            if (!force && !isDirty)
            {
                // Rien n'a changé depuis le dernier push : on saute sans faire d'appel réseau.
                if ((DateTime.UtcNow - _lastInventoryPush).TotalMinutes < 15)
                    return true;
            }

            // A zero timeout means a push already in progress makes this call return false, not
            // wait. The loop simply tries again on its next pass.
            if (!await _inventoryPushLock.WaitAsync(0).ConfigureAwait(false))
                return false;

            try
            {
                // The version is read again after the lock is taken, so the recorded version
                // matches the data read below. A MarkInventoryDirty call during the request leaves
                // the counter ahead, and the next pass pushes again.
                versionBefore = Interlocked.Read(ref _inventoryDirtyVersion);
                string url = GetBaseSyncUrl() + "/inventory";

                // Each article's numeric strings are parsed here. Several values are written under
                // more than one name (ugs/barcode, title/name, price/salePrice, and three names
                // for stock), so a reader can use any of them.
                var articles = InventoryRepository.Instance.GetArticles()
                    .Select(a =>
                    {
                        // Prices go through ParseInvariantDecimal, so "12,50" is sent as 12.50.
                        // Unparsable or blank prices are sent as 0.
                        decimal p = ParseInvariantDecimal(a.SalePrice);
                        decimal pp = ParseInvariantDecimal(a.PurchasePrice);
                        // A non-numeric quantity string is sent as a stock of 0.
                        int stock = int.TryParse(a.Quantity, out int pq) ? pq : 0;
                        // Only the bare file name of an existing local image is sent. A missing
                        // file or blank path gives null.
                        var imgName = (!string.IsNullOrWhiteSpace(a.ImagePath) && File.Exists(a.ImagePath)) ? Path.GetFileName(a.ImagePath) : null;
                        return new
                        {
                            id = a.Id,
                            ugs = a.Ugs,
                            barcode = a.Ugs,
                            title = a.Title,
                            name = a.Title,
                            price = p,
                            salePrice = p,
                            purchasePrice = pp,
                            stock = stock,
                            stockQuantity = stock,
                            quantity = stock,
                            lastRestockQuantity = a.LastRestockQuantity,
                            stockThreshold = SettingsService.Current.GlobalLowStockThresholdPercent,
                            category = !string.IsNullOrEmpty(a.Categories) ? a.Categories : a.Category,
                            unit = a.Unit,
                            promoDiscountPercentage = a.PromoDiscountPercentage,
                            promoStartUtc = a.PromoStartUtc,
                            promoExpiryUtc = a.PromoExpiryUtc,
                            updatedAtUtc = (a.UpdatedAtUtc == default(DateTime) ? DateTime.UtcNow : a.UpdatedAtUtc).ToUniversalTime().ToString("o"),
                            imageFileName = imgName
                        };
                    }).ToList();

                // Tombstones — UGS supprimées côté EVREZA 1 depuis le dernier push.
                var idsToRemove = InventoryRepository.Instance.GetSoftDeletedUgs().ToList();

                // An empty inventory with no tombstones is still recorded as pushed. This moves
                // the version and timestamp forward without a request, so later passes stop
                // retrying until something is marked dirty again.
                if (articles.Count == 0 && idsToRemove.Count == 0)
                {
                    // Rien à pousser, mais on marque comme "synchronisé" pour ne pas insister.
                    Interlocked.Exchange(ref _lastPushedDirtyVersion, versionBefore);
                    _lastInventoryPush = DateTime.UtcNow;
                    return true;
                }

                // Only receipt numbers are sent: the 500 most recent sales that are not cancelled
                // and were deducted from stock. Blank numbers are filtered after the 500 cut, so
                // the list can be shorter than 500.
                var appliedSales = new List<string>();
                lock (DatabaseContext.SyncLock)
                {
                    appliedSales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                        .Where(r => !r.IsCancelled && r.DeductedFromStock)
                        .OrderByDescending(r => r.Date)
                        .Take(500)
                        .Select(r => r.ReceiptNumber)
                        .Where(rn => !string.IsNullOrWhiteSpace(rn))
                        .ToList();
                }

                // One POST carries articles, soft-deleted UGS values and applied receipt numbers
                // together.
                var payloadObj = new { deviceType = "PC", articles = articles, removeIds = idsToRemove, appliedSales = appliedSales };

                string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var request = CreateAuthRequest(HttpMethod.Post, url, content);
                // The response is disposed in the finally below, so it is released on success, on
                // a non-success status and on an exception thrown while reading it.
                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The version read before building the payload is stored, not the current
                        // one. Changes marked during the request therefore stay dirty.
                        Interlocked.Exchange(ref _lastPushedDirtyVersion, versionBefore);
                        _lastInventoryPush = DateTime.UtcNow;
                        return true;
                    }
                }
                finally
                {
                    response.Dispose();
                }
                // A non-success status returns false and leaves the version and timestamp
                // unchanged, so the next loop pass retries.
                return false;
            }
            catch (Exception)
            {
                // Network errors, timeouts and serialization failures all end as false. Nothing
                // propagates to the background loop.
                return false;
            }
            finally
            {
                // The lock is released in every path that acquired it, early returns inside the
                // try included.
                _inventoryPushLock.Release();
            }
        }

        /// <summary>
        /// Returns how many articles were upserted plus how many tombstones were applied. It
        /// returns 0 when there is no config, another pull is running, the status is not a success,
        /// or an exception occurs.
        /// </summary>
        public async Task<int> PullRemoteInventoryAsync()
        {
            if (!HasCloudConfig()) return 0;

            if (!await _inventoryPullLock.WaitAsync(0).ConfigureAwait(false))
                return 0;

            try
            {
                var tenantId = SettingsService.Current.CloudTenantId;
                // The tenant id is URL-escaped because it is placed in the query string as well as
                // in the header.
                string url = GetBaseSyncUrl() + "/inventory?tenantId=" + Uri.EscapeDataString(tenantId);

                using var request = CreateAuthRequest(HttpMethod.Get, url);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return 0;

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The document is disposed at the end of the method, and every JsonElement used
                // below is read before then.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Idempotence : le serveur peut renvoyer le même payload tant qu'il n'est pas vidé.
                // On enregistre les ventes déjà appliquées (par receiptNumber) dans une table locale
                // afin que la rejouer (N appels GET) ne ré-incrémente pas le stock.
                var appliedMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Both maps are keyed by lower-cased UGS with case-insensitive comparison. Each
                // holds the lower-cased receipt numbers that touched that UGS.
                var revertedMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Inverts a receipt-to-UGS object into UGS-to-receipts. Example:
                // {"R-1":{"ugs":["A","B"]}} gives a→[r-1] and b→[r-1]. Entries that are not
                // objects, lack a "ugs" array, or have blank names are skipped.
                void ParseMap(string propName, Dictionary<string, List<string>> target)
                {
                    if (root.TryGetProperty(propName, out var appliedElem) && appliedElem.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in appliedElem.EnumerateObject())
                        {
                            // Receipt keys are trimmed and lower-cased so they match the marker
                            // keys that PullRemoteSalesAsync builds the same way.
                            string rn = prop.Name.Trim().ToLowerInvariant();
                            if (string.IsNullOrEmpty(rn)) continue;
                            if (prop.Value.ValueKind == JsonValueKind.Object &&
                                prop.Value.TryGetProperty("ugs", out var appliesArr) &&
                                appliesArr.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var t in appliesArr.EnumerateArray())
                                {
                                    // A null or non-string entry becomes an empty string and is
                                    // skipped. Duplicate UGS values simply add the receipt to the
                                    // same list again.
                                    string ugs = (t.GetString() ?? "").Trim().ToLowerInvariant();
                                    if (string.IsNullOrEmpty(ugs)) continue;
                                    if (!target.TryGetValue(ugs, out var list))
                                    {
                                        list = new List<string>();
                                        target[ugs] = list;
                                    }
                                    list.Add(rn);
                                }
                            }
                        }
                    }
                }

                // Missing or non-object "appliedSales" and "revertedSales" properties leave their
                // map empty.
                ParseMap("appliedSales", appliedMap);
                ParseMap("revertedSales", revertedMap);

                int mutatedCount = 0;
                // Holds the lower-cased UGS values whose local stock was actually changed. Only
                // these get marker rows below.
                var touchedUgs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Articles
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    // Each article is parsed and upserted inside its own try, so one malformed
                    // item is skipped without stopping the rest.
                    foreach (var item in data.EnumerateArray())
                    {
                        try
                        {
                            // The key is taken from the first of ugs, barcode or sku that holds a
                            // string or number. Items without one are skipped.
                            string ugs = GetStringProp(item, "ugs", "barcode", "sku");
                            if (string.IsNullOrWhiteSpace(ugs)) continue;

                            string cloudId  = GetStringProp(item, "id");
                            string title    = GetStringProp(item, "title", "name");
                            string
                            category        = GetStringProp(item, "category", "categories");
                            string unit     = GetStringProp(item, "unit");
                            decimal salePrice     = GetDecimalProp(item, "salePrice", "price");
                            decimal purchasePrice = GetDecimalProp(item, "purchasePrice");
                            int stock       = GetIntProp(item, "stockQuantity", "quantity", "stock");
                            int lastRestock = GetIntProp(item, "lastRestockQuantity");
                            double promoPct = (double)GetDecimalProp(item, "promoDiscountPercentage", "promoDiscount");
                            DateTime? promoStart  = TryGetDateTimeUtc(item, "promoStartUtc");
                            DateTime? promoExpiry = TryGetDateTimeUtc(item, "promoExpiryUtc");
                            // A missing or unparsable timestamp counts as now, which gives the
                            // remote copy the newest possible date.
                            DateTime updatedUtc = TryGetDateTimeUtc(item, "updatedAtUtc", "lastModifiedUtc", "updatedAt") ?? DateTime.UtcNow;

                            // The return value decides whether the item is counted. The out flag
                            // decides whether its UGS gets applied and reverted markers.
                            if (InventoryRepository.Instance.UpsertFromCloudSync(cloudId, ugs, title, category, unit, purchasePrice, salePrice, stock, lastRestock, promoPct, promoStart, promoExpiry, updatedUtc, out bool mutated))
                            {
                                mutatedCount++;
                                // The UGS is normalized the same way as the ParseMap keys so the
                                // lookups below find it.
                                if (mutated) touchedUgs.Add(ugs.Trim().ToLowerInvariant());
                            }
                        }
                        catch (Exception) { }
                    }
                }

                // Tombstones : un article supprimé côté EVREZA 2 reste supprimé ici.
                if (root.TryGetProperty("tombstones", out var tombs) && tombs.ValueKind == JsonValueKind.Object)
                {
                    // Tombstones arrive as an object mapping UGS to a deletion time. A value that
                    // is not a string or does not parse uses the current time.
                    foreach (var prop in tombs.EnumerateObject())
                    {
                        // This UGS is only trimmed, not lower-cased, before being handed to
                        // SoftDeleteFromCloudSync.
                        string ugs = prop.Name.Trim();
                        if (string.IsNullOrEmpty(ugs)) continue;
                        DateTime when = DateTime.UtcNow;
                        if (prop.Value.ValueKind == JsonValueKind.String &&
                            DateTime.TryParse(prop.Value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                            when = parsed.ToUniversalTime();
                        if (InventoryRepository.Instance.SoftDeleteFromCloudSync(ugs, when))
                            mutatedCount++;
                    }
                }

                // For each changed UGS, markers "receipt|ugs" and "cancel:receipt|ugs" record
                // which remote sales and reversals that stock already reflects. Example: applied
                // R-1 on A gives key "r-1|a". PullRemoteSalesAsync checks these keys before
                // adjusting stock again.
                if (touchedUgs.Count > 0)
                {
                    lock (DatabaseContext.SyncLock)
                    {
                        var db = DatabaseContext.Instance.Db;
                        foreach (var ugsKey in touchedUgs)
                        {
                            if (appliedMap.TryGetValue(ugsKey, out var applied))
                            {
                                foreach (var rn in applied)
                                {
                                    // InsertOrReplace lets the same payload, returned by repeated
                                    // GETs, rewrite a marker instead of failing on its key.
                                    db.InsertOrReplace(new CloudStockAppliedItem { Key = rn + "|" + ugsKey, AppliedAtUtc = DateTime.UtcNow });
                                }
                            }
                            if (revertedMap.TryGetValue(ugsKey, out var reverted))
                            {
                                foreach (var rn in reverted)
                                {
                                    db.InsertOrReplace(new CloudStockAppliedItem { Key = "cancel:" + rn + "|" + ugsKey, AppliedAtUtc = DateTime.UtcNow });
                                }
                            }
                        }
                    }
                }

                // One UI notification is raised per pull, and only when something was counted.
                if (mutatedCount > 0)
                {
                    // UiOnly : la sync a déjà mis à jour la base directement — ne ré-écrit pas les fichiers.
                    InventoryRepository.Instance.NotifyUiOnly();
                }
                return mutatedCount;
            }
            catch (Exception)
            {
                // Any exception, including bad JSON, returns 0. Changes already made by earlier
                // items stay in place.
                return 0;
            }
            finally
            {
                // The lock is released on every exit after it was acquired, including the early
                // return on a failed status.
                _inventoryPullLock.Release();
            }
        }

        public void StartSyncLoop()
        {
            // The check-and-set runs under the lock, so two concurrent calls cannot start two
            // loops.
            lock (_loopLock)
            {
                if (_isRunning) return;
                _isRunning = true;
                _cts = new CancellationTokenSource();
            }

            // The token is captured before the tasks start, so a later StartSyncLoop that replaces
            // _cts does not affect this loop.
            var token = _cts.Token;
            // The loop runs fire-and-forget on the thread pool. Its first pass starts immediately.
            _ = Task.Run(() => BackgroundLoopAsync(token), token);

            // A second task sends a heartbeat after 2 seconds. Cancellation during the delay
            // throws, and the empty catch ends that task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000, token).ConfigureAwait(false);
                    if (HasCloudConfig())
                    {
                        await SendHeartbeatAsync().ConfigureAwait(false);
                    }
                }
                catch { }
            }, token);
        }

        /// <summary>
        /// Cancelling wakes the loop from its delay, and it exits. Calls already in flight get no
        /// token and run to completion.
        /// </summary>
        public void StopSyncLoop()
        {
            lock (_loopLock)
            {
                if (!_isRunning) return;
                _isRunning = false;
                // A Cancel that throws is ignored, but _isRunning is already false, so
                // StartSyncLoop can still create a fresh source.
                try { _cts.Cancel(); } catch { }
            }
        }

        public async Task PushSaleAndMarkSyncedAsync(SaleReceipt receipt)
        {
            if (!HasCloudConfig()) return;

            // This waits without a timeout, so the push queues behind a running batch retry or
            // cancel instead of being dropped.
            await _salesSyncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (DatabaseContext.SyncLock)
                {
                    // The database copy is checked, not the caller's object. A receipt that a
                    // batch retry already marked as synced, or that is not saved yet, is not sent.
                    var dbCheck = DatabaseContext.Instance.Db.Table<SaleReceipt>().FirstOrDefault(r => r.Id == receipt.Id);
                    // Returning here from inside the try still runs the finally, so the semaphore
                    // is released.
                    if (dbCheck == null || dbCheck.IsSyncedToCloud) return;
                }

                // The caller's receipt object is what gets serialized, so its Items collection
                // must already be filled.
                bool pushed = await PushSaleAsync(receipt).ConfigureAwait(false);
                if (pushed)
                {
                    lock (DatabaseContext.SyncLock)
                    {
                        // The flag is set only after a successful response. A failed push leaves
                        // it at 0 for RetryPendingSalesAsync to pick up.
                        DatabaseContext.Instance.Db.Execute("UPDATE SaleReceipt SET IsSyncedToCloud = 1 WHERE Id = ?", receipt.Id);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _salesSyncLock.Release();
            }
        }

        public async Task CancelSaleAndMarkSyncedAsync(SaleReceipt receipt)
        {
            if (!HasCloudConfig()) return;

            await _salesSyncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Unlike the push, this does not check the database first, so the cancellation is
                // sent even when it was already synced.
                bool cancelled = await CancelSaleOnCloudAsync(receipt).ConfigureAwait(false);
                if (cancelled)
                {
                    lock (DatabaseContext.SyncLock)
                    {
                        // Only a successful response marks the cancellation as synced. Otherwise
                        // RetryPendingSalesAsync's cancellation pass sends it again.
                        DatabaseContext.Instance.Db.Execute("UPDATE SaleReceipt SET IsCancellationSynced = 1 WHERE Id = ?", receipt.Id);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _salesSyncLock.Release();
            }
        }

        /// <summary>
        /// Takes no lock of its own. PushSaleAndMarkSyncedAsync calls it while holding
        /// _salesSyncLock, and it reports success only through the return value.
        /// </summary>
        public async Task<bool> PushSaleAsync(SaleReceipt receipt)
        {
            if (!HasCloudConfig()) return false;
            try
            {
                var payloadObj = BuildSalePayload(receipt);
                string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                string url = GetBaseSyncUrl() + "/sales";
                using var request = CreateAuthRequest(HttpMethod.Post, url, content);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    // A failing response's body is read before returning false. Nothing in this
                    // method changes local state on either path.
                    string resErr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task BackgroundLoopAsync(CancellationToken token)
        {
            // Each pass runs the steps in a fixed order. Pending local sales go out before remote
            // data is pulled, and pulls run before pushes, so the inventory snapshot includes
            // stock already changed by remote sales.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Without a tenant id the loop keeps running but does nothing, so configuring
                    // one later takes effect on the next pass.
                    if (HasCloudConfig())
                    {
                        await SendHeartbeatAsync().ConfigureAwait(false);
                        await RetryPendingSalesAsync().ConfigureAwait(false);
                        await PullRemoteInventoryAsync().ConfigureAwait(false);
                        await PullRemoteSalesAsync().ConfigureAwait(false);
                        await PushInventorySnapshotAsync().ConfigureAwait(false);
                        await PushUsersSnapshotAsync().ConfigureAwait(false);
                        // A static method on another type named CloudSyncService, fully qualified
                        // here, forms the last step of each pass.
                        await BelviTec.Sync.CloudSyncService.TryScheduledAutoBackupAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Task.Delay throws TaskCanceledException as soon as the token is cancelled,
                    // which is how StopSyncLoop ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_INTERVAL_SECONDS), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Only cancellation ends the loop. Exceptions from the sync steps are caught
                    // above, and the loop sleeps and continues.
                    break;
                }
            }
        }

        public async Task<bool> PushUsersSnapshotAsync(bool force = false)
        {
            if (!HasCloudConfig()) return false;

            long versionBefore = Interlocked.Read(ref _usersDirtyVersion);
            bool isDirty = versionBefore != Interlocked.Read(ref _lastPushedUsersVersion);

            // Clean users are re-sent at most every 5 minutes. Dirty users or force bypass that
            // window.
            if (!force && !isDirty)
            {
                if ((DateTime.UtcNow - _lastUsersPush).TotalMinutes < 5)
                    return true;
            }

            // A zero timeout means an overlapping push returns false instead of waiting.
            if (!await _usersPushLock.WaitAsync(0).ConfigureAwait(false))
                return false;

            try
            {
                // The version is read again under the lock, so edits made during the request stay
                // dirty afterwards.
                versionBefore = Interlocked.Read(ref _usersDirtyVersion);

                List<User> users;
                lock (DatabaseContext.SyncLock)
                {
                    users = DatabaseContext.Instance.Db.Table<User>().ToList();
                }

                // An empty user table returns true without recording a push. The version stays
                // dirty and the table is read again on the next pass.
                if (users.Count == 0) return true;

                // The tenant id is sent in the body as well as in the headers. All users are sent,
                // active or not.
                var payloadObj = new
                {
                    tenantId = SettingsService.Current.CloudTenantId,
                    users = users.Select(u => new
                    {
                        id = u.Id,
                        userName = u.UserName,
                        fullName = u.FullName,
                        pinCode = u.PinCode,
                        role = u.Role,
                        canSell = u.CanSell,
                        canAddSearchProducts = u.CanAddSearchProducts,
                        canModifyProducts = u.CanModifyProducts,
                        isAdmin = u.IsAdmin,
                        isActive = u.IsActive
                    }).ToList()
                };

                string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                string url = GetBaseSyncUrl() + "/users";
                using var request = CreateAuthRequest(HttpMethod.Post, url, content);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // The pre-read version is recorded only on success. A failure returns false
                    // and the next pass retries.
                    Interlocked.Exchange(ref _lastPushedUsersVersion, versionBefore);
                    _lastUsersPush = DateTime.UtcNow;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _usersPushLock.Release();
            }
        }

        /// <summary>
        /// Takes no semaphore. It is called from the background loop, one pass at a time, and asks
        /// the server for at most 500 sales.
        /// </summary>
        public async Task PullRemoteSalesAsync()
        {
            if (!HasCloudConfig()) return;

            try
            {
                var tenantId = SettingsService.Current.CloudTenantId;
                string url = GetBaseSyncUrl() + $"/sales?tenantId={Uri.EscapeDataString(tenantId)}&limit=500";
                using var request = CreateAuthRequest(HttpMethod.Get, url);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode) return;

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                JsonElement saleArray;
                // Accepts either a bare JSON array or an object with a "data" array. Anything else
                // ends the pull without changes.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    saleArray = root;
                }
                else if (!root.TryGetProperty("data", out saleArray) || saleArray.ValueKind != JsonValueKind.Array)
                {
                    return;
                }

                // Clé normalisée + flag d'application stock distinct de l'existence du reçu.
                var createdReceipts = new List<SaleReceipt>();
                // Records whether any stock adjustment succeeded, which decides the kind of
                // inventory notification at the end.
                bool anyStockMutated = false;

                foreach (var saleElem in saleArray.EnumerateArray())
                {
                    // Each sale is handled in its own try, so one bad record does not stop the
                    // rest.
                    try
                    {
                        // Sales without a receipt number are skipped, because the number is the
                        // key for both duplicate detection and the stock markers.
                        string receiptNumber = GetStringProp(saleElem, "receiptNumber", "receipt_number");
                        if (string.IsNullOrWhiteSpace(receiptNumber)) continue;

                        string receiptKeyLower = receiptNumber.Trim().ToLowerInvariant();

                        // A sale is cancelled when the flag is true or the status equals either
                        // cancellation word, compared case-insensitively.
                        bool isCancelled = GetBoolProp(saleElem, "isCancelled", "is_cancelled");
                        if (!isCancelled)
                        {
                            string statusStr = GetStringProp(saleElem, "status");
                            isCancelled = string.Equals(statusStr, "CANCELLED", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(statusStr, "ANNULE", StringComparison.OrdinalIgnoreCase);
                        }

                        // A missing property means the stock was deducted. Only JSON false, or a
                        // value whose text is "false", clears the flag. Example: a value of 0
                        // prints as "0", so it still counts as deducted.
                        bool deducted = !saleElem.TryGetProperty("deductedFromStock", out var dedProp) || (dedProp.ValueKind != JsonValueKind.False && dedProp.ToString() != "false");

                        SaleReceipt? existing;
                        lock (DatabaseContext.SyncLock)
                        {
                            existing = DatabaseContext.Instance.Db.Table<SaleReceipt>().FirstOrDefault(r => r.ReceiptNumber == receiptNumber);
                        }

                        // A receipt that already exists is never created again. Only a new cloud
                        // cancellation is carried over to it.
                        if (existing != null)
                        {
                            // Annulée en cloud (EVREZA 2) → applique sur EVREZA 1
                            if (isCancelled && !existing.IsCancelled)
                            {
                                // The reversal counts as already applied only when every item has
                                // a cancel marker from the inventory pull. A receipt with no items
                                // gives false.
                                bool reversalAlreadyApplied;
                                lock (DatabaseContext.SyncLock)
                                {
                                    var existingItems = DatabaseContext.Instance.Db.Table<SaleItem>().Where(i => i.ReceiptId == existing.Id).ToList();
                                    reversalAlreadyApplied = existingItems.Count > 0 && existingItems.All(it =>
                                        DatabaseContext.Instance.Db.Find<CloudStockAppliedItem>("cancel:" + receiptKeyLower + "|" + (it.ArticleUgs ?? "").Trim().ToLowerInvariant()) != null);
                                }
                                // Negating that result tells CancelSale whether stock still needs
                                // to be restored, so a reversal already seen in the pulled
                                // inventory is not applied twice.
                                SalesRepository.Instance.CancelSale(existing.Id, "Synchro Cloud", false, !reversalAlreadyApplied);
                            }
                            continue; // déjà existant, skip la création
                        }

                        // Reçu n'existe pas encore (venu d'un autre poste) → création + application SQLite
                        var receipt = new SaleReceipt
                        {
                            Id = GetStringProp(saleElem, "id", "receiptId") is var rid && !string.IsNullOrWhiteSpace(rid) ? rid : Guid.NewGuid().ToString("N"),
                            ReceiptNumber = receiptNumber,
                            IsSyncedToCloud = true,
                            IsCancelled = isCancelled,
                            IsCancellationSynced = true,            // annulée côté cloud → terminées
                            DeductedFromStock = deducted,
                            TotalAmount = GetDecimalProp(saleElem, "totalAmount", "total_amount", "total"),
                            TotalDiscount = GetDecimalProp(saleElem, "totalDiscount", "total_discount"),
                            AmountPaid = GetDecimalProp(saleElem, "amountPaid", "amount_paid"),
                            Reliquat = GetDecimalProp(saleElem, "reliquat", "change"),
                            PaymentMethod = GetStringProp(saleElem, "paymentMethod", "payment_method") is var pm && !string.IsNullOrWhiteSpace(pm) ? pm : "Espèces",
                            CreatedByUserName = GetStringProp(saleElem, "cashier", "userName", "createdByUserName", "user_name") is var un && !string.IsNullOrWhiteSpace(un) ? un : "Mobile",
                            CustomerName = GetStringProp(saleElem, "customerName", "customer_name"),
                            CustomerPhone = GetStringProp(saleElem, "customerPhone", "customer_phone")
                        };

                        // A UTC timestamp is stored as local time. Other kinds are kept as parsed,
                        // and a missing or unparsable date leaves the property unset.
                        if (DateTime.TryParse(GetStringProp(saleElem, "date", "created_at", "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                        {
                            receipt.Date = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
                        }

                        var itemsList = new List<SaleItem>();

                        // A default JsonElement has kind Undefined. When neither "items" nor
                        // "sale_items" is an array, the item loop below is skipped and the receipt
                        // has no items.
                        JsonElement itemsElem = default;
                        if (saleElem.TryGetProperty("items", out var ie) && ie.ValueKind == JsonValueKind.Array)
                        {
                            itemsElem = ie;
                        }
                        else if (saleElem.TryGetProperty("sale_items", out var se) && se.ValueKind == JsonValueKind.Array)
                        {
                            itemsElem = se;
                        }

                        if (itemsElem.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var itemElem in itemsElem.EnumerateArray())
                            {
                                // A zero, negative or missing quantity is stored as 1.
                                int qty = GetIntProp(itemElem, "quantity", "qty");
                                if (qty <= 0) qty = 1;
                                decimal unitPrice = GetDecimalProp(itemElem, "unitPrice", "unit_price", "price");
                                decimal purchasePrice = GetDecimalProp(itemElem, "purchasePrice", "purchase_price");
                                decimal totalPrice = GetDecimalProp(itemElem, "total", "totalPrice", "total_price");
                                // A missing total is derived from its parts. Example: quantity 3
                                // at 2.50 with no total gives 7.50. A zero unit price leaves the
                                // total at 0.
                                if (totalPrice == 0 && qty > 0 && unitPrice > 0)
                                    totalPrice = (decimal)qty * unitPrice;

                                itemsList.Add(new SaleItem
                                {
                                    Id = Guid.NewGuid().ToString("N"),
                                    ReceiptId = receipt.Id,
                                    ArticleUgs = GetStringProp(itemElem, "ugs", "articleUgs", "product_ugs", "barcode"),
                                    Designation = GetStringProp(itemElem, "name", "designation", "title"),
                                    Quantity = qty,
                                    UnitPrice = unitPrice,
                                    PurchasePrice = purchasePrice,
                                    Discount = GetDecimalProp(itemElem, "discount"),
                                    TotalPrice = totalPrice
                                });
                            }
                        }
                        receipt.Items = itemsList;

                        // Persiste en premier, puis marque CloudStockAppliedItem dans la même transaction
                        lock (DatabaseContext.SyncLock)
                        {
                            // The receipt number is checked again under the lock, because another
                            // caller may have inserted it since the first lookup. The continue
                            // skips this sale, and it is not added to createdReceipts.
                            var dbConn = DatabaseContext.Instance.Db;
                            // Si un reçu local a déjà un ReceiptNumber identique, on saute pour éviter
                            // un doublon de stock.
                            if (dbConn.Table<SaleReceipt>().FirstOrDefault(r => r.ReceiptNumber == receiptNumber) != null)
                                continue;

                            // Si l'Id du reçu arrivé existe déjà localement, on régénère juste le
                            // Guid côté local pour ne pas collisionner mais on garde le receiptNumber pour l'idempotence.
                            if (dbConn.Table<SaleReceipt>().FirstOrDefault(r => r.Id == receipt.Id) != null)
                            {
                                // Only the local Id changes. Items are repointed to it, and the
                                // receipt number, which the stock markers use, stays the same.
                                receipt.Id = Guid.NewGuid().ToString("N");
                                foreach (var nextItem in itemsList) nextItem.ReceiptId = receipt.Id;
                            }

                            // The receipt, its items and the marker rows are written in one
                            // transaction on this connection.
                            dbConn.RunInTransaction(() =>
                            {
                                dbConn.Insert(receipt);
                                foreach (var it in itemsList)
                                {
                                    // Applique le prix d'achat local si le JSON n'en contient pas.
                                    if (it.PurchasePrice <= 0 && !string.IsNullOrWhiteSpace(it.ArticleUgs))
                                    {
                                        // A missing or non-positive purchase price is filled from
                                        // the local article, parsed with invariant culture.
                                        // Otherwise it stays as received.
                                        var localArt = InventoryRepository.Instance.GetArticleByUgs(it.ArticleUgs);
                                        if (localArt != null && decimal.TryParse(localArt.PurchasePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var localPrice))
                                            it.PurchasePrice = localPrice;
                                    }

                                    dbConn.Insert(it);

                                    // Ne déduit le stock que pour une vente non annulée et déduite.
                                    if (!isCancelled && deducted && !string.IsNullOrWhiteSpace(it.ArticleUgs))
                                    {
                                        // The key has the same form as the inventory pull's
                                        // markers. Example: receipt "R-7" and UGS " ABC " give
                                        // "r-7|abc". A marker already present means the pulled
                                        // stock already includes this sale.
                                        string key = receiptKeyLower + "|" + it.ArticleUgs.Trim().ToLowerInvariant();
                                        var marker = dbConn.Find<CloudStockAppliedItem>(key);
                                        bool alreadyApplied = marker != null;
                                        if (!alreadyApplied)
                                        {
                                            // The quantity is passed as a negative delta, so
                                            // selling 2 units reduces stock by 2.
                                            var opResult = InventoryRepository.Instance.AdjustArticleQuantity(
                                                it.ArticleUgs,
                                                -it.Quantity,
                                                "Vente",
                                                "Vente Mobile/Cloud - Reçu " + receipt.ReceiptNumber,
                                                false);

                                            // A marker is written only when the adjustment reports
                                            // success.
                                            if (opResult.Success)
                                            {
                                                anyStockMutated = true;
                                                dbConn.InsertOrReplace(new CloudStockAppliedItem
                                                {
                                                    Key = key,
                                                    AppliedAtUtc = DateTime.UtcNow
                                                });
                                            }
                                        }
                                    }
                                }
                            });
                        }

                        // Only receipts that reached the insert step are collected here for
                        // notifications.
                        createdReceipts.Add(receipt);
                    }
                    catch (Exception) { }
                }

                if (createdReceipts.Count > 0)
                {
                    // Stock changes raise the full change notification. Receipts whose stock was
                    // already applied or not deducted raise only the UI notification.
                    if (anyStockMutated)
                    {
                        InventoryRepository.Instance.NotifyChanges();
                    }
                    else
                    {
                        InventoryRepository.Instance.NotifyUiOnly();
                    }
                    foreach (var rec in createdReceipts)
                    {
                        // Each newly created receipt is announced once, after every sale in the
                        // batch has been processed.
                        SalesRepository.Instance.NotifySaleRecorded(rec);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task<bool> CancelSaleOnCloudAsync(SaleReceipt receipt)
        {
            if (!HasCloudConfig()) return false;
            try
            {
                var tenantId = SettingsService.Current.CloudTenantId;
                // A missing cancellation time is sent as now, and a missing canceller is sent as
                // "Admin".
                var payloadObj = new
                {
                    tenantId = tenantId,
                    receiptNumber = receipt.ReceiptNumber,
                    receiptId = receipt.Id,
                    cancelledAt = (receipt.CancelledAt ?? DateTime.UtcNow).ToUniversalTime().ToString("o"),
                    cancelledBy = receipt.CancelledBy ?? "Admin"
                };
                string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                string url = GetBaseSyncUrl() + "/sales/cancel";
                using var request = CreateAuthRequest(HttpMethod.Post, url, content);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                // Only the status is used. The response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task RetryPendingSalesAsync()
        {
            if (!HasCloudConfig()) return;

            // Shares the sales lock with the single push and cancel, so a receipt cannot be
            // batched while it is being pushed on its own.
            await _salesSyncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                List<SaleReceipt> pendingSales;
                lock (DatabaseContext.SyncLock)
                {
                    // Up to 50 of the oldest unsynced receipts are taken, oldest first. Later ones
                    // wait for following passes.
                    pendingSales = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                        .Where(r => !r.IsSyncedToCloud)
                        .OrderBy(r => r.Date)
                        .Take(50)
                        .ToList();

                    foreach (var r in pendingSales)
                    {
                        // Items are loaded under the same lock, because BuildSalePayload reads
                        // r.Items.
                        r.Items = DatabaseContext.Instance.Db.Table<SaleItem>()
                            .Where(i => i.ReceiptId == r.Id).ToList();
                    }
                }

                if (pendingSales.Count > 0)
                {
                    // All pending receipts go in one request. Cancelled receipts that were never
                    // synced are included with their cancellation fields.
                    var payloadObj = new { sales = pendingSales.Select(BuildSalePayload).ToList() };
                    string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    string url = GetBaseSyncUrl() + "/sales/batch";
                    using var request = CreateAuthRequest(HttpMethod.Post, url, content);
                    using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                    // The batch succeeds or fails as a whole: success marks all of them, and
                    // failure leaves all 50 for the next pass.
                    if (response.IsSuccessStatusCode)
                    {
                        lock (DatabaseContext.SyncLock)
                        {
                            foreach (var s in pendingSales)
                            {
                                DatabaseContext.Instance.Db.Execute("UPDATE SaleReceipt SET IsSyncedToCloud = 1 WHERE Id = ?", s.Id);
                            }
                        }
                    }
                }

                List<SaleReceipt> pendingCancellations;
                lock (DatabaseContext.SyncLock)
                {
                    // The cancellation pass runs even when the batch request failed, and takes up
                    // to 50 receipts with no ordering.
                    pendingCancellations = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                        .Where(r => r.IsCancelled && !r.IsCancellationSynced)
                        .Take(50)
                        .ToList();
                }

                foreach (var cancelled in pendingCancellations)
                {
                    // Cancellations go one request each, so each one is marked on its own result.
                    bool pushed = await CancelSaleOnCloudAsync(cancelled).ConfigureAwait(false);
                    if (pushed)
                    {
                        lock (DatabaseContext.SyncLock)
                        {
                            DatabaseContext.Instance.Db.Execute("UPDATE SaleReceipt SET IsCancellationSynced = 1 WHERE Id = ?", cancelled.Id);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _salesSyncLock.Release();
            }
        }

        private async Task SendHeartbeatAsync(string status = "ONLINE", string? specificTenantId = null)
        {
            try
            {
                // An explicit tenant is used for offline heartbeats. With no tenant at all,
                // nothing is sent.
                var tenantId = specificTenantId ?? SettingsService.Current.CloudTenantId;
                if (string.IsNullOrEmpty(tenantId)) return;

                // Même identité que la liste des appareils : l'HWID affiché.
                string hwid = HardwareIdTool.GenerateDisplayHwid().Replace("-", "");
                // The machine name is sent beside the hardware id, and the same id is also sent as
                // the poste field.
                string machineName = Environment.MachineName;

                // Falls back from the signed-in user to the last logged-in name, and then to the
                // store name.
                string userName = MainWindow.CurrentUser?.UserName
                                  ?? (string.IsNullOrWhiteSpace(SettingsService.Current.LastLoggedInUsername)
                                      ? SettingsService.Current.StoreName
                                      : SettingsService.Current.LastLoggedInUsername);

                // With nobody signed in, the role is reported as the fixed super-admin string.
                string role = MainWindow.CurrentUser?.Role ?? "SUPER ADMIN";

                var payloadObj = new
                {
                    tenantId = tenantId,
                    hwid = hwid,
                    deviceType = "PC",
                    machineName = machineName,
                    userName = userName,
                    userRole = role,
                    poste = hwid,
                    status = status,
                    lastSeenAt = DateTime.UtcNow,
                    appVersion = GetCurrentAppVersion()
                };

                string json = JsonSerializer.Serialize(payloadObj, _jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                string url = GetBaseSyncUrl() + "/heartbeat";
                // The heartbeat's tenant is passed as the header override, so headers and body
                // name the same tenant.
                using var request = CreateAuthRequest(HttpMethod.Post, url, content, tenantId);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                _ = response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocks the caller for at most 1.5 seconds. When that runs out, Wait returns and the
        /// heartbeat keeps going in the background.
        /// </summary>
        public void SendOfflineHeartbeat(string? tenantId = null)
        {
            try
            {
                var targetTenant = tenantId ?? SettingsService.Current.CloudTenantId;
                if (string.IsNullOrEmpty(targetTenant)) return;
                // Task.Run with an async lambda returns a task for the whole heartbeat, so the
                // wait covers the HTTP call and not just its start.
                _ = Task.Run(() => SendHeartbeatAsync("OFFLINE", targetTenant))
                        .Wait(TimeSpan.FromMilliseconds(1500));
            }
            catch { }
        }

        /// <summary>
        /// Blocks for at most 3 seconds. Sales are retried first, then an unforced inventory push,
        /// which is skipped when inventory is clean and was pushed under 15 minutes ago.
        /// </summary>
        public void FlushPendingOnExit()
        {
            try
            {
                if (!HasCloudConfig()) return;
                _ = Task.Run(async () =>
                {
                    await RetryPendingSalesAsync().ConfigureAwait(false);
                    // Assure que les modifs de stock en cours (vente rapide juste avant fermeture) partent avant la fermeture.
                    await PushInventorySnapshotAsync().ConfigureAwait(false);
                }).Wait(TimeSpan.FromSeconds(3));
            }
            catch { }
        }

        // ============================================================
        // HELPERS PRIVÉS
        // ============================================================

        private bool HasCloudConfig()
        {
            // Only the tenant id decides whether sync runs. A missing connection code just omits
            // the API key header.
            return !string.IsNullOrEmpty(SettingsService.Current.CloudTenantId);
        }

        /// <summary>
        /// The fields match what PullRemoteSalesAsync reads back (total, change, userName,
        /// createdAt). The receipt date is converted to UTC in round-trip format, and Items must be
        /// loaded or the Select throws.
        /// </summary>
        private object BuildSalePayload(SaleReceipt r)
        {
            return new
            {
                tenantId = SettingsService.Current.CloudTenantId,
                receiptNumber = r.ReceiptNumber,
                receiptId = r.Id,
                createdAt = r.Date.ToUniversalTime().ToString("o"),
                total = r.TotalAmount,
                totalDiscount = r.TotalDiscount,
                amountPaid = r.AmountPaid,
                change = r.Reliquat,
                paymentMethod = r.PaymentMethod,
                userName = r.CreatedByUserName,
                createdByUserId = r.CreatedByUserId,
                customerName = r.CustomerName,
                customerPhone = r.CustomerPhone,
                deviceType = "PC",
                isCancelled = r.IsCancelled,
                cancelledAt = r.CancelledAt?.ToUniversalTime().ToString("o"),
                cancelledBy = r.CancelledBy,
                isRetroactive = r.IsRetroactive,
                retroactiveReason = r.RetroactiveReason,
                deductedFromStock = r.DeductedFromStock,
                items = r.Items.Select(i => new
                {
                    ugs = i.ArticleUgs,
                    name = i.Designation,
                    quantity = i.Quantity,
                    unitPrice = i.UnitPrice,
                    purchasePrice = i.PurchasePrice,
                    discount = i.Discount,
                    total = i.TotalPrice
                }).ToArray()
            };
        }

        /// <summary>
        /// Commas become dots before invariant parsing. "12,5" gives 12.5, while "1.234,5" becomes
        /// "1.234.5", fails, and gives 0.
        /// </summary>
        private static decimal ParseInvariantDecimal(string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0;
            string cleaned = val.Trim().Replace(',', '.');
            return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        }

        /// <summary>
        /// Returns the first listed property holding a string or number, with numbers as their raw
        /// JSON text. Other kinds are skipped. Example: {"ugs":null,"barcode":"123"} returns "123";
        /// nothing usable returns an empty string.
        /// </summary>
        private static string GetStringProp(JsonElement elem, params string[] names)
        {
            foreach (var name in names)
            {
                if (elem.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.String) return prop.GetString() ?? "";
                    if (prop.ValueKind == JsonValueKind.Number) return prop.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Accepts JSON numbers or strings with comma or dot decimals. "3,75" gives 3.75, and no
        /// match gives 0.
        /// </summary>
        private static decimal GetDecimalProp(JsonElement elem, params string[] names)
        {
            foreach (var name in names)
            {
                if (elem.TryGetProperty(name, out var prop))
                {
                    // A number too large for decimal fails TryGetDecimal and moves on to the next
                    // name.
                    if (prop.ValueKind == JsonValueKind.Number && prop.TryGetDecimal(out decimal val)) return val;
                    if (prop.ValueKind == JsonValueKind.String && decimal.TryParse(prop.GetString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sval)) return sval;
                }
            }
            return 0;
        }

        /// <summary>
        /// Tries each name in order and returns 0 when none yields an integer.
        /// </summary>
        private static int GetIntProp(JsonElement elem, params string[] names)
        {
            foreach (var name in names)
            {
                if (elem.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out int val)) return val;
                    // Fractional numbers are rounded with Math.Round's default to-even rule: 2.6
                    // gives 3, 2.5 gives 2.
                    if (prop.ValueKind == JsonValueKind.Number && prop.TryGetDouble(out double dval)) return (int)Math.Round(dval);
                    // String values must be whole numbers, so "2.6" fails and the next name is
                    // tried.
                    if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out int sval)) return sval;
                }
            }
            return 0;
        }

        /// <summary>
        /// Accepts JSON booleans, integers (non-zero means true) and the strings "true" or "false"
        /// in any case. Anything else, such as "yes", moves on, and no match gives false.
        /// </summary>
        private static bool GetBoolProp(JsonElement elem, params string[] names)
        {
            foreach (var name in names)
            {
                if (elem.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.True) return true;
                    if (prop.ValueKind == JsonValueKind.False) return false;
                    if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out int i)) return i != 0;
                    if (prop.ValueKind == JsonValueKind.String && bool.TryParse(prop.GetString(), out bool sval)) return sval;
                }
            }
            return false;
        }

        /// <summary>
        /// Only string values are tried. A trailing Z keeps UTC, an explicit offset parses as local
        /// and is converted, and a value with neither is treated as local time by ToUniversalTime.
        /// </summary>
        private static DateTime? TryGetDateTimeUtc(JsonElement elem, params string[] names)
        {
            foreach (var name in names)
            {
                if (elem.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.String)
                    {
                        var raw = prop.GetString();
                        if (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                        {
                            return dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
                        }
                    }
                }
            }
            return null;
        }
    }
}
