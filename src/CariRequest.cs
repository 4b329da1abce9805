/*
 * Describes a JSON payload for a cari record, split into general, other, address, contact and bank
 * sections. Every property has a JsonPropertyName, so System.Text.Json reads and writes exactly
 * those keys whatever naming policy is set, which is why snake_case and camelCase keys sit side by
 * side. Many single-value fields are wrapped in one-property classes, so the payload nests one
 * object per field, for example "bolgeKodu": {"bolgeKodu": "B1"}. The types hold no logic and only
 * carry data between JSON and code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Top-level payload. A section whose key is absent or null stays null after deserialization, so
/// code that reads GenelBilgiler, AdresBilgileri or the others must check each section before
/// touching its members.
/// </summary>
public class CariRequest
{
    [JsonPropertyName("genelBilgiler")]
    public CariGenelBilgiler GenelBilgiler { get; set; }

    [JsonPropertyName("digerBilgiler")]
    public CariDigerBilgiler DigerBilgiler { get; set; }

    [JsonPropertyName("adresBilgileri")]
    public CariAdresBilgileri AdresBilgileri { get; set; }

    /// <summary>
    /// Read from a JSON array. An empty array gives an empty list, while a missing or null key
    /// leaves the property null, so callers see two different "no contacts" states.
    /// </summary>
    [JsonPropertyName("yetkiliBilgileri")]
    public List<CariYetkiliBilgisi> YetkiliBilgileri { get; set; }

    [JsonPropertyName("bankaBilgileri")]
    public CariBankaBilgileri BankaBilgileri { get; set; }
}

/// <summary>
/// Plain strings here travel as bare JSON values, while most lookup-style codes are wrapped
/// objects. A sender that puts a bare string where a wrapper class is expected makes
/// deserialization throw a JsonException instead of filling the field.
/// </summary>
public class CariGenelBilgiler
{
    [JsonPropertyName("cariKodu")]
    public string CariKodu { get; set; }

    [JsonPropertyName("cariUnvan1")]
    public string CariUnvan1 { get; set; }

    [JsonPropertyName("cariUnvan2")]
    public string CariUnvan2 { get; set; }

    [JsonPropertyName("vknTckn")]
    public string VknTckn { get; set; }

    [JsonPropertyName("vDaireAdi")]
    public string VDaireAdi { get; set; }

    [JsonPropertyName("ePostaAdresi")]
    public string EPostaAdresi { get; set; }

    [JsonPropertyName("cepTelefonu")]
    public string CepTelefonu { get; set; }

    /// <summary>
    /// Wrapped integer: the payload looks like "odemePlani": {"odemePlani": 3}, and the inner value
    /// may itself be null, so both the wrapper and its OdemePlani need a null check.
    /// </summary>
    [JsonPropertyName("odemePlani")]
    public OdemePlaniData? OdemePlani { get; set; }

    /// <summary>
    /// The inner key of CariKoduData is "cari_kodu" in snake_case, unlike the camelCase inner keys
    /// of the other wrappers. {"anaCariKodu": {"cariKodu": "X"}} still creates the wrapper but
    /// leaves its CariKodu null.
    /// </summary>
    [JsonPropertyName("anaCariKodu")]
    public CariKoduData? AnaCariKodu { get; set; }

    [JsonPropertyName("cariTemsilciKodu")]
    public CariTemsilciKoduData? CariTemsilciKodu { get; set; }

    [JsonPropertyName("sektorKodu")]
    public SektorKoduData? SektorKodu { get; set; }

    [JsonPropertyName("bolgeKodu")]
    public BolgeKoduData? BolgeKodu { get; set; }

    [JsonPropertyName("grupKodu")]
    public GrupKoduData? GrupKodu { get; set; }

    [JsonPropertyName("dovizCinsi1")]
    public DovizCinsiData? DovizCinsi1 { get; set; }

    /// <summary>
    /// Each currency slot has its own wrapper because the inner key repeats the slot name. Reusing
    /// DovizCinsiData here would expect "dovizCinsi1" inside "dovizCinsi2", and the inner value
    /// would be read as null with no error.
    /// </summary>
    [JsonPropertyName("dovizCinsi2")]
    public DovizCinsi2Data? DovizCinsi2 { get; set; }

    [JsonPropertyName("dovizCinsi3")]
    public DovizCinsi3Data? DovizCinsi3 { get; set; }

    /// <summary>
    /// Same pattern as the currency slots: three separate wrapper classes, so that each inner key
    /// matches its outer key ("muhKodu1", "muhKodu2", "muhKodu3").
    /// </summary>
    [JsonPropertyName("muhKodu1")]
    public MuhKoduData? MuhKodu1 { get; set; }

    [JsonPropertyName("muhKodu2")]
    public MuhKoduData2? MuhKodu2 { get; set; }

    [JsonPropertyName("muhKodu3")]
    public MuhKoduData3? MuhKodu3 { get; set; }

    [JsonPropertyName("yazBozAlan")]
    public string YazBozAlan { get; set; }

    /// <summary>
    /// Unlike the string fields ending in Mi in CariDigerBilgiler, this is a real JSON boolean.
    /// Under default options a string such as "true" here fails to deserialize, and null or absence
    /// leaves it null.
    /// </summary>
    [JsonPropertyName("vknSorgulama")]
    public bool? VknSorgulama { get; set; }
}

/// <summary>
/// Shared by CariGenelBilgiler.AnaCariKodu and CariDigerBilgiler.OzelButceliKurumCari, so changing
/// this key or type changes both payload shapes.
/// </summary>
public class CariKoduData
{
    [JsonPropertyName("cari_kodu")]
    public string CariKodu { get; set; }
}

public class SektorKoduData
{
    [JsonPropertyName("sektorKodu")]
    public string SektorKodu { get; set; }
}

public class BolgeKoduData
{
    [JsonPropertyName("bolgeKodu")]
    public string BolgeKodu { get; set; }
}

public class GrupKoduData
{
    [JsonPropertyName("grupKodu")]
    public string GrupKodu { get; set; }
}

public class DovizCinsiData
{
    [JsonPropertyName("dovizCinsi1")]
    public string DovizCinsi1 { get; set; }
}

public class DovizCinsi2Data
{
    [JsonPropertyName("dovizCinsi2")]
    public string DovizCinsi2 { get; set; }
}

public class DovizCinsi3Data
{
    [JsonPropertyName("dovizCinsi3")]
    public string DovizCinsi3 { get; set; }
}

public class MuhKoduData
{
    [JsonPropertyName("muhKodu1")]
    public string MuhKodu1 { get; set; }
}

public class MuhKoduData2
{
    [JsonPropertyName("muhKodu2")]
    public string MuhKodu2 { get; set; }
}

public class MuhKoduData3
{
    [JsonPropertyName("muhKodu3")]
    public string MuhKodu3 { get; set; }
}

/// <summary>
/// Also used by GiderPusulasiFormData.OdemePlani, so any change to its key or type affects that
/// payload too.
/// </summary>
public class OdemePlaniData
{
    [JsonPropertyName("odemePlani")]
    public int? OdemePlani { get; set; }
}

public class CariTemsilciKoduData
{
    [JsonPropertyName("cariTemsilciKodu")]
    public string CariTemsilciKodu { get; set; }
}

/// <summary>
/// Fields ending in Mi or Fl are strings, not booleans. Under default System.Text.Json options, a
/// JSON true or false in those positions throws, so senders must quote them.
/// </summary>
public class CariDigerBilgiler
{
    [JsonPropertyName("hareketTipi")]
    public string HareketTipi { get; set; }

    [JsonPropertyName("cariBaglantiTipi")]
    public string CariBaglantiTipi { get; set; }

    [JsonPropertyName("stokAlimTipi")]
    public string StokAlimTipi { get; set; }

    [JsonPropertyName("stokSatimTipi")]
    public string StokSatimTipi { get; set; }

    /// <summary>
    /// Nullable doubles accept a JSON number or null. A missing key also leaves null, so the value
    /// can't tell an absent field from an explicit null.
    /// </summary>
    [JsonPropertyName("vadeFarki1")]
    public double? VadeFarki1 { get; set; }

    [JsonPropertyName("vadeFarki2")]
    public double? VadeFarki2 { get; set; }

    [JsonPropertyName("vadeFarki3")]
    public double? VadeFarki3 { get; set; }

    [JsonPropertyName("kurHesaplamaSekli")]
    public string KurHesaplamaSekli { get; set; }

    [JsonPropertyName("sicilNo")]
    public string SicilNo { get; set; }

    [JsonPropertyName("fiyatListeNo")]
    public FiyatListeData? FiyatListeNo { get; set; }

    [JsonPropertyName("faturaAdresNo")]
    public FaturaAdresData? FaturaAdresNo { get; set; }

    [JsonPropertyName("sevkAdresNo")]
    public SevkAdresData? SevkAdresNo { get; set; }

    [JsonPropertyName("iskontoKodu")]
    public string IskontoKodu { get; set; }

    [JsonPropertyName("muhKodArtikeli")]
    public string MuhKodArtikeli { get; set; }

    [JsonPropertyName("basitUsulVergi")]
    public string BasitUsulVergi { get; set; }

    [JsonPropertyName("cariHesapKilitFl")]
    public string CariHesapKilitFl { get; set; }

    [JsonPropertyName("mailGonderilebilirMi")]
    public string MailGonderilebilirMi { get; set; }

    [JsonPropertyName("eFaturaKullanimiAktifMi")]
    public string EFaturaKullanimiAktifMi { get; set; }

    /// <summary>
    /// System.Text.Json parses DateTime? from an ISO 8601 string. Other string formats throw unless
    /// a custom converter is registered in the options.
    /// </summary>
    [JsonPropertyName("kayitTarihi")]
    public DateTime? KayitTarihi { get; set; }

    [JsonPropertyName("bagliOrtakFNo")]
    public string BagliOrtakFNo { get; set; }

    [JsonPropertyName("kimlikBilgisiAciklamaTuru")]
    public string KimlikBilgisiAciklamaTuru { get; set; }

    [JsonPropertyName("kimlikBilgiTuruDiger")]
    public string KimlikBilgiTuruDiger { get; set; }

    [JsonPropertyName("pasaportNo")]
    public string PasaportNo { get; set; }

    [JsonPropertyName("mersisNo")]
    public string MersisNo { get; set; }

    /// <summary>
    /// An integer field: a JSON value such as 1.5, or a quoted "1", fails under default number
    /// handling, while null or absence gives null.
    /// </summary>
    [JsonPropertyName("halCariTipi")]
    public int? HalCariTipi { get; set; }

    [JsonPropertyName("vergiMukellefiMi")]
    public string VergiMukellefiMi { get; set; }

    [JsonPropertyName("webAdresi")]
    public string WebAdresi { get; set; }

    [JsonPropertyName("kepAdresi")]
    public string KepAdresi { get; set; }

    [JsonPropertyName("mutabakatEPostaAdresi")]
    public string MutabakatEPostaAdresi { get; set; }

    [JsonPropertyName("smsGonderilebilir")]
    public string SmsGonderilebilir { get; set; }

    [JsonPropertyName("utsKurumNo")]
    public string UtsKurumNo { get; set; }

    [JsonPropertyName("kampanyaKodu")]
    public string KampanyaKodu { get; set; }

    [JsonPropertyName("iskontoYuzde")]
    public double? IskontoYuzde { get; set; }

    [JsonPropertyName("crmPaylasim")]
    public string CrmPaylasim { get; set; }

    [JsonPropertyName("krediRiskTakibi")]
    public string KrediRiskTakibi { get; set; }

    [JsonPropertyName("eIrsaliyeKullanimiAktifMi")]
    public string EIrsaliyeKullanimiAktifMi { get; set; }

    [JsonPropertyName("eFaturaMukellefiyetTarihi")]
    public DateTime? EFaturaMukellefiyetTarihi { get; set; }

    [JsonPropertyName("eIrsaliyeMukellefiyetTarihi")]
    public DateTime? EIrsaliyeMukellefiyetTarihi { get; set; }

    [JsonPropertyName("eFaturaTipi")]
    public string EFaturaTipi { get; set; }

    [JsonPropertyName("eIrsaliyeSenaryo")]
    public string EIrsaliyeSenaryo { get; set; }

    /// <summary>
    /// Reuses CariKoduData, so its inner key is "cari_kodu" as well, not "ozelButceliKurumCari".
    /// </summary>
    [JsonPropertyName("ozelButceliKurumCari")]
    public CariKoduData? OzelButceliKurumCari { get; set; }

    [JsonPropertyName("nakitAkisGozArdi")]
    public string NakitAkisGozArdi { get; set; }

    /// <summary>
    /// Nullable int, unlike the string fields around it. A JSON string here throws under default
    /// options.
    /// </summary>
    [JsonPropertyName("bagkurOdemesindenKendisiSorumlu")]
    public int? BagkurOdemesindenKendisiSorumlu { get; set; }
}

public class FiyatListeData
{
    [JsonPropertyName("fiyatListeNo")]
    public string FiyatListeNo { get; set; }
}

public class FaturaAdresData
{
    [JsonPropertyName("faturaAdresNo")]
    public string FaturaAdresNo { get; set; }
}

public class SevkAdresData
{
    [JsonPropertyName("sevkAdresNo")]
    public string SevkAdresNo { get; set; }
}

/// <summary>
/// Keys in this section are snake_case, for example "posta_kodu" and "adres_2", unlike the
/// camelCase keys of the sibling sections. The attributes fix the spelling, so a naming policy
/// won't unify them.
/// </summary>
public class CariAdresBilgileri
{
    [JsonPropertyName("adres")]
    public string Adres { get; set; }

    [JsonPropertyName("adres_2")]
    public string Adres2 { get; set; }

    [JsonPropertyName("posta_kodu")]
    public string PostaKodu { get; set; }

    /// <summary>
    /// Ilce, Il and Ulke are wrapped like the general codes, for example "il": {"il": "..."}. A
    /// bare string in these positions throws.
    /// </summary>
    [JsonPropertyName("ilce")]
    public IlceData? Ilce { get; set; }

    [JsonPropertyName("il")]
    public IlData? Il { get; set; }

    [JsonPropertyName("ulke")]
    public UlkeData? Ulke { get; set; }

    [JsonPropertyName("tel_ulke_kodu")]
    public string TelUlkeKodu { get; set; }

    [JsonPropertyName("tel_no")]
    public string TelNo { get; set; }

    [JsonPropertyName("tel_no_2")]
    public string TelNo2 { get; set; }

    [JsonPropertyName("fax_no")]
    public string FaxNo { get; set; }

    [JsonPropertyName("e_fatura_etiket")]
    public string EFaturaEtiket { get; set; }

    [JsonPropertyName("e_irsaliye_etiket")]
    public string EIrsaliyeEtiket { get; set; }

    [JsonPropertyName("ozel_not")]
    public string OzelNot { get; set; }

    /// <summary>
    /// Enlem and Boylam are independent nullable doubles, and nothing in the type requires both to
    /// be set together.
    /// </summary>
    [JsonPropertyName("enlem")]
    public double? Enlem { get; set; }

    [JsonPropertyName("boylam")]
    public double? Boylam { get; set; }
}

public class IlceData
{
    [JsonPropertyName("ilce")]
    public string Ilce { get; set; }
}

public class IlData
{
    [JsonPropertyName("il")]
    public string Il { get; set; }
}

public class UlkeData
{
    [JsonPropertyName("ulke")]
    public string Ulke { get; set; }
}

/// <summary>
/// One entry of CariRequest.YetkiliBilgileri. The type marks no field as required, so any of them
/// may be null after deserialization.
/// </summary>
public class CariYetkiliBilgisi
{
    [JsonPropertyName("adi")]
    public string Adi { get; set; }

    [JsonPropertyName("soyadi")]
    public string Soyadi { get; set; }

    [JsonPropertyName("unvani")]
    public string Unvani { get; set; }

    [JsonPropertyName("dahiliNo")]
    public string DahiliNo { get; set; }

    [JsonPropertyName("ePosta")]
    public string EPosta { get; set; }

    [JsonPropertyName("cepTel")]
    public string CepTel { get; set; }
}

/// <summary>
/// Ten numbered account slots flattened into fifty string properties, five per slot, not a list. An
/// eleventh account needs five new properties, and slots whose keys are absent stay null. Account
/// numbers and codes are strings, so leading zeros survive, and a JSON number sent there throws.
/// </summary>
public class CariBankaBilgileri
{
    [JsonPropertyName("banka1TcmbKodu")]
    public string Banka1TcmbKodu { get; set; }

    [JsonPropertyName("banka1Sube")]
    public string Banka1Sube { get; set; }

    [JsonPropertyName("banka1Il")]
    public string Banka1Il { get; set; }

    [JsonPropertyName("banka1HesapNo")]
    public string Banka1HesapNo { get; set; }

    [JsonPropertyName("banka1Swift")]
    public string Banka1Swift { get; set; }

    [JsonPropertyName("banka2TcmbKodu")]
    public string Banka2TcmbKodu { get; set; }

    [JsonPropertyName("banka2Sube")]
    public string Banka2Sube { get; set; }

    [JsonPropertyName("banka2Il")]
    public string Banka2Il { get; set; }

    [JsonPropertyName("banka2HesapNo")]
    public string Banka2HesapNo { get; set; }

    [JsonPropertyName("banka2Swift")]
    public string Banka2Swift { get; set; }

    [JsonPropertyName("banka3TcmbKodu")]
    public string Banka3TcmbKodu { get; set; }

    [JsonPropertyName("banka3Sube")]
    public string Banka3Sube { get; set; }

    [JsonPropertyName("banka3Il")]
    public string Banka3Il { get; set; }

    [JsonPropertyName("banka3HesapNo")]
    public string Banka3HesapNo { get; set; }

    [JsonPropertyName("banka3Swift")]
    public string Banka3Swift { get; set; }

    [JsonPropertyName("banka4TcmbKodu")]
    public string Banka4TcmbKodu { get; set; }

    [JsonPropertyName("banka4Sube")]
    public string Banka4Sube { get; set; }

    [JsonPropertyName("banka4Il")]
    public string Banka4Il { get; set; }

    [JsonPropertyName("banka4HesapNo")]
    public string Banka4HesapNo { get; set; }

    [JsonPropertyName("banka4Swift")]
    public string Banka4Swift { get; set; }

    [JsonPropertyName("banka5TcmbKodu")]
    public string Banka5TcmbKodu { get; set; }

    [JsonPropertyName("banka5Sube")]
    public string Banka5Sube { get; set; }

    [JsonPropertyName("banka5Il")]
    public string Banka5Il { get; set; }

    [JsonPropertyName("banka5HesapNo")]
    public string Banka5HesapNo { get; set; }

    [JsonPropertyName("banka5Swift")]
    public string Banka5Swift { get; set; }

    [JsonPropertyName("banka6TcmbKodu")]
    public string Banka6TcmbKodu { get; set; }

    [JsonPropertyName("banka6Sube")]
    public string Banka6Sube { get; set; }

    [JsonPropertyName("banka6Il")]
    public string Banka6Il { get; set; }

    [JsonPropertyName("banka6HesapNo")]
    public string Banka6HesapNo { get; set; }

    [JsonPropertyName("banka6Swift")]
    public string Banka6Swift { get; set; }

    [JsonPropertyName("banka7TcmbKodu")]
    public string Banka7TcmbKodu { get; set; }

    [JsonPropertyName("banka7Sube")]
    public string Banka7Sube { get; set; }

    [JsonPropertyName("banka7Il")]
    public string Banka7Il { get; set; }

    [JsonPropertyName("banka7HesapNo")]
    public string Banka7HesapNo { get; set; }

    [JsonPropertyName("banka7Swift")]
    public string Banka7Swift { get; set; }

    [JsonPropertyName("banka8TcmbKodu")]
    public string Banka8TcmbKodu { get; set; }

    [JsonPropertyName("banka8Sube")]
    public string Banka8Sube { get; set; }

    [JsonPropertyName("banka8Il")]
    public string Banka8Il { get; set; }

    [JsonPropertyName("banka8HesapNo")]
    public string Banka8HesapNo { get; set; }

    [JsonPropertyName("banka8Swift")]
    public string Banka8Swift { get; set; }

    [JsonPropertyName("banka9TcmbKodu")]
    public string Banka9TcmbKodu { get; set; }

    [JsonPropertyName("banka9Sube")]
    public string Banka9Sube { get; set; }

    [JsonPropertyName("banka9Il")]
    public string Banka9Il { get; set; }

    [JsonPropertyName("banka9HesapNo")]
    public string Banka9HesapNo { get; set; }

    [JsonPropertyName("banka9Swift")]
    public string Banka9Swift { get; set; }

    [JsonPropertyName("banka10TcmbKodu")]
    public string Banka10TcmbKodu { get; set; }

    [JsonPropertyName("banka10Sube")]
    public string Banka10Sube { get; set; }

    [JsonPropertyName("banka10Il")]
    public string Banka10Il { get; set; }

    [JsonPropertyName("banka10HesapNo")]
    public string Banka10HesapNo { get; set; }

    [JsonPropertyName("banka10Swift")]
    public string Banka10Swift { get; set; }
}
