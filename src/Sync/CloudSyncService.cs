/*
 * Builds a zip archive of local application data and either keeps it as a rotating local backup or
 * uploads it to a licensing server. CreateBackupArchive stages a database copy, settings with the
 * cloud password blanked, product image folders and the store logo in a temporary folder, then
 * zips that folder. TryScheduledAutoBackupAsync decides from the last upload time, the calendar
 * day and a shared dirty flag whether to back up. BackupToCloudAsync lets one upload run at a
 * time, tries a multipart POST and then a raw-body POST, and clears the dirty flag only after a
 * successful upload.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using BelviTec.Networking;
using BelviTec.Helpers;
using BelviTec.Licensing;

namespace BelviTec.Sync
{
    public class CloudSyncService
    {
        public static string? LastError { get; private set; }
        /// <summary>
        /// Shared by every upload, with a single request allowed up to 30 minutes before it times
        /// out.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Lets one cloud backup run at a time; it is taken and released only inside
        /// BackupToCloudAsync.
        /// </summary>
        private static readonly SemaphoreSlim _backupLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts true so the first scheduled check after launch counts the data as changed;
        /// volatile because it is set and cleared from different threads.
        /// </summary>
        private static volatile bool _isDataDirty = true;

        public static bool IsDataDirty => _isDataDirty;

        public static void MarkDataDirty() => _isDataDirty = true;

        public static void CreateBackupArchive(string outputZipPath)
        {
            // A fresh GUID folder per call, so overlapping archive builds never stage files into
            // the same place.
            string tempFolder = Path.Combine(Path.GetTempPath(), "BelviTecBackup_" + Guid.NewGuid().ToString("N"));
            try
            {
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec");
                Directory.CreateDirectory(tempFolder);
                string dataDir = Path.Combine(tempFolder, "Data");
                Directory.CreateDirectory(dataDir);
                DatabaseContext.Instance.BackupToFile(Path.Combine(dataDir, "BelviTec.db3"));

                string srcSettings = Path.Combine(appData, "settings.json");
                if (File.Exists(srcSettings))
                {
                    try
                    {
                        // The settings are deserialized and written back with CloudPassword
                        // cleared; if deserialization returns null or throws, the original file is
                        // copied as is.
                        var settings = System.Text.Json.JsonSerializer.Deserialize<BelviTec.Models.AppSettings>(File.ReadAllText(srcSettings));
                        if (settings != null)
                        {
                            settings.CloudPassword = ""; // Sanitiser
                            string json = System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            File.WriteAllText(Path.Combine(tempFolder, "settings.json"), json);
                        }
                        else
                        {
                            File.Copy(srcSettings, Path.Combine(tempFolder, "settings.json"), true);
                        }
                    }
                    catch
                    {
                        File.Copy(srcSettings, Path.Combine(tempFolder, "settings.json"), true);
                    }
                }

                // Both folders are optional; CopyDirectoryIfExists skips a missing one.
                string srcImages = Path.Combine(appData, "ProductImages");
                string srcPhotos = Path.Combine(appData, "ProductPhotos");
                
                CopyDirectoryIfExists(srcImages, Path.Combine(tempFolder, "ProductImages"));
                CopyDirectoryIfExists(srcPhotos, Path.Combine(tempFolder, "ProductPhotos"));

                // The logo path comes from the in-memory settings, not from the file read above,
                // and only the file itself is archived, under StoreAssets.
                string storeLogo = BelviTec.Helpers.SettingsService.Current.StoreLogoPath;
                if (!string.IsNullOrWhiteSpace(storeLogo) && File.Exists(storeLogo))
                {
                    try
                    {
                        string assetsDir = Path.Combine(tempFolder, "StoreAssets");
                        Directory.CreateDirectory(assetsDir);
                        string logoFileName = Path.GetFileName(storeLogo);
                        File.Copy(storeLogo, Path.Combine(assetsDir, logoFileName), true);
                    }
                    catch { /* ignore logo errors */ }
                }

                var destDir = Path.GetDirectoryName(outputZipPath);
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir!);

                // An existing file at the target path is replaced; CreateFromDirectory would throw
                // if it were left there.
                if (File.Exists(outputZipPath)) File.Delete(outputZipPath);
                // With includeBaseDirectory false, the archive root holds Data, settings.json and
                // the image folders directly, not the temporary folder's name.
                ZipFile.CreateFromDirectory(tempFolder, outputZipPath, CompressionLevel.Optimal, false);
            }
            finally
            {
                // Runs whether or not zipping succeeded; a cleanup failure is ignored, but any
                // exception from the build still reaches the caller.
                try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); }
                catch {}
            }
        }

        /// <summary>
        /// Copies only the top-level files of source, not subfolders, overwriting same-named files
        /// and skipping any file that fails to copy.
        /// </summary>
        private static void CopyDirectoryIfExists(string source, string dest)
        {
            if (!Directory.Exists(source)) return;
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source))
            {
                try { File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true); }
                catch { }
            }
        }

        /// <summary>
        /// Returns false instead of throwing when any step of the archive build fails; a failed
        /// rotation delete does not change the result.
        /// </summary>
        public static bool CreateLocalAutoBackup()
        {
            try
            {
                var backupRoot = SettingsService.Current.BackupPath;
                if (string.IsNullOrWhiteSpace(backupRoot))
                    backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec", "AutoBackups");

                Directory.CreateDirectory(backupRoot);
                // The name is stamped to the second in local time, so a second backup in the same
                // second replaces the first.
                var fileName = $"auto_belvitec_{DateTime.Now:yyyyMMdd_HHmmss}.dukabak";
                CreateBackupArchive(Path.Combine(backupRoot, fileName));

                // Newest first by creation time; every matching file after the tenth is deleted,
                // so at most ten automatic backups remain.
                var oldBackups = Directory.GetFiles(backupRoot, "auto_belvitec_*.dukabak")
                    .OrderByDescending(f => File.GetCreationTimeUtc(f))
                    .Skip(10)
                    .ToList();
                foreach (var f in oldBackups)
                {
                    try { File.Delete(f); } catch { }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task TryScheduledAutoBackupAsync()
        {
            // With no tenant configured there is no scheduled backup, local or cloud.
            if (string.IsNullOrWhiteSpace(SettingsService.Current.CloudTenantId)) return;
            // Intervals under 15 minutes are raised to 15; a setting of 5 gives 15.
            var intervalMinutes = Math.Max(15, SettingsService.Current.AutoCloudBackupIntervalMinutes);
            var last = SettingsService.Current.LastAutoCloudBackupUtc ?? DateTime.MinValue;
            var elapsed = DateTime.UtcNow - last;
            bool isDifferentDay = last == DateTime.MinValue || (last.ToLocalTime().Date < DateTime.Now.Date);
            // Goes on when the last upload was on an earlier local day, 24 hours or more ago, or
            // the data is dirty and the interval has passed. Example: same day, dirty, last upload
            // 20 minutes ago, interval 15, so it proceeds; if not dirty it stops until the next
            // day or 24 hours.
            if (!isDifferentDay && (!_isDataDirty || elapsed.TotalMinutes < intervalMinutes) && elapsed.TotalHours < 24) return;

            // A local copy is made on the first run of a new day, or on every run when a custom
            // backup path is set.
            if (isDifferentDay || !string.IsNullOrWhiteSpace(SettingsService.Current.BackupPath)) 
                CreateLocalAutoBackup();
                
            await BackupToCloudAsync().ConfigureAwait(false);
        }

        public static async Task<bool> BackupToCloudAsync(bool force = false, CancellationToken cancellationToken = default)
        {
            // A non-forced call gives up at once with false if another backup holds the lock; a
            // forced call waits for it, honoring cancellation.
            if (!force && !_backupLock.Wait(0)) return false;
            if (force) await _backupLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            LastError = null;
            string zipPath = "";
            try
            {
                var tempDir = Path.GetTempPath();
                // The random six-character suffix keeps temporary archives from colliding even
                // within the same second.
                zipPath = Path.Combine(tempDir, $"sauvegarde_belvitec_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.dukabak");
                CreateBackupArchive(zipPath);

                var tenantId = SettingsService.Current.CloudTenantId;
                // Uses the tenant id, or the display hardware id without dashes when no tenant is
                // set; the same value is sent as store id, tenant id and license key.
                var storeId = !string.IsNullOrWhiteSpace(tenantId) ? tenantId : HardwareIdTool.GenerateDisplayHwid().Replace("-", "");
                var apiKey = SettingsService.Current.CloudConnectionCode;
                var fileName = $"sauvegarde_belvitec_{DateTime.Now:yyyyMMdd_HHmmss}.dukabak";
                
                // A built-in default is used when no server URL is set; trailing slashes are
                // trimmed so the path joins with one slash.
                var baseUrl = (SettingsService.Current.LicensingServerUrl ?? "https://licensing.example").TrimEnd('/');
                var apiUrl = $"{baseUrl}/api/evreza/backup?storeId={Uri.EscapeDataString(storeId)}&licenseKey={Uri.EscapeDataString(storeId)}&fileName={Uri.EscapeDataString(fileName)}";

                bool uploaded = false;
                // The boundary is the current tick count in hex, so it changes with each request.
                string boundary = "----BelviTecUpload" + DateTime.UtcNow.Ticks.ToString("x");
                using (FileStream fs = File.OpenRead(zipPath))
                {
                    using (var form = new MultipartFormDataContent(boundary))
                    {
                        // The generated Content-Type is replaced by hand so the header is exactly
                        // multipart/form-data; boundary= followed by the boundary string.
                        form.Headers.Remove("Content-Type");
                        form.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);

                        var content = new StreamContent(fs);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        form.Add(content, "backup", fileName);
                        form.Add(new StringContent(storeId, Encoding.UTF8), "storeId");
                        form.Add(new StringContent(storeId, Encoding.UTF8), "licenseKey");

                        using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl) { Content = form };
                        AttachBackupHeaders(request, storeId, apiKey, fileName);

                        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode) uploaded = true;
                    }
                }

                // The raw-body retry happens only when the multipart POST returned a non-success
                // status; an exception there goes straight to the catch. The file is reopened
                // because the first stream was disposed with the form.
                if (!uploaded)
                {
                    using FileStream fs = File.OpenRead(zipPath);
                    using (var rawContent = new StreamContent(fs))
                    {
                        rawContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        using var rawRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl) { Content = rawContent };
                        AttachBackupHeaders(rawRequest, storeId, apiKey, fileName);

                        using var rawResponse = await _httpClient.SendAsync(rawRequest, cancellationToken).ConfigureAwait(false);
                        if (rawResponse.IsSuccessStatusCode) uploaded = true;
                        else
                        {
                            var status = rawResponse.StatusCode;
                            // The status code and response body are stored in LastError; the
                            // finally block still deletes the archive and releases the lock.
                            var responseBody = await rawResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                            LastError = $"Code {status}: {responseBody}";
                            return false;
                        }
                    }
                }

                if (uploaded)
                {
                    // Reset only after a confirmed upload, so MarkDataDirty calls made before this
                    // point are covered by the next scheduled check.
                    _isDataDirty = false;
                    SettingsService.Current.LastAutoCloudBackupUtc = DateTime.UtcNow;
                    SettingsService.Save();
                    // The inventory snapshot push runs in the background without being awaited,
                    // and its errors are dropped so they cannot affect this result.
                    _ = Task.Run(async () => {
                        try { await BelviTec.Networking.CloudSyncService.Instance.PushInventorySnapshotAsync().ConfigureAwait(false); } catch {}
                    });
                }
                return uploaded;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
            finally
            {
                // The temporary archive is removed on every path, and the lock is released last.
                try { if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath)) File.Delete(zipPath); }
                catch {}
                _backupLock.Release();
            }
        }

        private static void AttachBackupHeaders(HttpRequestMessage request, string storeId, string apiKey, string fileName)
        {
            request.Headers.TryAddWithoutValidation("X-Store-Id", storeId);
            request.Headers.TryAddWithoutValidation("X-Tenant-Id", storeId);
            request.Headers.TryAddWithoutValidation("X-License-Key", storeId);
            request.Headers.TryAddWithoutValidation("X-File-Name", fileName);
            // X-Api-Key is sent only when a connection code is set; the other headers are always
            // added.
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
        }
    }
}
