/*
 * Defines the JSON body of a delete-document request and the body of a check return to a customer.
 * The delete request names a list of guids, a prefix, a table and yetki, plus an altTable list
 * whose entries each carry their own table, string lists and optional raw-JSON maps. The return
 * request reuses CekCikisBordosuFormData as its header and declares its own grid row type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

// ============================================================
// EVRAK_SIL — guidList + prefix + table + yetki + altTable
// ============================================================

public class EvrakSilRequest
{
    [JsonPropertyName("guidList")]
    public List<string> GuidList { get; set; }

    [JsonPropertyName("prefix")]
    public string Prefix { get; set; }

    [JsonPropertyName("table")]
    public string Table { get; set; }

    [JsonPropertyName("yetki")]
    public string Yetki { get; set; }

    [JsonPropertyName("altTable")]
    public List<EvrakSilAltTableItem> AltTable { get; set; }
}

public class EvrakSilAltTableItem
{
    [JsonPropertyName("table")]
    public string Table { get; set; }

    [JsonPropertyName("referanslar")]
    public List<string> Referanslar { get; set; }

    [JsonPropertyName("sckGuidList")]
    public List<string> SckGuidList { get; set; }

    /// <summary>
    /// This is a nullable bool, so an omitted key binds as null, which stays distinct from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("referansGeriAc")]
    public bool? ReferansGeriAc { get; set; }

    /// <summary>
    /// Values stay as JsonElement, so each entry keeps whatever JSON kind was sent (string, number,
    /// object or null) and the consuming code must inspect it. An absent key leaves the whole map
    /// null.
    /// </summary>
    [JsonPropertyName("whereData")]
    public Dictionary<string, JsonElement>? WhereData { get; set; }

    [JsonPropertyName("geriPoz")]
    public int? GeriPoz { get; set; }

    [JsonPropertyName("geriUpdateData")]
    public Dictionary<string, JsonElement>? GeriUpdateData { get; set; }

    /// <summary>
    /// Each list element is one raw map, so [{"a":1},{"b":"x"}] binds as two dictionaries.
    /// </summary>
    [JsonPropertyName("sckGeriDonusData")]
    public List<Dictionary<string, JsonElement>>? SckGeriDonusData { get; set; }
}

// ============================================================
// TAHSILDEN_MUSTERIYE_CEK_IADE — formData (CEK_CIKIS_BORDOSU) + gridData
// ============================================================

public class TahsildenMusteriyeCekIadeRequest
{
    [JsonPropertyName("formData")]
    public CekCikisBordosuFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<TahsildenMusteriyeCekIadeGridItem> GridData { get; set; }
}

public class TahsildenMusteriyeCekIadeGridItem
{
    [JsonPropertyName("guid")]        public string Guid      { get; set; }
    [JsonPropertyName("sck_guid")]    public string SckGuid   { get; set; }
    [JsonPropertyName("cinsi")]       public string Cinsi     { get; set; }
    [JsonPropertyName("kodu")]        public string Kodu      { get; set; }
    [JsonPropertyName("aciklama")]    public string Aciklama  { get; set; }
    [JsonPropertyName("sorm_kodu")]   public string SormKodu  { get; set; }
    [JsonPropertyName("proje_kodu")]  public string ProjeKodu { get; set; }
    [JsonPropertyName("meblag")]      public double Meblag    { get; set; }
    [JsonPropertyName("referans")]    public string Referans  { get; set; }
    /// <summary>
    /// Grup and karsidcinsi are nullable ints, so rows may leave them out. Compared with
    /// CekCikisBordosuGridItem, this row carries sck_guid but has no adi.
    /// </summary>
    [JsonPropertyName("grup")]        public int? Grup        { get; set; }
    [JsonPropertyName("karsidcinsi")] public int? Karsidcinsi { get; set; }
}
