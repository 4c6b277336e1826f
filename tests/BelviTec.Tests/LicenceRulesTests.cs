/*
 * Checks the licensing service's refusal rules against its state file in the test app-data folder.
 * Malformed or wrongly signed activation codes must leave the status, the in-memory state and the
 * file bytes unchanged. A clock set back must set FraudDetected, and that status must survive a
 * reload. Raw file bytes are captured first and then compared or restored. Extra service instances
 * are built through the non-public constructor so each one reads the file anew.
 */
using System.Text;
using System.Text.Json;
using BelviTec.Licensing;
using Xunit;

namespace BelviTec.Tests;

public class LicenceRulesTests
{
    private static string StateFile => Path.Combine(TestEnvironment.AppDataDir, "license.state");

    /// <summary>
    /// Returns null when no state file exists yet, so a missing file still compares equal before
    /// and after.
    /// </summary>
    private static byte[]? ReadStateFile() => File.Exists(StateFile) ? File.ReadAllBytes(StateFile) : null;

    [Fact]
    public void ActivateLicenseRefusesGarbageAndForgedSignatureWithoutChangingState()
    {
        var licensing = LicensingService.Instance;
        byte[]? stateBefore = ReadStateFile();

        // A well-formed licence for this machine, signed with a key that is not the product's.
        string dataJson = JsonSerializer.Serialize(new LicenseData { Hwid = licensing.Hwid, DurationDays = 365 });
        // The data is signed with a fresh private key, so the container parses but the signature
        // check must fail.
        var (_, otherPrivateKey) = CryptoHelper.GenerateRsaKeyPair();
        string forgedJson = JsonSerializer.Serialize(new LicenseContainer
        {
            LicenseDataJson = dataJson,
            Signature = CryptoHelper.SignData(dataJson, otherPrivateKey)
        });
        string forgedCode = Convert.ToBase64String(Encoding.UTF8.GetBytes(forgedJson));

        // Empty text, plain text, an empty object and a container without a signature must all
        // fail as format errors.
        foreach (string garbage in new[] { "", "n'importe quoi", "{}", "{\"LicenseDataJson\":\"x\"}" })
        {
            Assert.False(licensing.ActivateLicense(garbage, out string error));
            Assert.Contains("format", error);
        }

        // The same signed container is tried both as Base64 and as raw JSON; the parser accepts
        // both.
        foreach (string forged in new[] { forgedCode, forgedJson })
        {
            Assert.NotNull(LicensingService.TryParseLicenseContainer(forged));
            Assert.False(licensing.ActivateLicense(forged, out string error));
            Assert.Contains("signature", error);
        }

        Assert.Equal(LicenseStatus.Unactivated, licensing.Status);
        Assert.False(licensing.IsWriteAllowed);
        Assert.Null(licensing.State.ActiveLicense);
        Assert.Empty(licensing.State.UsedSignatures);
        // Identical file bytes show that no refused attempt wrote to the state file.
        Assert.Equal(stateBefore, ReadStateFile());
    }

    [Fact]
    public void ClockSetBackMoreThanAnHourIsFraudAndStaysFraudAfterReload()
    {
        // The shared instance keeps its state in memory; load it before the state file changes.
        Assert.Equal(LicenseStatus.Unactivated, LicensingService.Instance.Status);
        // The captured bytes let the finally block delete or restore the file whatever the test
        // wrote.
        byte[]? stateBefore = ReadStateFile();
        try
        {
            // A second service on the same state file, as at the next start of the program.
            var service = NewServiceReadingStateFile();
            Assert.Equal(LicenseStatus.Unactivated, service.Status);

            // Last seen 30 minutes ahead of the clock: within the tolerance, and the mark never moves back.
            DateTime lastSeen = DateTime.UtcNow.AddMinutes(30);
            service.State.LastKnownUtcTime = lastSeen;
            // Thirty minutes ahead is within tolerance, so the status stays the same and the
            // stored mark is not pulled back to now.
            service.UpdateTimeCheck();
            Assert.Equal(LicenseStatus.Unactivated, service.Status);
            Assert.Equal(lastSeen, service.State.LastKnownUtcTime);

            // Last seen 2 hours ahead: the clock was set back.
            service.State.LastKnownUtcTime = DateTime.UtcNow.AddHours(2);
            // Two hours ahead is beyond tolerance, which sets FraudDetected and blocks writes.
            service.UpdateTimeCheck();
            Assert.Equal(LicenseStatus.FraudDetected, service.Status);
            Assert.False(service.IsWriteAllowed);

            // A fresh instance reads the persisted verdict, and a later time check does not clear
            // it.
            var reloaded = NewServiceReadingStateFile();
            Assert.Equal(LicenseStatus.FraudDetected, reloaded.Status);
            reloaded.UpdateTimeCheck();
            Assert.Equal(LicenseStatus.FraudDetected, reloaded.Status);
            Assert.Equal(3, reloaded.MaxAgentsLimit);
        }
        finally
        {
            if (stateBefore == null) File.Delete(StateFile);
            else File.WriteAllBytes(StateFile, stateBefore);
        }

        Assert.Equal(LicenseStatus.Unactivated, NewServiceReadingStateFile().Status);
    }

    /// <summary>
    /// The non-public constructor gives an instance with its own state loaded from the file, not
    /// the singleton's memory.
    /// </summary>
    private static LicensingService NewServiceReadingStateFile() =>
        (LicensingService)Activator.CreateInstance(typeof(LicensingService), nonPublic: true)!;
}
