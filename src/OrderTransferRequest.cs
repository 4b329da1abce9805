/*
 * Holds the body of an order transfer request: a transfer type, the chosen order rows and form
 * data. Unlike the dispatch request, the rows here bind to a typed class. The form data mixes
 * attribute-bound keys (hesap_tur, hesap_kodu) with properties whose C# names are the JSON keys
 * themselves.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class OrderTransferRequest
{
    [JsonPropertyName("aktarimTipi")]
    public string? AktarimTipi { get; set; }

    [JsonPropertyName("secilenSatirlar")]
    public List<OrderTransferSelectedRow> SecilenSatirlar { get; set; } = new();

    [JsonPropertyName("formData")]
    public OrderTransferFormData FormData { get; set; } = new();
}

public class OrderTransferSelectedRow
{
    /// <summary>
    /// Every field is nullable, so a row missing a key keeps null for it rather than a default such
    /// as 0.
    /// </summary>
    public string? evrak_seri { get; set; }
    public int? evrak_no { get; set; }
    public int? sip_cins { get; set; }
    public int? sip_tip { get; set; }
    public string? kayit_no { get; set; }
}

public class OrderTransferFormData
{
    public int fiyatGuncellensinMi { get; set; }
    public int birlestirilsinMi { get; set; }
    public OrderTransferSeriSira? seriSira { get; set; }
    public OrderTransferBelgeNo? belge_no { get; set; }
    public int irsaliyeTarihiTipi { get; set; }
    public DateTime? irsaliyeTarihi { get; set; }

    /// <summary>
    /// The attribute keeps the key as hesap_tur even though the property is named HesapTur.
    /// </summary>
    [JsonPropertyName("hesap_tur")]
    public HesapTurData? HesapTur { get; set; }

    [JsonPropertyName("hesap_kodu")]
    public HesapKoduData? HesapKodu { get; set; }
}

public class OrderTransferSeriSira
{
    public string? evrak_seri { get; set; }
    /// <summary>
    /// A non-nullable int, so a seriSira object without this key binds evrak_sira as 0.
    /// </summary>
    public int evrak_sira { get; set; }
}

public class OrderTransferBelgeNo
{
    public string? belge_no { get; set; }
}
