/*
 * Request shapes for the teklif document. OfferRequest wraps an OfferFormData header,
 * OfferGridItem lines, EvrakAciklamaItem notes, three optional extra texts and an optional list of
 * OfferStage entries; OfferListRequest filters a date range and can carry an
 * OfferYetkiParametreleri block. The request wrapper pins its keys with JsonPropertyName, while
 * the inner types use raw property names.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// ── Teklif kaydet/güncelle request ──
// API wrapper key'leri: formData, gridData, evrakAciklamalari
public class OfferRequest
{
    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }

    [JsonPropertyName("ilaveAciklama2")]
    public string? IlaveAciklama2 { get; set; }

    [JsonPropertyName("ilaveAciklama3")]
    public string? IlaveAciklama3 { get; set; }

    /// <summary>
    /// EvrakAsamalari has no initializer, unlike the three collections below, so it stays null when
    /// absent and serializes as null under default options.
    /// </summary>
    [JsonPropertyName("evrakAsamalari")]
    public List<OfferStage>? EvrakAsamalari { get; set; }

    [JsonPropertyName("formData")]
    public OfferFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<OfferGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
}

public class OfferFormData
{
    public string? guid { get; set; }
    public string? teklif_kodu { get; set; }
    public int teklif_no { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public DateTime? gecerlilik_tarihi { get; set; }
    /// <summary>
    /// cari_turu, odemePlani and doviz are plain ints, so an omitted value is sent and read as 0
    /// rather than null; the string and DateTime? fields become null instead.
    /// </summary>
    public int cari_turu { get; set; }
    public string? cari_kodu { get; set; }
    public int odemePlani { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public string? depo { get; set; }
    public string? sorumlu { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? proje { get; set; }
    public string? teslim_turu { get; set; }
}

public class OfferGridItem
{
    public string? guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public int birimNumarasi { get; set; }
    public TaxInfo? vergi { get; set; }
    public double vergi_fiyati { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    /// <summary>
    /// tutar is a stored line total sent alongside miktar, birimFiyat and the five iskonto values;
    /// nothing in this type recomputes it from them.
    /// </summary>
    public double tutar { get; set; }
    public string? aciklama { get; set; }
    public string? srm_merkezi { get; set; }
    public string? proje { get; set; }
    public string? depo { get; set; }
}

// ── Teklif listesi request ──
public class OfferListRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    public int teklif_turu { get; set; }
    public bool aciklama { get; set; }
    public OfferYetkiParametreleri? yetkiParametreleri { get; set; }
}

public class OfferYetkiParametreleri
{
    public bool teklifOnaylayabilir { get; set; }
    /// <summary>
    /// The min and max bounds default to 0, so a new OfferYetkiParametreleri sends a 0 to 0 range
    /// unless both are set.
    /// </summary>
    public double onaylayabilecegiFiyatMin { get; set; }
    public double onaylayabilecegiFiyatMax { get; set; }
    public List<string>? onaylayabilecegiProjeler { get; set; }
    public List<string>? onaylayabilecegiSrmMerkezleri { get; set; }
}

public class OfferStage
{
    public string? asama { get; set; }
    public string? aciklama { get; set; }
    /// <summary>
    /// kayit_tarihi and islem_tarihi are non-nullable, so an unset stage sends DateTime.MinValue,
    /// written as 0001-01-01T00:00:00.
    /// </summary>
    public DateTime kayit_tarihi { get; set; }
    public DateTime islem_tarihi { get; set; }
}
