/*
 * Collects small shared models: single-field wrappers for date, document number, document date and
 * warehouse values, currency lookup and conversion payloads, a transfer body keyed by a list of
 * GUIDs, and the menu response with its favourites. The wrappers let headers such as
 * WarehouseExitSlipFormData nest each field as its own object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;
public class SeriNoModel
{
    public string seri_no { get; set; }

    public double miktar { get; set; }
}

public class DateData
{
    public DateTime? tarih { get; set; }
}

public class BelgeNoData
{
    public string? belge_no { get; set; }
}

public class BelgeTarihiData
{
    public DateTime? belge_tarihi { get; set; }
}

public class DepoData
{
    public int depo { get; set; }
}

public class KaynakDepoData
{
    public int kaynak_depo { get; set; }
}
public class DovizData
{
    /// <summary>
    /// kur_no and fiyat are bound through attributes to the Pascal-case KurNo and Fiyat.
    /// </summary>
    [JsonPropertyName("kur_no")]
    public int KurNo { get; set; }

    [JsonPropertyName("fiyat")]
    public double Fiyat { get; set; }
}
public class CurrencyRequest
{
    public bool cariyeGoremi { get; set; }
    public bool bankayaGoremi { get; set; }
    public bool kasayaGoreMi { get; set; }
    public string? cariKodu { get; set; }
    /// <summary>
    /// Nullable so a missing date stays null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? evrakTarihi { get; set; }
}
public class CurrencyModel
{
    [JsonPropertyName("kur_no")]
    public int KurNo { get; set; }

    public string? sembol { get; set; }

    public string? isim { get; set; }

    [JsonPropertyName("fiyat")]
    public double Fiyat { get; set; }

    /// <summary>
    /// kur_no ile ayni — CurrencyPicker ItemsSource'ta SelectedValue olarak kullanir
    /// </summary>
    public int value { get; set; }
}

public class CurrencyConversionRequest
{
    public int kaynakDoviz { get; set; }
    public int hedefDoviz { get; set; }
    public double miktar { get; set; }
    public DateTime? tarih { get; set; }
}

/// <summary>
/// Toplu Çekme gibi işlemler için ortak transfer body modeli
/// </summary>
public class TransferRequest
{
    public string evrak { get; set; }
    /// <summary>
    /// Starts as an empty list, so an omitted guids key gives zero items rather than null.
    /// </summary>
    public List<string> guids { get; set; } = new();
}

public class MenuLang
{
    [JsonPropertyName("tr")]
    public string Tr { get; set; }

    [JsonPropertyName("en")]
    public string En { get; set; }
}

public class MenuResponse
{
    /// <summary>
    /// All three lists start empty, so missing keys give empty collections.
    /// </summary>
    [JsonPropertyName("menus")]
    public List<MenuItem> Menus { get; set; } = new();

    /// <summary>
    /// Kisinin favoriye eklediği menüler (sıralı)
    /// </summary>
    [JsonPropertyName("favorites")]
    public List<MenuItem> Favorites { get; set; } = new();

    /// <summary>
    /// Session boyunca istenen favori anahtarlari (duz string dizisi)
    /// </summary>
    [JsonPropertyName("favori_keys")]
    public List<string> FavoriKeys { get; set; } = new();
}
