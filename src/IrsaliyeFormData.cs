/*
 * Holds the header of an irsaliye form as a mutable model, split by region comments into document,
 * shipment, route and other fields. The properties carry no JsonPropertyName attributes, so JSON
 * binds them by these exact lowercase, underscored names unless serializer options add a naming
 * policy. Reference and nullable types stay null when a key is omitted. Non-nullable numbers fall
 * back to 0, except doviz_kuru, which starts at 1.
 */
namespace alvatix;

public class IrsaliyeFormData
{
    // ── Evrak Bilgileri ──
    public string? seri { get; set; }
    /// <summary>
    /// Being non-nullable, an omitted sira arrives as 0 and cannot be told apart from an explicit
    /// 0.
    /// </summary>
    public int sira { get; set; }
    public DateTime? tarih { get; set; }
    public string? belge_no { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public string? sorumlu { get; set; }
    public int doviz { get; set; }
    /// <summary>
    /// The initializer runs before binding, so the 1 survives only when the JSON has no doviz_kuru
    /// key; an explicit value, including 0, replaces it.
    /// </summary>
    public double doviz_kuru { get; set; } = 1;
    public int odemePlani { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public string? depo { get; set; }
    public DateTime? sevk_tarihi { get; set; }
    public int senaryo_turu { get; set; }
    public int irsaliye_tipi { get; set; }
    public string? sevk_yetkilisi { get; set; }
    /// <summary>
    /// Unlike sira, this number is nullable, so an absent address number stays null instead of
    /// becoming 0.
    /// </summary>
    public int? sevk_adres_no { get; set; }
    public string? proje { get; set; }

    // ── Sevkiyat Bilgileri ──
    public string? tasiyici_firma { get; set; }
    public string? sofor_adi { get; set; }
    public string? sofor_soyad { get; set; }
    public string? sofor_tc { get; set; }
    /// <summary>
    /// This second group of driver fields, marked by the 2 suffix, repeats the first group's name,
    /// surname and tc fields and is set independently of it.
    /// </summary>
    public string? sofor_adi2 { get; set; }
    public string? sofor_soyad2 { get; set; }
    public string? sofor_tc2 { get; set; }
    public string? sofor_kod { get; set; }
    public string? sofor_kod2 { get; set; }
    public string? arac_plaka { get; set; }
    public string? dorse_plaka { get; set; }
    public string? dorse_plaka2 { get; set; }
    public string? zincir_toptanci { get; set; }
    public string? zincir_bayi { get; set; }
    public DateTime? matbu_tarihi { get; set; }
    public string? matbu_belge_no { get; set; }
    public string? kargo_no { get; set; }
    public string? asama_no { get; set; }
    public string? tasima_yontemi { get; set; }
    public string? arac_tip { get; set; }

    // ── Seyir Bilgileri ──
    public string? guzergah_kodu { get; set; }
    public string? detay_bilgi { get; set; }
    public DateTime? baslama_zamani { get; set; }
    public DateTime? bitis_zamani { get; set; }

    // ── Diğer ──
    public DateTime? asil_teslim_tarihi { get; set; }
    public string? evrak_seri { get; set; }
    /// <summary>
    /// evrak_sira is nullable, unlike the int sira above, so an omitted value stays null here.
    /// </summary>
    public int? evrak_sira { get; set; }
}
