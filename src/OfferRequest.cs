/*
 * Declares the data classes that System.Text.Json fills from request bodies for offer lines,
 * multi-currency offers, sales and purchase conditions, SMM documents and lists, müstahsil
 * invoices and gider pusulası documents. Most document requests share one layout: a formData
 * header, a gridData list of lines, and an evrakAciklamalari block kept as raw JSON. Some requests
 * add totals or default deductions to that layout. Classes with JsonPropertyName attributes bind
 * to exactly the keys named there. The SMM and list classes carry no attributes and depend on the
 * active serializer options to match their property names. The classes hold no logic, so nothing
 * here checks ranges, required fields or consistency between values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

#region Veri Modelleri

/// <summary>
/// One line of a verilen teklif grid. Every member is nullable, so a key missing from the JSON
/// leaves null rather than 0, and a reader can tell an omitted discount from an explicit zero.
/// </summary>
public class VerilenTeklifGridItem
{
    [JsonPropertyName("cinsi")]
    public string? Cinsi { get; set; }

    [JsonPropertyName("kodu")]
    public string? Kodu { get; set; }

    [JsonPropertyName("miktar")]
    public double? Miktar { get; set; }

    [JsonPropertyName("birimNumarasi")]
    public int? BirimNumarasi { get; set; }

    /// <summary>
    /// The six discount values pair by number with the six IskontoNTip codes below, and the four
    /// masraf values pair the same way with MasrafNTip; what each type code means is not defined in
    /// this class.
    /// </summary>
    [JsonPropertyName("iskonto1")]
    public double? Iskonto1 { get; set; }

    [JsonPropertyName("iskonto2")]
    public double? Iskonto2 { get; set; }

    [JsonPropertyName("iskonto3")]
    public double? Iskonto3 { get; set; }

    [JsonPropertyName("iskonto4")]
    public double? Iskonto4 { get; set; }

    [JsonPropertyName("iskonto5")]
    public double? Iskonto5 { get; set; }

    [JsonPropertyName("iskonto6")]
    public double? Iskonto6 { get; set; }

    [JsonPropertyName("iskonto1Tip")]
    public int? Iskonto1Tip { get; set; }

    [JsonPropertyName("iskonto2Tip")]
    public int? Iskonto2Tip { get; set; }

    [JsonPropertyName("iskonto3Tip")]
    public int? Iskonto3Tip { get; set; }

    [JsonPropertyName("iskonto4Tip")]
    public int? Iskonto4Tip { get; set; }

    [JsonPropertyName("iskonto5Tip")]
    public int? Iskonto5Tip { get; set; }

    [JsonPropertyName("iskonto6Tip")]
    public int? Iskonto6Tip { get; set; }

    [JsonPropertyName("masraf1")]
    public double? Masraf1 { get; set; }

    [JsonPropertyName("masraf2")]
    public double? Masraf2 { get; set; }

    [JsonPropertyName("masraf3")]
    public double? Masraf3 { get; set; }

    [JsonPropertyName("masraf4")]
    public double? Masraf4 { get; set; }

    [JsonPropertyName("masraf1Tip")]
    public int? Masraf1Tip { get; set; }

    [JsonPropertyName("masraf2Tip")]
    public int? Masraf2Tip { get; set; }

    [JsonPropertyName("masraf3Tip")]
    public int? Masraf3Tip { get; set; }

    [JsonPropertyName("masraf4Tip")]
    public int? Masraf4Tip { get; set; }

    /// <summary>
    /// The JSON keys mix snake_case and camelCase while the properties are PascalCase, and only the
    /// attribute joins them, so renaming a property alone leaves the wire key unchanged.
    /// </summary>
    [JsonPropertyName("masvergi_fiyati")]
    public double? MasvergiFiyati { get; set; }

    [JsonPropertyName("vergi_fiyati")]
    public double? VergiFiyati { get; set; }

    /// <summary>
    /// A nested object such as "vergi": {"kdvNo": 1} gives Vergi.KdvNo == 1; an absent or null
    /// vergi leaves Vergi null, so reading KdvNo needs a null check first.
    /// </summary>
    [JsonPropertyName("vergi")]
    public TeklifVergiData? Vergi { get; set; }

    [JsonPropertyName("karOran")]
    public double? KarOran { get; set; }

    [JsonPropertyName("birimFiyat")]
    public double? BirimFiyat { get; set; }

    [JsonPropertyName("alis")]
    public double? Alis { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    [JsonPropertyName("srm_merkezi")]
    public string? SrmMerkezi { get; set; }

    [JsonPropertyName("proje")]
    public string? Proje { get; set; }

    [JsonPropertyName("depo")]
    public int? Depo { get; set; }
}

/// <summary>
/// Shared by VerilenTeklifGridItem and MultiCurrencyOfferGridItem, so changing its key changes both
/// payloads.
/// </summary>
public class TeklifVergiData
{
    [JsonPropertyName("kdvNo")]
    public int? KdvNo { get; set; }
}

/// <summary>
/// Holds tklGuid only as a string, so nothing here requires it to parse as a Guid.
/// </summary>
public class TeklifHareketOnayItem
{
    [JsonPropertyName("tklGuid")]
    public string? TklGuid { get; set; }
}

#endregion

#region Multi Currency Offer
/// <summary>
/// FormData and GridData start as empty instances, so a body without these keys still yields
/// non-null objects; an explicit JSON null for either key does replace them with null.
/// </summary>
public class MultiCurrencyOfferRequest
{
    [JsonPropertyName("formData")]
    public MultiCurrencyOfferFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<MultiCurrencyOfferGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Kept as an unparsed JsonElement, so any JSON shape is accepted here; the value is null when
    /// the key is absent, and its structure has to be inspected by whoever reads it.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }

    [JsonPropertyName("evrakAsamalari")]
    public JsonElement? EvrakAsamalari { get; set; }
}

/// <summary>
/// Unlike SatisSartiFormData, this header has no doviz field, because currency is given per line
/// through MultiCurrencyOfferGridItem.Doviz.
/// </summary>
public class MultiCurrencyOfferFormData
{
    [JsonPropertyName("seri")]
    public string? Seri { get; set; }

    [JsonPropertyName("sira")]
    public int? Sira { get; set; }

    /// <summary>
    /// DateTime? values must arrive in the ISO 8601 text form that System.Text.Json reads; any
    /// other form makes deserialization of the whole request fail with a JsonException.
    /// </summary>
    [JsonPropertyName("tarih")]
    public DateTime? Tarih { get; set; }

    [JsonPropertyName("belge_no")]
    public string? BelgeNo { get; set; }

    [JsonPropertyName("belge_tarihi")]
    public DateTime? BelgeTarihi { get; set; }

    [JsonPropertyName("cari_kodu")]
    public string? CariKodu { get; set; }

    [JsonPropertyName("cari_turu")]
    public int? CariTuru { get; set; }

    [JsonPropertyName("odemePlani")]
    public int? OdemePlani { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public string? SorumlulukMerkezi { get; set; }

    [JsonPropertyName("sorumlu")]
    public string? Sorumlu { get; set; }

    [JsonPropertyName("teslim_turu")]
    public string? TeslimTuru { get; set; }

    [JsonPropertyName("proje")]
    public string? Proje { get; set; }

    [JsonPropertyName("gecerlilik_tarihi")]
    public DateTime? GecerlilikTarihi { get; set; }

    [JsonPropertyName("onaylayanKulNo")]
    public int? OnaylayanKulNo { get; set; }

    [JsonPropertyName("cagrilabilir_fl")]
    public int? CagrilabilirFl { get; set; }

    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }
}

/// <summary>
/// Guid is kept as a plain string, and sira_no is bound as sent, with nothing here checking that
/// line numbers are unique or contiguous.
/// </summary>
public class MultiCurrencyOfferGridItem
{
    [JsonPropertyName("guid")]
    public string? Guid { get; set; }

    [JsonPropertyName("kodu")]
    public string? Kodu { get; set; }

    [JsonPropertyName("cinsi")]
    public string? Cinsi { get; set; }

    [JsonPropertyName("miktar")]
    public double? Miktar { get; set; }

    [JsonPropertyName("birimFiyat")]
    public double? BirimFiyat { get; set; }

    [JsonPropertyName("alis")]
    public double? Alis { get; set; }

    [JsonPropertyName("iskonto1")]
    public double? Iskonto1 { get; set; }

    [JsonPropertyName("iskonto2")]
    public double? Iskonto2 { get; set; }

    [JsonPropertyName("iskonto3")]
    public double? Iskonto3 { get; set; }

    [JsonPropertyName("iskonto4")]
    public double? Iskonto4 { get; set; }

    [JsonPropertyName("iskonto5")]
    public double? Iskonto5 { get; set; }

    [JsonPropertyName("vergi_fiyati")]
    public double? VergiFiyati { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    [JsonPropertyName("sira_no")]
    public int? SiraNo { get; set; }

    /// <summary>
    /// Holds kur_no and fiyat for this line alone, and they are bound separately from BirimFiyat;
    /// for example, {"kur_no": 1, "fiyat": 12.5} sets KurNo to 1 and Fiyat to 12.5 whatever
    /// birimFiyat holds.
    /// </summary>
    [JsonPropertyName("doviz")]
    public MultiCurrencyOfferDovizInfo? Doviz { get; set; }

    [JsonPropertyName("vergi")]
    public TeklifVergiData? Vergi { get; set; }
}

public class MultiCurrencyOfferDovizInfo
{
    [JsonPropertyName("kur_no")]
    public int? KurNo { get; set; }

    [JsonPropertyName("fiyat")]
    public double? Fiyat { get; set; }
}
#endregion

#region Satış Şartı
/// <summary>
/// Unlike MultiCurrencyOfferRequest, FormData and GridData have no initializer, so they are null
/// when their keys are missing and must be checked before use.
/// </summary>
public class SatisSartiRequest
{
    [JsonPropertyName("formData")]
    public SatisSartiFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<SatisSartiGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

public class SatisSartiFormData
{
    [JsonPropertyName("seri")]
    public string? Seri { get; set; }

    [JsonPropertyName("sira")]
    public int? Sira { get; set; }

    [JsonPropertyName("tarih")]
    public DateTime? Tarih { get; set; }

    [JsonPropertyName("belge_no")]
    public string? BelgeNo { get; set; }

    [JsonPropertyName("belge_tarihi")]
    public DateTime? BelgeTarihi { get; set; }

    [JsonPropertyName("cari_kodu")]
    public string? CariKodu { get; set; }

    [JsonPropertyName("odemePlani")]
    public int? OdemePlani { get; set; }

    /// <summary>
    /// The header currency is a plain int here, while each grid line can also carry its own kur_no
    /// through SatisSartiDovizData.
    /// </summary>
    [JsonPropertyName("doviz")]
    public int? Doviz { get; set; }

    [JsonPropertyName("depo")]
    public int? Depo { get; set; }

    [JsonPropertyName("proje")]
    public string? Proje { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public string? SorumlulukMerkezi { get; set; }

    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }
}

public class SatisSartiGridItem
{
    [JsonPropertyName("kodu")]
    public string? Kodu { get; set; }

    [JsonPropertyName("miktar")]
    public double? Miktar { get; set; }

    [JsonPropertyName("birimFiyat")]
    public double? BirimFiyat { get; set; }

    /// <summary>
    /// Each of the three discounts comes as two values, iskontoN and iskontoNYuzde, which are bound
    /// independently; nothing here keeps the two values of a pair consistent.
    /// </summary>
    [JsonPropertyName("iskonto1")]
    public double? Iskonto1 { get; set; }

    [JsonPropertyName("iskonto1Yuzde")]
    public double? Iskonto1Yuzde { get; set; }

    [JsonPropertyName("iskonto2")]
    public double? Iskonto2 { get; set; }

    [JsonPropertyName("iskonto2Yuzde")]
    public double? Iskonto2Yuzde { get; set; }

    [JsonPropertyName("iskonto3")]
    public double? Iskonto3 { get; set; }

    [JsonPropertyName("iskonto3Yuzde")]
    public double? Iskonto3Yuzde { get; set; }

    [JsonPropertyName("sartTipi")]
    public string? SartTipi { get; set; }

    [JsonPropertyName("doviz")]
    public SatisSartiDovizData? Doviz { get; set; }
}

public class SatisSartiDovizData
{
    [JsonPropertyName("kur_no")]
    public int? KurNo { get; set; }
}
#endregion

#region Alış Şartı
/// <summary>
/// As with SatisSartiRequest, FormData and GridData stay null when their keys are absent.
/// </summary>
public class SatinalmaSartiRequest
{
    [JsonPropertyName("formData")]
    public SatinalmaSartiFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<SatinalmaSartiGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }
}

public class SatinalmaSartiFormData
{
    [JsonPropertyName("seri")]
    public string? Seri { get; set; }

    [JsonPropertyName("sira")]
    public int? Sira { get; set; }

    [JsonPropertyName("tarih")]
    public DateTime? Tarih { get; set; }

    [JsonPropertyName("belge_no")]
    public string? BelgeNo { get; set; }

    [JsonPropertyName("belge_tarihi")]
    public DateTime? BelgeTarihi { get; set; }

    [JsonPropertyName("cari_kodu")]
    public string? CariKodu { get; set; }

    [JsonPropertyName("odemePlani")]
    public int? OdemePlani { get; set; }

    [JsonPropertyName("doviz")]
    public int? Doviz { get; set; }

    [JsonPropertyName("depo")]
    public int? Depo { get; set; }

    [JsonPropertyName("proje")]
    public string? Proje { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public string? SorumlulukMerkezi { get; set; }

    /// <summary>
    /// baslama_zamani and bitis_zamani are independent nullable dates, and this class enforces no
    /// order between them.
    /// </summary>
    [JsonPropertyName("baslama_zamani")]
    public DateTime? BaslamaZamani { get; set; }

    [JsonPropertyName("bitis_zamani")]
    public DateTime? BitisZamani { get; set; }

    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }
}

public class SatinalmaSartiGridItem
{
    [JsonPropertyName("kodu")]
    public string? Kodu { get; set; }

    [JsonPropertyName("miktar")]
    public double? Miktar { get; set; }

    [JsonPropertyName("birimFiyat")]
    public double? BirimFiyat { get; set; }

    /// <summary>
    /// Purchase lines carry only the Yuzde forms of the three discounts, unlike SatisSartiGridItem,
    /// which also has the plain iskontoN values.
    /// </summary>
    [JsonPropertyName("iskonto1Yuzde")]
    public double? Iskonto1Yuzde { get; set; }

    [JsonPropertyName("iskonto2Yuzde")]
    public double? Iskonto2Yuzde { get; set; }

    [JsonPropertyName("iskonto3Yuzde")]
    public double? Iskonto3Yuzde { get; set; }

    [JsonPropertyName("sartTipi")]
    public string? SartTipi { get; set; }

    [JsonPropertyName("karOran")]
    public double? KarOran { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    [JsonPropertyName("doviz")]
    public SatinalmaSartiDovizData? Doviz { get; set; }

    [JsonPropertyName("vergi")]
    public TaxInfo? Vergi { get; set; }
}

public class SatinalmaSartiDovizData
{
    [JsonPropertyName("kur_no")]
    public int? KurNo { get; set; }
}
#endregion

#region SMM
/// <summary>
/// None of the SMM classes have JsonPropertyName attributes, so JSON keys bind only if they match
/// the property names under the serializer options in use; default System.Text.Json matching is
/// case-sensitive. The collections start empty, so a missing key gives an empty list rather than
/// null.
/// </summary>
public class SmmRequest
{
    public SmmFormData FormData { get; set; } = new SmmFormData();
    public List<SmmGridItem> GridData { get; set; } = new List<SmmGridItem>();
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new List<EvrakAciklamaItem>();

    /// <summary>
    /// These numbers are non-nullable. An absent key leaves 0, which cannot be told apart from a 0
    /// that was sent, and a JSON null for any of them makes System.Text.Json throw.
    /// </summary>
    public int GelirVergisiNo { get; set; }
    public double SecilenStopaj { get; set; }
    public double SecilenFonPayi { get; set; }
    public double TevkifatToplam { get; set; }
}

public class SmmFormData
{
    /// <summary>
    /// These strings are declared without ? and have no initializer, so each one stays null when
    /// its key is missing.
    /// </summary>
    public string guid { get; set; }
    public string seri { get; set; }
    public int sira { get; set; }

    public string belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }

    public string cari_kodu { get; set; }
    public string kapayan_hesap { get; set; }
    /// <summary>
    /// norIade and nor_iade are separate properties that bind from different keys, and each reads 0
    /// when its key is absent.
    /// </summary>
    public int norIade { get; set; }
    public int nor_iade { get; set; }

    public string sorumlu { get; set; }
    public string proje { get; set; }

    public int doviz { get; set; }
    /// <summary>
    /// Defaults to 1 instead of 0, so an omitted rate reads as 1. A product with it keeps an amount
    /// unchanged, for example 250 × 1 = 250, where a 0 would have zeroed it.
    /// </summary>
    public double doviz_kuru { get; set; } = 1;
    public string sorumlulukMerkezi { get; set; }
}

/// <summary>
/// Amounts are plain doubles that read 0 when omitted, while vergi is a TaxInfo object that stays
/// null when absent.
/// </summary>
public class SmmGridItem
{
    public string guid { get; set; }
    public string kodu { get; set; }
    public string isim { get; set; }

    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    public TaxInfo vergi { get; set; }
    public double vergi_fiyati { get; set; }

    public string proje_kodu { get; set; }
    public string sorm_kodu { get; set; }
    public string aciklama { get; set; }

    public int odemePlani { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
}
#endregion

#region SMM List
public class SmmListRequest
{
    /// <summary>
    /// These dates are non-nullable. An omitted ilk_tarih or son_tarih becomes DateTime.MinValue
    /// rather than null, so a missing bound reads as the earliest possible date.
    /// </summary>
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
}
#endregion

#region Müstahsil
/// <summary>
/// Every member is nullable with no initializer, so any missing key, including formData or
/// gridData, leaves null.
/// </summary>
public class MustahsilFaturaRequest
{
    [JsonPropertyName("formData")]
    public MustahsilFormData? FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<MustahsilGridItem>? GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    [JsonPropertyName("altToplamTablo")]
    public MustahsilAltToplam? AltToplamTablo { get; set; }

    [JsonPropertyName("varsayilanKesintiler")]
    public MustahsilKesinti? VarsayilanKesintiler { get; set; }
}

/// <summary>
/// Each header field arrives wrapped in its own object rather than as a bare value.
/// </summary>
public class MustahsilFormData
{
    [JsonPropertyName("seriSira")]
    public SeriSira? SeriSira { get; set; }

    [JsonPropertyName("tarih")]
    public DateData? Tarih { get; set; }

    [JsonPropertyName("belge_no")]
    public BelgeNoData? BelgeNo { get; set; }

    [JsonPropertyName("belge_tarihi")]
    public BelgeTarihiData? BelgeTarihi { get; set; }

    [JsonPropertyName("cari")]
    public TeminatCariData? Cari { get; set; }

    /// <summary>
    /// For example, "hesap_tur": {"hesap_tur": 2} gives HesapTur.HesapTur == 2, while a bare
    /// "hesap_tur": 2 fails to deserialize because a number cannot fill an object.
    /// </summary>
    [JsonPropertyName("hesap_tur")]
    public HesapTurData? HesapTur { get; set; }

    [JsonPropertyName("hesap_kodu")]
    public HesapKoduData? HesapKodu { get; set; }

    [JsonPropertyName("doviz")]
    public TeminatDovizData? Doviz { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public TeminatSormMerkData? SorumlulukMerkezi { get; set; }

    [JsonPropertyName("sorumlu")]
    public TeminatSorumluData? Sorumlu { get; set; }

    [JsonPropertyName("proje")]
    public ProjeData? Proje { get; set; }

    [JsonPropertyName("odemePlani")]
    public OdemePlaniData? OdemePlani { get; set; }

    [JsonPropertyName("teslimEden")]
    public TeslimEdenData? TeslimEden { get; set; }

    [JsonPropertyName("teslimAlan")]
    public TeslimAlanData? TeslimAlan { get; set; }

    [JsonPropertyName("depo")]
    public DepoData? Depo { get; set; }

    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }
}

/// <summary>
/// The wrapper types repeat the outer key inside the object, and the integer inside reads 0 if the
/// inner key is missing.
/// </summary>
public class HesapTurData
{
    [JsonPropertyName("hesap_tur")]
    public int HesapTur { get; set; }
}

public class HesapKoduData
{
    [JsonPropertyName("hesap_kodu")]
    public string HesapKodu { get; set; }
}

public class TeslimEdenData
{
    [JsonPropertyName("teslimEden")]
    public string TeslimEden { get; set; }
}

public class TeslimAlanData
{
    [JsonPropertyName("teslimAlan")]
    public string TeslimAlan { get; set; }
}

/// <summary>
/// These numbers are non-nullable, so an omitted value is 0 and a JSON null throws. Tutar and
/// KomisyonTutar are taken as sent: for miktar 10, birimFiyat 3 and tutar 25, Tutar stays 25, not
/// 30.
/// </summary>
public class MustahsilGridItem
{
    [JsonPropertyName("kodu")]
    public string? Kodu { get; set; }

    [JsonPropertyName("miktar")]
    public double Miktar { get; set; }

    [JsonPropertyName("birimFiyat")]
    public double BirimFiyat { get; set; }

    [JsonPropertyName("tutar")]
    public double Tutar { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    [JsonPropertyName("komisyonYuzde")]
    public double KomisyonYuzde { get; set; }

    [JsonPropertyName("komisyonTutar")]
    public double KomisyonTutar { get; set; }
}

/// <summary>
/// All eight totals read 0 when absent, because the = 0 initializers equal the double default and
/// KomisyonTutar behaves the same without one. GenelToplam is bound as sent, not recomputed from
/// the other fields.
/// </summary>
public class MustahsilAltToplam
{
    [JsonPropertyName("genelToplam")]
    public double GenelToplam { get; set; } = 0;

    [JsonPropertyName("araToplam")]
    public double AraToplam { get; set; } = 0;

    [JsonPropertyName("gelirVergisiTutar")]
    public double GelirVergisiTutar { get; set; } = 0;

    [JsonPropertyName("fonPayiTutar")]
    public double FonPayiTutar { get; set; } = 0;

    [JsonPropertyName("borsaTutar")]
    public double BorsaTutar { get; set; } = 0;

    [JsonPropertyName("bagkurTutar")]
    public double BagkurTutar { get; set; } = 0;

    [JsonPropertyName("digerTutar")]
    public double DigerTutar { get; set; } = 0;

    [JsonPropertyName("komisyonTutar")]
    public double KomisyonTutar { get; set; }
}

/// <summary>
/// Carries only gelirVergiNo, which reads 0 when the key is absent.
/// </summary>
public class MustahsilKesinti
{
    [JsonPropertyName("gelirVergiNo")]
    public int GelirVergiNo { get; set; }
}
#endregion

#region Müstahsil Gider Liste
/// <summary>
/// The date bounds are non-nullable, as in SmmListRequest, while the filters are nullable: a
/// missing SecilenCariGruplari is null, which is distinct from a sent empty list.
/// </summary>
public class MustahsilGiderListRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    public string? cariRadioValue { get; set; }
    public string? CariKodBaslangici { get; set; }
    public string? kullanici_kodu { get; set; }
    public List<string>? SecilenCariGruplari { get; set; }
}
#endregion

#region Gider Pusulası
/// <summary>
/// Reuses MustahsilAltToplam and MustahsilKesinti for its totals and default deductions, so
/// changing those classes also changes this payload. Its members have no initializers and are null
/// when their keys are missing.
/// </summary>
public class GiderPusulasiRequest
{
    [JsonPropertyName("formData")]
    public GiderPusulasiFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<GiderPusulasiGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    [JsonPropertyName("altToplamTablo")]
    public MustahsilAltToplam AltToplamTablo { get; set; }

    [JsonPropertyName("varsayilanKesintiler")]
    public MustahsilKesinti VarsayilanKesintiler { get; set; }
}
#endregion
