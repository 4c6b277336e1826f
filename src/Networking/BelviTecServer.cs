/*
 * Runs a small HTTP/1.1 server directly on a TcpListener so that mobile clients can read and
 * change inventory, sales, users, product images and shop settings on this machine. Start opens
 * port 9090 on all interfaces and launches AcceptClientsAsync, which hands each accepted
 * connection to HandleClientAsync on its own task. HandleClientAsync reads one request: the
 * headers up to the blank line, then a body sized by Content-Length. It answers CORS preflight,
 * checks the bearer key for most /api/ paths, and passes everything else to RouteRequestAsync.
 * RouteRequestAsync matches method and lowercased path against a fixed chain of routes, calls the
 * repositories and services, and replies through a Send*Response helper; every helper writes
 * Connection: close, so each connection carries one request. Shared state is the singleton
 * instance, the listener and its running flag, the JSON options, and DatabaseContext.SyncLock,
 * which every direct table query here takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BelviTec.Helpers;
using BelviTec.Licensing;
using BelviTec.Models;
using BelviTec.Sync;
using BelviTec.Views;

namespace BelviTec.Networking
{
    public class BelviTecServer
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards; the listener inside stays
        /// null until Start is called.
        /// </summary>
        private static BelviTecServer _instance;
        public static BelviTecServer Instance => _instance ?? (_instance = new BelviTecServer());

        /// <summary>
        /// Start binds this port on every network interface (IPAddress.Any), so clients on the
        /// local network reach the server on it.
        /// </summary>
        public const int PORT = 9090;
        /// <summary>
        /// Checked against the declared Content-Length before any body byte is buffered; a larger
        /// declared length gets a 413 reply and the connection is closed.
        /// </summary>
        private const int MAX_BODY_BYTES = 15 * 1024 * 1024; // 15 MB

        private TcpListener _tcpListener;
        /// <summary>
        /// Read by the accept loop on each pass; Stop clears it before stopping the listener so the
        /// loop exits instead of logging the resulting exception.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Shared by response serialization and request deserialization: outgoing property names
        /// are camelCased (StoreName becomes storeName), and incoming bodies match properties
        /// regardless of case.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Calling Start while it is already running does nothing. On success the listener is
        /// bound, the flag is set and the accept loop runs in the background without being awaited.
        /// On any exception the error is logged and the flag stays false, so a later call tries
        /// again.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            try
            {
                _tcpListener = new TcpListener(IPAddress.Any, PORT);
                // Set before the listener starts so the socket can bind the port even while a
                // recently closed socket still holds it, for example on a Stop followed quickly by
                // Start.
                _tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _tcpListener.Start();

                // Set only after the listener has started, because AcceptClientsAsync loops on
                // this flag and would exit at once if it were still false.
                _isRunning = true;

                // Démarrer l'écoute asynchrone non bloquante
                _ = Task.Run(AcceptClientsAsync);

                Console.WriteLine($"[API] Serveur TCP/HTTP autonome prêt sur toutes les interfaces (Port {PORT})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[API] Erreur de démarrage du serveur TCP : {ex.Message}");
                _isRunning = false;
            }
        }

        /// <summary>
        /// The flag is cleared first: stopping the listener makes the pending AcceptTcpClientAsync
        /// throw, and the accept loop reads the flag so it breaks quietly instead of logging an
        /// error. Exceptions from stopping are swallowed and the listener reference is dropped, so
        /// a later Start builds a new one.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            try
            {
                _tcpListener?.Stop();
            }
            catch { }
            _tcpListener = null;
            Console.WriteLine("[API] Serveur arrêté.");
        }

        /// <summary>
        /// Accepts connections one after another and dispatches each one to HandleClientAsync on a
        /// separate task without awaiting it, so a slow client does not hold up the next accept.
        /// ObjectDisposedException ends the loop. Any other exception ends it only when the server
        /// is stopping; otherwise it is logged and accepting continues.
        /// </summary>
        private async Task AcceptClientsAsync()
        {
            while (_isRunning && _tcpListener != null)
            {
                try
                {
                    var client = await _tcpListener.AcceptTcpClientAsync();
                    // The handler task is not awaited; HandleClientAsync catches and logs its own
                    // errors.
                    _ = Task.Run(() => HandleClientAsync(client));
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (!_isRunning) break;
                    Console.WriteLine($"[API] Erreur acceptation client : {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reads and parses one HTTP request from the connection and answers some cases itself:
        /// oversized headers or body, OPTIONS, and a missing or wrong key. Every other request goes
        /// to RouteRequestAsync. The client and stream are disposed when this method returns, so
        /// every path ends the connection. Exceptions from parsing or routing are only logged here.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Both directions get a 15000 ms timeout, set before any read or write on the
                    // stream.
                    client.ReceiveTimeout = 15000; // 15 secondes
                    client.SendTimeout = 15000;

                    using (var stream = client.GetStream())
                    {
                        // 1. Lire les en-têtes HTTP par blocs jusqu'à CRLF CRLF
                        using (var headerBuffer = new MemoryStream())
                        {
                            byte[] readChunk = new byte[4096];
                            int headerEndPos = -1;

                            // Reads 4096-byte chunks until the accumulated bytes contain the blank
                            // line that ends the headers. A read returning zero means the peer
                            // closed before finishing the headers, so the method returns without
                            // replying. The whole buffer is copied and rescanned on each pass, so
                            // a separator split across two chunks is still found.
                            while (true)
                            {
                                int bytesRead = await stream.ReadAsync(readChunk, 0, readChunk.Length);
                                if (bytesRead <= 0) return;

                                headerBuffer.Write(readChunk, 0, bytesRead);
                                byte[] bufferArray = headerBuffer.ToArray();

                                // Chercher \r\n\r\n
                                headerEndPos = FindHeaderEnd(bufferArray);
                                if (headerEndPos >= 0) break;

                                // The size check runs only after a chunk has been appended and no
                                // separator was found, so up to one extra chunk beyond 65536 bytes
                                // can be buffered before the 413 reply.
                                if (headerBuffer.Length > 65536) // 64 KB
                                {
                                    await SendTextResponseAsync(stream, 413, "Request Header Fields Too Large");
                                    return;
                                }
                            }

                            // headerEndPos is the index of the first CR of the separator, so
                            // headerBytes holds the request line and the headers without the blank
                            // line. Any body bytes that arrived in the same reads start at
                            // headerEndPos + 4.
                            byte[] fullBuffer = headerBuffer.ToArray();
                            byte[] headerBytes = new byte[headerEndPos];
                            Array.Copy(fullBuffer, 0, headerBytes, 0, headerEndPos);

                            string headerString = Encoding.UTF8.GetString(headerBytes);
                            // Splitting on both CRLF and bare LF accepts clients that end lines
                            // with LF only; the first entry is the request line.
                            var lines = headerString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                            // An empty request line, or one with fewer than two space-separated
                            // parts, closes the connection without any reply.
                            if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) return;

                            // Request Line (POST /api/sales HTTP/1.1)
                            var requestLineParts = lines[0].Trim().Split(' ');
                            if (requestLineParts.Length < 2) return;

                            // The method is uppercased so a request line starting with post still
                            // matches the POST routes; the target is kept raw here and parsed as a
                            // URI further down.
                            string method = requestLineParts[0].ToUpperInvariant();
                            string rawUrl = requestLineParts[1];

                            // Parser les en-têtes
                            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 1; i < lines.Length; i++)
                            {
                                var line = lines[i];
                                int colonPos = line.IndexOf(':');
                                if (colonPos > 0)
                                {
                                    string key = line.Substring(0, colonPos).Trim();
                                    string value = line.Substring(colonPos + 1).Trim();
                                    headers[key] = value;
                                }
                            }

                            // Content-Length
                            int contentLength = 0;
                            // A missing or non-numeric Content-Length leaves the body length at 0,
                            // so any bytes sent after the headers are ignored; a negative value is
                            // clamped to 0.
                            if (headers.TryGetValue("Content-Length", out string clStr) && int.TryParse(clStr, out int cl))
                            {
                                if (cl > MAX_BODY_BYTES)
                                {
                                    await SendTextResponseAsync(stream, 413, "Payload Too Large");
                                    return;
                                }
                                contentLength = Math.Max(0, cl);
                            }

                            // Body (bytes déjà lus au-delà du séparateur)
                            int bodyBytesReadInitially = fullBuffer.Length - (headerEndPos + 4);
                            byte[] bodyBytes = new byte[contentLength];

                            if (bodyBytesReadInitially > 0 && contentLength > 0)
                            {
                                int toCopy = Math.Min(bodyBytesReadInitially, contentLength);
                                Array.Copy(fullBuffer, headerEndPos + 4, bodyBytes, 0, toCopy);
                            }

                            int remainingBodyBytes = contentLength - Math.Min(bodyBytesReadInitially, contentLength);
                            int offset = Math.Min(bodyBytesReadInitially, contentLength);

                            // Reads until the declared length is reached or the peer stops
                            // sending. If the stream ends early, the missing tail of bodyBytes
                            // stays zero-filled and the request is still processed.
                            while (remainingBodyBytes > 0)
                            {
                                int read = await stream.ReadAsync(bodyBytes, offset, remainingBodyBytes);
                                if (read <= 0) break;

                                offset += read;
                                remainingBodyBytes -= read;
                            }

                            // Requête OPTIONS (CORS)
                            if (method == "OPTIONS")
                            {
                                // Preflight requests get the CORS headers and an empty body before
                                // the URL is parsed and before the key check, so browsers can
                                // probe any path without the key.
                                await SendEmptyResponseAsync(stream, 200, "OK");
                                return;
                            }

                            // Parser l'URL et la Query
                            Uri uri;
                            // The raw target is appended to a fixed scheme and host only so that
                            // Uri can split path and query. If that fails, the path falls back to
                            // /, which matches no route and ends as a 404.
                            try
                            {
                                uri = new Uri("http://localhost" + rawUrl);
                            }
                            catch
                            {
                                uri = new Uri("http://localhost/");
                            }

                            // Paths are lowercased so /API/Sales and /api/sales reach the same
                            // route; query values keep their case.
                            string path = uri.AbsolutePath.ToLowerInvariant();
                            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                            // Gzip is offered to SendJsonResponseAsync only when Accept-Encoding
                            // contains the lowercase token gzip, found by plain substring match.
                            bool acceptGzip = headers.TryGetValue("Accept-Encoding", out string enc) && enc.Contains("gzip");

                            Console.WriteLine($"[API] Requête reçue: {method} {path}");

                            // Vérification Authorization Bearer Token
                            if (path.StartsWith("/api/") && path != "/api/status" && !(method == "GET" && path == "/api/image"))
                            {
                                // Every /api/ path needs an Authorization header equal to Bearer
                                // followed by the configured MobileApiKey, except /api/status and
                                // GET /api/image. Paths outside /api/ skip this check but match no
                                // route, so they get a 404.
                                if (!headers.TryGetValue("Authorization", out string authHeader) ||
                                    authHeader != "Bearer " + SettingsService.Current.MobileApiKey)
                                {
                                    await SendJsonResponseAsync(stream, 401, "Unauthorized", new { status = "error", message = "Non autorisé. Clé API invalide." }, acceptGzip);
                                    return;
                                }
                            }

                            // bodyBytes is always exactly Content-Length bytes long (empty when
                            // the header is absent), and each handler decodes it as UTF-8 itself.
                            await RouteRequestAsync(stream, method, path, query, headers, bodyBytes, acceptGzip);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[API] Erreur traitement requête client : {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Dispatches on the exact method and lowercased path through one if/else chain; the first
        /// match wins and any unmatched pair gets a 404 JSON reply. The sales, cancel, inventory
        /// add, update, delete and sync, image upload and settings-write routes first check
        /// LicensingService.IsWriteAllowed and reply 403 when writes are blocked. Exceptions not
        /// caught inside a branch, such as JsonDocument.Parse on a malformed body, propagate to
        /// HandleClientAsync.
        /// </summary>
        private async Task RouteRequestAsync(Stream stream, string method, string path, System.Collections.Specialized.NameValueCollection query, Dictionary<string, string> headers, byte[] bodyBytes, bool acceptGzip)
        {
            // --- GET /api/status ---
            if (method == "GET" && path == "/api/status")
            {
                // This route is reachable without a key. It reads the header only to report
                // whether the supplied key would be accepted and never rejects the request.
                bool isAuth = false;
                if (headers.TryGetValue("Authorization", out string authVal))
                {
                    isAuth = authVal == "Bearer " + SettingsService.Current.MobileApiKey;
                }

                await SendJsonResponseAsync(stream, 200, "OK", new
                {
                    status = "success",
                    message = "API BelviTec en ligne",
                    serverTimeUtc = DateTime.UtcNow,
                    storeName = SettingsService.Current.StoreName,
                    installationId = HardwareIdTool.GenerateDisplayHwid(),
                    authenticated = isAuth,
                    appVersion = CloudSyncService.GetCurrentAppVersion()
                }, acceptGzip);
            }
            // --- GET /api/inventory/last-update ---
            else if (method == "GET" && path == "/api/inventory/last-update")
            {
                await SendJsonResponseAsync(stream, 200, "OK", new
                {
                    status = "success",
                    timestampTicks = InventoryRepository.Instance.LastUpdateTimestamp
                }, acceptGzip);
            }
            // --- GET /api/inventory ---
            else if (method == "GET" && path == "/api/inventory")
            {
                // Defaults are page 1 and 50 items; a missing or unparsable value keeps its
                // default.
                int page = 1;
                int limit = 50;
                if (int.TryParse(query["page"], out int p)) page = p;
                if (int.TryParse(query["limit"], out int l)) limit = l;

                // The search term is lowercased once here and compared with the lowercased Title
                // and Ugs, which makes the match case-insensitive.
                string search = query["search"]?.ToLowerInvariant();

                var allArticles = InventoryRepository.Instance.GetArticles().AsEnumerable();

                if (!string.IsNullOrWhiteSpace(search))
                {
                    allArticles = allArticles.Where(a =>
                        a.Title.ToLowerInvariant().Contains(search) ||
                        a.Ugs.ToLowerInvariant().Contains(search));
                }

                // totalCount is taken after filtering but before paging, while itemsCount is the
                // size of the returned page. Example: page 3 with limit 20 skips 40 items and
                // takes the next 20. A page of 0 or below gives a negative skip, which Skip treats
                // as 0, so the first page comes back.
                int totalCount = allArticles.Count();
                var pagedArticles = allArticles
                    .Skip((page - 1) * limit)
                    .Take(limit)
                    .ToList();

                await SendJsonResponseAsync(stream, 200, "OK", new
                {
                    status = "success",
                    currentPage = page,
                    pageSize = limit,
                    totalCount = totalCount,
                    itemsCount = pagedArticles.Count,
                    items = pagedArticles
                }, acceptGzip);
            }
            // --- GET /api/categories ---
            else if (method == "GET" && path == "/api/categories")
            {
                var categories = InventoryRepository.Instance.GetCategories();
                await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", categories = categories }, acceptGzip);
            }
            // --- GET /api/users ---
            else if (method == "GET" && path == "/api/users")
            {
                List<User> users;
                // Direct table access takes DatabaseContext.SyncLock, the same lock the other
                // table queries in this class use; only users with IsActive set are returned.
                lock (DatabaseContext.SyncLock)
                {
                    users = DatabaseContext.Instance.Db.Table<User>().Where(u => u.IsActive).ToList();
                }
                await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", users = users }, acceptGzip);
            }
            // --- POST /api/auth/mobile-session ---
            else if (method == "POST" && path == "/api/auth/mobile-session")
            {
                // A body that is not valid JSON, or a field holding a non-string value, throws
                // here. The exception reaches HandleClientAsync, which logs it and closes the
                // connection. Missing fields and JSON nulls become empty strings before they reach
                // MobileSessionManager.
                string body = Encoding.UTF8.GetString(bodyBytes);
                using var doc = JsonDocument.Parse(body);
                string userId = doc.RootElement.TryGetProperty("userId", out var uid) ? uid.GetString() ?? "" : "";
                string userName = doc.RootElement.TryGetProperty("userName", out var uname) ? uname.GetString() ?? "" : "";
                string deviceId = doc.RootElement.TryGetProperty("deviceId", out var did) ? did.GetString() ?? "" : "";
                string deviceName = doc.RootElement.TryGetProperty("deviceName", out var dname) ? dname.GetString() ?? "" : "";

                // A rejected registration gets a 409 reply with error code SESSION_CONFLICT and
                // the manager's message.
                var (success, message) = MobileSessionManager.TryRegisterSession(userId, userName, deviceId, deviceName);
                if (success)
                {
                    Console.WriteLine($"[API] Session mobile validée pour {userName} ({deviceId} - {deviceName})");
                    await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", message = "Session mobile active." }, acceptGzip);
                }
                else
                {
                    Console.WriteLine($"[API] Conflit session mobile pour {userName}: {message}");
                    await SendJsonResponseAsync(stream, 409, "Conflict", new { status = "conflict", error = "SESSION_CONFLICT", message = message }, acceptGzip);
                }
            }
            // --- POST /api/auth/mobile-heartbeat ---
            else if (method == "POST" && path == "/api/auth/mobile-heartbeat")
            {
                string body = Encoding.UTF8.GetString(bodyBytes);
                using var doc = JsonDocument.Parse(body);
                string userId = doc.RootElement.TryGetProperty("userId", out var uid) ? uid.GetString() ?? "" : "";
                string deviceId = doc.RootElement.TryGetProperty("deviceId", out var did) ? did.GetString() ?? "" : "";

                // The reply is always HTTP 200; whether the session was known shows only in the
                // status field, as success or unknown_session.
                bool alive = MobileSessionManager.Heartbeat(userId, deviceId);
                await SendJsonResponseAsync(stream, 200, "OK", new { status = alive ? "success" : "unknown_session" }, acceptGzip);
            }
            // --- POST /api/auth/mobile-logout ---
            else if (method == "POST" && path == "/api/auth/mobile-logout")
            {
                string body = Encoding.UTF8.GetString(bodyBytes);
                using var doc = JsonDocument.Parse(body);
                string userId = doc.RootElement.TryGetProperty("userId", out var uid) ? uid.GetString() ?? "" : "";
                string deviceId = doc.RootElement.TryGetProperty("deviceId", out var did) ? did.GetString() ?? "" : "";

                // The success reply is sent whatever the unregister call found for this user and
                // device.
                MobileSessionManager.UnregisterSession(userId, deviceId);
                Console.WriteLine($"[API] Déconnexion session mobile pour {userId} ({deviceId})");
                await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", message = "Session déconnectée." }, acceptGzip);
            }
            // --- POST /api/print/receipt ---
            else if (method == "POST" && path == "/api/print/receipt")
            {
                // The receipt number comes from the query string first. The body is parsed only
                // when the query has none, and body parse errors are swallowed so they fall
                // through to the 400 reply.
                string receiptNumber = query["receiptNumber"];
                if (string.IsNullOrEmpty(receiptNumber))
                {
                    string body = Encoding.UTF8.GetString(bodyBytes);
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        try
                        {
                            using var jsonDoc = JsonDocument.Parse(body);
                            if (jsonDoc.RootElement.TryGetProperty("receiptNumber", out var recProp))
                            {
                                receiptNumber = recProp.GetString();
                            }
                        }
                        catch { }
                    }
                }

                if (!string.IsNullOrEmpty(receiptNumber))
                {
                    SaleReceipt receipt = null;
                    // The receipt and its line items load under one lock, attaching the SaleItem
                    // rows whose ReceiptId matches, so printing receives the full receipt.
                    lock (DatabaseContext.SyncLock)
                    {
                        receipt = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                            .FirstOrDefault(r => r.ReceiptNumber == receiptNumber);

                        if (receipt != null)
                        {
                            receipt.Items = DatabaseContext.Instance.Db.Table<SaleItem>()
                                .Where(i => i.ReceiptId == receipt.Id)
                                .ToList();
                        }
                    }

                    if (receipt != null)
                    {
                        var settings = SettingsService.Current;
                        // Printing runs synchronously here, so the reply waits for
                        // PrintReceiptDirect and reports its result; a false result still returns
                        // HTTP 200, with status error in the body.
                        bool success = PrintHelper.PrintReceiptDirect(receipt, settings.TicketPrinterName, settings);
                        await SendJsonResponseAsync(stream, 200, "OK", new { status = success ? "success" : "error", message = success ? "Impression lancée." : "Échec impression." }, acceptGzip);
                    }
                    else
                    {
                        await SendJsonResponseAsync(stream, 404, "Not Found", new { status = "error", message = "Reçu introuvable." }, acceptGzip);
                    }
                }
                else
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Numéro de reçu manquant." }, acceptGzip);
                }
            }
            // --- GET /api/sales ---
            else if (method == "GET" && path == "/api/sales")
            {
                // A default limit of 500 is passed to GetRecentSales; a parsable limit query value
                // replaces it as given.
                int limit = 500;
                if (int.TryParse(query["limit"], out int l)) limit = l;
                var sales = SalesRepository.Instance.GetRecentSales(limit);
                await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", count = sales.Count, sales = sales }, acceptGzip);
            }
            // --- POST /api/sales ---
            else if (method == "POST" && path == "/api/sales")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                string body = Encoding.UTF8.GetString(bodyBytes);
                // A body that is not valid JSON throws out of this route and the connection closes
                // without a reply. A body of JSON null deserializes to null and gets the 400 reply
                // below.
                var newSale = JsonSerializer.Deserialize<SaleReceipt>(body, _jsonOptions);
                if (newSale != null)
                {
                    // A sale must carry at least one item, and every item quantity must be above
                    // zero; otherwise nothing is saved.
                    if (newSale.Items == null || newSale.Items.Count == 0 || newSale.Items.Any(i => i.Quantity <= 0))
                    {
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Articles ou quantités invalides." }, acceptGzip);
                        return;
                    }

                    // The lookup runs before SaveSale. A sale whose receipt number already exists
                    // is still passed to SaveSale; the flag only suppresses automatic printing and
                    // appears in the log. A receipt without a number is never treated as a
                    // duplicate.
                    bool isDuplicate = false;
                    lock (DatabaseContext.SyncLock)
                    {
                        if (!string.IsNullOrWhiteSpace(newSale.ReceiptNumber))
                        {
                            isDuplicate = DatabaseContext.Instance.Db.Table<SaleReceipt>()
                                .FirstOrDefault(r => r.ReceiptNumber == newSale.ReceiptNumber) != null;
                        }
                    }

                    Console.WriteLine($"[API] Tentative d'enregistrement de vente: {newSale.ReceiptNumber} ({newSale.TotalAmount} {SettingsService.Current.CurrencySymbol})");
                    var result = SalesRepository.Instance.SaveSale(newSale);
                    if (result.Success)
                    {
                        Console.WriteLine($"[API] Vente enregistrée: {result.Receipt?.ReceiptNumber} (doublon={isDuplicate})");

                        // Impression automatique silencieuse uniquement si le reçu n'est PAS un doublon
                        if (!isDuplicate && (query["print"] == "true" || SettingsService.Current.AutoPrintReceipt) && result.Receipt != null)
                        {
                            // Printing starts on a background task that is not awaited, so the 201
                            // reply does not wait for the printer. It runs only when the request
                            // has print=true or AutoPrintReceipt is on, and its errors are only
                            // logged.
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    var settings = SettingsService.Current;
                                    PrintHelper.PrintReceiptDirect(result.Receipt, settings.TicketPrinterName, settings);
                                    Console.WriteLine($"[API] Impression directe automatique envoyée à l'imprimante pour {result.Receipt.ReceiptNumber}");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"[API] Erreur impression directe silencieuse : {ex.Message}");
                                }
                            });
                        }

                        // The reply carries the receipt returned by SaveSale, not the posted one.
                        await SendJsonResponseAsync(stream, 201, "Created", new
                        {
                            status = "success",
                            message = "Vente enregistrée avec succès.",
                            receipt = result.Receipt
                        }, acceptGzip);
                    }
                    else
                    {
                        Console.WriteLine($"[API] Échec SaveSale: {result.ErrorMessage}");
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = result.ErrorMessage }, acceptGzip);
                    }
                }
                else
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Format de reçu invalide." }, acceptGzip);
                }
            }
            // --- POST /api/sales/cancel ---
            else if (method == "POST" && path == "/api/sales/cancel")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                string body = Encoding.UTF8.GetString(bodyBytes);
                using var doc = JsonDocument.Parse(body);
                // Without a cancelledBy field the cancellation is attributed to Mobile; a missing
                // receiptNumber stays empty and is still looked up.
                string receiptNumber = "";
                string cancelledBy = "Mobile";

                if (doc.RootElement.TryGetProperty("receiptNumber", out var rn)) receiptNumber = rn.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("cancelledBy", out var c)) cancelledBy = c.GetString() ?? "Mobile";

                SaleReceipt receipt;
                lock (DatabaseContext.SyncLock)
                {
                    // Only the lookup holds the lock; CancelSale is called after the lock is
                    // released, with the receipt's Id.
                    receipt = DatabaseContext.Instance.Db.Table<SaleReceipt>().FirstOrDefault(r => r.ReceiptNumber == receiptNumber);
                }

                if (receipt != null)
                {
                    var result = SalesRepository.Instance.CancelSale(receipt.Id, cancelledBy, true, true);
                    if (result.Success)
                    {
                        await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", message = "Vente annulée avec succès et stock réintégré." }, acceptGzip);
                    }
                    else
                    {
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = result.ErrorMessage }, acceptGzip);
                    }
                }
                else
                {
                    await SendJsonResponseAsync(stream, 404, "Not Found", new { status = "error", message = "Vente introuvable sur le PC." }, acceptGzip);
                }
            }
            // --- POST /api/inventory ---
            else if (method == "POST" && path == "/api/inventory")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                string body = Encoding.UTF8.GetString(bodyBytes);
                var input = JsonSerializer.Deserialize<NewArticleInput>(body, _jsonOptions);
                if (input != null)
                {
                    // Image paths that look like locations on the sending device are replaced:
                    // those starting with / or http, or containing data/user or cache. The
                    // replacement is the stored image path of an existing article with the same
                    // Ugs, or an empty string when there is none. Other values pass through
                    // unchanged.
                    string resolvedImagePath = input.ImagePath;
                    if (!string.IsNullOrEmpty(resolvedImagePath))
                    {
                        if (resolvedImagePath.StartsWith("/") ||
                            resolvedImagePath.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ||
                            resolvedImagePath.Contains("data/user") ||
                            resolvedImagePath.Contains("cache"))
                        {
                            resolvedImagePath = InventoryRepository.Instance.GetArticleByUgs(input.Ugs)?.ImagePath ?? "";
                        }
                    }

                    // A fresh input object is built so the resolved image path replaces the posted
                    // one while the other listed fields are copied as received.
                    var addInput = new NewArticleInput
                    {
                        Ugs = input.Ugs,
                        Name = input.Name,
                        Category = input.Category,
                        Unit = input.Unit,
                        PurchasePrice = input.PurchasePrice,
                        SalePrice = input.SalePrice,
                        Quantity = input.Quantity,
                        ImagePath = resolvedImagePath,
                        Id = input.Id,
                        PromoDiscountPercentage = input.PromoDiscountPercentage,
                        PromoStartUtc = input.PromoStartUtc,
                        PromoExpiryUtc = input.PromoExpiryUtc
                    };

                    var result = InventoryRepository.Instance.AddArticle(addInput);
                    if (result.Success)
                    {
                        Console.WriteLine($"[API] Article ajouté: {input.Name} ({input.Ugs})");
                        await SendJsonResponseAsync(stream, 201, "Created", new { status = "success", article = result.CreatedArticle }, acceptGzip);
                    }
                    else
                    {
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = result.ErrorMessage }, acceptGzip);
                    }
                }
            }
            // --- PUT /api/inventory ---
            else if (method == "PUT" && path == "/api/inventory")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                string body = Encoding.UTF8.GetString(bodyBytes);
                var input = JsonSerializer.Deserialize<UpdateArticleInput>(body, _jsonOptions);

                // Quantity and update time come from the typed fields first. When they are absent,
                // the raw JSON is searched for stock, then stockQuantity, and for an updatedAtUtc
                // string parsed in invariant culture with round-trip kind and converted to UTC.
                // Any failure in this fallback parsing is swallowed and leaves the value unset.
                int? parsedStock = input?.Quantity;
                DateTime? parsedUpdatedAt = input?.IncomingUpdatedAtUtc;
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    if (!parsedStock.HasValue)
                    {
                        if (doc.RootElement.TryGetProperty("stock", out var stockProp) && stockProp.TryGetInt32(out int s))
                            parsedStock = s;
                        else if (doc.RootElement.TryGetProperty("stockQuantity", out var sqProp) && sqProp.TryGetInt32(out int sq))
                            parsedStock = sq;
                    }
                    if (!parsedUpdatedAt.HasValue && doc.RootElement.TryGetProperty("updatedAtUtc", out var uaProp) &&
                        uaProp.ValueKind == JsonValueKind.String &&
                        DateTime.TryParse(uaProp.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUa))
                    {
                        parsedUpdatedAt = parsedUa.ToUniversalTime();
                    }
                }
                catch { }

                if (input != null)
                {
                    // Unlike the add route, an empty or blank image path is also set to null.
                    // Device-local paths and http or https URLs are set to null rather than looked
                    // up, so UpdateArticle receives null in their place.
                    string resolvedImagePath = input.ImagePath;
                    if (string.IsNullOrWhiteSpace(resolvedImagePath) ||
                        resolvedImagePath.StartsWith("/") ||
                        resolvedImagePath.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
                        resolvedImagePath.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ||
                        resolvedImagePath.Contains("data/user") ||
                        resolvedImagePath.Contains("cache"))
                    {
                        resolvedImagePath = null;
                    }

                    // Quantity and IncomingUpdatedAtUtc take the values resolved above, so the
                    // stock, stockQuantity and updatedAtUtc aliases reach the repository too.
                    var updateInput = new UpdateArticleInput
                    {
                        Ugs = input.Ugs,
                        Name = input.Name,
                        Category = input.Category,
                        Unit = input.Unit,
                        PurchasePrice = input.PurchasePrice,
                        SalePrice = input.SalePrice,
                        Quantity = parsedStock,
                        ImagePath = resolvedImagePath,
                        PromoDiscountPercentage = input.PromoDiscountPercentage,
                        PromoStartUtc = input.PromoStartUtc,
                        PromoExpiryUtc = input.PromoExpiryUtc,
                        IncomingUpdatedAtUtc = parsedUpdatedAt
                    };

                    var result = InventoryRepository.Instance.UpdateArticle(updateInput);
                    if (result.Success)
                    {
                        Console.WriteLine($"[API] Article modifié: {input.Name} ({input.Ugs})");
                        await SendJsonResponseAsync(stream, 200, "OK", new { status = "success" }, acceptGzip);
                    }
                    else
                    {
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = result.ErrorMessage }, acceptGzip);
                    }
                }
            }
            // --- DELETE /api/inventory ---
            else if (method == "DELETE" && path == "/api/inventory")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                // The article to delete is named only by the ugs query parameter; the success
                // reply depends only on that parameter being present, not on what DeleteArticle
                // does.
                string ugs = query["ugs"];
                if (!string.IsNullOrEmpty(ugs))
                {
                    InventoryRepository.Instance.DeleteArticle(ugs);
                    Console.WriteLine($"[API] Article supprimé: {ugs}");
                    await SendJsonResponseAsync(stream, 200, "OK", new { status = "success" }, acceptGzip);
                }
                else
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "UGS manquant." }, acceptGzip);
                }
            }
            // --- GET /api/image ---
            else if (method == "GET" && path == "/api/image")
            {
                // This route is open without the key. The sanitized ugs is used for the directory
                // scan, while the trimmed raw value is used for the article lookup.
                string rawUgs = query["ugs"];
                string safeUgs = SanitizeUgsForPath(rawUgs);
                if (string.IsNullOrEmpty(safeUgs))
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Paramètre 'ugs' manquant ou invalide." }, acceptGzip);
                    return;
                }

                // Three allowed roots are built as absolute paths: ProductImages and ProductPhotos
                // under a BelviTec folder in the user's application data (or in the app base
                // directory when that is unavailable), and Assets under the app base directory.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData)) appData = AppDomain.CurrentDomain.BaseDirectory;
                string allowedImagesDir = Path.GetFullPath(Path.Combine(appData, "BelviTec", "ProductImages"));
                string productPhotosDir = Path.GetFullPath(Path.Combine(appData, "BelviTec", "ProductPhotos"));
                string assetsDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"));

                string resolvedImagePath = null;

                var article = InventoryRepository.Instance.GetArticleByUgs(rawUgs.Trim());
                // An article whose stored image file exists is served only if that file lies under
                // one of the three roots and has an allowed extension. The directory scan below
                // runs only when the article has no existing image file, so a stored file that
                // fails these checks leads to the 404 reply.
                if (article != null && !string.IsNullOrEmpty(article.ImagePath) && File.Exists(article.ImagePath))
                {
                    string candidateFull = Path.GetFullPath(article.ImagePath);
                    if (IsPathWithinAllowedDirs(candidateFull, allowedImagesDir, productPhotosDir, assetsDir) &&
                        IsAllowedImageExtension(candidateFull))
                    {
                        resolvedImagePath = candidateFull;
                    }
                }
                else if (Directory.Exists(allowedImagesDir))
                {
                    // Scans only ProductImages for files named after the sanitized UGS followed by
                    // an underscore, the pattern uploads use, or a dot. It keeps those inside that
                    // folder with an allowed extension and takes the first match. Example: safeUgs
                    // AB12 matches AB12_ followed by any suffix, or AB12.jpg.
                    var matchingFiles = Directory.GetFiles(allowedImagesDir, safeUgs + "_*")
                        .Concat(Directory.GetFiles(allowedImagesDir, safeUgs + ".*"))
                        .Where(f =>
                        {
                            string full = Path.GetFullPath(f);
                            return IsPathWithinAllowedDirs(full, allowedImagesDir) && IsAllowedImageExtension(f);
                        })
                        .ToArray();

                    if (matchingFiles.Length > 0 && File.Exists(matchingFiles[0]))
                    {
                        resolvedImagePath = matchingFiles[0];
                    }
                }

                if (!string.IsNullOrEmpty(resolvedImagePath) && File.Exists(resolvedImagePath))
                {
                    try
                    {
                        byte[] imgBytes = await File.ReadAllBytesAsync(resolvedImagePath);
                        string ext = Path.GetExtension(resolvedImagePath).ToLowerInvariant();
                        // The content type follows the extension; because of the extension filter,
                        // only .png files can reach the image/png default.
                        string contentType = ext switch
                        {
                            ".jpg" or ".jpeg" => "image/jpeg",
                            ".gif" => "image/gif",
                            ".webp" => "image/webp",
                            _ => "image/png"
                        };

                        // Images are sent uncompressed whatever Accept-Encoding says.
                        await SendBinaryResponseAsync(stream, 200, "OK", imgBytes, contentType);
                    }
                    catch (Exception ex)
                    {
                        // A read failure is reported as a 500 reply with the exception message in
                        // details.
                        await SendJsonResponseAsync(stream, 500, "Internal Server Error", new { status = "error", message = "Erreur de lecture image.", details = ex.Message }, acceptGzip);
                    }
                }
                else
                {
                    await SendJsonResponseAsync(stream, 404, "Not Found", new { status = "error", message = "Image introuvable." }, acceptGzip);
                }
            }
            // --- POST /api/image ---
            else if (method == "POST" && path == "/api/image")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                // The upload body is the raw image bytes, not JSON. The bytes are written
                // unchanged into ProductImages, named from the sanitized UGS plus a local
                // timestamp to the second, always with a .png extension.
                string rawUgs = query["ugs"];
                string safeUgs = SanitizeUgsForPath(rawUgs);
                if (string.IsNullOrEmpty(safeUgs))
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "UGS manquant ou invalide." }, acceptGzip);
                    return;
                }

                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (string.IsNullOrEmpty(appData)) appData = AppDomain.CurrentDomain.BaseDirectory;
                    string imagesFolder = Path.GetFullPath(Path.Combine(appData, "BelviTec", "ProductImages"));

                    // CreateDirectory does nothing when the folder already exists, so the first
                    // upload creates it.
                    Directory.CreateDirectory(imagesFolder);

                    string fileName = $"{safeUgs}_{DateTime.Now:yyyyMMddHHmmss}.png";
                    string fullPath = Path.GetFullPath(Path.Combine(imagesFolder, fileName));

                    // The normalized destination must still start with the folder path plus a
                    // separator; if it does not, the reply is 400 and nothing is written.
                    if (!IsPathWithinAllowedDirs(fullPath, imagesFolder))
                    {
                        await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Chemin de destination invalide." }, acceptGzip);
                        return;
                    }

                    await File.WriteAllBytesAsync(fullPath, bodyBytes);
                    Console.WriteLine($"[API] Image reçue pour {safeUgs}: {fileName}");

                    // The file is written before the article is updated. If no article with this
                    // UGS takes the new path, the new file is deleted again, ignoring any delete
                    // error, and the reply is 404.
                    if (InventoryRepository.Instance.UpdateArticleImagePath(rawUgs.Trim(), fullPath))
                    {
                        await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", imagePath = fullPath }, acceptGzip);
                    }
                    else
                    {
                        try { File.Delete(fullPath); } catch { }
                        await SendJsonResponseAsync(stream, 404, "Not Found", new { status = "error", message = "Article introuvable pour mise à jour image." }, acceptGzip);
                    }
                }
                catch (Exception ex)
                {
                    await SendJsonResponseAsync(stream, 500, "Internal Server Error", new { status = "error", message = ex.Message }, acceptGzip);
                }
            }
            // --- POST /api/inventory/sync ---
            else if (method == "POST" && path == "/api/inventory/sync")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                string body = Encoding.UTF8.GetString(bodyBytes);
                // The body is a JSON array of items carrying Ugs and RealStock. Each item is
                // applied in order, then NotifyChanges is called once after the loop; an empty
                // array still calls it and replies success.
                var syncList = JsonSerializer.Deserialize<List<InventorySyncItem>>(body, _jsonOptions);
                if (syncList != null)
                {
                    foreach (var item in syncList)
                    {
                        InventoryRepository.Instance.SyncArticleQuantity(item.Ugs, item.RealStock, "Inventaire Mobile", "Synchronisation depuis mobile");
                    }
                    InventoryRepository.Instance.NotifyChanges();
                    Console.WriteLine($"[API] Synchronisation stock terminée ({syncList.Count} articles)");
                    await SendJsonResponseAsync(stream, 200, "OK", new { status = "success" }, acceptGzip);
                }
                else
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Format de données de synchronisation invalide." }, acceptGzip);
                }
            }
            // --- GET /api/settings ---
            else if (method == "GET" && path == "/api/settings")
            {
                // Returns a fixed selection of the current settings plus the installation id;
                // printer names and the API key are not part of it.
                var s = SettingsService.Current;
                await SendJsonResponseAsync(stream, 200, "OK", new
                {
                    status = "success",
                    installationId = HardwareIdTool.GenerateDisplayHwid(),
                    storeName = s.StoreName,
                    storeAddress = s.StoreAddress,
                    storePhone = s.StorePhone,
                    storeNif = s.StoreNif,
                    storeLogoPath = s.StoreLogoPath,
                    receiptFooter = s.ReceiptFooter,
                    currencySymbol = s.CurrencySymbol,
                    defaultVatRate = s.DefaultVatRate,
                    globalLowStockThresholdPercent = s.GlobalLowStockThresholdPercent,
                    ticketFormat = s.TicketFormat,
                    autoPrintReceipt = s.AutoPrintReceipt,
                    directPrint = s.DirectPrint
                }, acceptGzip);
            }
            // --- POST /api/settings ---
            else if (method == "POST" && path == "/api/settings")
            {
                if (!LicensingService.Instance.IsWriteAllowed)
                {
                    await SendJsonResponseAsync(stream, 403, "Forbidden", new { status = "error", message = "Licence BelviTec inactive ou expirée (mode lecture seule)." }, acceptGzip);
                    return;
                }

                try
                {
                    string body = Encoding.UTF8.GetString(bodyBytes);
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    // Fields change on SettingsService.Current one by one, and only when present
                    // with the expected JSON kind; absent or mistyped fields keep their values.
                    // Example: storeName X with autoPrintReceipt given as the string yes changes
                    // only the store name. Save and CloudSyncService.MarkDataDirty then run.
                    var s = SettingsService.Current;
                    if (root.TryGetProperty("storeName", out var vName) && vName.ValueKind == JsonValueKind.String) s.StoreName = vName.GetString() ?? s.StoreName;
                    if (root.TryGetProperty("storeAddress", out var vAddr) && vAddr.ValueKind == JsonValueKind.String) s.StoreAddress = vAddr.GetString() ?? s.StoreAddress;
                    if (root.TryGetProperty("storePhone", out var vPhone) && vPhone.ValueKind == JsonValueKind.String) s.StorePhone = vPhone.GetString() ?? s.StorePhone;
                    if (root.TryGetProperty("storeNif", out var vNif) && vNif.ValueKind == JsonValueKind.String) s.StoreNif = vNif.GetString() ?? s.StoreNif;
                    if (root.TryGetProperty("receiptFooter", out var vFoot) && vFoot.ValueKind == JsonValueKind.String) s.ReceiptFooter = vFoot.GetString() ?? s.ReceiptFooter;
                    if (root.TryGetProperty("currencySymbol", out var vCur) && vCur.ValueKind == JsonValueKind.String) s.CurrencySymbol = vCur.GetString() ?? s.CurrencySymbol;
                    // GetInt32 throws for a number that is not an integer, such as 12.5; the catch
                    // below turns that into a 400 reply, and Save is not reached.
                    if (root.TryGetProperty("globalLowStockThresholdPercent", out var vThresh) && vThresh.ValueKind == JsonValueKind.Number) s.GlobalLowStockThresholdPercent = vThresh.GetInt32();
                    // One ticketFormat value sets both TicketFormat and InvoiceFormat.
                    if (root.TryGetProperty("ticketFormat", out var vFmt) && vFmt.ValueKind == JsonValueKind.String) s.TicketFormat = s.InvoiceFormat = vFmt.GetString() ?? s.TicketFormat;
                    if (root.TryGetProperty("autoPrintReceipt", out var vAutoPrint))
                    {
                        if (vAutoPrint.ValueKind == JsonValueKind.True || vAutoPrint.ValueKind == JsonValueKind.False)
                            s.AutoPrintReceipt = vAutoPrint.GetBoolean();
                    }
                    if (root.TryGetProperty("directPrint", out var vDirectPrint))
                    {
                        if (vDirectPrint.ValueKind == JsonValueKind.True || vDirectPrint.ValueKind == JsonValueKind.False)
                            s.DirectPrint = vDirectPrint.GetBoolean();
                    }

                    SettingsService.Save();
                    BelviTec.Sync.CloudSyncService.MarkDataDirty();
                    Console.WriteLine($"[API] Paramètres boutique mis à jour depuis le mobile : {s.StoreName}");
                    await SendJsonResponseAsync(stream, 200, "OK", new { status = "success", message = "Paramètres mis à jour avec succès." }, acceptGzip);
                }
                catch (Exception ex)
                {
                    await SendJsonResponseAsync(stream, 400, "Bad Request", new { status = "error", message = "Erreur : " + ex.Message }, acceptGzip);
                }
            }
            else
            {
                // Reached for any method and path pair not matched above, including known paths
                // with another method, such as PUT /api/sales.
                await SendJsonResponseAsync(stream, 404, "Not Found", new { status = "error", message = "Route introuvable." }, acceptGzip);
            }
        }

        /// <summary>
        /// Returns an empty string for null, blank, or any value containing .., a slash, a
        /// backslash, * or ?. Otherwise it keeps only letters, digits, - and _ from the trimmed
        /// value. Example: AB-12.x becomes AB-12x, while AB/12 becomes empty, which callers treat
        /// as invalid input.
        /// </summary>
        private static string SanitizeUgsForPath(string rawUgs)
        {
            if (string.IsNullOrWhiteSpace(rawUgs)) return string.Empty;
            string cleaned = rawUgs.Trim();

            if (cleaned.Contains("..") || cleaned.Contains('/') || cleaned.Contains('\\') || cleaned.Contains('*') || cleaned.Contains('?'))
                return string.Empty;

            var sb = new StringBuilder(cleaned.Length);
            foreach (char c in cleaned)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when the path starts, ignoring case, with any non-blank allowed directory followed
        /// by a directory separator. Adding the separator stops a sibling such as ProductImages2
        /// from matching ProductImages. Every caller passes paths already normalized with
        /// Path.GetFullPath.
        /// </summary>
        private static bool IsPathWithinAllowedDirs(string fullPath, params string[] allowedDirs)
        {
            foreach (string dir in allowedDirs)
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                string dirFull = dir.EndsWith(Path.DirectorySeparatorChar) ? dir : dir + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(dirFull, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts .png, .jpg, .jpeg, .gif and .webp in any letter case; a path without an
        /// extension yields an empty string and is rejected.
        /// </summary>
        private static bool IsAllowedImageExtension(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp";
        }

        /// <summary>
        /// Returns the index of the first byte of the CR LF CR LF separator, or -1. The loop stops
        /// three bytes before the end so i + 3 stays in range, and a buffer shorter than four bytes
        /// gives -1.
        /// </summary>
        private static int FindHeaderEnd(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length - 3; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Serializes with the shared options, then gzips the UTF-8 payload only when the client
        /// accepts gzip and the payload exceeds 256 bytes, so small replies skip compression.
        /// Content-Length is written after compression, so it counts the bytes actually sent.
        /// </summary>
        private async Task SendJsonResponseAsync(Stream stream, int statusCode, string statusMessage, object data, bool acceptGzip)
        {
            string json = JsonSerializer.Serialize(data, _jsonOptions);
            byte[] payload = Encoding.UTF8.GetBytes(json);

            bool compress = acceptGzip && payload.Length > 256;
            if (compress)
            {
                using var ms = new MemoryStream();
                // The GZipStream leaves the MemoryStream open and is disposed before ToArray;
                // disposal writes its final block, so reading ms inside the using block would give
                // incomplete data.
                using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                {
                    await gzip.WriteAsync(payload, 0, payload.Length);
                }
                payload = ms.ToArray();
            }

            var sb = new StringBuilder();
            // Permissive CORS headers go on every JSON reply so browser clients on other origins
            // can read it. Connection: close tells the client the connection ends after this
            // reply, matching HandleClientAsync disposing it.
            sb.Append($"HTTP/1.1 {statusCode} {statusMessage}\r\n");
            sb.Append("Server: BelviTec-Embedded\r\n");
            sb.Append("Access-Control-Allow-Origin: *\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, PUT, DELETE, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type, Authorization, Accept\r\n");
            sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            sb.Append($"Content-Length: {payload.Length}\r\n");
            if (compress)
            {
                sb.Append("Content-Encoding: gzip\r\n");
            }
            sb.Append("Connection: close\r\n\r\n");

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            await stream.WriteAsync(header, 0, header.Length);
            await stream.WriteAsync(payload, 0, payload.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Uses the same framing as the JSON writer but sends raw bytes with a caller-chosen
        /// content type and no compression.
        /// </summary>
        private async Task SendBinaryResponseAsync(Stream stream, int statusCode, string statusMessage, byte[] data, string contentType)
        {
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {statusCode} {statusMessage}\r\n");
            sb.Append("Server: BelviTec-Embedded\r\n");
            sb.Append("Access-Control-Allow-Origin: *\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, PUT, DELETE, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type, Authorization, Accept\r\n");
            sb.Append($"Content-Type: {contentType}\r\n");
            sb.Append($"Content-Length: {data.Length}\r\n");
            sb.Append("Connection: close\r\n\r\n");

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            await stream.WriteAsync(header, 0, header.Length);
            await stream.WriteAsync(data, 0, data.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Writes the plain-text replies used for oversized headers or bodies. The status line
        /// always uses the reason phrase Error, and the CORS method and header lists are not sent.
        /// </summary>
        private async Task SendTextResponseAsync(Stream stream, int statusCode, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {statusCode} Error\r\n");
            sb.Append("Server: BelviTec-Embedded\r\n");
            sb.Append("Access-Control-Allow-Origin: *\r\n");
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append($"Content-Length: {payload.Length}\r\n");
            sb.Append("Connection: close\r\n\r\n");

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            await stream.WriteAsync(header, 0, header.Length);
            await stream.WriteAsync(payload, 0, payload.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Writes a headers-only reply with Content-Length 0, used for OPTIONS preflight; the CORS
        /// method and header lists here are what browsers check before sending the real request.
        /// </summary>
        private async Task SendEmptyResponseAsync(Stream stream, int statusCode, string statusMessage)
        {
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {statusCode} {statusMessage}\r\n");
            sb.Append("Server: BelviTec-Embedded\r\n");
            sb.Append("Access-Control-Allow-Origin: *\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, PUT, DELETE, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type, Authorization, Accept\r\n");
            sb.Append("Content-Length: 0\r\n");
            sb.Append("Connection: close\r\n\r\n");

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            await stream.WriteAsync(header, 0, header.Length);
            await stream.FlushAsync();
        }
    }
}
