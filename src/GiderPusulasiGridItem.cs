/*
 * Describes one JSON grid row. Miktar, Tutar, VergiPntr and KdvYuzde are non-nullable, so a
 * missing key gives 0, while an explicit JSON null makes deserialization throw.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class GiderPusulasiGridItem
{
    [JsonPropertyName("guid")]
    public string Guid { get; set; }

    [JsonPropertyName("kodu")]
    public string Kodu { get; set; }

    [JsonPropertyName("miktar")]
    public double Miktar { get; set; }

    [JsonPropertyName("tutar")]
    public double Tutar { get; set; }

    [JsonPropertyName("vergi_pntr")]
    public int VergiPntr { get; set; }

    [JsonPropertyName("kdvYuzde")]
    public double KdvYuzde { get; set; }

    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
}
