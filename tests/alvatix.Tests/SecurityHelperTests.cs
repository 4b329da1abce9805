/*
 * Checks SecurityHelper's password verification, which accepts three stored forms: PBKDF2 strings,
 * MD5 hex digests and plain text. It also checks that malformed PBKDF2 strings or null never
 * verify.
 */
using Xunit;

namespace alvatix.Tests;

public class SecurityHelperTests
{
    [Fact]
    public void Pbkdf2Hash_VerifiesOnlyTheRightPassword()
    {
        // The new hash starts with "PBKDF2$", and verification is case-sensitive, so "gizli-123"
        // fails.
        var stored = SecurityHelper.HashUserPassword("Gizli-123");
        Assert.StartsWith("PBKDF2$", stored);
        Assert.True(SecurityHelper.VerifyUserPassword("Gizli-123", stored));
        Assert.False(SecurityHelper.VerifyUserPassword("gizli-123", stored));
    }

    [Fact]
    public void Md5AndPlainStoredPasswords_AreChecked()
    {
        // The MD5 hex is still recognised in upper case. A stored value that is neither PBKDF2 nor
        // MD5 is compared as plain text.
        var md5 = SecurityHelper.Md5Hex("parola");
        Assert.True(SecurityHelper.IsMd5Hash(md5.ToUpperInvariant()));
        Assert.True(SecurityHelper.VerifyUserPassword("parola", md5));
        Assert.False(SecurityHelper.VerifyUserPassword("parola2", md5));
        Assert.True(SecurityHelper.VerifyUserPassword("düz", "düz"));
        Assert.False(SecurityHelper.VerifyUserPassword("düz", "düz2"));
    }

    /// <summary>
    /// Null, too few $-separated fields, zero iterations and invalid base64 all return false
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("PBKDF2$1000$abc")]
    [InlineData("PBKDF2$0$AAAA$AAAA")]
    [InlineData("PBKDF2$1000$not*base64$AAAA")]
    public void MalformedStoredPasswords_NeverVerify(string? stored)
        => Assert.False(SecurityHelper.VerifyUserPassword("x", stored));
}
