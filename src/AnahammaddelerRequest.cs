/*
 * Maps three nullable string properties to fixed JSON keys, so renaming a C# property leaves the
 * wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class AnahammaddelerRequest
{
    [JsonPropertyName("ahm_Guid")]
    public string? AhmGuid { get; set; }

    [JsonPropertyName("ahm_kodu")]
    public string? AhmKodu { get; set; }

    [JsonPropertyName("ahm_ismi")]
    public string? AhmIsmi { get; set; }
}
