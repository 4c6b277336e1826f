/*
 * Expects a fresh, unlicensed install to report Unactivated, block writes and labels, and cap
 * agents at 3 and report ranges at 7 days.
 */
using BelviTec.Licensing;
using Xunit;

namespace BelviTec.Tests;

public class LicensingTests
{
    [Fact]
    public void FreshInstallIsUnactivatedWithDemoLimits()
    {
        var licensing = LicensingService.Instance;

        Assert.Equal(LicenseStatus.Unactivated, licensing.Status);
        Assert.False(licensing.IsWriteAllowed);
        Assert.Equal(3, licensing.MaxAgentsLimit);
        Assert.False(licensing.CanAccessLabels);
        Assert.Equal(7, licensing.MaxReportRangeDays);
    }
}
