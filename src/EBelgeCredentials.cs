/*
 * Holds e-document service settings and company details as public fields, and derives from them
 * the WSDL address and the user name sent to the service.
 */
namespace alvatix
{
    public sealed class EbelgeCredentials
    {
        public int Id;
        public bool Aktif, IsOnlySelf, GonderimAktif;
        public string Entegrator = "mikro", DemoWsdlUrl = "", CanliWsdlUrl = "";
        public bool DemoMu = true;
        public string VknTckn = "", SubeKodu = "", SanalSubeKodu = "", UygulamaAnahtari = "", Sifre = "", Version = "", LoginKullaniciAdi = "";
        public string GfUnvan = "", GfAdres = "", GfIl = "", GfIlce = "", GfPostaKodu = "", GfUlke = "";
        public string GfVergiDairesi = "", GfVergiNo = "", GfTicaretSicilNo = "", GfMersisNo = "";
        public string GfWebSitesi = "", GfTel = "", GfFax = "", GfMail = "";

        /// <summary>
        /// DemoMu defaults to true, so the demo address is returned until it is set to false.
        /// </summary>
        public string WsdlUrl => DemoMu ? DemoWsdlUrl : CanliWsdlUrl;

        /// <summary>
        /// With an empty login, VknTckn "123", SubeKodu "A" and the other two fields empty, the
        /// result is "tx:123:br:A:ad::ap:".
        /// </summary>
        public string UserName
        {
            get
            {
                // Login (kullanıcı adı) alanı doluysa onu göndermek zorundayız.
                if (!string.IsNullOrWhiteSpace(LoginKullaniciAdi))
                    return LoginKullaniciAdi.Trim();

                // Web servis tarafının formatına göre doldur:
                // tx: VKN_TCKN, br: SubeKodu, ad: SanalSubeKodu, ap: UygulamaAnahtari
                return $"tx:{VknTckn}:br:{SubeKodu}:ad:{SanalSubeKodu}:ap:{UygulamaAnahtari}";
            }
        }
    }
}
