/*
 * Checks LicenseInfo.FromAuthRoot, which reads the "lisans" block of a sign-in reply into typed
 * fields. It covers lenient number parsing, -1 for numbers that are unreadable or absent,
 * filtering of the product list and conversion of the end date to local time.
 */
using System.Text.Json;
using Xunit;

namespace alvatix.Tests;

public class LicenseInfoTests
{
    [Fact]
    public void FromAuthRoot_ReadsTheServersLicenceBlock()
    {
        // "30" parses as a number, while "x" and the absent current-user count both become -1.
        // Products keep only non-empty strings, so 3 and "" are dropped. The UTC end date is
        // converted to local time.
        using var doc = JsonDocument.Parse("""
            {"lisans":{"paket_adi":"Pro","kalan_gun":"30","toplam_kullanici":5,"kisitli_kullanici":"x",
                       "bitis_tarihi":"2030-01-31T21:00:00Z","paket_urunleri":["siparis",3,"","crm"]}}
            """);
        var info = LicenseInfo.FromAuthRoot(doc.RootElement)!;
        Assert.Equal("Pro", info.PackageName);
        Assert.Equal(30, info.RemainingDays);
        Assert.Equal(5, info.TotalUsers);
        Assert.Equal(-1, info.RestrictedUsers);
        Assert.Equal(-1, info.CurrentUsers);
        Assert.Equal(new[] { "siparis", "crm" }, info.Products);
        Assert.Equal(new DateTime(2030, 1, 31, 21, 0, 0, DateTimeKind.Utc).ToLocalTime(), info.EndDate);
    }

    /// <summary>
    /// A missing "lisans", or one that is not an object, gives null rather than an empty
    /// LicenseInfo.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("""{"lisans":"yok"}""")]
    public void FromAuthRoot_WithoutALicenceObject_IsNull(string json)
    {
        using var doc = JsonDocument.Parse(json);
        Assert.Null(LicenseInfo.FromAuthRoot(doc.RootElement));
    }
}
