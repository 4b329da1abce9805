/*
 * Defines the stok card request as three nullable sections: general, detail and code definitions.
 * Many fields are typed object?, so System.Text.Json deserializes them as JsonElement and accepts
 * a number, string or nested object alike, leaving the consuming code to inspect the element kind.
 * Most other fields are nullable value types, so an omitted value stays null instead of becoming 0
 * or false.
 */
namespace alvatix;

/// <summary>
/// Stok Kartı İstek DTO'su
/// </summary>
public class StokKartiRequest
{
    public StokKartiGenelBilgiler? genelBilgiler { get; set; }
    public StokKartiDetayBilgiler? detayBilgiler { get; set; }
    public StokKartiKodTanimlari? kodTanimlari { get; set; }
}

/// <summary>
/// Stok Kartı Genel Bilgiler DTO'su
/// </summary>
public class StokKartiGenelBilgiler
{
    public string? sto_Guid { get; set; }
    public string? stokKodu { get; set; }
    public string? stokIsmi { get; set; }
    public string? stokKisaIsmi { get; set; }
    public string? stokYabanciIsmi { get; set; }
    /// <summary>
    /// These object-typed fields arrive as JsonElement, whose kind can differ from request to
    /// request.
    /// </summary>
    public object? stokCinsi { get; set; }
    public object? dovizCinsi { get; set; }
    public object? perakendeVergi { get; set; }
    public object? toptanVergi { get; set; }
    public object? birim1Adi { get; set; }
    public object? birim2Adi { get; set; }
    public object? birim3Adi { get; set; }
    public object? birim4Adi { get; set; }
    /// <summary>
    /// Units 2 to 4 each have two factor fields (katsayi2 and katsayi21, and so on), while unit 1
    /// has only one.
    /// </summary>
    public double? katsayi1 { get; set; }
    public double? katsayi2 { get; set; }
    public double? katsayi21 { get; set; }
    public double? katsayi3 { get; set; }
    public double? katsayi31 { get; set; }
    public double? katsayi4 { get; set; }
    public double? katsayi41 { get; set; }
    /// <summary>
    /// The same five measures repeat for the suffixes 1 to 4; each is nullable on its own.
    /// </summary>
    public double? netAgirlik1 { get; set; }
    public double? dara1 { get; set; }
    public double? en1 { get; set; }
    public double? boy1 { get; set; }
    public double? yukseklik1 { get; set; }
    public double? netAgirlik2 { get; set; }
    public double? dara2 { get; set; }
    public double? en2 { get; set; }
    public double? boy2 { get; set; }
    public double? yukseklik2 { get; set; }
    public double? netAgirlik3 { get; set; }
    public double? dara3 { get; set; }
    public double? en3 { get; set; }
    public double? boy3 { get; set; }
    public double? yukseklik3 { get; set; }
    public double? netAgirlik4 { get; set; }
    public double? dara4 { get; set; }
    public double? en4 { get; set; }
    public double? boy4 { get; set; }
    public double? yukseklik4 { get; set; }
}

/// <summary>
/// Stok Kartı Detay Bilgiler DTO'su
/// </summary>
public class StokKartiDetayBilgiler
{
    public string? comment { get; set; }
    /// <summary>
    /// Kept as a string, so no numeric parsing or range check happens on read.
    /// </summary>
    public string? standartMaliyet { get; set; }
    /// <summary>
    /// Options here are nullable ints, while the switches further down, such as detay_depo_kontrol,
    /// are nullable bools.
    /// </summary>
    public int? otv_uygulama { get; set; }
    public double? otvTutarOran { get; set; }
    public int? otv_list_no { get; set; }
    public int? otv_tevkifat_uygulama { get; set; }
    public int? oiv_uygulama { get; set; }
    public double? oivTutarOran { get; set; }
    public int? oiv_turu { get; set; }
    /// <summary>
    /// Unlike the other tax fields around it, this one is object-typed, so it arrives as a
    /// JsonElement.
    /// </summary>
    public object? oiv_vergi_tipi { get; set; }
    public int? kdv_tevkifat_uygulama { get; set; }
    /// <summary>
    /// Each level value is paired with a separate int field of the same stem ending in Belirleme.
    /// </summary>
    public double? minimumSeviye { get; set; }
    public int? minimumSeviyeBelirleme { get; set; }
    public double? siparisSeviye { get; set; }
    public int? siparisSeviyeBelirleme { get; set; }
    public double? hedefSeviye { get; set; }
    public int? hedefSeviyeBelirleme { get; set; }
    public int? detay_takip_sekli { get; set; }
    public bool? detay_depo_kontrol { get; set; }
    public int? giris_hareketlerinde { get; set; }
    public bool? otomatik_kod { get; set; }
    public double? ongorulenGarantiSuresi { get; set; }
    public int? ongorulen_garanti_suresi_tur { get; set; }
    public bool? webeGonderilecek { get; set; }
    public string? barkod_yapisi { get; set; }
}

/// <summary>
/// Stok Kartı Kod Tanımları DTO'su
/// </summary>
public class StokKartiKodTanimlari
{
    /// <summary>
    /// Every field in this section is object-typed except muh_kod_artikeli, which is a string.
    /// </summary>
    public object? stokMuhKodu { get; set; }
    public object? stokIade { get; set; }
    public object? reyonKodu { get; set; }
    public object? gtipKodu { get; set; }
    public object? anaGrupKodu { get; set; }
    public object? altGrupKodu { get; set; }
    public object? anaSaglayiciKodu { get; set; }
    public object? ureticiKodu { get; set; }
    public object? ambalajKodu { get; set; }
    public object? markaKodu { get; set; }
    public object? kategoriKodu { get; set; }
    public object? grupTanimKodu { get; set; }
    public object? yurtIciSatis { get; set; }
    public object? malMaliyeti { get; set; }
    public object? yurtDisiSatis { get; set; }
    public object? yurtDisiSatilanMalMaliyeti { get; set; }
    public object? satisIade { get; set; }
    public object? satisIskonto { get; set; }
    public object? alisIskonto { get; set; }
    public object? ilaveMasraf { get; set; }
    public object? yatirimTesvik { get; set; }
    public object? depolarArasiSatis { get; set; }
    public object? depolarArasiSatisMaliyeti { get; set; }
    public object? yapilan_satis { get; set; }
    public object? yapilan_satis_iade { get; set; }
    public object? yapilan_satis_iskonto { get; set; }
    public object? satilan_mal_maliyeti { get; set; }
    public object? satis_fiyat_farki { get; set; }
    public object? sifir_bedelli_satilan_mal_maliyeti { get; set; }
    public object? ihrac_kayitli_satis { get; set; }
    public object? ihrac_kayitli_satis_mal_maliyeti { get; set; }
    /// <summary>
    /// The only string-typed field here, so a non-string JSON value for it fails deserialization
    /// instead of being kept as an element.
    /// </summary>
    public string? muh_kod_artikeli { get; set; }
    public object? modelKodu { get; set; }
    /// <summary>
    /// Matched by name as spelled, with three m's, so the incoming JSON key has to use that same
    /// spelling.
    /// </summary>
    public object? anaHammmadde { get; set; }
    public object? menseiUlke { get; set; }
    public object? sezonKodu { get; set; }
}
