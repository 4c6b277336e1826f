/*
 * Wipes or replaces the store's local data. The purge empties the user, sales, inventory and log
 * tables under the database lock, deletes the files in the product image folders, blanks the store
 * identity fields in the shared settings and saves them. Restore extracts a ZIP into a temporary
 * folder, stops the network services and closes the database. It then copies in the archived
 * database, settings file and image folders, reloads the settings and applies any supplied
 * credentials. A restore that fails after the database was closed reopens it and restarts the
 * services.
 */
using System.Diagnostics;
using System.IO;
using SQLite;
using BelviTec.Models;

namespace BelviTec.Helpers;

public static class SoftwareResetService
{
    /// <summary>
    /// Wipes all store data (users, optionally keeping admin users, inventory, products, categories, units, and sales)
    /// WITHOUT shutting down the application.
    /// </summary>
    public static bool PurgeAllStoreData(bool keepAdminUser = false)
    {
        try
        {
            // The network server is stopped before the lock is taken, and a failure to stop it
            // does not abort the purge.
            try { BelviTec.Networking.BelviTecServer.Instance.Stop(); } catch { }

            // Every table delete runs while holding DatabaseContext.SyncLock, so other code that
            // locks on it waits until all tables are cleared.
            lock (DatabaseContext.SyncLock)
            {
                var db = DatabaseContext.Instance.Db;

                // 1. Clear Users (keep admin if keepAdminUser is true)
                var allUsers = db.Table<BelviTec.Models.User>().ToList();
                // Users are loaded into a list and deleted one by one, so that kept users can be
                // skipped row by row.
                foreach (var u in allUsers)
                {
                    // With keepAdminUser, a user survives if IsAdmin is set or the role equals
                    // SUPER ADMIN, GÉRANT or GERANT, ignoring case. For example, role "gerant"
                    // with IsAdmin false is kept, and any other role without IsAdmin is deleted.
                    if (keepAdminUser && (u.IsAdmin || string.Equals(u.Role, "SUPER ADMIN", StringComparison.OrdinalIgnoreCase) || string.Equals(u.Role, "GÉRANT", StringComparison.OrdinalIgnoreCase) || string.Equals(u.Role, "GERANT", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // A user whose delete throws is left in place and the loop moves on.
                    try { db.Delete(u); } catch { }
                }

                // 2. Clear Sales
                try { db.Execute("DELETE FROM SaleItem"); } catch { }
                // Sale items are cleared before receipts. Each statement swallows its own error,
                // so a failing table does not stop the later ones.
                try { db.Execute("DELETE FROM SaleReceipt"); } catch { }

                // 3. Clear Inventory & Products
                try { db.Execute("DELETE FROM InventoryArticle"); } catch { }
                // Each inventory table is cleared independently of the others.
                try { db.Execute("DELETE FROM InventoryCategory"); } catch { }
                try { db.Execute("DELETE FROM InventoryUnit"); } catch { }
                try { db.Execute("DELETE FROM InventoryFlowEntry"); } catch { }

                // 4. Clear Activity Logs
                try { db.Execute("DELETE FROM ActivityLog"); } catch { }
            }

            // 5. Clear local product image folder
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appDir = Path.Combine(appData, "BelviTec");
            // Only the files directly inside these folders are deleted; the folders themselves and
            // any subfolders stay.
            ClearDirectoryFiles(Path.Combine(appDir, "ProductImages"));
            ClearDirectoryFiles(Path.Combine(appDir, "ProductPhotos"));

            // 6. Clear store identity settings
            BelviTec.Helpers.SettingsService.Current.CloudTenantId = "";
            // These writes change the cached object returned by Current. Save then writes it to
            // settings.json and ignores its own errors.
            BelviTec.Helpers.SettingsService.Current.CloudConnectionCode = "";
            BelviTec.Helpers.SettingsService.Current.CloudPassword = "";
            BelviTec.Helpers.SettingsService.Current.StoreName = "";
            BelviTec.Helpers.SettingsService.Current.StoreAddress = "";
            BelviTec.Helpers.SettingsService.Current.StorePhone = "";
            BelviTec.Helpers.SettingsService.Current.StoreEmail = "";
            BelviTec.Helpers.SettingsService.Current.ReceiptHeader = "";
            BelviTec.Helpers.SettingsService.Current.ReceiptFooter = "";
            BelviTec.Helpers.SettingsService.Current.LastLoggedInUsername = "";
            BelviTec.Helpers.SettingsService.Current.LastAutoCloudBackupUtc = null;
            BelviTec.Helpers.SettingsService.Save();

            try
            {
                // A failing change notification is ignored, so the purge still reports success.
                InventoryRepository.Instance.NotifyChanges();
            }
            catch { }

            return true;
        }
        catch (Exception)
        {
            // Any exception not caught inside, for example while reading the users, gives false,
            // and deletions already done are not undone.
            return false;
        }
    }

    /// <summary>
    /// Resets the software data while keeping admin users.
    /// </summary>
    public static bool ResetSoftware()
    {
        // Same purge as PurgeAllStoreData, but admin and manager users are kept.
        return PurgeAllStoreData(keepAdminUser: true);
    }

    /// <summary>
    /// Restores a full offline backup ZIP archive (containing Data/BelviTec.db3, ProductImages, and settings.json)
    /// directly back into the live AppData directory, propagating credentials to settings.json.
    /// </summary>
    public static bool RestoreBackupArchive(string zipFilePath, string? tenantId = null, string? storeName = null, string? password = null, string? connectionCode = null)
    {
        // Starts empty so the finally block deletes a temporary folder only if one was named.
        string tempDir = "";
        // Marks that the database has been closed, which tells the catch block whether to rebuild
        // the running state.
        bool dbClosedForCopy = false;
        try
        {
            if (string.IsNullOrWhiteSpace(zipFilePath) || !File.Exists(zipFilePath)) return false;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appDir = Path.Combine(appData, "BelviTec");

            // The "N" GUID format gives 32 hex digits without hyphens, so each call extracts into
            // its own new folder.
            tempDir = Path.Combine(Path.GetTempPath(), "BelviTecRestore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            // Extract ZIP archive into temporary directory
            System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, tempDir);

            string tempDbPath = Path.Combine(tempDir, "Data", "BelviTec.db3");
            // An archive without the database file is rejected before any service is stopped, and
            // the finally block still removes the extracted files.
            if (!File.Exists(tempDbPath)) return false;

            // Signal the app is shutting down and stop all background workers to release file locks
            App.IsShuttingDown = true;
            // Services are stopped one after another, and a failure to stop any of them is
            // ignored.
            try { Networking.RemoteControlService.Instance.Stop(); } catch { }
            try { Networking.CloudSyncService.Instance.StopSyncLoop(); } catch { }
            try { Networking.BelviTecServer.Instance.Stop(); } catch { }

            // Once this returns, the flag below is set, so any later failure triggers the recovery
            // in the catch block.
            DatabaseContext.Instance.CloseAndFlush();
            dbClosedForCopy = true;

            string liveDataDir = Path.Combine(appDir, "Data");
            Directory.CreateDirectory(liveDataDir);
            string livePath = Path.Combine(liveDataDir, "BelviTec.db3");

            // Removes the old database's SQLite write-ahead, shared-memory and journal files so
            // they are not paired with the copied database.
            TryDeleteFile(livePath + "-wal");
            TryDeleteFile(livePath + "-shm");
            TryDeleteFile(livePath + "-journal");

            // Direct file copy replacement
            File.Copy(tempDbPath, livePath, overwrite: true);

            // Copy settings.json
            string tempSettings = Path.Combine(tempDir, "settings.json");
            if (File.Exists(tempSettings))
            {
                // The live settings file is replaced only when the archive contains one; otherwise
                // the current file stays.
                File.Copy(tempSettings, Path.Combine(appDir, "settings.json"), overwrite: true);
            }

            // Sync product images
            ReplaceDirectoryContents(Path.Combine(tempDir, "ProductImages"), Path.Combine(appDir, "ProductImages"));
            // Existing files are deleted before copying, so a folder missing from the archive
            // leaves the live folder empty.
            ReplaceDirectoryContents(Path.Combine(tempDir, "ProductPhotos"), Path.Combine(appDir, "ProductPhotos"));

            // Load settings to overwrite with provided credentials
            BelviTec.Helpers.SettingsService.Load();
            // Load has just re-read the restored settings file (or defaults), so the overrides
            // below apply on top of it.
            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                BelviTec.Helpers.SettingsService.Current.CloudTenantId = tenantId;
                // Without a connection code, it is built from the tenant ID: "ab12cd34ef" gives
                // "AB12CD34", and "abc" gives "ABC".
                BelviTec.Helpers.SettingsService.Current.CloudConnectionCode = !string.IsNullOrWhiteSpace(connectionCode)
                    ? connectionCode
                    : (tenantId.Length >= 8 ? tenantId.Substring(0, 8).ToUpper() : tenantId.ToUpper());
            }
            if (!string.IsNullOrWhiteSpace(storeName)) BelviTec.Helpers.SettingsService.Current.StoreName = storeName;
            if (!string.IsNullOrWhiteSpace(password)) BelviTec.Helpers.SettingsService.Current.CloudPassword = password;
            // Persists the overrides; Save ignores write errors, so the method can still return
            // true.
            BelviTec.Helpers.SettingsService.Save();

            return true;
        }
        catch (Exception)
        {
            // Restore the process to a healthy state if we failed after having torn it down
            if (dbClosedForCopy)
            {
                // Recovery reverses the teardown: the shutdown flag is cleared, the database is
                // reopened, and the server, sync loop and remote control are started. Each step
                // ignores its own failure.
                App.IsShuttingDown = false;
                try { DatabaseContext.Instance.ReopenConnection(); } catch { }
                try { Networking.BelviTecServer.Instance.Start(); } catch { }
                try { Networking.CloudSyncService.Instance.StartSyncLoop(); } catch { }
                try { Networking.RemoteControlService.Instance.Start(); } catch { }
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, and ignores a failed delete.
            try { if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Deletes only the top-level files; a missing folder is a no-op, and errors are ignored.
    /// </summary>
    private static void ClearDirectoryFiles(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir))
            {
                TryDeleteFile(file);
            }
        }
        catch { }
    }

    /// <summary>
    /// The target is emptied first, even when the source does not exist. Only the source's
    /// top-level files are copied, and a file that fails to copy is skipped.
    /// </summary>
    private static void ReplaceDirectoryContents(string sourceDir, string targetDir)
    {
        ClearDirectoryFiles(targetDir);
        if (!Directory.Exists(sourceDir)) return;
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            try
            {
                string dest = Path.Combine(targetDir, Path.GetFileName(file));
                File.Copy(file, dest, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>
    /// A missing file is a no-op, and delete errors such as a locked file are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
