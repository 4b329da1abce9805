/*
 * Opens an audit day file, unwraps its content key from the header, and decrypts the records in
 * turn, carrying each record's chain value into the next read. Read unwraps the key locally,
 * ReadWithVendorKey uses a supplied RSA private key, and both pass the stream, key and header seed
 * to Decrypt. Results go into AuditFileContents, which keeps every record decoded before a problem
 * occurred.
 */
namespace alvatix.Audit;

using System.IO;
using System.Security.Cryptography;

/// <summary>Dosyayı okuma sonucu — bozukluk olsa da o ana kadar okunan kayıtlar korunur.</summary>
internal sealed class AuditFileContents
{
    /// <summary>
    /// Records in file order, oldest first.
    /// </summary>
    public List<AuditRecord> Records { get; } = [];
    public AuditFileHeader? Header { get; set; }

    /// <summary>Son kaydın zincir değeri — bir sonraki dosyanın başlığındaki önceki zincirle eşleşmeli.</summary>
    public string? FinalChain { get; set; }

    /// <summary>
    /// Null means the file was read without a reported problem.
    /// </summary>
    public string? Problem { get; set; }
    public bool Ok => Problem == null;
}

internal static class AuditReader
{
    /// <summary>Dosyayı yerel anahtarla açar ve kayıtları zinciri denetleyerek çözer.</summary>
    public static AuditFileContents Read(string path, int max = 2_147_483_647)
    {
        var result = new AuditFileContents();
        // Read, write and delete sharing lets the file be read while another handle still appends
        // to it or deletes it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var (header, seed) = AuditFile.ReadHeader(stream);
        result.Header = header;
        var key = AuditProtection.UnwrapLocal(header.YerelSarim);
        // Without a local key, no records are read and FinalChain stays null, so
        // AuditLog.VerifyAll skips the link check for the next file.
        if (key == null)
        {
            result.Problem = AuditProtection.HasVendorKey
                ? "Bu dosya bu makinede çözülemiyor; yalnızca üretici özel anahtarıyla açılabilir."
                : "Bu dosya bu makinede çözülemiyor (başka makineden kopyalanmış ya da tuz dosyası silinmiş).";
            return result;
        }
        Decrypt(stream, key, seed, result, max);
        return result;
    }

    /// <summary>Üretici tarafı — dosyayı üretici özel anahtarıyla, hangi makinede yazılmış olursa olsun açar.</summary>
    public static AuditFileContents ReadWithVendorKey(string path, string privateKeyPem)
    {
        var result = new AuditFileContents();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var (header, seed) = AuditFile.ReadHeader(stream);
        result.Header = header;
        // A file written without a vendor public key has an empty vendor wrap.
        if (string.IsNullOrEmpty(header.UreticiSarim))
        {
            result.Problem = "Bu dosyada üretici sarımı yok — açık anahtar ayarlanmadan yazılmış.";
            return result;
        }
        byte[] key;
        // A wrong private key throws here, and the exception becomes a Problem instead of
        // propagating.
        try { key = AuditProtection.UnwrapWithVendorKey(header.UreticiSarim, privateKeyPem); }
        catch (Exception ex)
        {
            result.Problem = "Üretici özel anahtarı bu dosyayı açmıyor: " + ex.Message;
            return result;
        }
        Decrypt(stream, key, seed, result, int.MaxValue);
        return result;
    }

    // ------------------------------------------------------------------ ortak

    private static void Decrypt(Stream stream, byte[] key, byte[] seed, AuditFileContents result, int max)
    {
        using var gcm = new AesGcm(key, AuditFile.TagSize);
        CryptographicOperations.ZeroMemory(key);   // anahtarın kopyası bellekte kalmasın
        byte[] irin = seed;
        // Record numbers start at 1, and each record must follow the last one read.
        long expected = 0;
        while (result.Records.Count < max)
        {
            var status = AuditFile.TryReadRecord(stream, gcm, expected + 1, irin,
                out var plain, out var nextChain, out var problem);
            // A clean end or a partly written last record stops reading without setting Problem;
            // any other failing status stores the problem and stops.
            if (status == AuditFile.ReadStatus.EndOfFile || status == AuditFile.ReadStatus.Incomplete) break;
            if (status != AuditFile.ReadStatus.Ok) { result.Problem = problem; break; }
            expected++;
            irin = nextChain;
            var record = AuditFile.Deserialize(plain!);
            // A record that fails to deserialize is skipped, but the chain has already advanced
            // past it.
            if (record != null) result.Records.Add(record);
        }
        // When no record was read, this is the header seed itself.
        result.FinalChain = AuditFile.ToBase64(irin);
    }

    /// <summary>Tek dosyayı doğrular.</summary>
    public static AuditVerifyResult Verify(string path)
    {
        var result = new AuditVerifyResult { File = Path.GetFileName(path) };
        try
        {
            // Exceptions from opening the file or reading its header are caught here and reported
            // as a failed result.
            var contents = Read(path);
            result.RecordCount = contents.Records.Count;
            result.Problem = contents.Problem;
            result.Ok = contents.Ok;
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Problem = ex.Message;
            Serilog.Log.Error(ex, "[Denetim] Doğrulama başarısız: {File}", path);
        }
        return result;
    }
}
