/*
 * Handles user password hashing and checking, DPAPI protection of locally stored credentials, and
 * logger setup. New passwords are stored as "PBKDF2$iterations$salt$hash". VerifyUserPassword
 * chooses the check from the stored form: 32 hex characters go to the MD5 comparison, and the
 * PBKDF2 form is parsed and re-derived with its own iteration count and salt. Credentials become
 * "DPAPI:" plus base64 of machine-scope ciphertext. Decryption tries LocalMachine and then
 * CurrentUser. InitializeLogging sends Serilog output to the audit sink and removes older plain
 * log files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;

namespace alvatix;

public static class SecurityHelper
{
    /// <summary>
    /// DecryptPassword uses this marker to tell protected values from stored values without the
    /// prefix, which it returns unchanged.
    /// </summary>
    private const string EncryptedPrefix = "DPAPI:";

    /// <summary>Yeni şema: salt+PBKDF2 (kullanıcı parolaları).</summary>
    private const string HashPrefix = "PBKDF2$";

    /// <summary>Yeni parolalar için iterasyon.</summary>
    private const int Pbkdf2Iterations = 120_000;

    /// <summary>
    /// A fresh 16-byte random salt per hash means two users with the same password get different
    /// stored strings.
    /// </summary>
    private const int SaltSizeBytes = 16;
    /// <summary>
    /// Sets the key length for new hashes only; verification derives as many bytes as the stored
    /// hash decodes to.
    /// </summary>
    private const int HashSizeBytes = 32;

    /// <summary>Parola salt+PBKDF2 ile mi saklanıyor?</summary>
    public static bool IsUserPasswordHashed(string? stored) =>
        !string.IsNullOrEmpty(stored) && stored.StartsWith(HashPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Saklanan değer 32 hex karakterli eski MD5 özeti mi?
    /// </summary>
    public static bool IsMd5Hash(string? stored)
    {
        // Null, empty, or any length other than 32 returns false before the characters are
        // scanned.
        if (string.IsNullOrEmpty(stored) || stored.Length != HashSizeBytes) return false;
        foreach (var c in stored)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
        return true;
    }

    /// <summary>MD5 özetinin küçük harfli 32 hex gösterimi.</summary>
    public static string Md5Hex(string plain) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(plain ?? ""))).ToLowerInvariant();

    /// <summary>Eski kayıtlarda parola düz MD5 hex; düz metinle doğrula.</summary>
    public static bool VerifyMd5Password(string plain, string storedMd5)
    {
        // Makes sure the lowercase 32-character Md5Hex output is only compared against a
        // well-formed digest.
        if (!IsMd5Hash(storedMd5)) return false;
        // The stored digest is lowercased because Md5Hex emits lowercase, so uppercase records
        // still match; the comparison time does not depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Md5Hex(plain)),
            Encoding.UTF8.GetBytes(storedMd5.ToLowerInvariant()));
    }

    /// <summary>Yeni oluşturulan/değiştirilen kullanıcı parolaları.</summary>
    public static string HashUserPassword(string plain)
    {
        // A null password is hashed as the empty string rather than throwing.
        plain ??= "";
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var dk = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(plain),
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            HashSizeBytes);
        // Example shape: "PBKDF2$120000$" followed by 24 base64 characters (16 salt bytes) and "$"
        // and 44 base64 characters (32 key bytes). Base64 never contains '$', so splitting on it
        // recovers the three fields.
        return $"{HashPrefix}{Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(dk)}";
    }

    /// <summary>
    /// Kullanıcı parolası doğrulama. <paramref name="stored"/> 32 hex karakterli MD5 özetiyse MD5 ile,
    /// PBKDF2 önekliyse PBKDF2 ile, aksi halde düz metin olarak karşılaştırılır.
    /// </summary>
    public static bool VerifyUserPassword(string plain, string? stored)
    {
        // A missing stored value never verifies.
        if (stored == null) return false;
        if (IsMd5Hash(stored)) return VerifyMd5Password(plain ?? "", stored);
        if (!IsUserPasswordHashed(stored))
            return FixedTimeEquals(Encoding.UTF8.GetBytes(plain ?? ""), Encoding.UTF8.GetBytes(stored));

        try
        {
            // Removes the prefix, leaving "iterations$salt$hash".
            var blob = stored.AsSpan(HashPrefix.Length).ToString();
            var parts = blob.Split('$');
            // Exactly three fields are required; a missing or extra '$' fails without throwing.
            if (parts.Length != 3) return false;
            // The iteration count comes from the record, so hashes made with another count still
            // verify; zero, negative or non-numeric counts are rejected.
            if (!int.TryParse(parts[0], out var iters) || iters < 1) return false;
            var salt = Convert.FromBase64String(parts[1]);
            // The stored hash length sets how many bytes are derived below, so a record of any key
            // length compares like with like.
            var expect = Convert.FromBase64String(parts[2]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(plain ?? ""), salt, iters, HashAlgorithmName.SHA256, expect.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expect);
        }
        catch (Exception ex)
        {
            // Invalid base64 or a derivation error ends up here and counts as a mismatch.
            Log.Warning(ex, "Kullanıcı şifre doğrulama başarısız (format hatası)");
            return false;
        }
    }

    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    // ── Yerel depo (creds) şifreleme — Windows Data Protection ──

    public static string EncryptPassword(string plain)
    {
        // Null or empty input is returned as empty text without the prefix, and DecryptPassword
        // passes it back unchanged.
        if (string.IsNullOrEmpty(plain)) return plain ?? "";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(plain);
            // With LocalMachine scope, any account on the same machine can unprotect the value,
            // not only the user who wrote it.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
            return EncryptedPrefix + Convert.ToBase64String(encrypted);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DPAPI şifreleme başarısız, parola düz metin olarak kalıyor");
            return plain;
        }
    }

    public static string DecryptPassword(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored ?? "";
        // Values without the prefix are returned as stored.
        if (!stored.StartsWith(EncryptedPrefix, StringComparison.Ordinal)) return stored;

        var base64 = stored[EncryptedPrefix.Length..];
        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            // Corrupt base64 yields an empty string, as a failed decryption does, so callers get
            // no password rather than an exception.
            Log.Error(ex, "DPAPI verisi bozuk");
            return "";
        }

        // Önce makine kapsamı (LocalMachine), ardından CurrentUser ile yazılmış eski kayıtlar denenir.
        foreach (var scope in new[] { DataProtectionScope.LocalMachine, DataProtectionScope.CurrentUser })
        {
            try
            {
                // Unprotecting with the wrong scope throws CryptographicException, and the loop
                // then tries the next scope.
                var bytes = ProtectedData.Unprotect(encrypted, null, scope);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException)
            {
                // diğer kapsamı dene
            }
        }
        // Reached only after both LocalMachine and CurrentUser have thrown.
        Log.Error("DPAPI çözme başarısız (her iki kapsam da denendi), parola çözülemedi");
        return "";
    }

    // ── Logging Helper ──

    public static void InitializeLogging()
    {
        try
        {
            // The log folder must exist before the legacy cleanup enumerates it.
            Directory.CreateDirectory(AppPaths.LogsDir);

            // Denetim sink'i: şifreli denetim defteri.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Sink(new alvatix.Audit.AuditSink())
                .CreateLogger();

            // Eski şemadan kalan düz metin günlükleri temizle.
            RemoveLegacyPlaintextLogs();
            // Logged through the new logger after cleanup, so it goes to the audit sink.
            Log.Information("Logging başlatıldı (şifreli denetim defteri)");
        }
        catch
        {
            // Log initialization failure should not block startup
            Log.Logger = new LoggerConfiguration().CreateLogger();
        }
    }

    /// <summary>Eski düz metin günlük dosyalarını kaldırır (en iyi çaba).</summary>
    private static void RemoveLegacyPlaintextLogs()
    {
        try
        {
            // The legacy set is logs.txt in the data folder plus every "alvatix-*.log" file in the
            // log folder.
            var legacy = new List<string> { Path.Combine(AppPaths.DataDir, "logs.txt") };
            legacy.AddRange(Directory.EnumerateFiles(AppPaths.LogsDir, "alvatix-*.log"));
            foreach (var f in legacy)
            {
                // Each delete is guarded on its own, so one locked file does not stop the rest
                // from being removed.
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
        }
        catch { // en iyi çaba
        }
    }}
