/*
 * Defines the request body for a payment slip of checks held as collateral. It reuses
 * TahsildekiCekOdemeBordrosuFormData as the header and EvrakAciklamaItem for the document notes,
 * and declares its own row type. The senet exit and senet return requests in other files reuse
 * that row type, so its keys are shared across those slips too.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// ============================================================
// TEMINATTAKİ_CEK_ODEME_BORDROSU — formData (TAHSIL) + gridData + evrakAciklamalari
// ============================================================

public class TeminattakiCekOdemeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TeminattakiCekOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class TeminattakiCekOdemeBordrosuGridItem
{
    [JsonPropertyName("guid")]       public string Guid       { get; set; }
    [JsonPropertyName("sck_guid")]   public string SckGuid    { get; set; }
    [JsonPropertyName("kasa_kodu")]  public string KasaKodu   { get; set; }
    [JsonPropertyName("kodu")]       public string Kodu       { get; set; }
    [JsonPropertyName("aciklama")]   public string Aciklama   { get; set; }
    [JsonPropertyName("sorm_kodu")]  public string SormKodu   { get; set; }
    [JsonPropertyName("proje_kodu")] public string ProjeKodu  { get; set; }
    [JsonPropertyName("meblag")]     public double Meblag     { get; set; }
    [JsonPropertyName("referans")]   public string Referans   { get; set; }
    /// <summary>
    /// A missing or null "vade" leaves the due date null, while a missing "meblag" binds as 0.
    /// </summary>
    [JsonPropertyName("vade")]       public DateTime? Vade    { get; set; }
}
