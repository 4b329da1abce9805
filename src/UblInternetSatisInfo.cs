/*
 * Describes an internet sale with shipping details and a payment method; its strings start empty
 * even though they are typed nullable.
 */
namespace alvatix;

public sealed class UblInternetSatisInfo
{
    public bool InternetSatisi = false;
    public string? SatisWebAdresi = "";
    public string? GonderiTarihi = "";
    public string? GonderiTasiyan = "";
    public string? GonderiTasiyanAdi = "";
    public string? GonderiTasiyanVkn = "";
    /// <summary>
    /// Starts as a fresh object whose Kod is "1".
    /// </summary>
    public UblOdemeSekli OdemeSekli = new UblOdemeSekli();
}
