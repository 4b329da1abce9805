/*
 * Holds one goods line and the carrier data. Every string defaults to empty, which the builder
 * treats as absent where a part is optional.
 */
namespace alvatix;

public sealed class UblDespatchAdviceLine
{
    public string Kodu = "";
    public string Isim = "";
    /// <summary>
    /// Becomes the unitCode attribute of both quantities.
    /// </summary>
    public string Birim = "";
    public string Aciklama = "";
    // Barkod dolu ise çıktıya eklenir.
    public string Barkod = "";
    // Multi barkod/kod alanı çıktıya eklenir.
    public string MultiKod = "";
    // Parti kodu (LOT satır bazında).
    public string PartiKodu = "";
    // Lot numarası.
    public string LotNo = "";
    /// <summary>
    /// Multiplied by BirimFiyat for the line amount and summed into the shipment total.
    /// </summary>
    public double Miktar;
    public double BirimFiyat;
}

public sealed class UblTasiyiciInfo
{
    public string AracPlaka = "";
    public string SoforAdi = "";
    public string SoforSoyadi = "";
    public string SoforTckn = "";
    public string Sofor2Adi = "";
    public string Sofor2Soyadi = "";
    public string Sofor2Tckn = "";
    public string DorsePlaka1 = "";
    public string DorsePlaka2 = "";
}

public sealed class UblTasiyiciFirmaInfo
{
    public string VergiNo = "";
    public string Unvan1 = "";
    public string Unvan2 = "";
    public string Ilce = "";
    public string Il = "";
    public string Ulke = "";
}
