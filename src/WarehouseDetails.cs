/*
 * Describes a depot record for JSON. It holds plain strings for identity, e-mail, address and
 * phone text, and nested objects for bagliFirma, subeler, tip, grupKodu, sorumlulukMerkezi, proje,
 * bolge_kodu, fiyatListesi, ilce, il and ulke. Every property is nullable, so any key may be left
 * out and reads as null.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class WarehouseDetails
    {
        [JsonPropertyName("depGuid")]
        public string? DepGuid { get; set; }

        [JsonPropertyName("depoKodu")]
        public string? DepoKodu { get; set; }

        [JsonPropertyName("depoIsmi")]
        public string? DepoIsmi { get; set; }

        [JsonPropertyName("bagliFirma")]
        public BagliFirmaData? BagliFirma { get; set; }

        [JsonPropertyName("subeler")]
        public SubeData? Subeler { get; set; }

        [JsonPropertyName("tip")]
        public TipData? Tip { get; set; }

        [JsonPropertyName("grupKodu")]
        public GrupKoduData? GrupKodu { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public RespCenterData? SorumlulukMerkezi { get; set; }

        [JsonPropertyName("proje")]
        public ProjectData? Proje { get; set; }

        [JsonPropertyName("bolge_kodu")]
        public BolgeKoduData? BolgeKodu { get; set; }

        [JsonPropertyName("fiyatListesi")]
        public FiyatListesiData? FiyatListesi { get; set; }

        [JsonPropertyName("eposta")]
        public string? Eposta { get; set; }

        [JsonPropertyName("adres")]
        public string? Adres { get; set; }

        [JsonPropertyName("postaKodu")]
        public string? PostaKodu { get; set; }

        [JsonPropertyName("ilce")]
        public IlceData? Ilce { get; set; }

        [JsonPropertyName("il")]
        public IlData? Il { get; set; }

        [JsonPropertyName("ulke")]
        public UlkeData? Ulke { get; set; }

        [JsonPropertyName("adresKodu")]
        public string? AdresKodu { get; set; }

        /// <summary>
        /// Coordinates are strings, so they pass through as text with no numeric parsing or range
        /// check here.
        /// </summary>
        [JsonPropertyName("gpsEnlem")]
        public string? GpsEnlem { get; set; }

        [JsonPropertyName("gpsBoylam")]
        public string? GpsBoylam { get; set; }

        [JsonPropertyName("ulkeTelKodu")]
        public string? UlkeTelKodu { get; set; }

        /// <summary>
        /// The C# name differs from its key "bolgeKodu", which is a separate key from "bolge_kodu"
        /// bound by BolgeKodu above. Renaming either property leaves the keys unchanged, but
        /// changing either attribute so that both name the same key would make them collide.
        /// </summary>
        [JsonPropertyName("bolgeKodu")]
        public string? BolgeKoduTel { get; set; }

        [JsonPropertyName("telefon1")]
        public string? Telefon1 { get; set; }

        [JsonPropertyName("telefon2")]
        public string? Telefon2 { get; set; }

        [JsonPropertyName("faks")]
        public string? Faks { get; set; }

        [JsonPropertyName("modem")]
        public string? Modem { get; set; }
    }
}
