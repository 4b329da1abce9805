/*
 * Request shape for the satış şart kartı: one SalesConditionFormData header, a list of
 * SalesConditionGridItem lines and a list of EvrakAciklamaItem notes under fixed JsonPropertyName
 * keys, while header and line fields use raw property names. The three members start initialized,
 * so an omitted key leaves an empty object or list rather than null.
 */
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Satış Şart Kartı kayıt/güncelle request.
/// Endpoint: POST /api/v2/crm/satis-sart-karti/satis-sart-karti-kaydet
///           POST /api/v2/crm/satis-sart-karti/satis-sart-karti-guncelle
/// </summary>
public class SalesConditionRequest
{
    [JsonPropertyName("formData")]
    public SalesConditionFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<SalesConditionGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
}

public class SalesConditionFormData
{
    public string? guid { get; set; }
    public string? seri { get; set; }
    public int sira { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public string? cari_ismi { get; set; }
    public int odemePlani { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public string? proje { get; set; }
    public string? depo { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? sorumlu { get; set; }
    public string? teslim_turu { get; set; }
}

public class SalesConditionGridItem
{
    public string? guid { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto1Yuzde { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto2Yuzde { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto3Yuzde { get; set; }
    /// <summary>0 = Normal, 1 = Promosyon</summary>
    public string? sartTipi { get; set; }
    /// <summary>
    /// doviz_kur_no is a non-nullable int and defaults to 0 when not set.
    /// </summary>
    public int doviz_kur_no { get; set; }
}
