/*
 * Defines request bodies for warehouse and stock documents: exit and entry slips, inventory exit
 * and entry slips, stock transfer vouchers, extra cost allocation sheets, warehouse transfer slips
 * and warehouse order slips. Each request pairs a formData header with a gridData list of rows,
 * and most add document notes as raw JSON. Headers mostly nest each field in a small wrapper such
 * as DateData or DepoData, while the transfer slip header uses flat fields and also a SeriSira
 * object. Row types repeat stock code, quantity, price and note fields, with serial number lists
 * and lot data where the document needs them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace alvatix;

/// <summary>
/// WarehouseController.SaveWarehouseExitSlip body parametresi
/// </summary>
public class WarehouseExitSlipRequest
{
    /// <summary>
    /// formData and gridData start as new instances, so a body that omits them still deserialises
    /// to an empty header and an empty row list.
    /// </summary>
    [JsonPropertyName("formData")]
    public WarehouseExitSlipFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<WarehouseExitSlipGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Kept as raw, nullable JSON: null when the key is absent, otherwise whatever array or object
    /// the client sent, left for later code to interpret.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

public class WarehouseExitSlipFormData
{
    /// <summary>
    /// seriSira nests series and sequence; each remaining header field is wrapped in its own
    /// single-property object, so the JSON expects for example tarih: { tarih: ... } rather than a
    /// bare date.
    /// </summary>
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
    /// <summary>
    /// kaynak_depo is a second warehouse field distinct from depo; both default to 0 inside their
    /// wrappers when not sent.
    /// </summary>
    public KaynakDepoData kaynak_depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class WarehouseExitSlipGridItem
{
    /// <summary>
    /// DWA_GUID
    /// </summary>
    public string guid { get; set; }
    public string kodu { get; set; }
    /// <summary>
    /// miktar and birimFiyat are doubles, so fractional quantities and prices are accepted and
    /// missing values become 0.
    /// </summary>
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string gider_kodu { get; set; }
    public string sorm_kodu { get; set; }
    public string proje_kodu { get; set; }
    public int odeme_plani { get; set; }
    /// <summary>
    /// One entry per serial number with its own quantity; null when the row sends no seriNoData.
    /// </summary>
    public List<SeriNoModel> seriNoData { get; set; }
}

/// <summary>
/// InvoiceController.SaveWarehouseEntrySlip body parametresi
/// </summary>
public class WarehouseEntrySlipRequest
{
    [JsonPropertyName("formData")]
    public WarehouseEntrySlipFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<WarehouseEntrySlipGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Same raw JSON handling as the exit slip: null when absent.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

/// <summary>
/// Same nested shape as WarehouseExitSlipFormData, field for field.
/// </summary>
public class WarehouseEntrySlipFormData
{
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
    public KaynakDepoData kaynak_depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class WarehouseEntrySlipGridItem
{
    /// <summary>
    /// Differs from the exit slip row by carrying a nullable delivery date and no gider_kodu.
    /// </summary>
    public string guid { get; set; }
    public string kodu { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string sorm_kodu { get; set; }
    public string proje_kodu { get; set; }
    public int odeme_plani { get; set; }
    public DateTime? teslim_tarihi { get; set; }
    public List<SeriNoModel> seriNoData { get; set; }
}

/// <summary>
/// StockVoucherController.SaveStockTransferVoucher body parametresi
/// </summary>
public class StokVirmanFisiRequest
{
    /// <summary>
    /// This request has no document notes field; only header and rows are bound.
    /// </summary>
    [JsonPropertyName("formData")]
    public StokVirmanFisiFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<StokVirmanFisiGridItem> GridData { get; set; } = new();
}
/// <summary>
/// Like the slip headers but without kaynak_depo, so only one warehouse is sent.
/// </summary>
public class StokVirmanFisiFormData
{
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class StokVirmanFisiGridItem
{
    /// <summary>
    /// DVF_GUID
    /// </summary>
    public string guid { get; set; }
    public string kodu { get; set; }
    /// <summary>
    /// tip is free text; its allowed values are not constrained here.
    /// </summary>
    public string tip { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public double tutar { get; set; }
    public string aciklama { get; set; }
    public string sorm_kodu { get; set; }
    /// <summary>
    /// stok_dovizi and fiyat_dovizi are integer currency codes; each defaults to 0 when not sent.
    /// </summary>
    public int stok_dovizi { get; set; }
    public int fiyat_dovizi { get; set; }

    /// <summary>
    /// The three rates are nullable, so a rate the client leaves out stays null instead of reading
    /// as 0.
    /// </summary>
    public double? altDovizKuru { get; set; }

    public double? stokDovizKuru { get; set; }

    public double? satisFiyatDovizKuru { get; set; }
}
/// <summary>
/// InflationAidCostSheetController.SaveInflationAid... body parametresi
/// </summary>
public class IlaveMaliyetYedirmeFisiRequest
{
    [JsonPropertyName("formData")]
    public IlaveMaliyetYedirmeFisiFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<IlaveMaliyetYedirmeFisiGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Typed as a list of items rather than raw JSON, unlike the slip requests, and null when the
    /// key is absent.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class IlaveMaliyetYedirmeFisiFormData
{
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
    public KaynakDepoData kaynak_depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class IlaveMaliyetYedirmeFisiGridItem
{
    /// <summary>
    /// GUID
    /// </summary>
    public string guid { get; set; }
    /// <summary>
    /// No quantity field: a row carries only a unit price, codes and a warehouse.
    /// </summary>
    public string kodu { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string gider_kodu { get; set; }
    public string sorm_kodu { get; set; }
    public double depo { get; set; }
}
/// <summary>
/// WarehouseController.SaveInventoryExitSlip body parametresi
/// </summary>
public class InventoryExitSlipRequest
{
    [JsonPropertyName("formData")]
    public InventoryExitSlipFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<InventoryExitSlipGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

/// <summary>
/// Same nested header shape as the warehouse exit slip.
/// </summary>
public class InventoryExitSlipFormData
{
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
    public KaynakDepoData kaynak_depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class InventoryExitSlipGridItem
{
    /// <summary>
    /// SPS_GUID
    /// </summary>
    public string guid { get; set; }
    public string kodu { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string gider_kodu { get; set; }
    public string sorm_kodu { get; set; }
    public string proje_kodu { get; set; }
    /// <summary>
    /// Lot data travels as a single string per row, beside the serial number list.
    /// </summary>
    public string partiLot { get; set; }
    public List<SeriNoModel> seriNoData { get; set; }
}
/// <summary>
/// InvoiceController.SaveInventoryEntrySlip body parametresi
/// </summary>
public class InventoryEntrySlipRequest
{
    [JsonPropertyName("formData")]
    public InventoryEntrySlipFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<InventoryEntrySlipGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

public class InventoryEntrySlipFormData
{
    public SeriSira seriSira { get; set; }
    public DateData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihiData belge_tarihi { get; set; }
    public DepoData depo { get; set; }
    public KaynakDepoData kaynak_depo { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class InventoryEntrySlipGridItem
{
    /// <summary>
    /// Field for field the same as InventoryExitSlipGridItem.
    /// </summary>
    public string guid { get; set; }
    public string kodu { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string gider_kodu { get; set; }
    public string sorm_kodu { get; set; }
    public string proje_kodu { get; set; }
    public string partiLot { get; set; }
    public List<SeriNoModel> seriNoData { get; set; }
}
/// <summary>
/// SaveWarehouseTransferSlip / islem endpoint body parametresi
/// </summary>
public class WarehouseTransferSlipRequest
{
    [JsonPropertyName("formData")]
    public WarehouseTransferSlipFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<WarehouseTransferSlipGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    /// <summary>
    /// Flag sent with the body; defaults to false when omitted.
    /// </summary>
    public bool isAktarim { get; set; }
}

public class WarehouseTransferSlipFormData
{
    /// <summary>
    /// Series and sequence can arrive both nested in seriSira and flat in seri and sira; each binds
    /// independently.
    /// </summary>
    public SeriSira seriSira { get; set; }
    public string? seri { get; set; }
    public int sira { get; set; }
    /// <summary>
    /// Unlike the other headers, dates, document number and warehouses are bare values, so the JSON
    /// sends tarih as a date string, not a wrapper object.
    /// </summary>
    public DateTime? tarih { get; set; }
    public string? belge_no { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public int depo { get; set; }
    public int kaynak_depo { get; set; }
    public string? tasiyici_firma { get; set; }
    public int senaryo_turu { get; set; }
    public int irsaliye_tipi { get; set; }

    /// <summary>
    /// Driver details arrive both as two SoforData objects and as flat fields with a 2 suffix for
    /// the second driver.
    /// </summary>
    public SoforData sofor1 { get; set; }
    public SoforData sofor2 { get; set; }

    public string? sofor_adi { get; set; }
    public string? sofor_soyad { get; set; }
    public string? sofor_tc { get; set; }
    public string? sofor_kod { get; set; }

    public string? sofor_adi2 { get; set; }
    public string? sofor_soyad2 { get; set; }
    public string? sofor_tc2 { get; set; }
    public string? sofor_kod2 { get; set; }

    /// <summary>
    /// All plate, chain and transport text fields are nullable strings and stay null when absent.
    /// </summary>
    public string? arac_plaka { get; set; }
    public string? dorse_plaka { get; set; }
    public string? dorse_plaka2 { get; set; }

    public string? zincir_toptanci { get; set; }
    public string? zincir_bayi { get; set; }

    public DateTime? matbu_tarihi { get; set; }
    public string? matbu_belge_no { get; set; }
    public string? kargo_no { get; set; }
    public string? asama_no { get; set; }
    public string? tasima_yontemi { get; set; }
    public string? arac_tip { get; set; }
    public string? guzergah_kodu { get; set; }
    public string? detay_bilgi { get; set; }

    /// <summary>
    /// These three times are nullable and stay null when not sent.
    /// </summary>
    public DateTime? baslama_zamani { get; set; }
    public DateTime? bitis_zamani { get; set; }
    public DateTime? asil_teslim_tarihi { get; set; }
}

/// <summary>
/// Groups the four sofor_ fields for one driver, matching the flat fields in the header.
/// </summary>
public class SoforData
{
    public string? sofor_adi { get; set; }
    public string? sofor_soyad { get; set; }
    public string? sofor_tc { get; set; }
    public string? sofor_kod { get; set; }
}

public class WarehouseTransferSlipGridItem
{
    public string guid { get; set; }
    public string kodu { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public string aciklama { get; set; }
    public string ssip_Guid { get; set; }
    /// <summary>
    /// teslim_miktar is a separate double from miktar and defaults to 0 when not sent.
    /// </summary>
    public double teslim_miktar { get; set; }
    public List<SeriNoModel> seriNoData { get; set; }
    public string partiLot { get; set; }
}
/// <summary>
/// StockOrderOrderController.SaveStockOrderOrder ve toplu onay icin KademeliOnayAktif body
/// </summary>
public class WarehouseOrderSlipRequest
{
    [JsonPropertyName("formData")]
    public WarehouseOrderOrderFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<WarehouseOrderOrderGridItem> GridData { get; set; } = new();

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    /// <summary>
    /// Nullable flag, so the absence of kademeliOnayAktif reads as null rather than false.
    /// </summary>
    [JsonPropertyName("kademeliOnayAktif")]
    public bool? KademeliOnayAktif { get; set; }
}

/// <summary>
/// Depo sipariş fişinin başlık verisi; alanları henüz kullanılmıyor.
/// </summary>
public class WarehouseOrderOrderFormData
{
}

/// <summary>
/// Single-field wrapper for asil_teslim_tarihi, in the same style as DateData.
/// </summary>
public class AsilTeslimTarihiData
{
    public DateTime? asil_teslim_tarihi { get; set; }
}

/// <summary>
/// gridData dizisindeki elemanlar
/// </summary>
public class WarehouseOrderOrderGridItem
{
    /// <summary>
    /// DWA_GUID
    /// </summary>
    public string guid { get; set; }

    public string kodu { get; set; }

    public double miktar { get; set; }

    public double birimFiyat { get; set; }

    public string aciklama { get; set; }

    /// <summary>
    /// proje, srm_merkezi, hedef_depo and kaynak_depo are per-row strings here, whereas the slip
    /// headers carry warehouses as ints.
    /// </summary>
    public string proje { get; set; }

    public string srm_merkezi { get; set; }

    public string hedef_depo { get; set; }

    public string kaynak_depo { get; set; }

    public List<SeriNoModel> seriNoData { get; set; }

    /// <summary>
    /// onay_durumu is kept as raw, nullable JSON, so any value kind binds and an absent key gives
    /// null.
    /// </summary>
    [JsonPropertyName("onay_durumu")]
    public JsonElement? onay_durumu { get; set; }
}

/// <summary>
/// ProjeData and SorumlulukMerkeziData are single nullable string wrappers in the same style as
/// BelgeNoData.
/// </summary>
public class ProjeData
{
    public string? proje { get; set; }
}

public class SorumlulukMerkeziData
{
    public string? sorumlulukMerkezi { get; set; }
}

/// <summary>
/// Series and sequence pair used by the inventory headers above: evrak_seri may be null, evrak_sira
/// defaults to 0.
/// </summary>
public class SeriSira
{
    public string? evrak_seri { get; set; }
    public int evrak_sira { get; set; }
}
