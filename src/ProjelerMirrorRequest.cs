/*
 * Describes a flat JSON payload for a project record, with camelCase keys and no nested wrappers.
 * The three dates are nullable DateTime read from ISO 8601 strings, and absent or null keys leave
 * them null.
 */
using System;
using System.Text.Json.Serialization;

namespace alvatix;

public class ProjelerMirrorRequest
{
    [JsonPropertyName("projeKodu")]
    public string ProjeKodu { get; set; }

    [JsonPropertyName("projeIsmi")]
    public string ProjeIsmi { get; set; }

    [JsonPropertyName("musteriKodu")]
    public string MusteriKodu { get; set; }

    [JsonPropertyName("teklifTarihi")]
    public DateTime? TeklifTarihi { get; set; }

    [JsonPropertyName("baslangicTarihi")]
    public DateTime? BaslangicTarihi { get; set; }

    [JsonPropertyName("bitisTarihi")]
    public DateTime? BitisTarihi { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public string SorumlulukMerkezi { get; set; }
}
