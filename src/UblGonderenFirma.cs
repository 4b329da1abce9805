/*
 * Holds the sending company's identity and contact details as strings that all start empty, so an
 * unset value reads as "" rather than null.
 */
namespace alvatix;

public sealed class UblGonderenFirma
{
    public string Unvan = "";
    public string VergiNo = "";
    public string TicaretSicilNo = "";
    public string MersisNo = "";
    public string WebSitesi = "";
    public string Adres = "";
    public string Ilce = "";
    public string Il = "";
    public string PostaKodu = "";
    public string Ulke = "";
    public string VergiDairesi = "";
    public string Tel = "";
    public string Fax = "";
    public string Mail = "";
}
