/*
 * Defines four senet slip requests that borrow their shapes from the check slips. Three of them
 * take TahsildekiCekOdemeBordrosuFormData as the header, while the portfolio-return exit takes
 * CekCikisBordosuFormData. The two ödeme slips bind rows to VerilenFirmaCekiOdemeBordrosuGridItem,
 * and the tahsilden-portföye slip binds rows to TeminattakiCekOdemeBordrosuGridItem, so their row
 * keys follow those types. PortfoydenIadeSenetCikisBordrosuGridItem is the only row type declared
 * here.
 */
using System.Text.Json.Serialization;

namespace alvatix;

// Tahsildeki Senet Ödeme Bordrosu (TAHSILDEKI_SENET_ODEME_BORDROSU)
public class TahsildekiSenetOdemeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<VerilenFirmaCekiOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

// Teminattaki Senet Ödeme Bordrosu (TEMINATTAKI_SENET_ODEME_BORDROSU)
public class TeminattakiSenetOdemeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<VerilenFirmaCekiOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

// Tahsilden Portföye Senet İade Bordrosu (TAHSILDEN_PORTFOYE_SENET_IADE_BORDROSU)
public class TahsildenPortfoyeSenetIadeBordrosuRequest
{
    [JsonPropertyName("formData")]
    public TahsildekiCekOdemeBordrosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TeminattakiCekOdemeBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

// Portföyden İade Senet Çıkış Bordrosu (PORTFOYDEN_IADE_SENET_CIKIS_BORDROSU)
public class PortfoydenIadeSenetCikisBordrosuRequest
{
    /// <summary>
    /// This is the only request in this file whose header is CekCikisBordosuFormData, so its
    /// formData carries "cari" and "sorumlu" objects and has no "banka".
    /// </summary>
    [JsonPropertyName("formData")]
    public CekCikisBordosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<PortfoydenIadeSenetCikisBordrosuGridItem> GridData { get; set; }

    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; }
}

public class PortfoydenIadeSenetCikisBordrosuGridItem
{
    /// <summary>
    /// Unlike TeminattakiCekOdemeBordrosuGridItem, this row has no kodu property. An absent
    /// "meblag" binds as 0 and an absent "vade" binds as null.
    /// </summary>
    [JsonPropertyName("guid")]        public string Guid       { get; set; }
    [JsonPropertyName("sck_guid")]    public string SckGuid    { get; set; }
    [JsonPropertyName("kasa_kodu")]   public string KasaKodu   { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama   { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu   { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu  { get; set; }
    [JsonPropertyName("meblag")]      public double Meblag     { get; set; }
    [JsonPropertyName("referans")]    public string Referans   { get; set; }
    [JsonPropertyName("vade")]        public DateTime? Vade    { get; set; }
}
