using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Serilog;

namespace alvatix.Config;

/// <summary>
/// Uygulamanın okuyup yazdığı ayar dosyalarının tek adresi ve tek okuma-yazma kapısı.
/// Dosyalar korumalı klasörde şifreli zarf olarak durur; yazma doğrudan yapılamazsa
/// istek servise devredilir.
/// </summary>
public static class ConfigVault
{
    /// <summary>
    /// These four names are the only ones the legacy migration scans; a new setting file added here
    /// is not migrated unless it is also added to that list.
    /// </summary>
    public const string DbConfig   = "db_config.json";
    public const string License    = "license.key";
    public const string AdminCred  = "admin.cred";
    public const string LicenseCache = "lisans_cache.json";

    private const string FolderName = "guvenli";
    /// <summary>
    /// Feeds entropy derivation; changing it makes every existing envelope unreadable, so it acts
    /// as a format version for stored settings.
    /// </summary>
    private const string EntropyPurpose = "alvatix-ayar-v1";

    /// <summary>Konfigürasyon, korumalı veri klasörünün altında durur.</summary>
    public static string Dir { get; } = Path.Combine(AppPaths.DataDir, FolderName);

    /// <summary>Şifre çözme anahtarı — bkz. AuditProtection.DeriveEntropy.</summary>
    private static readonly Lazy<byte[]> _entropy = new(
        () => Audit.AuditProtection.DeriveEntropy(EntropyPurpose), isThreadSafe: true);

    /// <summary>Aynı süreçte okuma ile yazmanın çarpışmasını engeller.</summary>
    private static readonly object _ioGate = new();

    /// <summary>Kasa klasörünün ACL'i kurulabildi mi.</summary>
    public static bool Locked { get; private set; }

    public static string PathOf(string name) => Path.Combine(Dir, name);

    // ── Başlangıç ─────────────────────────────────────────────────────

    /// <summary>
    /// Servis açılışında bir kez çağrılır: eski düz metin kopyaları kasaya taşır,
    /// kasa klasörünün ACL'ini sağlamlaştırır.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            // Migration runs before the ACL is hardened, because WriteDirect needs local write
            // access and may fail once the folder is locked.
            MigrateLegacyPlaintext();

            // If migration wrote nothing, the vault folder may not exist; Locked stays false and
            // no ACL is applied.
            if (!Directory.Exists(Dir))
            {
                Locked = false;
                return;
            }

            // File ACLs are reapplied only when the folder itself was hardened, so a partial lock
            // never leaves files stricter than their folder.
            Locked = Audit.SecureAcl.HardenDirectory(Dir, Audit.AclPolicy.SystemWriteOthersRead);

            // Klasör kilitlendiyse içindeki dosyaların ACL'leri de yeniden uygulanır.
            if (Locked) Audit.SecureAcl.ReapplyFileAcls(Dir);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Ayar] Kasa hazırlanamadı");
        }
    }

    /// <summary>
    /// Veri klasörünün kökündeki eski düz metin kopyaları şifreli kasaya taşır ve
    /// kaynağı siler.
    /// </summary>
    private static void MigrateLegacyPlaintext()
    {
        // Uygulama kökündeki her ayar adı korumalı klasöre taşınır.
        string[] names = [DbConfig, License, AdminCred, LicenseCache];

        foreach (var name in names)
        {
            var legacy = Path.Combine(AppPaths.DataDir, name);
            try
            {
                if (!File.Exists(legacy)) continue;

                // An existing encrypted copy always wins over the plain-text one, so migration
                // never overwrites settings already in the vault.
                if (File.Exists(PathOf(name)))
                {
                    // Şifreli kopya zaten var; düz metin eskidir ve silinir.
                    TryDeleteLegacy(legacy, name);
                    continue;
                }

                var raw = File.ReadAllText(legacy, Encoding.UTF8);
                // On a failed write the plain-text source is kept, so a later start with more
                // rights can still migrate it.
                if (!WriteDirect(name, raw))
                {
                    Log.Warning("[Ayar] {Name} kasaya taşınamadı (yazma yetkisi yok)", name);
                    continue;
                }

                TryDeleteLegacy(legacy, name);
                Log.Information("[Ayar] {Name} şifreli kasaya taşındı", name);
                Audit.AuditLog.Security("sistem", "Ayar dosyası şifreli kasaya taşındı", name);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Ayar] {Name} taşınırken hata", name);
            }
        }
    }

    private static void TryDeleteLegacy(string path, string name)
    {
        // Clears read-only or other attributes first, since File.Delete fails on a read-only file.
        try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
        try { File.Delete(path); }
        catch (Exception ex) { Log.Warning(ex, "[Ayar] Düz metin {Name} silinemedi", name); }
    }

    // ── Okuma ─────────────────────────────────────────────────────────

    public static bool Exists(string name) => File.Exists(PathOf(name));

    /// <summary>Ayar dosyasını çözüp içeriğini döndürür. Okunmazsa/doğrulanmazsa <c>null</c>.</summary>
    public static string? ReadText(string name)
    {
        var path = PathOf(name);
        try
        {
            // A missing file returns null without logging or auditing; only a present but
            // unverifiable file is reported as a security event.
            if (!File.Exists(path)) return null;

            byte[] bytes;
            // Only the raw read is under the lock; decryption runs outside it so slow unprotecting
            // does not block writers.
            lock (_ioGate) { bytes = File.ReadAllBytes(path); }

            var content = ConfigEnvelope.Unprotect(name, bytes, _entropy.Value, out var problem);
            if (content is null)
            {
                Log.Error("[Ayar] {Name} okunamadı: {Problem}", name, problem);
                Audit.AuditLog.Security("sistem", "Ayar dosyası doğrulanamadı", $"{name}: {problem}");
            }
            return content;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Ayar] {Name} okunamadı", name);
            return null;
        }
    }

    // ── Yazma ─────────────────────────────────────────────────────────

    /// <summary>
    /// Ayar yazar. Doğrudan yazılamazsa değer <c>AlvaTixCore</c> servisine devredilir.
    /// </summary>
    public static bool WriteText(string name, string content, string requestedBy, bool audit = true)
    {
        if (WriteDirect(name, content))
        {
            if (audit)
                Audit.AuditLog.Security(requestedBy, "Ayar dosyası güncellendi", name);
            return true;
        }

        // A successful write through the service is not audited here; only direct writes record an
        // audit entry.
        if (ConfigVaultIpc.RequestWrite(name, content, out var error))
            return true;

        Log.Error("[Ayar] {Name} yazılamadı: {Error} (Kasa kilitli; ayar değiştirmek için '{Service}' servisi çalışıyor olmalı.)",
            name, error, "AlvaTix");
        return false;
    }

    /// <summary>
    /// Ayar dosyasını siler. Doğrudan silinemezse istek servise devredilir.
    /// </summary>
    public static bool Delete(string name, string requestedBy)
    {
        if (DeleteDirect(name))
        {
            Audit.AuditLog.Security(requestedBy, "Ayar dosyası silindi", name);
            return true;
        }

        if (ConfigVaultIpc.RequestDelete(name, out var error))
            return true;

        Log.Error("[Ayar] {Name} silinemedi: {Error}", name, error);
        return false;
    }

    /// <summary>
    /// Yerel erişimle yazar; yetki yoksa <c>false</c> döner.
    /// </summary>
    internal static bool WriteDirect(string name, string content)
    {
        try
        {
            // The folder is created on demand, so a first write works even when Initialize found
            // no folder.
            Directory.CreateDirectory(Dir);

            // The setting name goes into Protect, so an envelope is bound to its name and is
            // expected to fail to unprotect under another name.
            var blob = ConfigEnvelope.Protect(name, content, _entropy.Value);
            var path = PathOf(name);

            lock (_ioGate)
            {
                // Geçici dosya + atomik taşıma: yarım yazılmış zarf diye bir şey görülmez.
                var tmp = path + ".yeni";
                File.WriteAllBytes(tmp, blob);
                // The temporary file sits in the same folder so the move is a rename on one volume
                // and readers see either the old or the new envelope.
                File.Move(tmp, path, overwrite: true);
            }
            // Hardening runs after the move, on the final path, and outside the lock.
            Audit.SecureAcl.HardenFile(path);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Log.Debug(ex, "[Ayar] {Name} doğrudan yazılamadı, servise devredilecek", name);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Ayar] {Name} yazılamadı", name);
            return false;
        }
    }

    /// <summary>Ayar dosyasını yerel erişimle siler.</summary>
    internal static bool DeleteDirect(string name)
    {
        try
        {
            var path = PathOf(name);
            lock (_ioGate)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Ayar] {Name} silinemedi", name);
            return false;
        }
    }

    // ── Alan sağlayıcı ────────────────────────────────────────────────

    /// <summary>Yazma kapısından geçen tüm ayar adları.</summary>
    public static readonly string[] WritableNames = [DbConfig, License, LicenseCache];
}

/// <summary>
/// Ayar dosyalarının yazılması ve silinmesi için servisin adlandırılmış pipe'ına köprü.
/// İstek tek satırlık JSON olarak gider; yanıt, aynı istek kimliğini taşıyan
/// <c>cfgres</c> mesajıdır.
/// </summary>
internal static class ConfigVaultIpc
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Yönetici şifresinin değiştirilmesini servisten ister.
    /// </summary>
    public static bool RequestAdminPassword(string current, string next, out string? error)
        => Send(new Ipc.IpcMessage
        {
            Type = "adminpass", AdminCurrentPassword = current, AdminNewPassword = next,
        }, out error);

    public static bool RequestWrite(string name, string content, out string? error)
        => Send(new Ipc.IpcMessage { Type = "cfgwrite", ConfigName = name, ConfigContent = content }, out error);

    public static bool RequestDelete(string name, out string? error)
        => Send(new Ipc.IpcMessage { Type = "cfgdel", ConfigName = name }, out error);

    private static bool Send(Ipc.IpcMessage request, out string? error)
    {
        // A fresh id per request lets the reader skip unrelated messages that the service pushes
        // on the same pipe.
        request.RequestId = Guid.NewGuid().ToString("N");

        string? failure = null;
        bool ok = false;

        // Runs on a worker so the outer Wait bounds the whole exchange; ReadLine has no timeout of
        // its own.
        var worker = Task.Run(() =>
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", "AlvaTixCore", PipeDirection.InOut,
                    PipeOptions.None, TokenImpersonationLevel.Identification);

                // Servis yoksa net bir hata ver.
                client.Connect((int)Timeout.TotalMilliseconds);

                using var reader = new StreamReader(client);
                using var writer = new StreamWriter(client) { AutoFlush = true };

                writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(request, Json));

                while (true)
                {
                    var line = reader.ReadLine();
                    if (line is null) { failure = "Servis bağlantıyı yanıt vermeden kapattı."; return; }

                    Ipc.IpcMessage? response;
                    try { response = System.Text.Json.JsonSerializer.Deserialize<Ipc.IpcMessage>(line, Json); }
                    catch (System.Text.Json.JsonException) { continue; }

                    if (response?.Type != "cfgres" || response.RequestId != request.RequestId) continue;

                    ok = response.ConfigOk;
                    failure = response.ConfigError;
                    return;
                }
            }
            catch (TimeoutException) { failure = "Entegrasyon servisine bağlanılamadı (zaman aşımı)."; }
            catch (Exception ex) { failure = "Servise ulaşılamadı: " + ex.Message; Log.Debug(ex, "[Ayar] IPC isteği başarısız"); }
        });

        // The wait is the 6 s connect timeout plus 3 s for the reply, 9 s in all; on expiry the
        // worker is abandoned and keeps running in the background.
        if (!worker.Wait(Timeout + TimeSpan.FromSeconds(3)))
        {
            error = "Entegrasyon servisi zamanında yanıt vermedi.";
            return false;
        }

        // ok false with no error text from the service still gives the caller a non-null message.
        error = ok ? null : failure ?? "Bilinmeyen hata.";
        return ok;
    }
}
