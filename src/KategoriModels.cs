/*
 * Wraps the category fields in a genelBilgiler object, so the JSON is nested one level deep, with
 * every key pinned by an attribute.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class KategorilerRequest
{
    /// <summary>
    /// Nullable, so a body without this key deserializes with GenelBilgiler null.
    /// </summary>
    [JsonPropertyName("genelBilgiler")]
    public KategoriGenelBilgiler? GenelBilgiler { get; set; }
}

public class KategoriGenelBilgiler
{
    [JsonPropertyName("ktg_Guid")]
    public string? KtgGuid { get; set; }

    [JsonPropertyName("ktg_kod")]
    public string? KtgKod { get; set; }

    [JsonPropertyName("ktg_isim")]
    public string? KtgIsim { get; set; }

    [JsonPropertyName("ktg_aciklama")]
    public string? KtgAciklama { get; set; }
}
