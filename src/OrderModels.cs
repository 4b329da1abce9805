/*
 * Request and response shapes for sipariş documents. OrderRequest wraps an OrderFormData header
 * and OrderGridItem lines with extra texts, optional record markers and a raw JSON tevkifat block.
 * OrderListRequest and OrderOperationRequest are two list filters, and OrderOperationResponse
 * receives an untyped data and summary pair. Only OrderRequest pins its keys with
 * JsonPropertyName; the rest use raw property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

// ── Sipariş kaydet/güncelle request ──
public class OrderRequest
{
    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }

    [JsonPropertyName("ilaveAciklama2")]
    public string? IlaveAciklama2 { get; set; }

    [JsonPropertyName("ilaveAciklama3")]
    public string? IlaveAciklama3 { get; set; }

    /// <summary>
    /// Because TevkifatData is a JsonElement?, whatever JSON arrives under tevkifatData is kept
    /// as-is with no typed model and written back unchanged; leave it null when there is no block,
    /// since an undefined JsonElement cannot be serialized.
    /// </summary>
    [JsonPropertyName("tevkifatData")]
    public JsonElement? TevkifatData { get; set; }

    [JsonPropertyName("kayitTuru")]
    public string? KayitTuru { get; set; }

    [JsonPropertyName("kayitId")]
    public string? KayitId { get; set; }

    /// <summary>
    /// PartiLotEksi is nullable, so leaving it unset sends null rather than 0.
    /// </summary>
    [JsonPropertyName("partiLotEksi")]
    public int? PartiLotEksi { get; set; }

    [JsonPropertyName("formData")]
    public OrderFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<OrderGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
}

public class OrderFormData
{
    public string? guid { get; set; }
    public string? seri { get; set; }
    public int sira { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public DateTime? gecerlilik_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public string? cari_ismi { get; set; }
    public int cari_turu { get; set; }
    public int odemePlani { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public string? depo { get; set; }
    public string? sorumlu { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? proje { get; set; }
    public string? teslim_turu { get; set; }
    public string? iade_fat_no { get; set; }
    public DateTime? iade_fatura_tarihi { get; set; }
    /// <summary>
    /// The header mixes snake_case keys with PascalCase ones such as OnaylayanKulNo, CagrilabilirFl
    /// and ProgramId; without JsonPropertyName each key is the property name as written unless a
    /// naming policy applies, so renaming a property changes its wire key.
    /// </summary>
    public int? cariAdresNo { get; set; }
    public DateTime? asil_teslim_tarihi { get; set; }
    public int? OnaylayanKulNo { get; set; }
    public int? CagrilabilirFl { get; set; }
    public int? ProgramId { get; set; }
    public string? evrak_seri { get; set; }
    public int? evrak_sira { get; set; }
    public string? ihracat_kodu { get; set; }
}

public class OrderGridItem
{
    public string? guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public string? birim { get; set; }
    public string? stok_barkod { get; set; }
    public double miktar { get; set; }
    /// <summary>
    /// eskiMiktar and eldeki_miktar sit beside miktar as separate doubles; none is derived from
    /// another inside this type.
    /// </summary>
    public double eskiMiktar { get; set; }
    public double eldeki_miktar { get; set; }
    public double birimFiyat { get; set; }
    public int birimNumarasi { get; set; }
    public TaxInfo? vergi { get; set; }
    public double vergi_fiyati { get; set; }
    public double iskonto1 { get; set; }
    /// <summary>
    /// iskonto1 to iskonto3 each have a matching Yuzde field, but iskonto4 to iskonto6 do not; all
    /// six iskonto and four masraf slots have a nullable Tip int that stays null when unset, while
    /// the value fields default to 0.
    /// </summary>
    public double iskonto1Yuzde { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto2Yuzde { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto3Yuzde { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    public double iskonto6 { get; set; }
    public int? iskonto1Tip { get; set; }
    public int? iskonto2Tip { get; set; }
    public int? iskonto3Tip { get; set; }
    public int? iskonto4Tip { get; set; }
    public int? iskonto5Tip { get; set; }
    public int? iskonto6Tip { get; set; }
    public double masraf1 { get; set; }
    public double masraf2 { get; set; }
    public double masraf3 { get; set; }
    public double masraf4 { get; set; }
    public int? masraf1Tip { get; set; }
    public int? masraf2Tip { get; set; }
    public int? masraf3Tip { get; set; }
    public int? masraf4Tip { get; set; }
    public double masvergi_fiyati { get; set; }
    public double otvVergi { get; set; }
    public double otvTutar { get; set; }
    public double tutar { get; set; }
    public string? aciklama { get; set; }
    public int sira_no { get; set; }
    public string? sip_teklif_uid { get; set; }
    public string? tkl_guid { get; set; }
    public double teslim_miktar { get; set; }
    public DateTime? teslim_tarihi { get; set; }
    /// <summary>
    /// eklemeTuru is a non-nullable int, so a line that does not set it is sent with 0.
    /// </summary>
    public int eklemeTuru { get; set; }
    public double alis { get; set; }
    public string? proje { get; set; }
    public string? srm_merkezi { get; set; }
    public string? depo { get; set; }
    public string? partiLot { get; set; }
}

// ── Sipariş listesi request ──
public class OrderListRequest
{
    /// <summary>
    /// ilk_tarih and son_tarih are DateTime here, so they serialize as ISO 8601 date-times such as
    /// 2025-01-01T00:00:00, and siparis_turu is a string.
    /// </summary>
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    /// <summary>0: Sipariş, 1: İrsaliye, 2: Fatura vb.</summary>
    public string? siparis_turu { get; set; }
    /// <summary>Açıklamaları getir</summary>
    public bool aciklama { get; set; }
    /// <summary>Proje filtresi (null = tüm projeler)</summary>
    public string? proje_kodu { get; set; }
    /// <summary>Yetki filtresi: kullanıcının onaylayabileceği max fiyat (null = filtre yok)</summary>
    public int? gorebilecegiEvraklar { get; set; }
    /// <summary>Program ID kodu</summary>
    public string? program_id { get; set; }
    /// <summary>Kullanıcı kodu</summary>
    public string? kullanici_kodu { get; set; }
    /// <summary>Onay durumunu Mikro'dan al</summary>
    public bool onayDurumuMikroDan { get; set; }
    /// <summary>Fiyat listesini getir</summary>
    public bool fiyatListesiGor { get; set; } = true;
}

// ── Sipariş operasyon listesi request (order-operation-list) ──
public class OrderOperationRequest
{
    /// <summary>"2025-01-01" formatında string</summary>
    public string? ilk_tarih { get; set; }
    /// <summary>
    /// Unlike OrderListRequest, the dates here are caller-formatted strings that nothing checks,
    /// and the type filter is the int siparisTur; both request types start fiyatListesiGor as true,
    /// so a new request, or one read from JSON without that key, sends true.
    /// </summary>
    public string? son_tarih { get; set; }
    /// <summary>0: Sipariş, 1: İrsaliye, 2: Fatura</summary>
    public int siparisTur { get; set; }
    /// <summary>Açıklamaları getir</summary>
    public bool aciklama { get; set; }
    /// <summary>Proje filtresi (null = tüm projeler)</summary>
    public string? proje_kodu { get; set; }
    /// <summary>0: Sipariş tarihi, 1: Evrak tarihi</summary>
    public int tarihTuru { get; set; }
    /// <summary>Yetki filtresi: max fiyat (null = filtre yok)</summary>
    public int? gorebilecegiEvraklar { get; set; }
    /// <summary>Program ID kodu</summary>
    public string? program_id { get; set; }
    /// <summary>Kullanıcı kodu</summary>
    public string? kullanici_kodu { get; set; }
    /// <summary>Fiyat listesini getir</summary>
    public bool fiyatListesiGor { get; set; } = true;
}

// API'den dönen wrapper: { data, summary }
// data item'lar dinamik nesneler olarak geliyor
public class OrderOperationResponse
{
    /// <summary>
    /// With System.Text.Json, each item in data and the summary object arrive as JsonElement
    /// values, so callers read them through the JsonElement API rather than casting to a model
    /// type; a missing key leaves the property null.
    /// </summary>
    public List<object>? data { get; set; }
    public object? summary { get; set; }
}
