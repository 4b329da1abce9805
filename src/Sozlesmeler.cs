/*
 * Defines the agreements shown at setup, reads their embedded RTF text and hashes it, and records
 * the user's approvals. Approvals are first written to one JSON record file, then sent over the
 * main window's socket connection. A successful send marks that same on-disk record as sent, and
 * any timestamp token in the server reply is verified against the canonical hash before it is
 * stored. All reads and writes of the record file and the stamp file go through one shared lock.
 * The sent flag is set by reading the file back, so saving must happen before sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using alvatix.Audit;
using Serilog;

namespace alvatix;

/// <summary>
/// Kurulum sırasında gösterilen yazılı sözleşmeler ve onay kayıtları.
/// Onaylar hem yerelde damgalanır (sha256) hem de mevcut soket bağlantısından
/// sunucuya iletilerek kanıt zinciri oluşturulur.
/// Sözleşme metinleri gömülü kaynak olarak gelir (.rtf); dış dosyaya bağımlı değildir.
/// </summary>
public static class Sozlesmeler
{
    /// <summary>
    /// Each Kaynak must match an embedded resource name exactly, or MetniOku returns null. Anahtar
    /// is the key that Bul looks up and the per-approval key in the canonical text.
    /// </summary>
    public static readonly SozlesmeTanimi[] Tumu =
    {
        new()
        {
            Anahtar = "eula",
            Baslik = "Son Kullanıcı Sözleşmesi (EULA)",
            OnayCumlesi = "Son Kullanıcı Sözleşmesi'ni okudum, anladım ve kabul ediyorum.",
            Kaynak = "alvatix.sozlesme_eula.rtf",
        },
        new()
        {
            Anahtar = "gizlilik",
            Baslik = "Gizlilik Sözleşmesi",
            OnayCumlesi = "Gizlilik Sözleşmesi'ni okudum, anladım ve kabul ediyorum.",
            Kaynak = "alvatix.sozlesme_gizlilik.rtf",
        },
        new()
        {
            Anahtar = "kvkk",
            Baslik = "KVKK Aydınlatma Metni",
            OnayCumlesi = "KVKK Aydınlatma Metni'ni okudum ve anladım.",
            Kaynak = "alvatix.sozlesme_kvkk.rtf",
        },
    };

    /// <summary>
    /// One record file: each Kaydet overwrites it whole, so only the latest set of approvals is
    /// kept.
    /// </summary>
    public static string KayitDosyasi => AppPaths.File("sozlesme_onaylari.json");

    /// <summary>Nitelikli zaman damgasının diske yazıldığı yer.</summary>
    public static string DamgaDosyasi => AppPaths.File("sozlesme_onaylari.tsr");

    /// <summary>
    /// The key match ignores case, so "EULA" finds the "eula" entry. Null is returned when nothing
    /// matches.
    /// </summary>
    public static SozlesmeTanimi? Bul(string anahtar)
        => Array.Find(Tumu, s => string.Equals(s.Anahtar, anahtar, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gömülü kaynaktaki sözleşme metnini (RTF bayt dizisi) okur.</summary>
    public static byte[]? MetniOku(SozlesmeTanimi tanim)
    {
        try
        {
            using var akis = Assembly.GetExecutingAssembly().GetManifestResourceStream(tanim.Kaynak);
            // A resource name that is not in the assembly gives a null stream. That case is logged
            // and returns null instead of throwing.
            if (akis is null)
            {
                Log.Error("[Sözleşme] Gömülü metin bulunamadı: {Kaynak}", tanim.Kaynak);
                return null;
            }
            using var bellek = new MemoryStream();
            akis.CopyTo(bellek);
            return bellek.ToArray();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Sözleşme] Metin okunamadı: {Kaynak}", tanim.Kaynak);
            return null;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters. The window stores this as OzetSha256, and it
    /// goes verbatim into the canonical text.
    /// </summary>
    public static string Ozet(byte[] icerik)
        => Convert.ToHexString(SHA256.HashData(icerik)).ToLowerInvariant();

    /// <summary>Sunucunun yeniden hesaplayıp doğrulayacağı kanonik metin (onay sırası bağımsız).</summary>
    public static string KanonikMetin(string lisansKey, string makine, string kullanici,
        string surum, IReadOnlyList<SozlesmeOnayi> onaylar)
    {
        var sb = new StringBuilder();
        // Layout: a version header, four key=value lines, then one "key|hash|utc" line per
        // approval. Lines are joined with '\n' and there is no trailing newline.
        sb.Append("alvatix-sozlesme-onay-v1");
        sb.Append('\n').Append("lisans=").Append(lisansKey);
        sb.Append('\n').Append("makine=").Append(makine);
        sb.Append('\n').Append("kullanici=").Append(kullanici);
        sb.Append('\n').Append("surum=").Append(surum);
        // Ordinal sort by key makes the text independent of input order. Approvals given as kvkk,
        // eula always yield the eula line first, then gizlilik, then kvkk.
        foreach (var o in onaylar.OrderBy(o => o.Sozlesme, StringComparer.Ordinal))
        {
            sb.Append('\n').Append(o.Sozlesme).Append('|')
              .Append(o.OzetSha256).Append('|')
              .Append(o.OnayZamaniUtc);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of KanonikMetin. The same inputs always give the same value, which is
    /// stored in the record, sent to the server and used to check the timestamp.
    /// </summary>
    public static string KanonikOzet(string lisansKey, string makine, string kullanici,
        string surum, IReadOnlyList<SozlesmeOnayi> onaylar)
        => Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(KanonikMetin(lisansKey, makine, kullanici, surum, onaylar))))
            .ToLowerInvariant();

    /// <summary>Onayları diske yazar.</summary>
    public static void Kaydet(string lisansKey, IReadOnlyList<SozlesmeOnayi> onaylar)
    {
        try
        {
            // Machine and user come from Environment, the same values GonderAsync uses. So a send
            // from the same machine and account reproduces this KanonikOzet.
            var kayit = new OnayKaydi
            {
                LisansKey = lisansKey,
                Makine = Environment.MachineName,
                WindowsKullanici = Environment.UserName,
                UygulamaSurumu = "1.0.0",
                KayitZamani = DateTimeOffset.Now.ToString("o"),
                Onaylar = new List<SozlesmeOnayi>(onaylar),
                KanonikOzet = KanonikOzet(lisansKey, Environment.MachineName, Environment.UserName,
                    "1.0.0", onaylar),
                Gonderildi = false,
            };
            // Audit entries are written only after the file write succeeds. Any failure jumps to
            // the catch, which swallows it, so KaydetVeGonderAsync still goes on to send.
            Yaz(kayit);

            foreach (var o in onaylar)
            {
                Log.Information("[Sözleşme] {Anahtar} onaylandı ({Zaman}, sha256={Ozet})",
                    o.Sozlesme, o.OnayZamani, o.OzetSha256);
                AuditLog.Security("kurulum (" + Environment.UserName + ")",
                    "Sözleşme onaylandı",
                    $"{o.Sozlesme} | {o.OnayZamani} | sha256={o.OzetSha256}");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Sözleşme] Onay kaydı diske yazılamadı");
        }
    }

    private static void Yaz(OnayKaydi kayit)
    {
        // Serialization happens outside the lock. Only the file access is serialized with readers
        // and with the stamp write.
        var json = JsonSerializer.Serialize(kayit, _jsonAyari);
        lock (_kilit)
        {
            File.WriteAllText(KayitDosyasi, json, Encoding.UTF8);
        }
    }

    private static OnayKaydi? Oku()
    {
        try
        {
            var yol = KayitDosyasi;
            // A missing file counts as "no record", which callers treat as nothing pending.
            if (!File.Exists(yol)) return null;
            string json;
            lock (_kilit)
            {
                json = File.ReadAllText(yol, Encoding.UTF8);
            }
            return JsonSerializer.Deserialize<OnayKaydi>(json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sözleşme] Onay kaydı okunamadı");
            return null;
        }
    }

    private static void GonderildiIsaretle()
    {
        try
        {
            var kayit = Oku();
            // An already-sent record is left untouched, so GonderimZamani keeps the first
            // successful send time. The record marked is whatever is on disk, not the list that
            // was sent.
            if (kayit is null || kayit.Gonderildi) return;
            kayit.Gonderildi = true;
            kayit.GonderimZamani = DateTimeOffset.Now.ToString("o");
            Yaz(kayit);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sözleşme] Onay kaydı 'gönderildi' olarak işaretlenemedi");
        }
    }

    /// <summary>Onayları pencerenin soket bağlantısı üzerinden sunucuya gönderir.</summary>
    public static async Task<bool> GonderAsync(MainWindow? pencere, string lisansKey,
        IReadOnlyList<SozlesmeOnayi> onaylar)
    {
        // Returning false leaves the record unsent, so BekleyenleriGonderAsync can retry it later.
        // An empty list counts as success and gets marked as sent.
        if (pencere is null || !pencere.IsConnected || !pencere.IsAuthenticated)
            return false;
        if (onaylar.Count == 0) return true;

        var makine = Environment.MachineName;
        var kullanici = Environment.UserName;
        var surum = "1.0.0";
        var kanonikMetin = KanonikMetin(lisansKey, makine, kullanici, surum, onaylar);
        var kanonikOzet = KanonikOzet(lisansKey, makine, kullanici, surum, onaylar);

        // OkumaSaniye is rounded to one decimal for the message only, e.g. 47.38 becomes 47.4.
        // Reading time is not part of the canonical text or hash.
        var komut = new
        {
            type = "sozlesme_onay",
            lisansKey,
            makine,
            kullanici,
            surum,
            kanonikMetin,
            kanonikOzet,
            kabul = true,
            gonderimZamani = DateTimeOffset.Now.ToString("o"),
            gonderimZamaniUtc = DateTimeOffset.UtcNow.ToString("o"),
            onaylar = onaylar.Select(o => new
            {
                o.Sozlesme, o.Baslik, o.OzetSha256, o.AcilisZamani,
                o.OnayZamani, o.OnayZamaniUtc, o.OnayZamaniUnix, OkumaSaniye = Math.Round(o.OkumaSaniye, 1)
            }).ToList()
        };

        try
        {
            var yanit = await pencere.SendRequestAsync(komut, 20000);
            // The reply is cut to its first 300 characters for the log only; the full reply is
            // parsed for the token.
            Log.Information("[Sözleşme] {Adet} onay sunucuya iletildi. Yanıt: {Yanit}",
                onaylar.Count, yanit.Length > 300 ? yanit[..300] : yanit);
            ZamanDamgasiniIsle(yanit, kanonikOzet);
            return true;
        }
        catch (TimeoutException)
        {
            // A timeout still returns true, so callers mark the record sent even though no reply,
            // and therefore no timestamp, arrived.
            Log.Warning("[Sözleşme] Onaylar gönderildi, sunucu yanıt dönmedi (zaman aşımı).");
            return true;
        }
        catch (Exception ex)
        {
            // Other failures return false, so the on-disk record keeps Gonderildi = false.
            Log.Error(ex, "[Sözleşme] Onaylar sokete gönderilemedi — kayıt diskte bekliyor");
            return false;
        }
    }

    /// <summary>
    /// Sunucu, onay kaydını nitelikli bir zaman damgası ile mühürler.
    /// Token DOĞRULANAMAZSA diske yazılmaz.
    /// </summary>
    private static void ZamanDamgasiniIsle(string yanit, string kanonikOzet)
    {
        // A missing or blank token, including an unparsable reply, leaves both the record and the
        // stamp file unchanged.
        var token = TokenuAyikla(yanit);
        if (string.IsNullOrWhiteSpace(token))
        {
            Log.Information("[Sözleşme] Yanıtta zaman damgası yok — makbuz damgasız kaydedildi.");
            return;
        }

        byte[] damgali;
        // Whitespace is trimmed before decoding, and the same trimmed string is what gets stored
        // in the record.
        try { damgali = Convert.FromBase64String(token.Trim()); }
        catch
        {
            Log.Warning("[Sözleşme] Zaman damgası base64 olarak çözülemedi — yok sayıldı.");
            return;
        }

        // The token is checked against this send's canonical hash. If it is rejected, nothing is
        // written to disk.
        var sonuc = ZamanDamgasi.Dogrula(damgali, kanonikOzet);
        if (!sonuc.Gecerli)
        {
            Log.Error("[Sözleşme] Sunucudan gelen zaman damgası doğrulanamadı: {Hata}", sonuc.Hata);
            return;
        }

        try
        {
            lock (_kilit)
            {
                // The stamp file holds the raw decoded bytes and is overwritten on each accepted
                // token.
                File.WriteAllBytes(DamgaDosyasi, damgali);
            }
            // The record is read back to add the token fields. If no record exists, only the stamp
            // file is kept.
            var kayit = Oku();
            if (kayit is not null)
            {
                kayit.ZamanDamgasiToken = token.Trim();
                kayit.ZamanDamgasiZamani = sonuc.Zaman?.ToString("o");
                kayit.ZamanDamgasiTsa = sonuc.Tsa;
                Yaz(kayit);
            }
            Log.Information("[Sözleşme] Nitelikli zaman damgası doğrulandı: {Zaman} ({Tsa})",
                sonuc.Zaman, sonuc.Tsa);
            AuditLog.Security("kurulum (" + Environment.UserName + ")",
                "Sözleşme onayı zaman damgası alındı",
                $"{sonuc.Zaman:o} | {sonuc.Tsa} | sha256={kanonikOzet}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sözleşme] Zaman damgası kaydedilemedi");
        }
    }

    private static string? TokenuAyikla(string yanit)
    {
        try
        {
            // Invalid JSON is logged and gives null, which is handled like a reply with no token.
            using var belge = JsonDocument.Parse(yanit);
            return TokenuAra(belge.RootElement, 0);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sözleşme] Sunucu yanıtı çözümlenemedi");
            return null;
        }
    }

    /// <summary>Yanıt json'unda zaman damgası token'ını derinliği sınırlı arar.</summary>
    private static string? TokenuAra(JsonElement el, int derinlik)
    {
        // The root is depth 0, and nesting stops after three levels.
        // {"result":{"data":{"zaman_damgasi":"x"}}} finds "x" at depth 2. The token keys are tried
        // before any nested key, in list order, and non-string values are skipped.
        if (derinlik > 3 || el.ValueKind != JsonValueKind.Object) return null;
        foreach (var anahtar in new[] { "zaman_damgasi", "timestamp_token", "zaman_damgasi_token" })
        {
            if (el.TryGetProperty(anahtar, out var t) && t.ValueKind == JsonValueKind.String)
                return t.GetString();
        }
        foreach (var anahtar in new[] { "result", "data", "sonuc" })
        {
            // The first nested key that yields a token wins. Otherwise the search moves on to the
            // next key.
            if (el.TryGetProperty(anahtar, out var alt))
            {
                var ic = TokenuAra(alt, derinlik + 1);
                if (ic is not null) return ic;
            }
        }
        return null;
    }

    /// <summary>Önceki oturumlardan kalan gönderilmemiş kayıtlar için (pencere açıkken).</summary>
    public static async Task BekleyenleriGonderAsync(MainWindow? pencere)
    {
        try
        {
            var kayit = Oku();
            // Nothing is sent when there is no record, the record is already sent, or it holds no
            // approvals.
            if (kayit is null || kayit.Gonderildi || kayit.Onaylar.Count == 0) return;
            var basarili = await GonderAsync(pencere, kayit.LisansKey, kayit.Onaylar);
            // Only a successful send marks the record. On failure it stays pending for the next
            // call.
            if (basarili) GonderildiIsaretle();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sözleşme] Bekleyen onaylar gönderilirken hata");
        }
    }

    /// <summary>Kaydet + gönder (setup tek çağrı).</summary>
    public static async Task KaydetVeGonderAsync(MainWindow? pencere, string lisansKey,
        IReadOnlyList<SozlesmeOnayi> onaylar)
    {
        // Saving must come first: GonderildiIsaretle reads the file back and does nothing if no
        // record exists.
        Kaydet(lisansKey, onaylar);
        var basarili = await GonderAsync(pencere, lisansKey, onaylar);
        if (basarili) GonderildiIsaretle();
    }

    /// <summary>
    /// The JSON shape of the record file. Gonderildi stays false until a send succeeds, and the
    /// timestamp fields are filled only after a verified token.
    /// </summary>
    private sealed class OnayKaydi
    {
        public string LisansKey { get; set; } = "";
        public string Makine { get; set; } = "";
        public string WindowsKullanici { get; set; } = "";
        public string UygulamaSurumu { get; set; } = "";
        public string KayitZamani { get; set; } = "";
        public string KanonikOzet { get; set; } = "";
        public List<SozlesmeOnayi> Onaylar { get; set; } = new();
        public bool Gonderildi { get; set; }
        public string? GonderimZamani { get; set; }

        /// <summary>Nitelikli zaman damgası (sunucu, base64).</summary>
        public string? ZamanDamgasiToken { get; set; }
        public string? ZamanDamgasiZamani { get; set; }
        public string? ZamanDamgasiTsa { get; set; }
    }

    /// <summary>
    /// One lock covers the record file and the stamp file for every read and write in this class.
    /// </summary>
    private static readonly object _kilit = new();
    private static readonly JsonSerializerOptions _jsonAyari = new() { WriteIndented = true };
}
