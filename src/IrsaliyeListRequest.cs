/*
 * Defines three request shapes: a list query with a date range and filters, a series/number
 * lookup, and a series change.
 */
namespace alvatix;

public class IrsaliyeListRequest
{
    /// <summary>
    /// Both bounds are non-nullable DateTime, so a request that omits one gets DateTime.MinValue.
    /// </summary>
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    public string? irsaliyeTur { get; set; }
    public bool aciklama { get; set; }
    public int? gorebilecegiEvraklar { get; set; }
    public string? program_id { get; set; }
    public string? kullanici_kodu { get; set; }
    /// <summary>
    /// Nullable, unlike aciklama, so an absent checkbox stays null and is not read as false.
    /// </summary>
    public bool? iadeCheckbox { get; set; }
}

public class IrsaliyeSeriSiraRequest
{
    public string? seriSira { get; set; }
    public string? evrak_seri { get; set; }
    public string? evrak_no { get; set; }
    public string? evrak_type { get; set; }
}

/// <summary>
/// Irsaliye evrak seri degistirme request'i.
/// </summary>
public class IrsaliyeEvrakSeriDegistirRequest
{
    /// <summary>
    /// Two series/number pairs, degisim and eski; both numbers default to 0 when omitted.
    /// </summary>
    public string? degisimEvrakSeri { get; set; }
    public int degisimEvrakSira { get; set; }
    public string? eskiEvrakSeri { get; set; }
    public int eskiEvrakSira { get; set; }
}
