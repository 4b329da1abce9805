/*
 * Defines the JSON request bodies for several check-slip document types, which System.Text.Json
 * binds using the key fixed in each JsonPropertyName attribute. Most requests pair a formData
 * header object with a gridData list of flat row objects. TahsildekiCekOdemeBordrosuRequest also
 * carries evrakAciklamalari. Several header, currency and row types here are reused by request
 * classes in the other files, so changing one of them changes the JSON shape of every request that
 * embeds it.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// ============================================================
// TAHSILE_CEK_CIKIS — gridData
// ============================================================

public class TahsileCekCikisGridItem
{
    /// <summary>
    /// The attribute string fixes each wire key, so renaming the C# property does not change the
    /// JSON. Only editing the attribute string does.
    /// </summary>
    [JsonPropertyName("guid")]        public string Guid      { get; set; }
    [JsonPropertyName("sck_guid")]    public string SckGuid   { get; set; }
    [JsonPropertyName("cinsi")]       public string Cinsi     { get; set; }
    [JsonPropertyName("kodu")]        public string Kodu      { get; set; }
    [JsonPropertyName("kasa_kodu")]   public string KasaKodu  { get; set; }
    [JsonPropertyName("adi")]         public string Adi       { get; set; }
    /// <summary>
    /// Meblag is a non-nullable double, so a row without a "meblag" key binds as 0. A JSON null
    /// there makes deserialization fail rather than bind.
    /// </summary>
    [JsonPropertyName("meblag")]      public double Meblag    { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama  { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu  { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu { get; set; }
    [JsonPropertyName("referans")]    public string Referans  { get; set; }
}

// ============================================================
// TEMINATA_CEK_CIKIS — formData + gridData
// ============================================================

public class TeminataCekCikisBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TeminataCekCikisBordrosuFormData FormData { get; set; }

    /// <summary>
    /// A body without a "gridData" key leaves this list null, not empty, so code that reads it must
    /// handle null.
    /// </summary>
    [JsonPropertyName("gridData")]
    public List<TeminataCekCikisBordrosuGridItem> GridData { get; set; }
}

public class TeminataCekCikisBordrosuFormData
{
    [JsonPropertyName("seriSira")]           public SeriSira SeriSira { get; set; }
    [JsonPropertyName("tarih")]              public DateData Tarih { get; set; }
    [JsonPropertyName("belge_no")]           public BelgeNoData BelgeNo { get; set; }
    [JsonPropertyName("belge_tarihi")]       public BelgeTarihiData BelgeTarihi { get; set; }
    [JsonPropertyName("banka")]              public BankaData Banka { get; set; }
    /// <summary>
    /// This header carries banka and has no cari or sorumlu field, which sets it apart from
    /// CekCikisBordosuFormData. Its currency and responsibility-centre wrappers are the
    /// slip-specific types declared just below.
    /// </summary>
    [JsonPropertyName("doviz")]              public TeminataCekCikisBordrosuDovizData Doviz { get; set; }
    [JsonPropertyName("sorumlulukMerkezi")]  public TeminataCekCikisBordrosuSormMerkData SorumlulukMerkezi { get; set; }
}

public class TeminataCekCikisBordrosuDovizData
{
    /// <summary>
    /// The serializer sets only the keys that are present, so these initializers give currency 0
    /// and rate 1 whenever the "doviz" object omits them. For example, {"doviz": 2} binds as Doviz
    /// 2 and DovizKuru 1. Both properties are non-nullable, so an explicit null for either makes
    /// deserialization fail.
    /// </summary>
    [JsonPropertyName("doviz")]      public int Doviz { get; set; } = 0;
    [JsonPropertyName("doviz_kuru")] public double DovizKuru { get; set; } = 1;
}

public class TeminataCekCikisBordrosuSormMerkData
{
    /// <summary>
    /// The inner key repeats the outer one, so the JSON nests as "sorumlulukMerkezi": {
    /// "sorumlulukMerkezi": "..." }.
    /// </summary>
    [JsonPropertyName("sorumlulukMerkezi")] public string SorumlulukMerkezi { get; set; }
}

public class TeminataCekCikisBordrosuGridItem
{
    [JsonPropertyName("guid")]        public string Guid      { get; set; }
    [JsonPropertyName("sck_guid")]    public string SckGuid   { get; set; }
    [JsonPropertyName("cinsi")]       public string Cinsi     { get; set; }
    [JsonPropertyName("kodu")]        public string Kodu      { get; set; }
    [JsonPropertyName("kasa_kodu")]   public string KasaKodu  { get; set; }
    [JsonPropertyName("adi")]         public string Adi       { get; set; }
    [JsonPropertyName("meblag")]      public double Meblag    { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama  { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu  { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu { get; set; }
    /// <summary>
    /// Vade is nullable, so a missing or null "vade" binds as null. A present value must be a date
    /// string that the DateTime converter in use accepts, or deserialization fails.
    /// </summary>
    [JsonPropertyName("vade")]        public DateTime? Vade   { get; set; }
    [JsonPropertyName("referans")]    public string Referans { get; set; }
}

// ============================================================
// CEK_CIKIS_BORDOSU — formData + gridData
// ============================================================

public class CekCikisBordosuRequest
{
    [JsonPropertyName("formData")]
    public CekCikisBordosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<CekCikisBordosuGridItem> GridData { get; set; }
}

public class CekCikisBordosuFormData
{
    /// <summary>
    /// TahsildenMusteriyeCekIadeRequest and PortfoydenIadeSenetCikisBordrosuRequest also use this
    /// header, so a field added here appears in those requests as well.
    /// </summary>
    [JsonPropertyName("seriSira")]          public SeriSira SeriSira { get; set; }
    [JsonPropertyName("tarih")]             public DateData Tarih { get; set; }
    [JsonPropertyName("belge_no")]          public BelgeNoData BelgeNo { get; set; }
    [JsonPropertyName("belge_tarihi")]      public BelgeTarihiData BelgeTarihi { get; set; }
    [JsonPropertyName("cari")]              public CekCikisBordosuCariData Cari { get; set; }
    [JsonPropertyName("sorumlu")]           public CekCikisBordosuSorumluData Sorumlu { get; set; }
    [JsonPropertyName("doviz")]             public CekCikisBordosuDovizData Doviz { get; set; }
    [JsonPropertyName("sorumlulukMerkezi")] public CekCikisBordosuSormMerkData SorumlulukMerkezi { get; set; }
}

public class CekCikisBordosuCariData
{
    [JsonPropertyName("cari_kodu")]  public string CariKodu { get; set; }
    [JsonPropertyName("cari_ismi")]  public string CariIsmi { get; set; }
}

public class CekCikisBordosuSorumluData
{
    [JsonPropertyName("sorumlu")] public string Sorumlu { get; set; }
}

public class CekCikisBordosuDovizData
{
    /// <summary>
    /// This type has the same shape and defaults as TeminataCekCikisBordrosuDovizData but is a
    /// separate type. TahsildekiCekOdemeBordrosuFormData reuses this one, so it also sets the
    /// currency defaults for every request built on that header.
    /// </summary>
    [JsonPropertyName("doviz")]      public int Doviz { get; set; } = 0;
    [JsonPropertyName("doviz_kuru")] public double DovizKuru { get; set; } = 1;
}

public class CekCikisBordosuSormMerkData
{
    [JsonPropertyName("sorumlulukMerkezi")] public string SorumlulukMerkezi { get; set; }
}

public class CekCikisBordosuGridItem
{
    /// <summary>
    /// Unlike the other grid rows in this file, this one has no sck_guid or kasa_kodu property, so
    /// those JSON keys do not bind here. It adds "grup" instead.
    /// </summary>
    [JsonPropertyName("guid")]        public string Guid      { get; set; }
    [JsonPropertyName("cinsi")]       public string Cinsi     { get; set; }
    [JsonPropertyName("kodu")]        public string Kodu      { get; set; }
    [JsonPropertyName("adi")]         public string Adi       { get; set; }
    [JsonPropertyName("meblag")]      public double Meblag    { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama  { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu  { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu { get; set; }
    [JsonPropertyName("vade")]        public DateTime? Vade   { get; set; }
    [JsonPropertyName("referans")]    public string Referans { get; set; }
    /// <summary>
    /// Grup is nullable, so a row may omit it or send null. With default number handling, the value
    /// must be a JSON number and not a quoted string.
    /// </summary>
    [JsonPropertyName("grup")]        public int? Grup        { get; set; }
}

// ============================================================
// TAHSIL_CEK_ODEME_BORDROSU — formData + gridData + evrakAciklamalari
// ============================================================

public class TahsildekiCekOdemeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TahsildekiCekOdemeBordrosuGridItem> GridData { get; set; }

    /// <summary>
    /// Here the notes bind to a typed EvrakAciklamaItem list, and an absent key leaves the list
    /// null.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class TahsildekiCekOdemeBordrosuFormData
{
    /// <summary>
    /// TahsildekiCekOdemeBordrosuRequest shares this header with the Teminattaki, senet and Verilen
    /// Firma requests in the other files. Its currency uses CekCikisBordosuDovizData, with a
    /// default rate of 1, and its responsibility centre uses SorumlulukMerkeziData instead of the
    /// slip-specific wrapper.
    /// </summary>
    [JsonPropertyName("seriSira")]          public SeriSira SeriSira { get; set; }
    [JsonPropertyName("tarih")]             public DateData Tarih { get; set; }
    [JsonPropertyName("belge_no")]          public BelgeNoData BelgeNo { get; set; }
    [JsonPropertyName("belge_tarihi")]      public BelgeTarihiData BelgeTarihi { get; set; }
    [JsonPropertyName("banka")]             public BankaData Banka { get; set; }
    [JsonPropertyName("sorumlulukMerkezi")] public SorumlulukMerkeziData SorumlulukMerkezi { get; set; }
    [JsonPropertyName("doviz")]             public CekCikisBordosuDovizData Doviz { get; set; }
}

public class TahsildekiCekOdemeBordrosuGridItem
{
    /// <summary>
    /// This row type has no cinsi, kodu, kasa_kodu or adi property. Only the guids, the texts, the
    /// amount and referans bind from each row.
    /// </summary>
    [JsonPropertyName("guid")]        public string Guid      { get; set; }
    [JsonPropertyName("sck_guid")]    public string SckGuid   { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama  { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu  { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu { get; set; }
    [JsonPropertyName("meblag")]      public double Meblag    { get; set; }
    [JsonPropertyName("referans")]    public string Referans  { get; set; }
}
