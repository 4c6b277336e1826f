/*
 * Runs the program's cloud client against the server in stubs/CloudServer. CloudServerFixture is
 * created once for the CloudTests class. It picks a free loopback port, starts the server from its
 * built dll or through dotnet run, and polls the system control route until it answers. It then
 * registers one store and keeps its id and connection code. CloudTests points the shared settings
 * at that server and store in its constructor and puts them back in Dispose. The two aliases
 * separate the CloudSyncService classes of BelviTec.Networking and BelviTec.Sync.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using BelviTec.Helpers;
using BelviTec.Models;
using Xunit;
using CloudSync = BelviTec.Networking.CloudSyncService;
using CloudBackup = BelviTec.Sync.CloudSyncService;

namespace BelviTec.Tests;

/// <summary>
/// Starts the cloud stand-in (stubs/CloudServer) on a free loopback port and registers one store
/// on it the way the "new store" tab does; the process is killed when the class is done.
/// </summary>
public sealed class CloudServerFixture : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Collects both output streams for the messages of startup failures. It is locked because the
    /// output and error events can fire on different threads.
    /// </summary>
    private readonly System.Text.StringBuilder _output = new();

    public string BaseUrl { get; }
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };
    public string TenantId { get; }
    public string ConnectionCode { get; }
    public const string Password = "4821";

    public CloudServerFixture()
    {
        // Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        // the server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first directory holding
        // stubs/CloudServer/CloudServer.csproj. Null after the top directory means none was found.
        while (root != null && !File.Exists(Path.Combine(root.FullName, "stubs", "CloudServer", "CloudServer.csproj")))
            root = root.Parent;
        if (root == null) throw new InvalidOperationException("stubs/CloudServer not found above " + AppContext.BaseDirectory);
        string project = Path.Combine(root.FullName, "stubs", "CloudServer");
        // A Release segment in the test output path selects the Release build of the server. Any
        // other path selects Debug.
        string config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        string dll = Path.Combine(project, "bin", config, "net10.0", "CloudServer.dll");

        // When the tests themselves run under the dotnet host, that same executable is used.
        // Otherwise dotnet is looked up on the PATH.
        string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        var psi = new ProcessStartInfo(dotnet) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // A prebuilt dll is run directly. Otherwise dotnet run builds and starts the project, and
        // the -- passes the following --urls on to the server rather than to dotnet run.
        if (File.Exists(dll)) psi.ArgumentList.Add(dll);
        else foreach (var a in new[] { "run", "--project", project, "--" }) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add(BaseUrl);

        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // If waiting or registration throws, no caller ever gets the object to dispose, so the
        // process is killed here before rethrowing.
        try
        {
            WaitUntilAnswering();
            (TenantId, ConnectionCode) = CreateStore();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void WaitUntilAnswering()
    {
        // Sixty seconds leaves room for dotnet run to build the project first.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            // An early exit is reported at once with the captured output instead of waiting for
            // the deadline.
            if (_process.HasExited)
                throw new InvalidOperationException($"Cloud stand-in exited ({_process.ExitCode}): {_output}");
            // A refused connection while the server is still starting throws HttpRequestException.
            // That exception is ignored, so the loop retries every 100 ms.
            try
            {
                using var r = Http.GetAsync(BaseUrl + "/api/evreza/system/control").GetAwaiter().GetResult();
                if (r.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Cloud stand-in did not answer: " + _output);
            Thread.Sleep(100);
        }
    }

    // Same body and same reading as CloudAuthWindow's "new store" registration.
    private (string Id, string Code) CreateStore()
    {
        // A random six-character suffix keeps the name unique, since the server answers 409 for a
        // store name it already holds.
        string name = "Boutique Test " + Guid.NewGuid().ToString("N")[..6];
        var body = new { name, ownerName = name, ownerPhone = "90000000", ownerEmail = "", city = "Lome", country = "TG", password = Password };
        using var response = Http.PostAsJsonAsync(BaseUrl + "/api/evreza/admin/tenants", body).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        var root = doc.RootElement;
        if (!root.GetProperty("success").GetBoolean()) throw new InvalidOperationException("Store creation refused: " + root);
        var tenant = root.GetProperty("tenant");
        string id = tenant.GetProperty("id").GetString()!;
        string? code = tenant.TryGetProperty("connectionCode", out var c) ? c.GetString() : null;
        // With a missing or blank connectionCode, the first eight characters of the id are
        // upper-cased. For example, an id beginning a1b2c3d4 gives A1B2C3D4.
        return (id, string.IsNullOrWhiteSpace(code) ? id[..8].ToUpperInvariant() : code);
    }

    public void Dispose()
    {
        // Killing the whole tree also stops the server that dotnet run starts as a child. Errors,
        // such as the process having already exited, are ignored.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        try { _process.WaitForExit(5000); } catch { }
        _process.Dispose();
        Http.Dispose();
    }
}

/// <summary>
/// The program's cloud client (backup upload, sales push/cancel/pull, inventory push/pull)
/// against the stand-in. Each test points the settings at the stand-in and the fixture's store
/// before any cloud code runs, and restores them afterwards (no tenant, so nothing else sends).
/// </summary>
public sealed class CloudTests : IClassFixture<CloudServerFixture>, IDisposable
{
    private readonly CloudServerFixture _cloud;
    /// <summary>
    /// This is the same settings object the application code reads, so changes here steer the cloud
    /// client under test.
    /// </summary>
    private readonly AppSettings _s = SettingsService.Current;
    /// <summary>
    /// Values to put back in Dispose. The tenant id is left out because Dispose always clears it.
    /// </summary>
    private readonly (string Url, string Code, string Password, DateTime? LastBackup) _saved;

    /// <summary>
    /// xUnit makes a new instance for each test, so this constructor and Dispose wrap every test,
    /// while the fixture is shared by all of them.
    /// </summary>
    public CloudTests(CloudServerFixture cloud)
    {
        _cloud = cloud;
        _saved = (_s.LicensingServerUrl, _s.CloudConnectionCode, _s.CloudPassword, _s.LastAutoCloudBackupUtc);
        // URL first, then the tenant settings as the store registration writes them.
        _s.LicensingServerUrl = cloud.BaseUrl;
        _s.CloudTenantId = cloud.TenantId;
        _s.CloudConnectionCode = cloud.ConnectionCode;
        _s.CloudPassword = CloudServerFixture.Password;
        SettingsService.Save();
    }

    public void Dispose()
    {
        // Tenant first (always left empty): without it no sync call starts, so the URL can go back.
        _s.CloudTenantId = "";
        _s.CloudConnectionCode = _saved.Code;
        _s.CloudPassword = _saved.Password;
        _s.LastAutoCloudBackupUtc = _saved.LastBackup;
        _s.LicensingServerUrl = _saved.Url;
        SettingsService.Save();
    }

    private static SQLite.SQLiteConnection Db => DatabaseContext.Instance.Db;

    /// <summary>
    /// Polls every 50 ms for up to 15 seconds, for flags the application sets after the call that
    /// started the work has returned.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for: " + what);
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task BackupUploadComesBackAsTheRestorableArchive()
    {
        // No articles: the inventory push fired after the upload then has nothing to send.
        Db.DeleteAll<InventoryArticle>();
        string marker = "Cloud-" + Guid.NewGuid().ToString("N")[..8];
        // Find looks rows up by primary key, and the marker is then used as that key in the
        // extracted copy.
        Db.Insert(new InventoryCategory { Name = marker });
        // Cleared so the next assertion shows the upload itself set the timestamp.
        _s.LastAutoCloudBackupUtc = null;

        // LastError is passed as the message shown if the call returns false.
        Assert.True(await CloudBackup.BackupToCloudAsync(force: true), CloudBackup.LastError);
        Assert.NotNull(_s.LastAutoCloudBackupUtc);

        // The GET the login window makes before restoring (same URL and headers).
        using var get = new HttpRequestMessage(HttpMethod.Get, $"{_cloud.BaseUrl}/api/evreza/backup?storeId={Uri.EscapeDataString(_cloud.TenantId)}");
        get.Headers.TryAddWithoutValidation("X-Tenant-Id", _cloud.TenantId);
        get.Headers.TryAddWithoutValidation("X-Store-Id", _cloud.TenantId);
        get.Headers.TryAddWithoutValidation("X-Api-Key", _cloud.ConnectionCode);
        using var response = await _cloud.Http.SendAsync(get);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("octet-stream", response.Content.Headers.ContentType?.MediaType);
        byte[] archive = await response.Content.ReadAsByteArrayAsync();

        string dir = Path.Combine(TestEnvironment.Root, "cloud-restore-" + Guid.NewGuid().ToString("N"));
        using (var zip = new ZipArchive(new MemoryStream(archive)))
            zip.ExtractToDirectory(dir);

        // The database in the archive holds the row written before the upload.
        using (var copy = new SQLite.SQLiteConnection(Path.Combine(dir, "Data", "BelviTec.db3")))
            Assert.NotNull(copy.Find<InventoryCategory>(marker));

        // The settings carry the store but not its password.
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(dir, "settings.json")))!;
        Assert.Equal(_cloud.TenantId, settings.CloudTenantId);
        Assert.Equal(_cloud.ConnectionCode, settings.CloudConnectionCode);
        Assert.Equal("", settings.CloudPassword);
    }

    [Fact]
    public async Task CancelledSaleIsPulledBackCancelledWithItsCashier()
    {
        // Emptying these tables lets the later Assert.Single calls see only this test's receipt
        // and line.
        Db.DeleteAll<SaleReceipt>();
        Db.DeleteAll<SaleItem>();
        Db.DeleteAll<CloudStockAppliedItem>();

        // A regularisation without stock deduction: saved, pushed right away, then cancelled.
        var sale = new SaleReceipt
        {
            ReceiptNumber = "REG-" + Guid.NewGuid().ToString("N")[..10],
            Date = DateTime.Now.AddHours(-2),
            TotalAmount = 1500m, AmountPaid = 2000m, Reliquat = 500m,
            CreatedByUserId = "u-awa", CreatedByUserName = "Awa",
            Items = { new SaleItem { ArticleUgs = "2000000000019", Designation = "Savon", Quantity = 3, UnitPrice = 500m, PurchasePrice = 300m, TotalPrice = 1500m } }
        };
        // deductStock: false is why the pulled copy must report DeductedFromStock as false.
        Assert.True(SalesRepository.Instance.SaveRetroactiveSale(sale, deductStock: false).Success);
        // The test polls because the synced flag may be set only after SaveRetroactiveSale has
        // returned.
        await WaitUntil(() => Db.Find<SaleReceipt>(sale.Id).IsSyncedToCloud, "sale marked synced");

        Assert.True(SalesRepository.Instance.CancelSale(sale.Id, "Awa").Success);
        await WaitUntil(() => Db.Find<SaleReceipt>(sale.Id).IsCancellationSynced, "cancellation marked synced");

        // Forget the receipt locally: the pull must re-create it from the cloud copy, once.
        Db.Delete<SaleReceipt>(sale.Id);
        Db.Execute("DELETE FROM SaleItem WHERE ReceiptId = ?", sale.Id);
        // The sales are pulled twice, and Assert.Single below then shows the second pull did not
        // add another copy of the re-created receipt.
        await CloudSync.Instance.PullRemoteSalesAsync();
        await CloudSync.Instance.PullRemoteSalesAsync();

        var back = Assert.Single(Db.Table<SaleReceipt>().Where(r => r.ReceiptNumber == sale.ReceiptNumber).ToList());
        Assert.True(back.IsCancelled);
        Assert.Equal("Awa", back.CreatedByUserName);
        Assert.True(back.IsSyncedToCloud);
        Assert.False(back.DeductedFromStock);
        Assert.Equal(1500m, back.TotalAmount);
        Assert.Equal(sale.Date, back.Date, TimeSpan.FromSeconds(1));
        var line = Assert.Single(Db.Table<SaleItem>().Where(i => i.ReceiptId == back.Id).ToList());
        Assert.Equal(("2000000000019", 3, 500m, 300m), (line.ArticleUgs, line.Quantity, line.UnitPrice, line.PurchasePrice));
    }

    [Fact]
    public async Task PushedDeletionIsReappliedByThePullUnlessEditedLater()
    {
        // Starting with no articles means the push and pull see only the two articles made here.
        Db.DeleteAll<InventoryArticle>();
        var now = DateTime.UtcNow;
        foreach (var ugs in new[] { "2000000000101", "2000000000102" })
        {
            // Both articles were last updated a day ago, so their update stamps are older than the
            // deletion that follows.
            Db.Insert(new InventoryArticle
            {
                Id = Guid.NewGuid().ToString("N"), Ugs = ugs, Name = "Article " + ugs, Category = "Divers", Unit = "Pièce",
                Quantity = 4, LastRestockQuantity = 4, CreatedAtUtc = now.AddDays(-3), UpdatedAtUtc = now.AddDays(-1)
            });
            InventoryRepository.Instance.DeleteArticle(ugs);
        }

        // The push carries both deletions (removeIds); the cloud turns them into tombstones.
        Assert.True(await CloudSync.Instance.PushInventorySnapshotAsync(force: true));

        // Locally both come back: 101 as a stale copy (stamped before the deletion), 102 edited
        // after the push.
        void Revive(string ugs, DateTime stamp)
        {
            // Undoes the deletion directly in the table, bypassing the repository, and sets the
            // update stamp to the given time.
            var a = Db.Table<InventoryArticle>().First(x => x.Ugs == ugs);
            (a.IsDeleted, a.DeletedAtUtc, a.UpdatedAtUtc) = (false, null, stamp);
            Db.Update(a);
        }
        // Article 101 gets a stamp from before its deletion, so its cloud tombstone is newer.
        // Article 102 gets a stamp taken after the push, which is newer than its tombstone.
        Revive("2000000000101", now.AddDays(-1));
        Revive("2000000000102", DateTime.UtcNow);

        // Only the tombstone newer than the local stamp is applied.
        Assert.Equal(1, await CloudSync.Instance.PullRemoteInventoryAsync());
        var stale = Db.Table<InventoryArticle>().First(x => x.Ugs == "2000000000101");
        Assert.True(stale.IsDeleted);
        Assert.NotNull(stale.DeletedAtUtc);
        Assert.False(Db.Table<InventoryArticle>().First(x => x.Ugs == "2000000000102").IsDeleted);
    }
}
