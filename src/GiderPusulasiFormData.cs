/*
 * Describes a JSON form object with one nullable wrapper per field plus a bare ProgramId.
 * OdemePlaniData is shared with CariGenelBilgiler, so here too it nests as "odemePlani":
 * {"odemePlani": 3}.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class GiderPusulasiFormData
{
    [JsonPropertyName("seriSira")]
    public SeriSira? SeriSira { get; set; }

    [JsonPropertyName("tarih")]
    public DateData? Tarih { get; set; }

    [JsonPropertyName("belge_no")]
    public BelgeNoData? BelgeNo { get; set; }

    [JsonPropertyName("belge_tarihi")]
    public BelgeTarihiData? BelgeTarihi { get; set; }

    [JsonPropertyName("cari")]
    public TeminatCariData? Cari { get; set; }

    [JsonPropertyName("hesap_tur")]
    public HesapTurData? HesapTur { get; set; }

    [JsonPropertyName("hesap_kodu")]
    public HesapKoduData? HesapKodu { get; set; }

    [JsonPropertyName("doviz")]
    public TeminatDovizData? Doviz { get; set; }

    [JsonPropertyName("sorumlulukMerkezi")]
    public TeminatSormMerkData? SorumlulukMerkezi { get; set; }

    [JsonPropertyName("sorumlu")]
    public TeminatSorumluData? Sorumlu { get; set; }

    [JsonPropertyName("proje")]
    public ProjeData? Proje { get; set; }

    [JsonPropertyName("odemePlani")]
    public OdemePlaniData? OdemePlani { get; set; }

    [JsonPropertyName("depo")]
    public DepoData? Depo { get; set; }

    /// <summary>
    /// A bare nullable integer, not wrapped like the fields above.
    /// </summary>
    [JsonPropertyName("programId")]
    public int? ProgramId { get; set; }
}
