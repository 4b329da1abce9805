/*
 * Defines the request body for VERILEN_FIRMA_CEKI_ODEME_BORDROSU, reusing
 * TahsildekiCekOdemeBordrosuFormData and EvrakAciklamaItem. The two senet ödeme requests also
 * reuse the row type declared here, so changing it reshapes those requests too.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// ============================================================
// VERILEN_FIRMA_CEKI_ODEME_BORDROSU — formData (TAHSIL) + gridData + evrakAciklamalari
// ============================================================

public class VerilenFirmaCekiOdemeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<VerilenFirmaCekiOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class VerilenFirmaCekiOdemeBordrosuGridItem
{
    /// <summary>
    /// This row has no kasa_kodu or kodu. Only the guids, texts, amount, referans and an optional
    /// due date bind.
    /// </summary>
    [JsonPropertyName("guid")]       public string Guid       { get; set; }
    [JsonPropertyName("sck_guid")]   public string SckGuid    { get; set; }
    [JsonPropertyName("aciklama")]   public string Aciklama   { get; set; }
    [JsonPropertyName("sorm_kodu")]  public string SormKodu   { get; set; }
    [JsonPropertyName("proje_kodu")] public string ProjeKodu  { get; set; }
    [JsonPropertyName("meblag")]     public double Meblag     { get; set; }
    [JsonPropertyName("referans")]   public string Referans   { get; set; }
    [JsonPropertyName("vade")]       public DateTime? Vade    { get; set; }
}
