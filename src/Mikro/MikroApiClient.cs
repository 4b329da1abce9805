using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace alvatix.Mikro;

/// <summary>
/// Mikro Desktop API (v2) istemcisi. Her istek {TabanAdres}/Api/apiMethods/{metot} adresine POST edilir;
/// gövde {"Mikro": {ApiKey, CalismaYili, FirmaKodu, KullaniciKodu, Sifre, ...}} biçimindedir ve Sifre,
/// "yyyy-MM-dd sifre" metninin MD5 özetidir (küçük harf hex).
/// </summary>
public sealed class MikroApiClient
{
    private readonly HttpClient _http;

    public MikroApiOptions Ayar { get; }

    public MikroApiClient(MikroApiOptions ayar, HttpMessageHandler? handler = null)
    {
        Ayar = ayar;
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    private string MetotAdresi(string metot) => Ayar.TabanAdres + "/Api/apiMethods/" + metot;

    /// <summary>
    /// Servis ayakta mı: adres herhangi bir HTTP yanıtı veriyorsa true (kimlik doğrulamasına bakılmaz),
    /// bağlantı kurulamaz ya da süre dolarsa false.
    /// </summary>
    public async Task<bool> AyaktaMiAsync(CancellationToken ct = default)
    {
        try
        {
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zaman.CancelAfter(TimeSpan.FromSeconds(5));
            using var yanit = await _http.GetAsync(MetotAdresi("HealthCheck"), zaman.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>MikroApi v2 şifre formülü: MD5("yyyy-MM-dd SIFRE"), küçük harf hex; boş şifre boş kalır.</summary>
    public static string SifreHash(string sifre, DateTime tarih)
    {
        if (string.IsNullOrEmpty(sifre)) return "";
        var metin = tarih.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " " + sifre;
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(metin))).ToLowerInvariant();
    }

    /// <summary>Kimlik alanları + metoda özgü alanlarla istek gövdesi.</summary>
    public string Govde(IReadOnlyDictionary<string, object?> alanlar, DateTime simdi)
    {
        var mikro = new JsonObject
        {
            ["ApiKey"] = Ayar.ApiKey,
            ["CalismaYili"] = Ayar.CalismaYili > 0 ? Ayar.CalismaYili : simdi.Year,
            ["FirmaKodu"] = Ayar.FirmaKodu,
            ["KullaniciKodu"] = Ayar.KullaniciKodu,
            ["Sifre"] = SifreHash(Ayar.Sifre, simdi),
        };
        foreach (var (ad, deger) in alanlar)
            mikro[ad] = JsonSerializer.SerializeToNode(deger);
        return new JsonObject { ["Mikro"] = mikro }.ToJsonString();
    }

    /// <summary>
    /// Metodu çağırır ve yanıt gövdesini döndürür. HTTP hatası ya da yanıttaki hata bayrağı
    /// (IsError / StatusCode ≥ 400) MikroApiException olarak fırlatılır.
    /// </summary>
    public async Task<JsonElement> CagirAsync(string metot, IReadOnlyDictionary<string, object?> alanlar, CancellationToken ct = default)
    {
        using var icerik = new StringContent(Govde(alanlar, DateTime.Now), Encoding.UTF8, "application/json");
        using var yanit = await _http.PostAsync(MetotAdresi(metot), icerik, ct).ConfigureAwait(false);
        var govde = await yanit.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        JsonElement kok = default;
        bool jsonMu = false;
        if (!string.IsNullOrWhiteSpace(govde))
        {
            try { kok = JsonDocument.Parse(govde).RootElement.Clone(); jsonMu = true; }
            catch (JsonException) { }
        }

        var hata = jsonMu ? HataMesaji(kok) : null;
        if (!yanit.IsSuccessStatusCode || hata != null)
        {
            var metin = hata ?? govde;
            // 401/403 or a message naming the key marks a rejected ApiKey; a message naming the
            // licence marks a licence problem, so the caller can show the matching hint.
            bool anahtar = yanit.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                           || metin.Contains("apikey", StringComparison.OrdinalIgnoreCase)
                           || metin.Contains("api key", StringComparison.OrdinalIgnoreCase);
            bool lisans = metin.Contains("lisans", StringComparison.OrdinalIgnoreCase);
            throw new MikroApiException(
                yanit.IsSuccessStatusCode ? $"{metot}: {metin}" : $"{metot}: HTTP {(int)yanit.StatusCode} — {metin}",
                gecersizApiKey: anahtar, lisansSorunu: lisans);
        }
        if (!jsonMu)
            throw new MikroApiException($"{metot}: yanıt JSON değil.");
        return kok;
    }

    /// <summary>Yanıtın (ya da "result" dizisinin ilk öğesinin) hata mesajı; hata yoksa null.</summary>
    public static string? HataMesaji(JsonElement kok)
    {
        var e = kok;
        if (e.ValueKind == JsonValueKind.Object && Ozellik(e, "result") is { ValueKind: JsonValueKind.Array } r && r.GetArrayLength() > 0)
            e = r[0];
        if (e.ValueKind != JsonValueKind.Object) return null;

        bool hataVar = Ozellik(e, "IsError") is { ValueKind: JsonValueKind.True }
                       || (Ozellik(e, "StatusCode") is { ValueKind: JsonValueKind.Number } sc && sc.TryGetInt32(out var kod) && kod >= 400);
        if (!hataVar) return null;

        foreach (var ad in new[] { "ErrorMessage", "Message", "error" })
            if (Ozellik(e, ad) is { ValueKind: JsonValueKind.String } m && !string.IsNullOrWhiteSpace(m.GetString()))
                return m.GetString();
        return "Mikro API hata döndürdü.";
    }

    internal static JsonElement? Ozellik(JsonElement e, string ad)
    {
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, ad, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }
}
