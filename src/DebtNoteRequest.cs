/*
 * Shapes a three-part request body: a formData header, gridData rows and a list of
 * evrakAciklamalari items. Each grid row can carry two code pairs (anacinsi/anakodu and
 * cinsi/kodu), two sorm keys (sorm_kodu and ksorm_kodu), one doviz object and a grupData list of
 * currency and price pairs. Every grid field is nullable, so any key may be left out and reads as
 * null.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class DebtNoteRequest
    {
        [JsonPropertyName("formData")]
        public DebtNoteFormData? FormData { get; set; }

        [JsonPropertyName("gridData")]
        public List<DebtNoteGridItem>? GridData { get; set; }

        [JsonPropertyName("evrakAciklamalari")]
        public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
    }

    public class DebtNoteFormData
    {
        [JsonPropertyName("seriSira")]
        public SeriSira? SeriSira { get; set; }

        [JsonPropertyName("tarih")]
        public DateData? Tarih { get; set; }

        [JsonPropertyName("belge_no")]
        public BelgeNoData? BelgeNo { get; set; }

        [JsonPropertyName("belge_tarihi")]
        public BelgeTarihiData? BelgeTarihi { get; set; }

        [JsonPropertyName("kasa")]
        public KasaFieldData? Kasa { get; set; }

        [JsonPropertyName("doviz")]
        public HavaleEvrakDovizData? Doviz { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public SorumlulukData? SorumlulukMerkezi { get; set; }
    }

    public class KasaFieldData
    {
        /// <summary>
        /// Has no JsonPropertyName, so it binds to a key spelled like the property itself. The
        /// null! initializer only silences nullable warnings, so the value is still null until JSON
        /// sets it.
        /// </summary>
        public string kasa { get; set; } = null!;
    }

    public class DebtNoteGridItem
    {
        [JsonPropertyName("guid")]
        public string? Guid { get; set; }

        [JsonPropertyName("anacinsi")]
        public string? AnaCinsi { get; set; }

        [JsonPropertyName("anakodu")]
        public string? AnaKodu { get; set; }

        /// <summary>
        /// Both this and grup below are double?, unlike the int? grup in the other grid row types.
        /// A fractional JSON number such as 1.5 is therefore accepted here but would fail there.
        /// </summary>
        [JsonPropertyName("anagrup")]
        public double? AnaGrup { get; set; }

        [JsonPropertyName("sorm_kodu")]
        public string? SormKodu { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("birimFiyat")]
        public double? BirimFiyat { get; set; }

        [JsonPropertyName("doviz")]
        public DovizData? Doviz { get; set; }

        [JsonPropertyName("grupData")]
        public List<GrupDovizItem>? GrupData { get; set; }

        [JsonPropertyName("odeme_plani")]
        public int? OdemePlani { get; set; }

        [JsonPropertyName("proje_kodu")]
        public string? ProjeKodu { get; set; }

        [JsonPropertyName("cinsi")]
        public string? Cinsi { get; set; }

        [JsonPropertyName("kodu")]
        public string? Kodu { get; set; }

        [JsonPropertyName("grup")]
        public double? Grup { get; set; }

        [JsonPropertyName("ksorm_kodu")]
        public string? KSormKodu { get; set; }

        [JsonPropertyName("meblag")]
        public double? Meblag { get; set; }

        /// <summary>
        /// Plain free text; this type does not restrict its values.
        /// </summary>
        [JsonPropertyName("borc_alacak")]
        public string? BorcAlacak { get; set; }
    }

    public class GrupDovizItem
    {
        [JsonPropertyName("doviz_cinsi")]
        public int? DovizCinsi { get; set; }

        [JsonPropertyName("fiyat")]
        public double? Fiyat { get; set; }
    }
}
