using System.Text.Json;
using System.Text.RegularExpressions;
using BelviTec.Helpers;
using Xunit;

namespace BelviTec.Tests;

public class SettingsTests
{
    private static string SettingsFile => Path.Combine(TestEnvironment.AppDataDir, "settings.json");

    private static string? StoredApiKey() =>
        JsonDocument.Parse(File.ReadAllText(SettingsFile)).RootElement.GetProperty("MobileApiKey").GetString();

    /// <summary>Runs the body, then puts the settings file and the loaded settings back as they were.</summary>
    private static void WithSettingsRestored(Action body)
    {
        _ = SettingsService.Current;
        if (!File.Exists(SettingsFile)) SettingsService.Save();
        string original = File.ReadAllText(SettingsFile);
        try { body(); }
        finally
        {
            File.WriteAllText(SettingsFile, original);
            SettingsService.Load();
        }
    }

    [Fact]
    public void LoadReplacesDefaultOrMissingPhoneApiKeyAndSavesIt()
    {
        WithSettingsRestored(() =>
        {
            var keyFormat = new Regex("^[A-Z]+-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$");

            foreach (string json in new[]
            {
                "{\"StoreName\":\"Boutique A\",\"MobileApiKey\":\"123456\"}",
                "{\"StoreName\":\"Boutique A\"}",
                "{\"StoreName\":\"Boutique A\",\"MobileApiKey\":\"  \"}"
            })
            {
                File.WriteAllText(SettingsFile, json);
                SettingsService.Load();

                string key = SettingsService.Current.MobileApiKey;
                Assert.Matches(keyFormat, key);
                Assert.Equal(key, StoredApiKey());
                Assert.Equal("Boutique A", SettingsService.Current.StoreName);
            }

            // The key is random, not the same on every install.
            string first = SettingsService.Current.MobileApiKey;
            File.WriteAllText(SettingsFile, "{\"MobileApiKey\":\"123456\"}");
            SettingsService.Load();
            Assert.NotEqual(first, SettingsService.Current.MobileApiKey);

            // A key the user chose is kept.
            File.WriteAllText(SettingsFile, "{\"MobileApiKey\":\"MA-CLE-PERSO\"}");
            SettingsService.Load();
            Assert.Equal("MA-CLE-PERSO", SettingsService.Current.MobileApiKey);
            Assert.Equal("MA-CLE-PERSO", StoredApiKey());

            // A file that cannot be read is left as it is, not replaced by the defaults, even
            // when a new key is made (here no key is loaded yet, as on a first start).
            SettingsService.Current.MobileApiKey = "";
            File.WriteAllText(SettingsFile, "{\"StoreName\":");
            SettingsService.Load();
            Assert.Equal("{\"StoreName\":", File.ReadAllText(SettingsFile));
        });
    }

    [Fact]
    public void ChangedSettingSurvivesSaveAndLoad()
    {
        WithSettingsRestored(() =>
        {
            var before = SettingsService.Current;
            before.StoreName = "Épicerie du Marché";
            before.ProductUnits = new List<string> { "Sac", "Bidon" };
            SettingsService.Save();

            SettingsService.Load();

            var after = SettingsService.Current;
            Assert.NotSame(before, after);
            Assert.Equal("Épicerie du Marché", after.StoreName);
            Assert.Equal(new[] { "Sac", "Bidon" }, after.ProductUnits);
            Assert.Equal(before.MobileApiKey, after.MobileApiKey);
        });
    }
}
