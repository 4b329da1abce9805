/*
 * Defines the request body for an irsaliye: form data, grid rows and description lines, plus
 * optional extra text, flags and ids, with every JSON key pinned by an attribute.
 */
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Satış irsaliyesi istek dto'su.
/// </summary>
public class IrsaliyeRequest
{
    [JsonPropertyName("formData")]
    public IrsaliyeFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<IrsaliyeGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Starts as an empty list, so a body that omits this key still gives a usable list instead of
    /// null.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
    
    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }

    [JsonPropertyName("ilaveAciklama2")]
    public string? IlaveAciklama2 { get; set; }

    [JsonPropertyName("ilaveAciklama3")]
    public string? IlaveAciklama3 { get; set; }

    /// <summary>
    /// The three nullable values below keep an omitted key (null) distinguishable from an explicit
    /// 0 or false.
    /// </summary>
    [JsonPropertyName("partiLotEksi")]
    public int? PartiLotEksi { get; set; }

    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }

    [JsonPropertyName("isAktarim")]
    public bool? IsAktarim { get; set; }
}
