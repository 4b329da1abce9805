/*
 * Request shapes for the Alınan SMM document: a full body and a date-range list filter, both bound
 * to JSON by System.Text.Json. AlinanSMMRequest holds request-level numbers beside one
 * AlinanSMMFormData header, a list of AlinanSMMGridItem lines and a list of EvrakAciklamaItem
 * entries.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class AlinanSMMRequest
{
    [JsonPropertyName("gelirVergisiNo")]
    public int GelirVergisiNo { get; set; }

    [JsonPropertyName("secilenStopaj")]
    public double SecilenStopaj { get; set; }

    [JsonPropertyName("secilenFonPayi")]
    public double SecilenFonPayi { get; set; }

    [JsonPropertyName("tevkifatToplam")]
    public double TevkifatToplam { get; set; }

    /// <summary>
    /// FormData, GridData and EvrakAciklamalari start as empty objects, so a request built in code,
    /// or read from JSON that omits these keys, does not hold null here; only an explicit JSON null
    /// replaces them.
    /// </summary>
    [JsonPropertyName("formData")]
    public AlinanSMMFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<AlinanSMMGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
}

public class AlinanSMMFormData
{
    /// <summary>
    /// Header and line properties have no JsonPropertyName, so their lowercase names are the wire
    /// keys unless the serializer options apply a naming policy.
    /// </summary>
    public string? guid { get; set; }
    public string? seri { get; set; }
    public int sira { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public string? kapayan_hesap { get; set; }
    /// <summary>
    /// norIade and nor_iade are two independent properties with two JSON keys; setting one leaves
    /// the other at 0.
    /// </summary>
    public int norIade { get; set; }
    public int nor_iade { get; set; }
    public string? sorumlu { get; set; }
    public string? proje { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public string? sorumlulukMerkezi { get; set; }
}

public class AlinanSMMGridItem
{
    public string? guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public TaxInfo? vergi { get; set; }
    public double vergi_fiyati { get; set; }
    public string? proje_kodu { get; set; }
    public string? sorm_kodu { get; set; }
    public string? aciklama { get; set; }
    public int odemePlani { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
}

// ── Alınan SMM listesi request ──
public class AlinanSMMListRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
}
