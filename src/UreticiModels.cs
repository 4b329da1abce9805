/*
 * Wraps the producer fields in a genelBilgiler object, so the JSON is nested one level deep, with
 * every key pinned by an attribute.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class UreticilerRequest
{
    [JsonPropertyName("genelBilgiler")]
    public UreticiGenelBilgiler? GenelBilgiler { get; set; }
}

public class UreticiGenelBilgiler
{
    [JsonPropertyName("urt_Guid")]
    public string? UrtGuid { get; set; }

    [JsonPropertyName("urt_kod")]
    public string? UrtKod { get; set; }

    [JsonPropertyName("urt_ismi")]
    public string? UrtIsmi { get; set; }

    /// <summary>
    /// Held as a string, so leading zeros survive and no numeric check is applied.
    /// </summary>
    [JsonPropertyName("urt_uts_kurum_no")]
    public string? UrtUtsKurumNo { get; set; }
}
