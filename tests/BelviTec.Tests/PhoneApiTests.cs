/*
 * Drives the HTTP API end to end with a real client. SendAsync attaches an optional bearer key and
 * JSON body, parses every reply as JSON, and returns the status code with a cloned root element.
 * Direct database access in the tests is wrapped in DatabaseContext.SyncLock. Expected values such
 * as the key, store name and currency come from SettingsService.Current. The tests cover open and
 * keyed routes, read routes against seeded rows, writes refused without a licence, and the rule of
 * one phone per agent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelviTec.Helpers;
using BelviTec.Licensing;
using BelviTec.Models;
using BelviTec.Networking;
using Xunit;

namespace BelviTec.Tests;

/// <summary>
/// The phone API as a phone sees it: the program's own server on port 9090, reached over loopback only.
/// The server is started for each test and stopped in Dispose, so it is stopped even when an assert fails.
/// </summary>
public class PhoneApiTests : IDisposable
{
    private static readonly Uri Base = new("http://127.0.0.1:" + BelviTecServer.PORT);
    /// <summary>
    /// The 15-second timeout makes a hung route fail the test rather than stall it.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = Base, Timeout = TimeSpan.FromSeconds(15) };

    public PhoneApiTests()
    {
        BelviTecServer.Instance.Start();
        // Checked right after Start so a listener that did not open stops the test before any
        // request is sent.
        Assert.True(BelviTecServer.Instance.IsRunning, "the server could not listen on port " + BelviTecServer.PORT);
    }

    public void Dispose()
    {
        BelviTecServer.Instance.Stop();
        _http.Dispose();
    }

    private static string Key => SettingsService.Current.MobileApiKey;

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, string? key, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // A null key sends no Authorization header at all, which differs from sending a wrong key.
        if (key != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // Every reply, errors included, must be JSON; any other body throws here.
        using var doc = JsonDocument.Parse(text);
        // Clone copies the element out of the document, which is disposed when the method returns.
        return (response.StatusCode, doc.RootElement.Clone());
    }

    [Fact]
    public async Task StatusIsOpenButEveryOtherRouteWantsTheKey()
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "/api/status", key: null);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("success", body.GetProperty("status").GetString());
        // Without a key, the status route still succeeds but reports that the caller is not
        // authenticated.
        Assert.False(body.GetProperty("authenticated").GetBoolean());
        Assert.Equal(SettingsService.Current.StoreName, body.GetProperty("storeName").GetString());

        (status, body) = await SendAsync(HttpMethod.Get, "/api/status", Key);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("authenticated").GetBoolean());

        // A missing key, a wrong key and the right key in lower case are all refused, so the key
        // must match exactly, including case.
        foreach (var key in new string?[] { null, "wrong-key", Key.ToLowerInvariant() })
        {
            (status, body) = await SendAsync(HttpMethod.Get, "/api/categories", key);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("error", body.GetProperty("status").GetString());
        }
        // The check runs before routing: a write without the key is refused the same way.
        (status, _) = await SendAsync(HttpMethod.Post, "/api/sales", key: null, body: new { receiptNumber = "X" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    [Fact]
    public async Task ReadRoutesReturnWhatTheDatabaseHolds()
    {
        var db = DatabaseContext.Instance.Db;
        lock (DatabaseContext.SyncLock)
        {
            // The tables are cleared first so each response holds only the rows seeded here.
            db.DeleteAll<InventoryCategory>();
            db.DeleteAll<User>();
            db.DeleteAll<SaleItem>();
            db.DeleteAll<SaleReceipt>();
            db.Insert(new InventoryCategory { Name = "Boissons-Test" });
            // A password is stored so the users route can be shown not to return it.
            db.Insert(new User { UserName = "agent_actif", Password = "secret-pw-123", FullName = "Agent Actif", IsActive = true });
            db.Insert(new User { UserName = "agent_inactif", IsActive = false });
            var receipt = new SaleReceipt { ReceiptNumber = "MOB-TEST-0001", TotalAmount = 2500m, AmountPaid = 2500m };
            db.Insert(receipt);
            // The sale line is tied to the receipt by the receipt's Id.
            db.Insert(new SaleItem { ReceiptId = receipt.Id, ArticleUgs = "UGS-T1", Designation = "Jus de test", Quantity = 2, UnitPrice = 1250m, TotalPrice = 2500m });
        }

        var (status, body) = await SendAsync(HttpMethod.Get, "/api/categories", Key);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(new[] { "Boissons-Test" }, body.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));

        (status, body) = await SendAsync(HttpMethod.Get, "/api/users", Key);
        Assert.Equal(HttpStatusCode.OK, status);
        var user = Assert.Single(body.GetProperty("users").EnumerateArray()); // the inactive agent is left out
        Assert.Equal("agent_actif", user.GetProperty("userName").GetString());
        Assert.DoesNotContain("secret-pw-123", body.GetRawText()); // the password never leaves the PC

        (status, body) = await SendAsync(HttpMethod.Get, "/api/sales", Key);
        Assert.Equal(HttpStatusCode.OK, status);
        // Each receipt is returned with its lines nested under items.
        Assert.Equal(1, body.GetProperty("count").GetInt32());
        var sale = body.GetProperty("sales")[0];
        Assert.Equal("MOB-TEST-0001", sale.GetProperty("receiptNumber").GetString());
        Assert.Equal(2500m, sale.GetProperty("totalAmount").GetDecimal());
        var line = Assert.Single(sale.GetProperty("items").EnumerateArray());
        Assert.Equal("Jus de test", line.GetProperty("designation").GetString());
        Assert.Equal(2, line.GetProperty("quantity").GetInt32());

        (status, body) = await SendAsync(HttpMethod.Get, "/api/settings", Key);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(SettingsService.Current.StoreName, body.GetProperty("storeName").GetString());
        Assert.Equal(SettingsService.Current.CurrencySymbol, body.GetProperty("currencySymbol").GetString());
    }

    [Fact]
    public async Task WritesAreRefusedWithoutALicenceAndChangeNothing()
    {
        // Precondition: the test process holds no licence, so write routes must answer Forbidden.
        Assert.False(LicensingService.Instance.IsWriteAllowed);
        lock (DatabaseContext.SyncLock) DatabaseContext.Instance.Db.DeleteAll<SaleReceipt>();
        string storeName = SettingsService.Current.StoreName;

        var sale = new
        {
            receiptNumber = "MOB-TEST-0002",
            totalAmount = 1000,
            items = new[] { new { articleUgs = "UGS-T1", designation = "Jus", quantity = 1, unitPrice = 1000, totalPrice = 1000 } }
        };
        // The valid key passes authentication, so this refusal comes from the licence check.
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/sales", Key, sale);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("error", body.GetProperty("status").GetString());

        (status, _) = await SendAsync(HttpMethod.Post, "/api/settings", Key, new { storeName = "Boutique piratée" });
        Assert.Equal(HttpStatusCode.Forbidden, status);

        // Neither refused write left a trace: no receipt was stored and the store name is
        // unchanged.
        lock (DatabaseContext.SyncLock) Assert.Equal(0, DatabaseContext.Instance.Db.Table<SaleReceipt>().Count());
        Assert.Equal(storeName, SettingsService.Current.StoreName);
    }

    [Fact]
    public async Task ASecondPhoneOnTheSameAgentIsRefusedUntilTheFirstLogsOut()
    {
        // A unique agent id keeps this test's sessions apart from others in the shared session
        // manager.
        string userId = "agent-" + Guid.NewGuid().ToString("N");
        // Builds the session body for one device; only the device id and name change between
        // phones.
        object Session(string device) => new { userId, userName = "Agent", deviceId = device, deviceName = "Phone " + device };

        var (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-session", Key, Session("phone-a"));
        Assert.Equal(HttpStatusCode.OK, status);
        // The same phone logging in again (device ids compare without case) is not a second phone.
        (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-session", Key, Session("PHONE-A"));
        Assert.Equal(HttpStatusCode.OK, status);

        (status, var body) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-session", Key, Session("phone-b"));
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("SESSION_CONFLICT", body.GetProperty("error").GetString());
        Assert.Contains("Phone PHONE-A", body.GetProperty("message").GetString());

        // A logout sent by the other phone does not free the agent; the owner's does.
        (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-logout", Key, new { userId, deviceId = "phone-b" });
        // The logout call succeeds even though it frees nothing.
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-session", Key, Session("phone-b"));
        Assert.Equal(HttpStatusCode.Conflict, status);

        (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-logout", Key, new { userId, deviceId = "phone-a" });
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-session", Key, Session("phone-b"));
        Assert.Equal(HttpStatusCode.OK, status);

        (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-heartbeat", Key, new { userId, deviceId = "phone-b" });
        Assert.Equal("success", body.GetProperty("status").GetString());
        (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/mobile-heartbeat", Key, new { userId, deviceId = "phone-a" });
        Assert.Equal("unknown_session", body.GetProperty("status").GetString());

        // Removes the session directly so it does not stay in the shared manager after the test.
        MobileSessionManager.UnregisterSession(userId, "phone-b");
    }
}
