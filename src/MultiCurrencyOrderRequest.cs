/*
 * Describes the body of a multi-currency order save: a header in formData, one grid row per order
 * line, document notes, three free-text extra notes, raw withholding data, the currencies in use
 * and a nullable lot flag. Each grid row carries its own quantity, unit price, six discount
 * fields, tax, totals, delivery details, lot data and a currency with its rate, so lines in one
 * order can use different currencies. formData's doviz and doviz_kuru hold a document-level
 * currency and rate alongside the per-line ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace alvatix;

/// <summary>
/// MultiCurrencyOrderController.InsertGridMultiCurrencyOrders body parametresi
/// </summary>
public class MultiCurrencyOrderRequest
{
    /// <summary>
    /// Initialised to empty objects so a body without formData, gridData or evrakAciklamalari still
    /// yields non-null values; the later properties have no initialiser and stay null when omitted.
    /// </summary>
    [JsonPropertyName("formData")]
    public MultiCurrencyOrderFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<MultiCurrencyOrderGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();

    [JsonPropertyName("ilaveAciklama")]
    public string IlaveAciklama { get; set; }

    [JsonPropertyName("ilaveAciklama2")]
    public string IlaveAciklama2 { get; set; }

    [JsonPropertyName("ilaveAciklama3")]
    public string IlaveAciklama3 { get; set; }

    /// <summary>
    /// Kept as raw, nullable JSON, so it is null when the key is missing and otherwise holds
    /// whatever shape was sent.
    /// </summary>
    [JsonPropertyName("tevkifatData")]
    public JsonElement? TevkifatData { get; set; }

    [JsonPropertyName("dovizler")]
    public List<DovizListItem> Dovizler { get; set; }

    /// <summary>
    /// Nullable so an omitted value can be told apart from zero.
    /// </summary>
    [JsonPropertyName("partiLotEksi")]
    public int? PartiLotEksi { get; set; }
}

/// <summary>
/// dovizler dizisindeki elemanlar
/// </summary>
public class DovizListItem
{
    /// <summary>
    /// ERGA_DOVIZ_KODU
    /// </summary>
    public int kur_no { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class MultiCurrencyOrderGridItem
{
    /// <summary>
    /// ERK_GUID
    /// </summary>
    public string guid { get; set; }

    /// <summary>
    /// STOK_KODU
    /// </summary>
    public string kodu { get; set; }

    /// <summary>
    /// STOK_ISMI
    /// </summary>
    public string isim { get; set; }

    /// <summary>
    /// STOK_CINSI
    /// </summary>
    public string cinsi { get; set; }

    /// <summary>
    /// ERK_MIKTAR
    /// </summary>
    public double miktar { get; set; }

    /// <summary>
    /// ERK_BIRIMFIYAT
    /// </summary>
    public double birimFiyat { get; set; }

    /// <summary>
    /// Six separate discount fields, each defaulting to 0 when not sent.
    /// </summary>
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    public double iskonto6 { get; set; }

    /// <summary>
    /// KDV yuzdesi (vergi.guid/oran yapisi)
    /// </summary>
    public TaxInfo vergi { get; set; }

    /// <summary>
    /// ERK_KDV_FIYAT
    /// </summary>
    public double vergi_fiyati { get; set; }

    /// <summary>
    /// ERK_TUTARI
    /// </summary>
    public double masvergi_fiyati { get; set; }

    /// <summary>
    /// ERK_MIKTARALIS
    /// </summary>
    public double alis { get; set; }

    public string aciklama { get; set; }

    public DateTime? teslim_tarihi { get; set; }

    public string tkl_guid { get; set; }
    public double teslim_miktar { get; set; }

    public string partiLot { get; set; }
    public int? lotNo { get; set; }

    /// <summary>
    /// Per-line currency; its kur_no and fiyat let each row carry its own rate independent of
    /// formData.doviz_kuru.
    /// </summary>
    public MultiCurrencyOrderDovizInfo doviz { get; set; }

    public int sira_no { get; set; }
}

public class MultiCurrencyOrderDovizInfo
{
    public int kur_no { get; set; }

    /// <summary>
    /// Fiyat çarpanı
    /// </summary>
    public double fiyat { get; set; }
}

/// <summary>
/// formData alani
/// </summary>
public class MultiCurrencyOrderFormData
{
    public string seri { get; set; }
    public int sira { get; set; }
    public DateTime? tarih { get; set; }
    public string belge_no { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string sorumlu { get; set; }
    public string cari_kodu { get; set; }
    public string cari_ismi { get; set; }
    public int odemePlani { get; set; }
    public string sorumlulukMerkezi { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public string teslim_turu { get; set; }
    public string proje { get; set; }
    public int depo { get; set; }
    /// <summary>
    /// Nullable so a missing value stays null instead of reading as 0.
    /// </summary>
    public int? OnaylayanKulNo { get; set; }
    public int? CagrilabilirFl { get; set; }
}
