using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Parti / Lot tanımlama kaydı için istek modeli.
/// payload.genelBilgiler altında json olarak serialize edilir.
/// </summary>
public class PartiLotRequest
{
    /// <summary>
    /// JsonPropertyName fixes the JSON keys, so these PascalCase properties bind regardless of the
    /// serializer naming policy.
    /// </summary>
    [JsonPropertyName("genelBilgiler")]
    public PartiLotGenelBilgiler? GenelBilgiler { get; set; }
}

/// <summary>
/// Parti / Lot kartı genel bilgiler modeli.
/// </summary>
public class PartiLotGenelBilgiler
{
    [JsonPropertyName("pl_Guid")]
    public string? PlGuid { get; set; }

    [JsonPropertyName("partiKodu")]
    public string? PartiKodu { get; set; }

    /// <summary>
    /// A string, while PurchaseInvoiceGridItem.lotNo is an int.
    /// </summary>
    [JsonPropertyName("lotNo")]
    public string? LotNo { get; set; }

    [JsonPropertyName("stokKodu")]
    public string? StokKodu { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    /// <summary>
    /// Both dates are strings, so no parsing or format check happens at deserialisation.
    /// </summary>
    [JsonPropertyName("sonKullanimTarihi")]
    public string? SonKullanimTarihi { get; set; }

    [JsonPropertyName("uretimTarihi")]
    public string? UretimTarihi { get; set; }
}
