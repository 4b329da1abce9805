/*
 * Binds the JSON body of a dashboard query: optional header data, raw parameters, an index name,
 * two nullable checkbox flags and nested date and currency selections inside requestData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

public class DashboardQueryRequest
{
    /// <summary>
    /// Header kontrol bilgisi (gönderilmeyebilir → object? null olur)
    /// </summary>
    [JsonPropertyName("component")]
    public object? Component { get; set; }

    /// <summary>
    /// [{ _val: ... }] formatinda ya da null
    /// </summary>
    [JsonPropertyName("params")]
    public JsonElement? Params { get; set; }

    [JsonPropertyName("index")]
    public string? Index { get; set; }

    /// <summary>
    /// Nullable so an omitted checkbox stays null and can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("iadeCheckbox")]
    public bool? IadeCheckbox { get; set; }

    [JsonPropertyName("kdvCheckbox")]
    public bool? KdvCheckbox { get; set; }

    [JsonPropertyName("requestData")]
    public DashboardRequestData? RequestData { get; set; }
}

public class DashboardRequestData
{
    [JsonPropertyName("indexDate")]
    public string? IndexDate { get; set; }

    [JsonPropertyName("indexDoviz")]
    public string? IndexDoviz { get; set; }
}
