using BelviTec.Helpers;
using BelviTec.Networking;
using Xunit;

namespace BelviTec.Tests;

/// <summary>
/// Which published version counts as newer and which download address the updater may fetch.
/// Pure rules: no network call is made.
/// </summary>
public class UpdateRulesTests
{
    [Fact]
    public void OnlyAStrictlyHigherVersionCountsAsNewer()
    {
        // Newer, older, equal.
        Assert.True(RemoteControlService.IsVersionGreater("13.1.0", "13.0.9"));
        Assert.True(RemoteControlService.IsVersionGreater("13.0.10", "13.0.9")); // numeric, not text order
        Assert.False(RemoteControlService.IsVersionGreater("13.0.0", "13.0.1"));
        Assert.False(RemoteControlService.IsVersionGreater("13.0.0", "13.0.0"));

        // Tags as published: leading v, prerelease suffix and build metadata are ignored.
        Assert.True(RemoteControlService.IsVersionGreater("v14.0.0", "13.9.9"));
        Assert.True(RemoteControlService.IsVersionGreater(" 13.2.0-beta.1 ", "13.1.0"));
        Assert.False(RemoteControlService.IsVersionGreater("13.1.0+sha.abc", "13.1.0"));

        // Differing part counts: missing parts are zeros, in both directions.
        Assert.True(RemoteControlService.IsVersionGreater("14", "13.9.9"));
        Assert.True(RemoteControlService.IsVersionGreater("13.1", "13.0.5"));
        Assert.False(RemoteControlService.IsVersionGreater("13.1", "13.1.0"));
        Assert.False(RemoteControlService.IsVersionGreater("13.1.0", "13.1"));
        Assert.False(RemoteControlService.IsVersionGreater("13", "13.0.0"));
        Assert.True(RemoteControlService.IsVersionGreater("13.0.0.1", "13.0.0"));

        // Garbage on either side never counts as newer.
        foreach (var bad in new[] { null, "", "   ", "abc", "1.x.0", "v", "-1", "1.2.3.4.5", "99999999999" })
        {
            Assert.False(RemoteControlService.IsVersionGreater(bad!, "13.0.0"), $"candidate '{bad}'");
            Assert.False(RemoteControlService.IsVersionGreater("99.0.0", bad!), $"current '{bad}'");
        }
    }

    [Fact]
    public void OnlyHttpsOnTheVendorOrTheConfiguredLicenceServerIsTrusted()
    {
        string? saved = SettingsService.Current.LicensingServerUrl;
        // The vendor's host is the one the default settings name.
        string vendor = new Uri(new BelviTec.Models.AppSettings().LicensingServerUrl).Host;
        try
        {
            SettingsService.Current.LicensingServerUrl = "https://licences.shop.test:8443/api";

            // The vendor's host and its subdomains over https, whatever the case.
            Assert.True(RemoteControlService.IsTrustedUpdateUrl($"https://{vendor}/updates/setup.exe"));
            Assert.True(RemoteControlService.IsTrustedUpdateUrl($"https://cdn.{vendor}/setup.exe"));
            Assert.True(RemoteControlService.IsTrustedUpdateUrl($"HTTPS://{vendor.ToUpperInvariant()}/setup.exe"));
            // The configured https licence server's host (any port or path).
            Assert.True(RemoteControlService.IsTrustedUpdateUrl("https://licences.shop.test/files/setup.exe"));

            // Plain http is refused even on a trusted host.
            Assert.False(RemoteControlService.IsTrustedUpdateUrl($"http://{vendor}/setup.exe"));
            Assert.False(RemoteControlService.IsTrustedUpdateUrl("http://licences.shop.test/setup.exe"));
            // Look-alike and other hosts.
            Assert.False(RemoteControlService.IsTrustedUpdateUrl($"https://evil{vendor}/setup.exe"));
            Assert.False(RemoteControlService.IsTrustedUpdateUrl($"https://{vendor}.evil.test/setup.exe"));
            Assert.False(RemoteControlService.IsTrustedUpdateUrl($"https://{vendor}@evil.test/setup.exe"));
            Assert.False(RemoteControlService.IsTrustedUpdateUrl($"https://evil.test/{vendor}/setup.exe"));
            Assert.False(RemoteControlService.IsTrustedUpdateUrl("https://shop.test/setup.exe"));
            // Nothing usable.
            foreach (var bad in new[] { null, "", "setup.exe", "not a url", $"ftp://{vendor}/setup.exe", "file:///tmp/setup.exe" })
                Assert.False(RemoteControlService.IsTrustedUpdateUrl(bad), $"url '{bad}'");

            // A licence server on plain http, or a garbage setting, adds no trusted host.
            SettingsService.Current.LicensingServerUrl = "http://licences.shop.test";
            Assert.False(RemoteControlService.IsTrustedUpdateUrl("https://licences.shop.test/setup.exe"));
            SettingsService.Current.LicensingServerUrl = "garbage";
            Assert.False(RemoteControlService.IsTrustedUpdateUrl("https://licences.shop.test/setup.exe"));
            Assert.True(RemoteControlService.IsTrustedUpdateUrl($"https://{vendor}/setup.exe"));
        }
        finally
        {
            SettingsService.Current.LicensingServerUrl = saved!;
        }
    }
}
