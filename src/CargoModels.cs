/*
 * Holds plain data shapes for a cargo listing: a date-range request, the row shape returned for
 * each document, and a barcode display setting keyed by document series. None carry JSON
 * attributes, so the serializer's naming options alone decide how these lowercase property names
 * appear on the wire.
 */
namespace alvatix;

/// <summary>
/// Kargo gönderim listeleme isteği DTO'su
/// </summary>
public class CargoShipmentRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    /// <summary>
    /// Defaults to 1 when the caller omits it, so a request built with only the two dates still
    /// carries a document type.
    /// </summary>
    public int sth_evraktip { get; set; } = 1;
}

/// <summary>
/// Kargo gönderim listeleme itemi DTO'su
/// </summary>
public class CargoShipmentItem
{
    public DateTime? sth_tarih { get; set; }
    public string? evrak_seri { get; set; }
    /// <summary>
    /// Non-nullable, so a row without this value reads as 0, while adet and sip_sira below are
    /// nullable and stay null instead.
    /// </summary>
    public int evrak_no { get; set; }
    public string? cari_ismi { get; set; }
    public string? sth_plasiyer_kodu { get; set; }
    /// <summary>
    /// The amounts are double, so totals summed over many rows can pick up binary rounding error.
    /// </summary>
    public double meblag { get; set; }
    public double aratoplam { get; set; }
    public double vergi { get; set; }
    public double iskonto { get; set; }
    public string? fatura_tipi { get; set; }
    public string? irsaliyeTur { get; set; }
    public string? durum { get; set; }
    public string? entegrasyon_kod { get; set; }
    public int? adet { get; set; }
    public string? sonuc { get; set; }
    public string? url { get; set; }
    public string? adres { get; set; }
    public string? sip_seri { get; set; }
    public int? sip_sira { get; set; }
    public string? sth_cins { get; set; }
    public string? link { get; set; }
}

/// <summary>
/// Kargo belge barkod görüntüleme ayar DTO'su
/// </summary>
public class CargoBarcodeStatus
{
    public string? evrakSeri { get; set; }
    public string? resim { get; set; }
    public bool barkodGoster { get; set; }
}
