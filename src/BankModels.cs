using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Banka kaydet/güncelle request.
/// POST /mikroapi/api/v2/muhasebe/banka-listesi-yeni/banka-kaydet
/// POST /mikroapi/api/v2/muhasebe/banka-listesi-yeni/banka-guncelle
/// Body gövdesi genelBilgiler içinde.
/// </summary>
public class BankRequest
{
    /// <summary>
    /// Initialized to null!, so it must be set before serializing or genelBilgiler goes out as
    /// null.
    /// </summary>
    [JsonPropertyName("genelBilgiler")]
    public BankFormData GenelBilgiler { get; set; } = null!;
}

/// <summary>
/// Banka genel bilgiler nesnesi (form alanları).
/// </summary>
public class BankFormData
{
    /// <summary>Mikro GUID — güncelleme için dolu olmalı.</summary>
    [JsonPropertyName("banGuid")]
    public string? BanGuid { get; set; }

    /// <summary>Banka kodu (zorunlu).</summary>
    [JsonPropertyName("bankaKodu")]
    public string? BankaKodu { get; set; }

    /// <summary>Banka ismi (zorunlu).</summary>
    [JsonPropertyName("bankaIsmi")]
    public string? BankaIsmi { get; set; }

    /// <summary>Banka şubesi.</summary>
    [JsonPropertyName("sube")]
    public string? Sube { get; set; }

    /// <summary>Swift kodu.</summary>
    [JsonPropertyName("swift_kod")]
    public string? SwiftKod { get; set; }

    /// <summary>IBAN numarası.</summary>
    [JsonPropertyName("iban")]
    public string? Iban { get; set; }

    /// <summary>Hesap no.</summary>
    [JsonPropertyName("hesap_no")]
    public string? HesapNo { get; set; }

    /// <summary>Firma numarası (kurum/işyeri numarası).</summary>
    [JsonPropertyName("firma_no")]
    public string? FirmaNo { get; set; }

    /// <summary>Hesap tipi.</summary>
    [JsonPropertyName("hesapTip")]
    public int? HesapTip { get; set; }

    /// <summary>Döviz bilgisi: {"dovizCinsi": 0}</summary>
    [JsonPropertyName("dovizCinsi")]
    public CurrencyData? DovizCinsi { get; set; }

    /// <summary>TCMB banka kodu.</summary>
    [JsonPropertyName("banka1TcmbKodu")]
    public string? Banka1TcmbKodu { get; set; }

    /// <summary>Banka şube kodu.</summary>
    [JsonPropertyName("bankaSubeKodu")]
    public string? BankaSubeKodu { get; set; }

    /// <summary>Banka il kodu.</summary>
    [JsonPropertyName("bankaIlKodu")]
    public string? BankaIlKodu { get; set; }

    /// <summary>Müşteri numarası.</summary>
    [JsonPropertyName("musteri_no")]
    public string? MusteriNo { get; set; }

    /// <summary>Hesap cinsi.</summary>
    [JsonPropertyName("hesapCinsi")]
    public int? HesapCinsi { get; set; }
}

/// <summary>
/// A wrapper so the currency serializes as { "dovizCinsi": 0 } inside the bank data, not as a bare
/// number.
/// </summary>
public class CurrencyData
{
    /// <summary>Döviz cinsi (0 = TL).</summary>
    [JsonPropertyName("dovizCinsi")]
    public int? DovizCinsi { get; set; }
}

/// <summary>
/// Banka listesi request.
/// POST /mikroapi/api/v2/muhasebe/banka-listesi-yeni/banka-listesi-gelistirilmis
/// Yetki filtreleme: gorebilecegiBankalar listesi ile sınırlandırılabilir.
/// </summary>
public class BankListRequest
{
    /// <summary>Kullanıcının görebileceği banka kodları.</summary>
    [JsonPropertyName("gorebilecegiBankalar")]
    public List<string>? GorebilecegiBankalar { get; set; }
}
