// Stand-in for the program's cloud server, used for local runs and tests.
// In-memory state: stores (tenants), backups, and each tenant's sync data. One lock guards it all.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Keeps every store, backup and per-store sync record in memory behind the single _gate lock;
/// nothing is written to disk, so each start begins empty. Sales are keyed by receipt number, and a
/// cancellation that arrives before its sale waits in PendingCancels until that sale is posted.
/// Articles merge by their newest update stamp, and a tombstone hides an article until a newer copy
/// arrives. PullInventory returns the surviving articles, tombstones, applied sales and cancelled
/// sales as one JSON object.
/// </summary>
sealed class Tenant
{
    public required string Id, Name, OwnerName, OwnerEmail, OwnerPhone, City, Country, ConnectionCode;
    public required byte[] Salt, Hash;

    public object ToJson() => new { id = Id, name = Name, ownerName = OwnerName, ownerEmail = OwnerEmail, ownerPhone = OwnerPhone, city = City, country = Country, connectionCode = ConnectionCode };
}

sealed record Backup(byte[] Data, string FileName, DateTimeOffset ReceivedAt);

sealed class Sale
{
    public required JsonObject Payload;
    public required string Receipt;
    public long Seq;
    public DateTimeOffset CreatedAt;
    public bool Cancelled;
    public string? CancelledAt, CancelledBy;
}

sealed class TenantData
{
    public readonly Dictionary<string, JsonObject> Heartbeats = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Sale> Sales = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (string? At, string? By)> PendingCancels = new(StringComparer.OrdinalIgnoreCase);
    public JsonArray Users = new();
    public readonly Dictionary<string, (JsonObject Article, DateTimeOffset Stamp)> Articles = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, DateTimeOffset> Tombstones = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> AppliedReceipts = new(StringComparer.OrdinalIgnoreCase);

    // A tombstone stays in force until an article stamped after it arrives.
    public bool Dead(string ugs) => Tombstones.TryGetValue(ugs, out var t) && !(Articles.TryGetValue(ugs, out var a) && a.Stamp > t);
}

sealed class CloudStore
{
    readonly object _gate = new();
    readonly Dictionary<string, Tenant> _tenants = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Backup> _backups = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, TenantData> _data = new(StringComparer.OrdinalIgnoreCase);
    long _seq;

    // ---- JSON helpers ----
    public static string? Str(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() switch { JsonValueKind.String => v.GetValue<string>(), JsonValueKind.Number => v.ToJsonString(), _ => null }
        : null;

    public static string? FirstStr(JsonObject o, params string[] names) =>
        names.Select(k => Str(o[k])).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();

    public static bool IsTrue(JsonNode? n) => n is JsonValue v && v.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => v.GetValue<double>() != 0,
        JsonValueKind.String => string.Equals(v.GetValue<string>().Trim(), "true", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    public static DateTimeOffset? Date(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    TenantData Data(string tenantId) => _data.TryGetValue(tenantId, out var d) ? d : _data[tenantId] = new TenantData();

    // ---- Stores ----
    static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Creates a store; null when the name is already taken.</summary>
    public Tenant? CreateTenant(string name, string password, string ownerName, string ownerEmail, string ownerPhone, string city, string country)
    {
        lock (_gate)
        {
            if (_tenants.Values.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) return null;
            string code;
            do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            while (_tenants.Values.Any(t => t.ConnectionCode == code));
            var salt = RandomNumberGenerator.GetBytes(16);
            var tenant = new Tenant
            {
                Id = Guid.NewGuid().ToString(), Name = name, OwnerName = ownerName, OwnerEmail = ownerEmail, OwnerPhone = ownerPhone,
                City = city, Country = country, ConnectionCode = code, Salt = salt, Hash = HashPassword(password, salt),
            };
            _tenants[tenant.Id] = tenant;
            return tenant;
        }
    }

    /// <summary>Finds a store by name (any case) or connection code; Found is false for an unknown store.</summary>
    public (bool Found, Tenant? Tenant) Login(string nameOrCode, string password)
    {
        Tenant? t;
        lock (_gate)
        {
            t = _tenants.Values.FirstOrDefault(x => string.Equals(x.Name, nameOrCode, StringComparison.OrdinalIgnoreCase))
                ?? _tenants.Values.FirstOrDefault(x => string.Equals(x.ConnectionCode, nameOrCode, StringComparison.OrdinalIgnoreCase));
        }
        if (t == null) return (false, null);
        bool ok = CryptographicOperations.FixedTimeEquals(HashPassword(password, t.Salt), t.Hash);
        return (true, ok ? t : null);
    }

    // ---- Backups ----
    public void SaveBackup(string storeId, byte[] data, string fileName)
    {
        lock (_gate) _backups[storeId] = new Backup(data, fileName, DateTimeOffset.UtcNow);
    }

    public Backup? LatestBackup(string storeId)
    {
        lock (_gate) return _backups.GetValueOrDefault(storeId);
    }

    // ---- Sync: heartbeat, users ----
    public void Heartbeat(string tenantId, JsonObject body)
    {
        var key = FirstStr(body, "hwid", "poste") ?? "unknown";
        var copy = (JsonObject)body.DeepClone();
        copy["receivedAt"] = DateTimeOffset.UtcNow.ToString("o");
        lock (_gate) Data(tenantId).Heartbeats[key] = copy;
    }

    public void SetUsers(string tenantId, JsonArray users)
    {
        lock (_gate) Data(tenantId).Users = (JsonArray)users.DeepClone();
    }

    // ---- Sync: sales ----
    /// <summary>Stores (or replaces) one sale by receipt number; false when it has none.</summary>
    public bool AddSale(string tenantId, JsonObject payload)
    {
        var receipt = FirstStr(payload, "receiptNumber", "receipt_number");
        if (receipt == null) return false;
        var copy = (JsonObject)payload.DeepClone();
        lock (_gate)
        {
            var d = Data(tenantId);
            if (!d.Sales.TryGetValue(receipt, out var sale))
                d.Sales[receipt] = sale = new Sale { Payload = copy, Receipt = receipt, Seq = ++_seq };
            sale.Payload = copy;
            sale.CreatedAt = Date(FirstStr(copy, "createdAt", "created_at", "date")) ?? sale.CreatedAt;
            if (sale.CreatedAt == default) sale.CreatedAt = DateTimeOffset.UtcNow;
            if (IsTrue(copy["isCancelled"]) && !sale.Cancelled)
                (sale.Cancelled, sale.CancelledAt, sale.CancelledBy) = (true, Str(copy["cancelledAt"]), Str(copy["cancelledBy"]));
            var receiptId = FirstStr(copy, "receiptId", "id");
            foreach (var key in new[] { receipt, receiptId == null ? null : "id:" + receiptId })
                if (key != null && d.PendingCancels.Remove(key, out var pc) && !sale.Cancelled)
                    (sale.Cancelled, sale.CancelledAt, sale.CancelledBy) = (true, pc.At, pc.By);
        }
        return true;
    }

    /// <summary>Marks a sale cancelled; a cancellation for an unknown sale waits for it.</summary>
    public void CancelSale(string tenantId, string? receipt, string? receiptId, string? at, string? by)
    {
        lock (_gate)
        {
            var d = Data(tenantId);
            var sale = receipt != null ? d.Sales.GetValueOrDefault(receipt)
                : d.Sales.Values.FirstOrDefault(s => string.Equals(FirstStr(s.Payload, "receiptId", "id"), receiptId, StringComparison.OrdinalIgnoreCase));
            if (sale == null) { d.PendingCancels[receipt ?? "id:" + receiptId] = (at, by); return; }
            if (!sale.Cancelled) (sale.Cancelled, sale.CancelledAt, sale.CancelledBy) = (true, at, by);
        }
    }

    /// <summary>The newest <paramref name="limit"/> sales, oldest first, as posted (the cashier under userName) with their cancel state.</summary>
    public JsonArray Sales(string tenantId, int limit)
    {
        lock (_gate)
        {
            var list = Data(tenantId).Sales.Values.OrderBy(s => s.CreatedAt).ThenBy(s => s.Seq).ToList();
            var result = new JsonArray();
            foreach (var s in list.Skip(Math.Max(0, list.Count - limit)))
            {
                var o = (JsonObject)s.Payload.DeepClone();
                o["isCancelled"] = s.Cancelled;
                if (s.Cancelled)
                {
                    o["cancelledAt"] ??= s.CancelledAt;
                    o["cancelledBy"] ??= s.CancelledBy;
                }
                result.Add(o);
            }
            return result;
        }
    }

    static JsonObject UgsOf(Sale s)
    {
        var ugs = (s.Payload["items"] ?? s.Payload["sale_items"]) is JsonArray items
            ? items.OfType<JsonObject>().Select(i => FirstStr(i, "ugs", "articleUgs", "product_ugs", "barcode"))
                .Where(u => u != null).Distinct(StringComparer.OrdinalIgnoreCase).Select(u => (JsonNode?)u).ToArray()
            : [];
        return new JsonObject { ["ugs"] = new JsonArray(ugs) };
    }

    // ---- Sync: inventory ----
    /// <summary>Merges a pushed snapshot: articles (last writer wins), removeIds, appliedSales.</summary>
    public (int Articles, int Removed) PushInventory(string tenantId, JsonObject body)
    {
        int taken = 0, removed = 0;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var d = Data(tenantId);
            foreach (var a in (body["articles"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var ugs = FirstStr(a, "ugs", "barcode", "sku");
                if (ugs == null) continue;
                var stamp = Date(FirstStr(a, "updatedAtUtc", "lastModifiedUtc", "updatedAt")) ?? now;
                if (d.Articles.TryGetValue(ugs, out var old) && old.Stamp > stamp) continue;
                var copy = (JsonObject)a.DeepClone();
                copy["ugs"] = ugs;
                copy["updatedAtUtc"] = stamp.UtcDateTime.ToString("o");
                if (copy["stockQuantity"] == null && copy["quantity"] == null && copy["stock"] == null) copy["stockQuantity"] = 0;
                d.Articles[ugs] = (copy, stamp);
                taken++;
            }
            foreach (var id in (body["removeIds"] as JsonArray ?? []).Select(Str))
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                // A deletion of an article that came back after its tombstone replaces the time.
                var key = id.Trim();
                if (d.Dead(key)) continue;
                d.Tombstones[key] = now;
                removed++;
            }
            foreach (var rn in (body["appliedSales"] as JsonArray ?? []).Select(Str))
                if (!string.IsNullOrWhiteSpace(rn)) d.AppliedReceipts.Add(rn.Trim());
        }
        return (taken, removed);
    }

    /// <summary>The pull shape: { data, tombstones, appliedSales, revertedSales }.</summary>
    public JsonObject PullInventory(string tenantId)
    {
        lock (_gate)
        {
            var d = Data(tenantId);
            var tombs = new JsonObject();
            foreach (var (ugs, t) in d.Tombstones)
                if (d.Dead(ugs)) tombs[ugs] = t.UtcDateTime.ToString("o");
            var applied = new JsonObject();
            foreach (var rn in d.AppliedReceipts)
                if (d.Sales.TryGetValue(rn, out var s)) applied[s.Receipt] = UgsOf(s);
            var reverted = new JsonObject();
            foreach (var s in d.Sales.Values.Where(s => s.Cancelled))
                reverted[s.Receipt] = UgsOf(s);
            return new JsonObject
            {
                ["data"] = new JsonArray(d.Articles.Where(kv => !d.Dead(kv.Key)).Select(kv => (JsonNode?)kv.Value.Article.DeepClone()).ToArray()),
                ["tombstones"] = tombs,
                ["appliedSales"] = applied,
                ["revertedSales"] = reverted,
            };
        }
    }
}
