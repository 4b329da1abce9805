/*
 * Describes one line of an irsaliye grid. It holds six discount amounts and four expense amounts,
 * each paired by number with a nullable type field, so iskonto3 goes with iskonto3Tip. The
 * trailing sip_ and sth_ fields carry identifiers and a delivered quantity, and only sip_Guid has
 * its JSON key pinned by an attribute.
 */
using System.Text.Json.Serialization;

namespace alvatix;

public class IrsaliyeGridItem
{
    public string? guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public string? partiLot { get; set; }
    public int birimNumarasi { get; set; }
    public double miktar { get; set; }
    public double birimFiyat { get; set; }
    /// <summary>
    /// This stays null when the line has no vergi object, so code that reads it needs a null check.
    /// </summary>
    public TaxInfo? vergi { get; set; }
    public double vergi_fiyati { get; set; }
    public int sira_no { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    public double iskonto6 { get; set; }
    /// <summary>
    /// A null type is kept apart from every numeric type value, so a missing type does not silently
    /// become 0.
    /// </summary>
    public int? iskonto1Tip { get; set; }
    public int? iskonto2Tip { get; set; }
    public int? iskonto3Tip { get; set; }
    public int? iskonto4Tip { get; set; }
    public int? iskonto5Tip { get; set; }
    public int? iskonto6Tip { get; set; }
    public double masraf1 { get; set; }
    public double masraf2 { get; set; }
    public double masraf3 { get; set; }
    public double masraf4 { get; set; }
    public int? masraf1Tip { get; set; }
    public int? masraf2Tip { get; set; }
    public int? masraf3Tip { get; set; }
    public int? masraf4Tip { get; set; }
    public double masvergi_fiyati { get; set; }
    public string? aciklama { get; set; }

    /// <summary>
    /// Pins the key to exactly sip_Guid, so a naming policy set in serializer options cannot rename
    /// it.
    /// </summary>
    [JsonPropertyName("sip_Guid")]
    public string? sip_Guid { get; set; }

    public double sip_teslim_miktar { get; set; }

    public string? sth_sip_uid { get; set; }

    public string? sth_fat_uid { get; set; }
}
