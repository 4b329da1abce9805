/*
 * Shapes the save body for a bank transfer letter: a header whose fields are each wrapped in their
 * own object, a list of grid rows and document notes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace alvatix;
/// <summary>
/// IncomeLetterController.SaveIncomeTransferLetter ve SaveOutLetter body parametresi
/// </summary>
public class HavaleRequest
{
    [JsonPropertyName("formData")]
    public HavaleFormData FormData { get; set; } = new();

    [JsonPropertyName("gridData")]
    public List<HavaleGridItem> GridData { get; set; } = new();

    /// <summary>
    /// Unlike formData and gridData this list has no initialiser and is null when the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class HavaleFormData
{
    public EvrakSeriSira seriSira { get; set; }
    public TarihData tarih { get; set; }
    public BelgeNoData belge_no { get; set; }
    public BelgeTarihData belge_tarihi { get; set; }
    public BankaData banka { get; set; }
    public HavaleEvrakDovizData doviz { get; set; }
    public SorumlulukData sorumlulukMerkezi { get; set; }
}
