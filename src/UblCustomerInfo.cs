/*
 * Holds one customer's details as plain strings, each starting empty rather than null, so any
 * value never assigned reads as "".
 */
namespace alvatix;

public sealed class UblCustomerInfo
{
    public string CariKod = "";
    public string Unvan1 = "";
    public string Unvan2 = "";
    public string VdaireNo = "";
    public string VdaireAdi = "";
    public string Cadde = "";
    public string Mahalle = "";
    public string Sokak = "";
    public string Ilce = "";
    public string Il = "";
    public string PostaKodu = "";
    public string Ulke = "";
    public string UlkeKodu = "";
}
