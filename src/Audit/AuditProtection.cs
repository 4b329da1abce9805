namespace alvatix.Audit;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Serilog;

/// <summary>
/// İçerik anahtarının sarmalanması. İki oku var:
/// <list type="bullet">
///   <item>YEREL (DPAPI/LocalMachine) — her zaman yazılır, dosya bu PC'de okunur.</item>
///   <item>ÜRETİCİ (RSA-OAEP-256) — gömülü açık anahtar ayarlıysa yazılır; çözümü yalnız üreticideki
/// özel anahtar yapar.</item></list></summary>
internal static class AuditProtection
{
    /// <summary>
    /// 32 bytes gives a 256-bit AES key, and the same length is used for the salt.
    /// </summary>
    public const int KeySize = 32;
    public const string VendorPublicKeyPem = "";

    private const string SaltFileName = "denetim.tuz";

    // Uygulamaya gömülü sabit — entropi hesabındaki HMAC anahtarı.
    private static readonly byte[] AppSecret = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    /// <summary>
    /// Built once per process. A change to the salt file afterwards has no effect until restart.
    /// </summary>
    private static readonly Lazy<byte[]> _entropy = new(BuildEntropy, LazyThreadSafetyMode.PublicationOnly);

    /// <summary>Tuzu tek iş parçacığı üretsin; yoksa iki ayrı tuz yarışır.</summary>
    private static readonly object _saltGate = new();

    /// <summary>DPAPI sarımında kullanılan ortak entropi.</summary>
    public static byte[] Entropy => _entropy.Value;

    public static byte[] NewFileKey()
    {
        return RandomNumberGenerator.GetBytes(KeySize);
    }

    /// <summary>İçerik anahtarını DPAPI (LocalMachine) ve entropiyle sarar.</summary>
    public static string? WrapLocal(byte[] fileKey)
    {
        try
        {
            // The LocalMachine scope lets any account on this PC unwrap the key, but together with
            // Entropy it only works on this machine.
            return Convert.ToBase64String(ProtectedData.Protect(fileKey, Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Denetim] İçerik anahtarı DPAPI ile sarmalanamadı");
            return null;
        }
    }

    public static byte[]? UnwrapLocal(string wrapped)
    {
        // A missing local wrap returns null, which the reader reports as "cannot be decrypted on
        // this machine".
        if (string.IsNullOrEmpty(wrapped)) return null;
        try
        {
            return ProtectedData.Unprotect(Convert.FromBase64String(wrapped), Entropy, DataProtectionScope.LocalMachine);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Denetim] İçerik anahtarı çözülemedi — dosya bu makineye ait değil ya da tuz/başlık değişmiş");
            return null;
        }
    }

    /// <summary>Üretici açık anahtarı gömülü mü.</summary>
    public static bool HasVendorKey => !string.IsNullOrWhiteSpace(VendorPublicKeyPem);

    public static string? WrapForVendor(byte[] fileKey)
    {
        // With no embedded public key, no vendor wrap is written.
        if (!HasVendorKey) return null;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(VendorPublicKeyPem.AsSpan());
            return Convert.ToBase64String(rsa.Encrypt(fileKey, RSAEncryptionPadding.OaepSHA256));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Denetim] Üretici açık anahtarıyla sarmalama başarısız");
            return null;
        }
    }

    /// <summary>Üretici tarafı: sarılmış içerik anahtarını özel anahtarla çözer.</summary>
    public static byte[] UnwrapWithVendorKey(string wrapped, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        // Throws on a wrong key or bad data. ReadWithVendorKey turns that into a Problem message.
        return rsa.Decrypt(Convert.FromBase64String(wrapped), RSAEncryptionPadding.OaepSHA256);
    }

    // ------------------------------------------------------------------ iç

    /// <summary>Bileşenler: uygulama sırrı + kuruluşa özel tuz + makine kimliği. Tuz dosyası kopyalansa da
    /// MachineGuid farklı olduğundan başka makinede aynı entropi çıkmaz.</summary>
    private static byte[] BuildEntropy()
    {
        using var h = new HMACSHA256(AppSecret);
        var sb = new StringBuilder();
        // The "|" separator keeps salt and fingerprint from running together into the same string
        // in two different ways.
        lock (_saltGate) sb.Append(LoadOrCreateSalt());
        sb.Append('|');
        sb.Append(MachineFingerprint());
        // The output is 32 bytes. Any change to the secret, salt or fingerprint makes every
        // existing local wrap fail to unwrap.
        return h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>Amaca özel türetilmiş anahtar: uygulama sırrı + amaç + makine kimliği (tuzdan bağımsız).</summary>
    internal static byte[] DeriveEntropy(string purpose)
    {
        using var h = new HMACSHA256(AppSecret);
        // Leaves the salt out, so the result survives loss of the salt file but still depends on
        // the machine.
        return h.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + MachineFingerprint()));
    }

    /// <summary>Kuruluşa özel tuzu okur; yoksa üretip kilitli dosyaya yazar. Üretilip yazılamazsa sabite düşer.</summary>
    private static string LoadOrCreateSalt()
    {
        var path = Path.Combine(AuditPaths.Dir, SaltFileName);
        try
        {
            // Trim removes line endings added by an editor, which would otherwise change the
            // entropy.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeySize));
            File.WriteAllText(path, salt);
            SecureAcl.HardenFile(path);
            Log.Information("[Denetim] Kuruluma özel tuz üretildi");
            return salt;
        }
        catch (Exception ex)
        {
            if (File.Exists(path))
            {
                Log.Warning(ex, "[Denetim] Tuz dosyası var ama okunamadı");
                throw;
            }
            Log.Debug(ex, "[Denetim] Tuz dosyası okunamadı, sabit entropiye düşülüyor");
            // The fallback is the same on every install, so wraps made in this state stop opening
            // once a real salt file exists.
            return "yerel-tuz-yok";
        }
    }

    private static string MachineFingerprint()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            var guid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(guid)) return guid;
        }
        catch (Exception ex) { Log.Debug(ex, "[Denetim] MachineGuid okunamadı"); }
        // MachineGuid yoksa makine adı + etki alanı SID'i
        string sid = "";
        // Used only when MachineGuid cannot be read. A missing SID leaves only the machine name.
        try { using var wi = System.Security.Principal.WindowsIdentity.GetCurrent(); sid = wi.User?.AccountDomainSid?.Value ?? ""; }
        catch { }
        return Environment.MachineName + "|" + sid;
    }
}
