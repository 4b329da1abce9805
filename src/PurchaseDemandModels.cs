/*
 * Request shapes for the satın alma talebi document. PurchaseDemandRequest wraps a
 * PurchaseDemandFormData header, PurchaseDemandGridItem lines, EvrakAciklamaItem notes and three
 * optional extra texts. PurchaseDemandListRequest filters by date range and telep_durumu, with an
 * optional PurchaseDemandYetkiParametreleri block. Lines carry quantities and unit numbers but no
 * price fields; price bounds appear only in that block.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// ── Satın alma talebi kaydet/güncelle request ──
public class PurchaseDemandRequest
{
    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }

    [JsonPropertyName("ilaveAciklama2")]
    public string? IlaveAciklama2 { get; set; }

    [JsonPropertyName("ilaveAciklama3")]
    public string? IlaveAciklama3 { get; set; }

    [JsonPropertyName("formData")]
    public PurchaseDemandFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<PurchaseDemandGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
}

public class PurchaseDemandFormData
{
    public string? guid { get; set; }
    public string? seri { get; set; }
    public int sira { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string? sorumlu { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? depo { get; set; }
    public string? proje { get; set; }
    public int? OnaylayanKulNo { get; set; }
    public int? CagrilabilirFl { get; set; }
    public int? ProgramId { get; set; }
}

public class PurchaseDemandGridItem
{
    public string? guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public double miktar { get; set; }
    public int birimNumarasi { get; set; }
    public string? aciklama { get; set; }
    public string? aciklama2 { get; set; }
    /// <summary>
    /// asil_teslim_tarihi is a non-nullable DateTime here, unlike the nullable one on
    /// OrderFormData, so a line without a date is sent as 0001-01-01T00:00:00, and one read without
    /// the key holds DateTime.MinValue.
    /// </summary>
    public DateTime asil_teslim_tarihi { get; set; }
    public string? srm_merkezi { get; set; }
    public string? depo { get; set; }
    public string? proje { get; set; }
    public string? grupKodu1 { get; set; }
    public string? grupKodu2 { get; set; }
    public string? grupKodu3 { get; set; }
    /// <summary>
    /// sira_no is a plain int that defaults to 0, so lines built without setting it all carry the
    /// same 0.
    /// </summary>
    public int sira_no { get; set; }
}

// ── Satın alma talebi listesi request ──
public class PurchaseDemandListRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    /// <summary>
    /// telep_durumu keeps that spelling, so the JSON key is telep_durumu as well.
    /// </summary>
    public string? telep_durumu { get; set; }
    public PurchaseDemandYetkiParametreleri? yetkiParametreleri { get; set; }
}

public class PurchaseDemandYetkiParametreleri
{
    public bool talepOnaylayabilir { get; set; }
    public double onaylayabilecegiFiyatMin { get; set; }
    public double onaylayabilecegiFiyatMax { get; set; }
    public List<string>? onaylayabilecegiProjeler { get; set; }
    public List<string>? onaylayabilecegiSrmMerkezleri { get; set; }
    /// <summary>
    /// Compared with OfferYetkiParametreleri, this block adds talepGorunumRadioValue and
    /// kullaniciKodu as strings; its min and max doubles also default to 0.
    /// </summary>
    public string? talepGorunumRadioValue { get; set; }
    public string? kullaniciKodu { get; set; }
}
