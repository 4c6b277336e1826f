/*
 * Plain data classes for licensing: the license payload, a container pairing its JSON text with a
 * signature, the locally saved state, and the request sent when asking for activation.
 */
namespace BelviTec.Licensing;

public class LicenseData
{
    /// <summary>
    /// Each new instance gets a fresh GUID unless deserialization overwrites it.
    /// </summary>
    public string LicenseId { get; set; } = Guid.NewGuid().ToString();

    public string Hwid { get; set; } = string.Empty;

    public string Edition { get; set; } = "COMPLÈTE";

    public int DurationDays { get; set; } = 365;

    public int GraceDays { get; set; } = 7;

    public DateTime? ActivationDate { get; set; }

    public Dictionary<string, string> HardwareComponents { get; set; } = new();
}

public class LicenseContainer
{
    public string LicenseDataJson { get; set; } = string.Empty;

    /// <summary>
    /// Compared as a string against the active license's signature to decide whether an incoming
    /// license is new.
    /// </summary>
    public string Signature { get; set; } = string.Empty;
}

public class LicenseState
{
    public DateTime? ActivationDate { get; set; }

    public DateTime LastKnownUtcTime { get; set; }

    /// <summary>
    /// Signatures of licenses already seen on this machine.
    /// </summary>
    public List<string> UsedSignatures { get; set; } = new();

    public bool IsFraudDetected { get; set; }

    public LicenseContainer? ActiveLicense { get; set; }
}

public class ActivationRequest
{
    public string DisplayHwid { get; set; } = string.Empty;

    public string RequestedTier { get; set; } = string.Empty;

    public string RequestedEdition { get; set; } = "COMPLÈTE";

    public DateTime RequestDate { get; set; }

    public Dictionary<string, string> HardwareComponents { get; set; } = new();
}
