/*
 * Defines the purchase invoice request: a header form, line items and description lines. Only the
 * three top-level collections have pinned JSON keys; every other property, including the nested
 * form and line fields, is matched by its own name under the serializer's options. Value-type
 * fields such as dates, numbers and flags are non-nullable, so anything the client omits arrives
 * as its default rather than null.
 */
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Alış faturası istek DTO'su
/// </summary>
public class PurchaseInvoiceRequest
{
    [JsonPropertyName("formData")]
    public PurchaseInvoiceFormData FormData { get; set; } = new();
    
    [JsonPropertyName("gridData")]
    public List<PurchaseInvoiceGridItem> GridData { get; set; } = new();
    
    /// <summary>
    /// Uses EvrakAciklamaData, a single aciklama field, rather than the EvrakAciklamaItem type the
    /// other request models use.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaData> EvrakAciklamalari { get; set; } = new();
    
    /// <summary>
    /// Has no attribute, so the key name depends on the serializer's naming and case options.
    /// </summary>
    public string? ilaveAciklama { get; set; }
    
    public string? ilaveAciklama2 { get; set; }
    
    public string? ilaveAciklama3 { get; set; }
    
    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    public bool isAktarim { get; set; }
}

/// <summary>
/// Alış faturası form verileri DTO'su
/// </summary>
public class PurchaseInvoiceFormData
{
    public string? seri { get; set; }
    public int sira { get; set; }
    /// <summary>
    /// Every DateTime in this form is non-nullable, so an omitted date becomes DateTime.MinValue
    /// and cannot be told apart from a value deliberately sent as that.
    /// </summary>
    public DateTime tarih { get; set; }
    public string? belge_no { get; set; }
    public DateTime belge_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public string? sorumlu { get; set; }
    /// <summary>
    /// Unlike HavaleEvrakDovizData, the rate has no default here, so an omitted rate reads as 0,
    /// not 1.
    /// </summary>
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public int odemePlani { get; set; }
    public int depo { get; set; }
    public DateTime sevk_tarihi { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? senaryo_turu { get; set; }
    public string? irsaliye_tipi { get; set; }
    public string? sevk_yetkilisi { get; set; }
    public string? proje { get; set; }
    public string? tasiyici_firma { get; set; }
    public string? sofor_adi { get; set; }
    public string? sofor_soyad { get; set; }
    public string? sofor_adi2 { get; set; }
    public string? sofor_soyad2 { get; set; }
    public string? sofor_tc { get; set; }
    public string? sofor_tc2 { get; set; }
    public string? sofor_kod { get; set; }
    public string? sofor_kod2 { get; set; }
    public string? arac_plaka { get; set; }
    public string? dorse_plaka { get; set; }
    public string? dorse_plaka2 { get; set; }
    public string? zincir_toptanci { get; set; }
    public string? zincir_bayi { get; set; }
    public DateTime matbu_tarihi { get; set; }
    public string? matbu_belge_no { get; set; }
    public string? kargo_no { get; set; }
    public int asama_no { get; set; }
    public int tasima_yontemi { get; set; }
    public string? arac_tip { get; set; }
    public string? guzergah_kodu { get; set; }
    public string? detay_bilgi { get; set; }
    public DateTime baslama_zamani { get; set; }
    public DateTime bitis_zamani { get; set; }
    public DateTime asil_teslim_tarihi { get; set; }
}

/// <summary>
/// Alış faturası grid item DTO'su
/// </summary>
public class PurchaseInvoiceGridItem
{
    public string? kodu { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    public string? aciklama { get; set; }
    /// <summary>
    /// Kept as a string rather than Guid, so its format is not checked when the body is read.
    /// </summary>
    public string? sip_Guid { get; set; }
    public string? partiLot { get; set; }
    /// <summary>
    /// An int, while partiLot above is a string; omitted, it reads as 0.
    /// </summary>
    public int lotNo { get; set; }
    public bool durum { get; set; }
    public double vergi_fiyati { get; set; }
    public double sip_teslim_miktar { get; set; }
    /// <summary>
    /// Nested object, so the JSON form is "vergi": {"kdvNo": n}; if omitted, vergi stays null.
    /// </summary>
    public VergiPntr? vergi { get; set; }
}

public class VergiPntr
{
    public int kdvNo { get; set; }
}

public class EvrakAciklamaData
{
    public string? aciklama { get; set; }
}
