/*
 * Defines the filter a task list query takes and the row shape read back for each task. Every
 * filter is a nullable list, so an absent filter (null) stays distinguishable from an empty list,
 * and the consuming code decides how each case is treated.
 */
namespace alvatix;

/// <summary>
/// Görev listesi filtreleme DTO'su
/// </summary>
public class GorevFilter
{
    /// <summary>
    /// Date ranges arrive as plain strings; nothing here parses or validates them.
    /// </summary>
    public List<string>? dateRanges { get; set; }
    public List<int>? labels { get; set; }
    public List<string>? types { get; set; }
    public List<int>? assignees { get; set; }
    public List<int>? durumlar { get; set; }
    public List<int>? secilenMusteriler { get; set; }
    public List<string>? label1Filter { get; set; }
    public List<string>? label2Filter { get; set; }
}

/// <summary>
/// Görev Takip tablosu veritabanından okunan satır DTO'su
/// </summary>
public class GorevItem
{
    public int id { get; set; }
    /// <summary>
    /// Every date in the row is kept as a string rather than DateTime, so no parsing or time-zone
    /// conversion happens when a row is read, and ordering them compares text.
    /// </summary>
    public string? ilk_tarih { get; set; }
    public string? son_tarih { get; set; }
    public string? gorev_adi { get; set; }
    public string? termin_tarihi { get; set; }
    public string? talep_tarihi { get; set; }
    public string? olusturan { get; set; }
    public string? departman { get; set; }
    public string? kisiler { get; set; }
    public string? musteri { get; set; }
    public string? proje { get; set; }
    public string? label1_adi { get; set; }
    public string? label2_adi { get; set; }
    public string? oncelik { get; set; }
    public string? durum { get; set; }
    public string? durum_renk { get; set; }
    public string? label3_adi { get; set; }
    public string? label4_adi { get; set; }
    public string? notlar { get; set; }
    public string? yorum { get; set; }
}
