using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BelviTec.Helpers;
using BelviTec.Licensing;

namespace BelviTec.Networking
{
    /// <summary>
    /// IsUpdateAvailable holds the client-side decision, which takes the version comparison into
    /// account, not the raw server flag.
    /// </summary>
    public class RemoteUpdateInfo
    {
        public bool IsUpdateAvailable { get; set; }
        public bool IsForced { get; set; }
        public string LatestVersion { get; set; } = "";
        public string MinVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string ExpectedSha256 { get; set; } = "";
    }

    public class RemoteLockInfo
    {
        public bool IsLocked { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Singleton that polls the licensing server every 45 s for lock state, forced-sync hotfixes
    /// and updates. Lazy&lt;T&gt; builds it on first access to Instance.
    /// </summary>
    public sealed class RemoteControlService
    {
        private static readonly Lazy<RemoteControlService> LazyInstance =
            new(() => new RemoteControlService());
        public static RemoteControlService Instance => LazyInstance.Value;

        private readonly HttpClient _pollClient;   // Timeout 20 s — requêtes de polling
        private readonly HttpClient _downloadClient; // Pas de timeout global — stream avec CancellationToken
        private DispatcherTimer? _timer;
        /// <summary>
        /// Stops the timer tick and the startup task from running two polls at once.
        /// </summary>
        private bool _isChecking;

        // Restored at startup from an encrypted, machine-bound cache of the last known lock state.
        private bool _isCurrentlyLocked;
        /// <summary>
        /// The previous poll's forceCloudSync flag. It is used only when the server sends no token,
        /// so a flag that stays true fires once, on its false-to-true edge.
        /// </summary>
        private bool _lastForceSyncState;
        /// <summary>
        /// A 0/1 latch driven by Interlocked, which has no bool overload.
        /// </summary>
        private int _isDownloading;
        /// <summary>
        /// Entered with WaitAsync(0): a forced sync requested while one is already running is
        /// dropped, not queued.
        /// </summary>
        private readonly SemaphoreSlim _forceSyncLock = new(1, 1);

        public RemoteLockInfo CurrentLockState { get; private set; } = new();
        public RemoteUpdateInfo CurrentUpdateInfo { get; private set; } = new();
        // Last failure reason for UI so the user is never left silently stuck.
        public string LastUpdateError { get; private set; } = "";

        private static string LockStateFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BelviTec", "remote_lock.state");

        public event Action<RemoteLockInfo>? OnLockStateChanged;
        public event Action<RemoteUpdateInfo>? OnUpdateAvailable;

        private RemoteControlService()
        {
            _pollClient     = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _downloadClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; // Toléré slow networks
            // Loaded in the constructor so Start can stop the mobile server before the first poll
            // answers.
            LoadPersistedLockState();
        }

        /// <summary>
        /// The file is decrypted with the hardware id as key input. Any read, decrypt or parse
        /// failure is swallowed and leaves the default unlocked state.
        /// </summary>
        private void LoadPersistedLockState()
        {
            try
            {
                if (File.Exists(LockStateFilePath))
                {
                    var file = LockStateFilePath;
                    var hwid = HardwareIdTool.GenerateDisplayHwid();
                    var encrypted = File.ReadAllText(file);
                    var json = CryptoHelper.DecryptState(encrypted, hwid);
                    var info = JsonSerializer.Deserialize<RemoteLockInfo>(json);
                    if (info != null)
                    {
                        CurrentLockState = info;
                        _isCurrentlyLocked = info.IsLocked;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Failures are swallowed; the lock still applies in memory for this run but may not
        /// survive a restart.
        /// </summary>
        private static void SavePersistedLockState(RemoteLockInfo info)
        {
            try
            {
                var dir = Path.GetDirectoryName(LockStateFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(info);
                var hwid = HardwareIdTool.GenerateDisplayHwid();
                var encrypted = CryptoHelper.EncryptState(json, hwid);
                File.WriteAllText(LockStateFilePath, encrypted);
            }
            catch { }
        }

        public bool IsDownloadingUpdate => Volatile.Read(ref _isDownloading) == 1;

        public string CurrentVersion
        {
            get
            {
                // Build is -1 when the assembly version has only two parts, hence Math.Max: 2.4
                // gives "2.4.0". With no version, or Major 0, the fixed string is returned.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null && v.Major > 0)
                    return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

                return "13.0.0";
            }
        }

        // ─────────────────────────────────────────────────────────────
        // DÉMARRAGE DU SERVICE DE CONTRÔLE
        // ─────────────────────────────────────────────────────────────

        public void Start()
        {
            // Repeat calls do nothing once the timer exists.
            if (_timer != null) return;
            // A DispatcherTimer created on the UI thread raises Tick there, so handlers raised
            // from the poll run on the UI thread.
            App.Current?.Dispatcher.Invoke(() =>
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
                // Ticks that arrive while a poll is still running return false at once through
                // _isChecking.
                _timer.Tick += async (s, e) => await CheckSystemControlAsync();
                _timer.Start();
            });
            // Cut the mobile server immediately from the persisted state so
            // a lock is enforced even if the first poll takes a few seconds (or the app
            // restarts while offline).
            if (_isCurrentlyLocked)
            {
                try { BelviTecServer.Instance.Stop(); } catch { }
            }
            // Petite temporisation avant le premier check pour laisser la DB s'initialiser
            _ = Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(2000).ConfigureAwait(false);
                await CheckSystemControlAsync().ConfigureAwait(false);
            });
        }

        // ─────────────────────────────────────────────────────────────
        // ARRÊT PROPRE DU SERVICE VIA LIFECYCLE APP (Arrête le timer système)
        // ─────────────────────────────────────────────────────────────

        public void Stop()
        {
            try
            {
                App.Current?.Dispatcher.Invoke(() =>
                {
                    _timer?.Stop();
                    _timer = null;
                });
            }
            catch { }
        }

        // ─────────────────────────────────────────────────────────────
        // POLLING CENTRAL (CONTRÔLE SYSTÈME)
        // ─────────────────────────────────────────────────────────────

        public async Task<bool> CheckSystemControlAsync()
        {
            // Returns false if a check is already running, on HTTP or parse failure, or when
            // "success" is absent or false. Returns true only after the response was processed.
            if (_isChecking) return false;
            _isChecking = true;

            try
            {
                var hwid = HardwareIdTool.GenerateDisplayHwid();
                var deviceId = hwid.Replace("-", "");
                // Falls back when the setting is null. The trailing slash is trimmed so the URL
                // never contains "//api".
                var baseUrl = (SettingsService.Current.LicensingServerUrl ?? "https://dorlelixservices.com").TrimEnd('/');

                var url = $"{baseUrl}/api/evreza/system/control?app=evreza_desktop&version={Uri.EscapeDataString(CurrentVersion)}&hwid={Uri.EscapeDataString(hwid)}&deviceId={Uri.EscapeDataString(deviceId)}";
                using var resp = await _pollClient.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return false;

                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetBoolean throws when "success" is not a JSON boolean. The catch below turns
                // that into false.
                if (!root.TryGetProperty("success", out var succProp) || !succProp.GetBoolean())
                    return false;

                // 1. TRAITEMENT DU VERROUILLAGE / DÉVERROUILLAGE
                if (root.TryGetProperty("lockInfo", out var lockEl))
                {
                    var isLocked = lockEl.TryGetProperty("isLocked", out var lockedProp) && lockedProp.GetBoolean();
                    var message = lockEl.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "";

                    CurrentLockState = new RemoteLockInfo
                    {
                        IsLocked = isLocked,
                        Message = message
                    };
                    // Saved on every poll that carries lockInfo, so the last server answer is
                    // applied at the next start, even offline.
                    SavePersistedLockState(CurrentLockState);

                    if (isLocked)
                    {
                        // PRIORITÉ ABSOLUE : couper le serveur HTTP et le port TCP immédiatement
                        // AVANT d'afficher l'overlay, sans aucun délai possible.
                        try { BelviTecServer.Instance.Stop(); } catch { }
                    }
                    else if (_isCurrentlyLocked && !App.IsShuttingDown)
                    {
                        // Reached only on a locked-to-unlocked change, and never during shutdown,
                        // so the server is not restarted on every unlocked poll.
                        try
                        {
                            BelviTecServer.Instance.Start();
                        }
                        catch { }
                    }

                    // Déclencher l'overlay seulement après avoir coupé le serveur
                    if (isLocked != _isCurrentlyLocked)
                    {
                        // Updated only after the server has been handled, so the restart branch
                        // above still sees the previous state. The event fires only on a change.
                        _isCurrentlyLocked = isLocked;
                        App.Current?.Dispatcher.Invoke(() => OnLockStateChanged?.Invoke(CurrentLockState));
                    }
                }

                // 1.5 TRAITEMENT DES HOTFIXES (Ex: Cloud Backup Forcé)
                if (root.TryGetProperty("hotfixes", out var hfEl))
                {
                    // Token precedence is forceSyncId, then forceSyncRequestedAt, then updatedAt.
                    // ToString yields the value for a string and the raw text for other JSON
                    // kinds.
                    var forceSync = hfEl.TryGetProperty("forceCloudSync", out var fcs) && fcs.GetBoolean();
                    string forceToken = "";
                    if (hfEl.TryGetProperty("forceSyncId", out var fsid))
                    {
                        forceToken = fsid.ToString();
                    }
                    else if (hfEl.TryGetProperty("forceSyncRequestedAt", out var fsrat))
                    {
                        forceToken = fsrat.ToString();
                    }
                    else if (hfEl.TryGetProperty("updatedAt", out var fu))
                    {
                        forceToken = fu.ToString();
                    }

                    bool triggerSync = false;
                    // With a token, the sync fires on every poll until a backup succeeds for that
                    // token. Without a token, it fires only on the flag's rising edge.
                    if (forceSync)
                    {
                        if (!string.IsNullOrWhiteSpace(forceToken))
                        {
                            triggerSync = !string.Equals(SettingsService.Current.LastHandledForceSyncToken, forceToken, StringComparison.Ordinal);
                        }
                        else
                        {
                            if (!_lastForceSyncState)
                            {
                                triggerSync = true;
                            }
                        }
                    }
                    // Recorded whether or not a sync was started, so edge detection always
                    // compares with the last poll.
                    _lastForceSyncState = forceSync;

                    if (triggerSync)
                    {
                        // On pousse d'abord les ventes et l'inventaire en attente, puis on lance la sauvegarde cloud.
                        _ = Task.Run(async () =>
                        {
                            // If a forced sync is already running, this request is dropped. Its
                            // token stays unsaved, so a later poll fires again.
                            if (!await _forceSyncLock.WaitAsync(0).ConfigureAwait(false))
                                return; // Déjà lancé

                            try
                            {
                                // 1. Pousser les ventes et l'inventaire en attente
                                await CloudSyncService.Instance.RetryPendingSalesAsync().ConfigureAwait(false);
                                await CloudSyncService.Instance.PushInventorySnapshotAsync(force: true).ConfigureAwait(false);

                                // 2. Lancer la sauvegarde cloud
                                bool ok = await BelviTec.Sync.CloudSyncService.BackupToCloudAsync(true).ConfigureAwait(false);

                                // 3. Marquer uniquement quand le backup réussit effectivement
                                if (ok && !string.IsNullOrWhiteSpace(forceToken))
                                {
                                    // A tokenless request is never persisted. After a restart, a
                                    // flag that is still true fires once more, because
                                    // _lastForceSyncState starts false.
                                    SettingsService.Current.LastHandledForceSyncToken = forceToken;
                                    SettingsService.Save();
                                }
                            }
                            catch (Exception) { }
                            finally
                            {
                                _forceSyncLock.Release();
                            }
                        });
                    }
                }

                // 2. TRAITEMENT DE LA MISE À JOUR
                if (root.TryGetProperty("update", out var updEl))
                {
                    var isUpdateAvailable = updEl.TryGetProperty("isUpdateAvailable", out var hasUpd) && hasUpd.GetBoolean();
                    var isForcedFromBackend = updEl.TryGetProperty("isForced", out var forcedProp) && forcedProp.GetBoolean();
                    var latestVer = updEl.TryGetProperty("latestVersion", out var verProp) ? verProp.GetString() ?? "" : "";
                    var minVer = updEl.TryGetProperty("minVersion", out var minProp) ? minProp.GetString() ?? "" : "";
                    var downloadUrl = updEl.TryGetProperty("downloadUrl", out var urlProp) ? urlProp.GetString() ?? "" : "";
                    var notes = updEl.TryGetProperty("releaseNotes", out var notesProp) ? notesProp.GetString() ?? "" : "";
                    var hash = updEl.TryGetProperty("sha256", out var hashProp) ? hashProp.GetString() ?? "" : "";

                    // An update is offered only when latestVersion is above the current version.
                    // Example with current 2.3.0: latest 2.5.0 and min 2.4 give needed and forced;
                    // latest 2.5.0, no min and isUpdateAvailable false give nothing.
                    var isNewer = IsVersionGreater(latestVer, CurrentVersion);
                    // Prise en compte du champ minVersion
                    var isBelowMin = !string.IsNullOrWhiteSpace(minVer) && IsVersionGreater(minVer, CurrentVersion);
                    var isUpdateNeeded = isNewer && (isUpdateAvailable || isBelowMin);
                    var isForced = isUpdateNeeded && (isForcedFromBackend || isBelowMin);

                    CurrentUpdateInfo = new RemoteUpdateInfo
                    {
                        IsUpdateAvailable = isUpdateNeeded,
                        IsForced = isForced,
                        LatestVersion = latestVer,
                        MinVersion = minVer,
                        DownloadUrl = downloadUrl,
                        ReleaseNotes = notes,
                        ExpectedSha256 = hash
                    };

                    if (isUpdateNeeded)
                    {
                        // Raised on every successful poll while an update is needed, not only the
                        // first time.
                        App.Current?.Dispatcher.Invoke(() => OnUpdateAvailable?.Invoke(CurrentUpdateInfo));
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _isChecking = false;
            }
        }

        /// <summary>
        /// Blank or unparseable versions return false, so a malformed value never offers an update.
        /// </summary>
        public static bool IsVersionGreater(string candidate, string current)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(current))
                return false;

            // Parse each side independently.
            if (TryParseSemVer(candidate, out var cand) &&
                TryParseSemVer(current, out var cur))
            {
                return cand > cur;
            }
            return false;
        }

        /// <summary>
        /// Parses a release tag into a <see cref="Version"/>, ignoring a trailing
        /// semver prerelease suffix (-beta.1) or build metadata (+sha.abc). Two components
        /// get ".0" appended, one gets ".0.0" so both directions of comparison work.
        /// </summary>
        private static bool TryParseSemVer(string raw, out Version version)
        {
            // Example: "v2.4-beta.1+sha.abc" becomes "2.4", then "2.4.0". Padding matters because
            // Version(2,4) compares below Version(2,4,0).
            var cleaned = raw.Trim().TrimStart('v', 'V');
            // Un seul suffixe pré-version / métadonnée est ignoré (semver valide)
            var plus = cleaned.IndexOf('+');
            if (plus >= 0) cleaned = cleaned[..plus];
            var dash = cleaned.IndexOf('-');
            if (dash >= 0) cleaned = cleaned[..dash];

            var numericParts = cleaned.Split('.');
            if (numericParts.Length == 2) cleaned += ".0";
            else if (numericParts.Length == 1) cleaned += ".0.0";

            return Version.TryParse(cleaned, out version);
        }

        // ─────────────────────────────────────────────────────────────
        // MISE À JOUR EN ARRIÈRE-PLAN (UPDATER.EXE INNO SETUP)
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Empêche qu'un injecteur ou envoi MITM ne fasse télécharger un installeur arbitraire.
        /// L'URL d'une mise à jour distante doit impérativement pointer vers le domaine officiel HTTPS.
        /// </summary>
        public static bool IsTrustedUpdateUrl(string? url)
        {
            // Only absolute HTTPS URLs pass. The leading dot in the suffix test keeps a host that
            // merely ends with the same letters from matching.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            var host = u.Host.ToLowerInvariant();
            // Domaine officiel du serveur de licence.
            if (host == "dorlelixservices.com" || host.EndsWith(".dorlelixservices.com")) return true;
            // Le serveur de licence configuré est aussi autorisé, s'il est en HTTPS.
            if (Uri.TryCreate(SettingsService.Current.LicensingServerUrl, UriKind.Absolute, out var serverUri)
                && string.Equals(serverUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(host, serverUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                // The configured server counts only if it is HTTPS with an identical host; port
                // and path are not compared.
                return true;
            }
            return false;
        }

        public async Task<bool> DownloadAndExecuteUpdateAsync(string downloadUrl, IProgress<int>? progress = null, string? expectedSha256 = null)
        {
            // Only one download can run at a time. The finally block releases the latch on every
            // exit path.
            if (Interlocked.CompareExchange(ref _isDownloading, 1, 0) != 0)
            {
                LastUpdateError = "Un téléchargement de mise à jour est déjà en cours.";
                return false;
            }
            LastUpdateError = "";
            // The unique ".part" name is renamed to ".exe" only after the size and hash checks, so
            // an unchecked file never carries an executable name.
            string path = Path.Combine(Path.GetTempPath(), $"BelviTec_Setup_Update_{Guid.NewGuid():N}.part");
            var finalExe = Path.Combine(Path.GetTempPath(), $"BelviTec_Setup_Update_{DateTime.Now:yyyyMMddHHmmss}.exe");
            try
            {
                if (!IsTrustedUpdateUrl(downloadUrl))
                {
                    LastUpdateError = "Lien de mise à jour rejeté (doit provenir de https://dorlelixservices.com).";
                    return false;
                }

                // Headers must arrive within 30 s. After that each read has its own 60 s limit, so
                // the total time is unbounded while data keeps flowing.
                using (var headerCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                using (var response = await _downloadClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // -1 when the server sends no Content-Length; progress is then never reported.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    using var sourceStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                    using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    long totalRead = 0;

                    while (true)
                    {
                        // Per-read stall watchdog: a stalled download (flaky connection) must not
                        // leave the IsDownloading latch stuck forever.
                        using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                        int read = await sourceStream.ReadAsync(buffer, 0, buffer.Length, readCts.Token).ConfigureAwait(false);
                        if (read <= 0) break;
                        await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        // Hashed in the same pass as it is written, so the file is never read
                        // back.
                        sha.AppendData(buffer, 0, read);
                        totalRead += read;

                        if (totalBytes > 0 && progress != null)
                        {
                            // Example: 40,960,000 of 81,920,000 bytes reports 50. Min caps the
                            // value if more arrives than announced.
                            int pct = (int)Math.Min(100, (totalRead * 100) / totalBytes);
                            progress.Report(pct);
                        }
                    }
                    await fileStream.FlushAsync().ConfigureAwait(false);

                    // Un téléchargement trop petit (page d'erreur HTML du serveur, fichier incomplet)
                    // est rejeté sans jamais l'exécuter.
                    const long MinInstallerSizeBytes = 100 * 1024;
                    // 100 * 1024 = 102,400 bytes.
                    if (totalRead < MinInstallerSizeBytes)
                    {
                        LastUpdateError = "Le fichier de mise à jour téléchargé est incomplet ou corrompu.";
                        return false;
                    }

                    // Vérification d'intégrité SHA-256 si fournie dans la configuration distante.
                    if (!string.IsNullOrWhiteSpace(expectedSha256))
                    {
                        // ToHexString gives uppercase, hence the case-insensitive compare. With no
                        // expected hash, only the size check applies.
                        var actual = Convert.ToHexString(sha.GetHashAndReset());
                        if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            LastUpdateError = "Vérification d'intégrité SHA-256 échouée. Mise à jour annulée par sécurité.";
                            return false;
                        }
                    }
                }

                // This runs after the using block has closed the file stream, so the move is not
                // blocked by an open handle.
                if (File.Exists(finalExe)) File.Delete(finalExe);
                File.Move(path, finalExe);

                // Sauvegarde locale avant de lancer l'installeur.
                try
                {
                    BelviTec.Sync.CloudSyncService.CreateLocalAutoBackup();
                }
                catch { /* snapshot local best-effort: ne doit pas bloquer l'update */ }

                // WhenAny only stops waiting after 6 s; the push itself is not cancelled and may
                // keep running.
                try
                {
                    // Jusqu'à 6 s pour pousser les données en attente au serveur avant que
                    // l'installeur ne ferme l'application. Best-effort: on continue après ce délai.
                    await Task.WhenAny(Task.Run(async () =>
                    {
                        // Reprend EXPLICITEMENT toutes les ventes/inventaires encore "Pending"
                        // pour les envoyer au serveur, peu importe l'état de la boucle de fond.
                        await CloudSyncService.Instance.RetryPendingSalesAsync().ConfigureAwait(false);
                        await CloudSyncService.Instance.PushInventorySnapshotAsync(force: true).ConfigureAwait(false);
                        await CloudSyncService.Instance.PushUsersSnapshotAsync(force: true).ConfigureAwait(false);
                    }), Task.Delay(6000)).ConfigureAwait(false);
                }
                catch { /* Si le serveur est inaccessible, on continue la mise à jour normale */ }

                // Shell execute lets Windows show the elevation prompt the installer may request.
                var startInfo = new ProcessStartInfo
                {
                    FileName = finalExe,
                    Arguments = "/SILENT /CLOSEAPPLICATIONS /UPDATE=1",
                    UseShellExecute = true
                };

                Process? proc;
                try { proc = Process.Start(startInfo); }
                catch (System.ComponentModel.Win32Exception)
                {
                    // UAC denied/cancelled: the installer failed before it could do anything.
                    // Do NOT kill the app — keep it running.
                    LastUpdateError = "L'installation de la mise à jour a été annulée (autorisation administrateur requise).";
                    return false;
                }

                // Process.Start can return null when no new process was started.
                if (proc == null)
                {
                    LastUpdateError = "Impossible de démarrer l'installeur de mise à jour.";
                    return false;
                }

                // Shutdown is irreversible, so this block is intentionally the
                // last thing that runs after the installer was confirmed to have started.
                App.IsShuttingDown = true;
                // IsShuttingDown is already set, so a poll still in flight cannot restart the
                // mobile server through the unlock branch. Stop ends the polling timer.
                Stop();
                // A still-bound mobile server could accept changes into the DB the
                // installer is about to upgrade, or hold the port the new binary needs. Stop it
                // before handing over to the installer.
                try { BelviTecServer.Instance.Stop(); } catch { }
                try { CloudSyncService.Instance.StopSyncLoop(); } catch { }
                // The database is closed after the server and the sync loop stop, so nothing
                // writes into it after the flush.
                try { DatabaseContext.Instance.CloseAndFlush(); } catch { }
                App.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
                return true;
            }
            catch (OperationCanceledException)
            {
                // Covers both the 30 s header limit and the 60 s read stall, because cancellation
                // surfaces as OperationCanceledException.
                LastUpdateError = "Le téléchargement de la mise à jour a été interrompu (connexion trop lente ou coupée).";
                return false;
            }
            catch (Exception ex)
            {
                LastUpdateError = $"Erreur lors de la mise à jour : {ex.Message}";
                return false;
            }
            finally
            {
                // Never leave a partial download behind to confuse the next run.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                // The latch is reset last, so a new download starts only after the partial file is
                // gone. After a successful move the ".part" path no longer exists.
                Interlocked.Exchange(ref _isDownloading, 0);
            }
        }
    }
}
