/*
 * Exercises the audit CLI and the audit file naming rules. WriteAuditFile builds an encrypted
 * audit file with AuditFile and a freshly generated RSA public key. AuditCli then decrypts the
 * file and reports whether the chain of records is intact. Exit codes are checked throughout: 0
 * for success, 1 for refusal or a broken file, 2 for bad usage.
 */
using System.Security.Cryptography;
using System.Text;
using alvatix.Audit;
using Xunit;

namespace alvatix.Tests;

public class AuditTests
{
    private static string TempDir()
    {
        // A GUID makes each call's directory unique, so tests never share key or output files. The
        // directories are not deleted afterwards.
        var d = Path.Combine(Path.GetTempPath(), "alvatix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Writes an audit file the way AuditWriter lays it out, with the file key wrapped for the vendor key.</summary>
    private static string WriteAuditFile(string dir, string publicPem, params string[] actions)
    {
        // A random 32-byte AES-GCM file key is wrapped with RSA-OAEP-SHA256 under the given public
        // key and stored in the header as UreticiSarim. Only the matching private key can recover
        // it.
        var key = RandomNumberGenerator.GetBytes(32);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicPem);
        var header = new AuditFileHeader
        {
            UreticiSarim = Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
            Olusturma = DateTime.UtcNow.ToString("o"),
        };
        var path = Path.Combine(dir, "denetim-20250101.ibd");
        using var fs = File.Create(path);
        // WriteHeader returns the starting chain value. Each AppendRecord takes the previous value
        // and returns the next, so records must be appended in order with Seq counting up from 1.
        var chain = AuditFile.WriteHeader(fs, header);
        using var gcm = new AesGcm(key, AuditFile.TagSize);
        long seq = 0;
        foreach (var a in actions)
        {
            seq++;
            var rec = new AuditRecord { Seq = seq, TimeUtc = DateTime.UtcNow, Kind = AuditKind.User, Actor = "ali", Action = a };
            chain = AuditFile.AppendRecord(fs, gcm, seq, chain, AuditFile.Serialize(rec));
        }
        return path;
    }

    [Fact]
    public void KeyPairThenDecrypt_ReadsRecordsAndCatchesAChangedByte()
    {
        var dir = TempDir();
        Assert.Equal(0, AuditCli.Run(new[] { AuditCli.GenerateKeyArg, dir }));
        // The second run refuses with 1 and does not overwrite the key pair made by the first run.
        Assert.Equal(1, AuditCli.Run(new[] { AuditCli.GenerateKeyArg, dir }));   // keeps the existing private key
        var priv = Path.Combine(dir, "denetim-ozel.pem");
        var file = WriteAuditFile(dir, File.ReadAllText(Path.Combine(dir, "denetim-acik.pem")), "giriş yaptı", "fatura kesti");
        var output = Path.Combine(dir, "cikti.txt");

        Assert.Equal(0, AuditCli.Run(new[] { AuditCli.DecryptArg, priv, file, output }));
        var text = File.ReadAllText(output, Encoding.UTF8);
        Assert.Contains("Bütünlük: TAM", text);
        Assert.Contains("fatura kesti", text);

        var bytes = File.ReadAllBytes(file);
        // Flipping the low bit 20 bytes from the end lands in the last record, so AES-GCM
        // authentication of that record fails.
        bytes[^20] ^= 0x01;   // inside the last record's ciphertext or tag
        File.WriteAllBytes(file, bytes);
        // The run exits 1 and marks integrity BOZUK, yet the earlier "giriş yaptı" record is still
        // written out.
        Assert.Equal(1, AuditCli.Run(new[] { AuditCli.DecryptArg, priv, file, output }));
        text = File.ReadAllText(output, Encoding.UTF8);
        Assert.Contains("Bütünlük: BOZUK", text);
        Assert.Contains("giriş yaptı", text);
    }

    [Fact]
    public void AllFiles_SameDay_MainFileFirstThenExtrasByNumber()
    {
        // The expected order is the main file, then -2, then -10, which is numeric order. Plain
        // ordinal sorting would put -10 before -2 and the main file last, because '-' sorts before
        // '.'.
        var names = new[] { "denetim-20000101.ibd", "denetim-20000101-2.ibd", "denetim-20000101-10.ibd" };
        Directory.CreateDirectory(AuditPaths.Dir);
        // Empty files go into the real AuditPaths.Dir with a year-2000 date, so the Day filter
        // isolates them. They are deleted in finally.
        foreach (var n in names) File.WriteAllBytes(Path.Combine(AuditPaths.Dir, n), []);
        try
        {
            Assert.Equal(names, AuditPaths.AllFiles().Where(f => f.Day == new DateOnly(2000, 1, 1)).Select(f => Path.GetFileName(f.Path)));
        }
        finally { foreach (var n in names) File.Delete(Path.Combine(AuditPaths.Dir, n)); }
    }

    [Fact]
    public void Decrypt_BadUsageAndMissingFiles_Exit2()
    {
        var dir = TempDir();
        // A missing argument and missing key or audit files both give exit code 2.
        Assert.Equal(2, AuditCli.Run(new[] { AuditCli.DecryptArg, "x.pem" }));
        Assert.Equal(2, AuditCli.Run(new[] { AuditCli.DecryptArg, Path.Combine(dir, "yok.pem"), Path.Combine(dir, "yok.ibd") }));
    }
}
