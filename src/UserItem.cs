/*
 * Holds one user's row as plain settable properties with lowercase names. Every string property
 * starts as empty text rather than null, while id, durum and kisitli start at their type defaults.
 */
namespace alvatix;

/// <summary>Kullanıcı listesindeki bir kullanıcı (CALDEVAN kullanıcı tablosunun satırı).</summary>
public class UserItem
{
    public int id { get; set; }
    public string tamad { get; set; } = "";
    public string eposta { get; set; } = "";
    public string sifre { get; set; } = "";
    public string telefon { get; set; } = "";
    public bool durum { get; set; }
    public string eposta_sifre { get; set; } = "";
    public string program_id { get; set; } = "";
    public string departman { get; set; } = "";
    public string personel_kodu { get; set; } = "";
    public string tema { get; set; } = "";
    public string resim { get; set; } = "";
    public bool kisitli { get; set; }
}
