/*
 * Holds the body of a request that moves irsaliye rows to a fatura, read through System.Text.Json.
 * Each JsonPropertyName fixes the JSON key, so renaming a property leaves the wire format
 * unchanged. The form data reuses the series, document-number and account types that the order
 * transfer request also uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Irsaliye → Fatura aktarim request'i.
/// </summary>
public class DispatchToInvoiceTransferRequest
{
    [JsonPropertyName("aktarimTipi")]
    public string? AktarimTipi { get; set; }

    /// <summary>
    /// Rows stay as unparsed JsonElement values, so their fields are read wherever the request is
    /// handled. A missing key leaves the empty list in place, which means zero rows rather than
    /// null.
    /// </summary>
    [JsonPropertyName("secilenSatirlar")]
    public List<JsonElement> SecilenSatirlar { get; set; } = new();

    [JsonPropertyName("formData")]
    public DispatchToInvoiceFormData FormData { get; set; } = new();
}

public class DispatchToInvoiceFormData
{
    [JsonPropertyName("seriSira")]
    public OrderTransferSeriSira? SeriSira { get; set; }

    [JsonPropertyName("belge_no")]
    public OrderTransferBelgeNo? BelgeNo { get; set; }

    [JsonPropertyName("hesap_tur")]
    public HesapTurData? HesapTur { get; set; }

    [JsonPropertyName("hesap_kodu")]
    public HesapKoduData? HesapKodu { get; set; }

    [JsonPropertyName("faturaTarihiTipi")]
    public int FaturaTarihiTipi { get; set; }

    [JsonPropertyName("faturaTarihi")]
    public DateTime? FaturaTarihi { get; set; }

    [JsonPropertyName("birlestirilsinMi")]
    public int BirlestirilsinMi { get; set; }
}
