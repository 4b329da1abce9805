/*
 * Carries a department payload as raw, unparsed JSON plus the operation name islem.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace alvatix;

public class DepartmanRequest
{
    [JsonPropertyName("departmanData")]
    public JsonElement DepartmanData { get; set; }

    [JsonPropertyName("islem")]
    public string Islem { get; set; } = "";
}
