using BelviTec.Helpers;
using BelviTec.Models;
using System.IO;
using System.Text.Json;

namespace BelviTec.Helpers;

/// <summary>
/// Loads settings lazily from a JSON file in the user's roaming application data and holds one
/// shared in-memory instance.
/// </summary>
public class SettingsService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BelviTec", "settings.json");

    private static AppSettings? _current;
    public static AppSettings Current
    {
        get
        {
            if (_current == null) Load();
            // Load always leaves _current non-null, so this assertion holds.
            return _current!;
        }
    }
    public static void Load()
    {
        bool loadFailed = false;
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                // Read or parse errors are ignored and fall through to default settings, so a
                // corrupt file gets overwritten on the next Save.
                _current = JsonSerializer.Deserialize<AppSettings>(json);
            }
        }
        catch { loadFailed = true; }

        if (_current == null)
        {
            _current = new AppSettings();
        }

        // Generate a random API key if the default static password is detected or empty
        if (string.IsNullOrWhiteSpace(_current.MobileApiKey) || _current.MobileApiKey == "123456")
        {
            _current.MobileApiKey = GenerateRandomApiKey();
            if (!loadFailed) Save(); // Persist the generated key immediately unless the existing file could not be read
        }
    }
    /// <summary>
    /// Generates a random API key that is impossible to guess on the network.
    /// Formatted as EVREZA-XXXX-XXXX-XXXX (12 random hex characters).
    /// </summary>
    public static string GenerateRandomApiKey()
    {
        Span<byte> bytes = stackalloc byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        string hex = Convert.ToHexString(bytes);
        // Eight random bytes give 16 hex characters, and only the first 12 are used, e.g.
        // EVREZA-3FA9-0C1E-77B2.
        return $"EVREZA-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}";
    }
    /// <summary>
    /// Chemin pour sauvegarder les rapports exportés.
    /// Par exemple "Mes Documents\BelviTec\Exports\"
    /// </summary>
    public static string GetExportDirectory()
    {
        var settings = Current;
        // A configured backup path is used only if it already exists; it is never created here.
        if (!string.IsNullOrWhiteSpace(settings.BackupPath) && Directory.Exists(settings.BackupPath))
        {
            return settings.BackupPath;
        }

        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BelviTec", "Exports");
        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }
    /// <summary>
    /// Write failures are ignored, so the caller has no way to tell whether the settings were
    /// saved.
    /// </summary>
    public static void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(_current, options);
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception) { }
    }
}
