/*
 * Tests the backup code of BelviTec.Sync.CloudSyncService against the shared test database and
 * settings. One test writes a row and a cloud password, builds an archive and opens it as a zip.
 * It checks that the database copy is a readable SQLite file holding the row, and that
 * settings.json carries an empty password while the file on disk keeps it. The other checks where
 * automatic archives go, that ten automatic archives are kept, and that a folder path naming a
 * file gives false.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Sync;
using SQLite;
using Xunit;

namespace BelviTec.Tests;

public class BackupTests
{
    private static string NewDir(string name)
    {
        string dir = Path.Combine(TestEnvironment.Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void BackupArchiveHoldsALiveDatabaseCopyAndSettingsWithoutTheCloudPassword()
    {
        var settings = SettingsService.Current;
        // Captured before the try so the finally block can restore them, because
        // SettingsService.Current is one object shared with the other tests.
        var (oldName, oldPassword) = (settings.StoreName, settings.CloudPassword);
        var db = DatabaseContext.Instance.Db;
        var flow = new InventoryFlowEntry
        {
            Id = "backup-" + Guid.NewGuid().ToString("N"), ArticleUgs = "BK-1", Type = "Réception",
            Delta = 7, QuantityAfter = 7, CreatedAtUtc = DateTime.UtcNow,
        };
        // The row goes into the live database before the archive is made, so finding it in the
        // extracted copy shows the archive holds current data.
        db.Insert(flow);
        string dir = NewDir("backup");
        string zipPath = Path.Combine(dir, "out", "manual.dukabak");
        try
        {
            (settings.StoreName, settings.CloudPassword) = ("Boutique Sauvegarde", "s3cret-cloud");
            // Saving writes the password to the settings file on disk, which the test later reads
            // to show that only the archived copy is blanked.
            SettingsService.Save();

            CloudSyncService.CreateBackupArchive(zipPath);

            using var archive = ZipFile.OpenRead(zipPath);
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("Data/BelviTec.db3", names);
            Assert.Contains("settings.json", names);

            using (var reader = new StreamReader(archive.GetEntry("settings.json")!.Open()))
            {
                var archived = JsonSerializer.Deserialize<AppSettings>(reader.ReadToEnd())!;
                Assert.Equal("Boutique Sauvegarde", archived.StoreName);
                Assert.Equal("", archived.CloudPassword);
            }
            // Only the copy is sanitised; the live settings file keeps the password.
            Assert.Contains("s3cret-cloud", File.ReadAllText(Path.Combine(TestEnvironment.AppDataDir, "settings.json")));

            string dbCopy = Path.Combine(dir, "restored.db3");
            archive.GetEntry("Data/BelviTec.db3")!.ExtractToFile(dbCopy);
            // Every SQLite 3 database file starts with the 16-byte header "SQLite format 3" plus a
            // zero byte, so this shows the entry is a whole database file.
            Assert.Equal("SQLite format 3\0", Encoding.ASCII.GetString(File.ReadAllBytes(dbCopy), 0, 16));
            using var copy = new SQLiteConnection(dbCopy, SQLiteOpenFlags.ReadOnly);
            var restored = copy.Find<InventoryFlowEntry>(flow.Id);
            Assert.NotNull(restored);
            Assert.Equal(("BK-1", 7), (restored.ArticleUgs, restored.Delta));
        }
        finally
        {
            (settings.StoreName, settings.CloudPassword) = (oldName, oldPassword);
            SettingsService.Save();
            db.Delete<InventoryFlowEntry>(flow.Id);
        }
    }

    [Fact]
    public void LocalAutoBackupWritesToBackupPathOrDefaultFolderKeepsTenNewestAndReportsFailure()
    {
        var settings = SettingsService.Current;
        string oldPath = settings.BackupPath;
        try
        {
            // No BackupPath: the archive goes to <data dir>/AutoBackups.
            settings.BackupPath = "";
            string defaultDir = Path.Combine(TestEnvironment.AppDataDir, "AutoBackups");
            // Clearing the folder first means Assert.Single counts only the archive this call
            // writes.
            if (Directory.Exists(defaultDir)) Directory.Delete(defaultDir, true);
            Assert.True(CloudSyncService.CreateLocalAutoBackup());
            string auto = Assert.Single(Directory.GetFiles(defaultDir, "auto_belvitec_*.dukabak"));
            using (var archive = ZipFile.OpenRead(auto))
                Assert.NotNull(archive.GetEntry("Data/BelviTec.db3"));

            // Configured BackupPath holding 11 older automatic archives and one manual file.
            string backupDir = NewDir("autobackups");
            var old = new List<string>();
            for (int i = 0; i < 11; i++)
            {
                // The names do not sort in creation order. i = 0 gives 20200100_000000, i = 1
                // gives 20200101_000000, and i = 10 gives 20200100_000001, which sorts between
                // them. Since old[0] and old[1] must go while old[10] stays, the pruning has to
                // follow creation time, not file name.
                string f = Path.Combine(backupDir, $"auto_belvitec_2020010{i % 10}_00000{i / 10}.dukabak");
                File.WriteAllText(f, "old");
                old.Add(f);
                Thread.Sleep(15); // distinct creation times, oldest first
            }
            string manual = Path.Combine(backupDir, "manual.dukabak");
            // This name does not match auto_belvitec_*, so the pruning must leave it alone.
            File.WriteAllText(manual, "keep");
            settings.BackupPath = backupDir;

            Assert.True(CloudSyncService.CreateLocalAutoBackup());

            var kept = Directory.GetFiles(backupDir, "auto_belvitec_*.dukabak");
            // Eleven old archives plus the new one make twelve, and keeping ten removes exactly
            // the two created first.
            Assert.Equal(10, kept.Length);
            Assert.False(File.Exists(old[0]));
            Assert.False(File.Exists(old[1]));
            Assert.All(old.Skip(2), f => Assert.True(File.Exists(f), f));
            Assert.True(File.Exists(manual));
            string fresh = Assert.Single(kept.Except(old));
            using (var archive = ZipFile.OpenRead(fresh))
                Assert.NotNull(archive.GetEntry("settings.json"));

            // A BackupPath that is a file cannot hold the archive: false, nothing thrown.
            settings.BackupPath = manual;
            Assert.False(CloudSyncService.CreateLocalAutoBackup());
            Assert.Equal("keep", File.ReadAllText(manual));
        }
        finally
        {
            settings.BackupPath = oldPath;
        }
    }
}
