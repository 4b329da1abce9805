/*
 * Pairs a form object with a list of grid rows in one JSON payload, under the keys "formData" and
 * "gridData". Each row's OdemePlani is a bare nullable integer, "odeme_plani": 3, not the wrapped
 * OdemePlaniData used by CariGenelBilgiler and GiderPusulasiFormData.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace alvatix;

public class VirmanRequest
{
    [JsonPropertyName("formData")]
    public DebtNoteFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<VirmanGridItem> GridData { get; set; }
}

public class VirmanGridItem
{
    [JsonPropertyName("guid")]
    public string Guid { get; set; }

    [JsonPropertyName("borc_alacak")]
    public string BorcAlacak { get; set; }

    [JsonPropertyName("cinsi")]
    public string Cinsi { get; set; }

    [JsonPropertyName("kodu")]
    public string Kodu { get; set; }

    [JsonPropertyName("isim")]
    public string? Isim { get; set; }

    /// <summary>
    /// Grup is a nullable double, so a JSON integer such as 2 is accepted as well as a decimal.
    /// </summary>
    [JsonPropertyName("grup")]
    public double? Grup { get; set; }

    [JsonPropertyName("sorm_kodu")]
    public string? SormKodu { get; set; }

    [JsonPropertyName("aciklama")]
    public string? Aciklama { get; set; }

    [JsonPropertyName("meblag")]
    public double? Meblag { get; set; }

    [JsonPropertyName("doviz")]
    public DovizData? Doviz { get; set; }

    [JsonPropertyName("odeme_plani")]
    public int? OdemePlani { get; set; }

    [JsonPropertyName("proje_kodu")]
    public string? ProjeKodu { get; set; }
}
