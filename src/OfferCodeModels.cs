/*
 * Request body with small single-field wrapper types. Each wrapper nests one string under a key
 * equal to its parent's key, so the body is two levels deep: setting Proje to new ProjectData {
 * Proje = "P1" } serializes as "proje":{"proje":"P1"}, and TeklifKodu likewise yields
 * "teklif_kodu":{"teklif_kodu":...}.
 */
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Otomatik teklif kodu oluşturma request modeli.
/// Endpoint: POST /api/v2/crm/teklif/teklif-kodu-olustur
/// </summary>
public class OfferCodeRequest
{
    [JsonPropertyName("teklif_kodu")]
    public OfferCodeData? TeklifKodu { get; set; }

    [JsonPropertyName("proje")]
    public ProjectData? Proje { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public RespCenterData? SorumlulukMerkezi { get; set; }

    [JsonPropertyName("sorumlu")]
    public UserData? Sorumlu { get; set; }

    [JsonPropertyName("baslangicTarihi")]
    public DateTime? BaslangicTarihi { get; set; }

    [JsonPropertyName("gecerlilikTarihi")]
    public DateTime? GecerlilikTarihi { get; set; }

    [JsonPropertyName("teslimTarihi")]
    public DateTime? TeslimTarihi { get; set; }

    /// <summary>
    /// The wire key is teklif_Guid with an upper-case G, breaking the pattern of the other keys;
    /// the three date fields above serialize as null when unset.
    /// </summary>
    [JsonPropertyName("teklif_Guid")]
    public string? TeklifGuid { get; set; }
}

public class OfferCodeData
{
    [JsonPropertyName("teklif_kodu")]
    public string? TeklifKodu { get; set; }

    [JsonPropertyName("teklif_ismi")]
    public string? TeklifIsmi { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }
}

public class ProjectData
{
    [JsonPropertyName("proje")]
    public string? Proje { get; set; }
}

public class RespCenterData
{
    [JsonPropertyName("sorumlulukMerkezi")]
    public string? SorumlulukMerkezi { get; set; }
}

public class UserData
{
    [JsonPropertyName("sorumlu")]
    public string? Sorumlu { get; set; }
}

// ── Müşteri Tip Parametreleri ──

public class BagliFirmaData
{
    /// <summary>
    /// BagliFirmaData, SubeData, TipData and FiyatListesiData follow the same single-string wrapper
    /// shape but are not referenced by OfferCodeRequest.
    /// </summary>
    [JsonPropertyName("bagliFirma")]
    public string? BagliFirma { get; set; }
}

public class SubeData
{
    [JsonPropertyName("subeler")]
    public string? Subeler { get; set; }
}

public class TipData
{
    [JsonPropertyName("tip")]
    public string? Tip { get; set; }
}

public class FiyatListesiData
{
    [JsonPropertyName("fiyatListesi")]
    public string? FiyatListesi { get; set; }
}
