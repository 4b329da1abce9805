// Sozlesmeler: the canonical text and its hash, and the approvals file kept until sent.
using System.Text.Json;
using alvatix;
using Xunit;

namespace alvatix.Tests;

public class SozlesmelerTests
{
    /// <summary>
    /// The time and reading fields are fixed, so only the key and hash differ between approvals.
    /// </summary>
    private static SozlesmeOnayi Onay(string anahtar, string ozet) => new()
    {
        Sozlesme = anahtar, Baslik = anahtar, OzetSha256 = ozet,
        OnayZamaniUtc = "2025-03-01T12:00:00.0000000+00:00", OnayZamaniUnix = 1740830400, OkumaSaniye = 12.5,
    };

    [Fact]
    public void KanonikOzet_SameApprovalsInAnyOrder_GiveTheSameHash_AnotherApprovalChangesIt()
    {
        var a = Onay("eula", new string('a', 64));
        var b = Onay("kvkk", new string('b', 64));
        var ozet = Sozlesmeler.KanonikOzet("KEY", "PC", "ali", "1.0.0", new[] { a, b });

        // The hash is a 32-byte digest in lowercase hex.
        Assert.Matches("^[0-9a-f]{64}$", ozet);
        // Swapping the order of the approvals must not change the hash, while changing one
        // approval's hash must.
        Assert.Equal(ozet, Sozlesmeler.KanonikOzet("KEY", "PC", "ali", "1.0.0", new[] { b, a }));
        Assert.NotEqual(ozet, Sozlesmeler.KanonikOzet("KEY", "PC", "ali", "1.0.0",
            new[] { a, Onay("kvkk", new string('c', 64)) }));
    }

    // Kaydet, not KaydetVeGonderAsync/BekleyenleriGonderAsync: their MainWindow parameter needs WPF at run time,
    // which this test project cannot load.
    [Fact]
    public void Kaydet_KeepsTheApprovalsFileMarkedUnsent()
    {
        // KayitDosyasi is a real path shared with the application, so any existing file is backed
        // up first and put back in finally.
        var yol = Sozlesmeler.KayitDosyasi;
        var onceki = File.Exists(yol) ? File.ReadAllBytes(yol) : null;
        try
        {
            var onaylar = new[] { Onay("eula", new string('a', 64)) };
            Sozlesmeler.Kaydet("KEY", onaylar);

            using var kayit = JsonDocument.Parse(File.ReadAllText(yol));
            Assert.False(kayit.RootElement.GetProperty("Gonderildi").GetBoolean());
            Assert.Equal("KEY", kayit.RootElement.GetProperty("LisansKey").GetString());
            // Kaydet receives only the key and the approvals. The expected hash therefore uses
            // this machine's name and user with version "1.0.0", which Kaydet must supply itself.
            Assert.Equal(Sozlesmeler.KanonikOzet("KEY", Environment.MachineName, Environment.UserName, "1.0.0", onaylar),
                kayit.RootElement.GetProperty("KanonikOzet").GetString());
            Assert.Equal("eula", kayit.RootElement.GetProperty("Onaylar")[0].GetProperty("Sozlesme").GetString());
        }
        finally
        {
            // A file that did not exist before the test is deleted rather than left behind.
            if (onceki is null) File.Delete(yol); else File.WriteAllBytes(yol, onceki);
        }
    }
}
