using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Depo kaydet/güncelle request.
/// POST /api/v2/stok/depolar/kaydet request body gövdesi params['genelBilgiler'] içinde.
/// </summary>
public class WarehouseRequest
{
    /// <summary>
    /// The body nests twice: { "params": { "genelBilgiler": { ... } } }.
    /// </summary>
    [JsonPropertyName("params")]
    public WarehouseParams Params { get; set; } = null!;
}

public class WarehouseParams
{
    /// <summary>
    /// Initialized to null!, so it must be assigned before sending or it is written as null.
    /// </summary>
    [JsonPropertyName("genelBilgiler")]
    public WarehouseDetails GenelBilgiler { get; set; } = null!;
}
