/*
 * Defines two senet exit slip requests with identical JSON shapes. Both reuse
 * TahsildekiCekOdemeBordrosuFormData, TeminattakiCekOdemeBordrosuGridItem rows and
 * EvrakAciklamaItem notes, so they differ only in the C# type a body binds to.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// Tahsile Senet Çıkış Bordrosu modeli.
public class TahsileSenetCikisBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TeminattakiCekOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

// Teminata Senet Çıkış Bordrosu modeli.
public class TeminataSenetCikisBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TeminattakiCekOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}
