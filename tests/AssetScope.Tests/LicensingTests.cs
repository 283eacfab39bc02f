/*
 * Checks that license keys are rejected with a specific message at each stage of validation, and
 * that ProManager refuses blank and unsigned keys while staying on the Free tier.
 */
using System.Text;
using AssetScopeDashboard;
using Xunit;

namespace AssetScope.Tests;

public sealed class LicensingTests
{
    /// <summary>
    /// A key that passes format and base64 parsing but whose signature does not verify.
    /// </summary>
    private static readonly string UnsignedKey =
        Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Product\":\"AssetScope\",\"Tier\":\"Pro\",\"IssuedUtc\":0}"))
        + "." + Convert.ToBase64String(new byte[256]);

    [Theory]
    [InlineData("", "Empty license key.")]
    [InlineData("no-dot", "Invalid license format.")]
    [InlineData("a.b.c", "Invalid license format.")]
    [InlineData("!!!.???", "Invalid base64 encoding.")]
    [InlineData(null, "Signature verification failed.")]
    public void TryValidate_RefusesBadKeys(string? key, string expected)
    {
        // A null row stands for UnsignedKey, since an attribute argument cannot hold the computed
        // key.
        Assert.False(Licensing.TryValidate(key ?? UnsignedKey, out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void TryActivateFromKey_RefusesBlankAndUnsignedKeys_AndStaysFree()
    {
        Assert.False(ProManager.TryActivateFromKey("   ", out var blank));
        Assert.Equal("Paste your license key first.", blank);

        Assert.False(ProManager.TryActivateFromKey(UnsignedKey, out var refused));
        Assert.Equal("Signature verification failed.", refused);
        Assert.False(ProManager.IsPro);
        Assert.Equal("Free", ProManager.ProStatus);
    }
}
