/*
 * Rebuilds the company settings content panel for whichever category is selected in
 * LstCompanyCategories. RefreshCompanySettingsUI clears PnlCompanyContent and shows a centered
 * hint when nothing is selected. Otherwise it switches on the selected ListBoxItem's text. Most
 * categories are described as arrays of SettingItem records (key, label, kind and, for combos,
 * allowed values), each passed to AddCompanyGroupBox with a title and a group key; other
 * categories call dedicated Add...Section methods, and some mix both. Calls run in the order
 * written, and a selection whose text matches no case leaves the panel empty.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace alvatix;

public partial class CompanySettingsWindow : Window
{
    /// <summary>
    /// Reads only the current list selection and rebuilds the panel's content from scratch on every
    /// call; no results are kept between calls.
    /// </summary>
    private void RefreshCompanySettingsUI()
    {
        // Guards against the content panel not existing yet. In that case the method returns
        // before anything else runs, including the clear below.
        if (PnlCompanyContent == null) return;
        // Clearing first removes the previous category's content, so the hint or the groups below
        // start from an empty panel.
        PnlCompanyContent.Children.Clear();
        // With no selection there is nothing to edit, so only a placeholder is shown and the
        // method stops.
        if (LstCompanyCategories.SelectedItem == null)
        {
            // The placeholder is centered, wraps long text, uses a muted color and has a 40-unit
            // top margin so it does not sit against the panel's top edge.
            PnlCompanyContent.Children.Add(new TextBlock { Text = "Düzenlemek istediğiniz ayar kategorisini soldaki listeden seçiniz.", Foreground = Hex("#8892A4"), Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            return;
        }

        // The category is the ListBoxItem's Content as text. If the selected item isn't a
        // ListBoxItem, or its Content is null, the null-conditional chain yields null. A null
        // string matches no case below, so the panel stays empty and shows no hint.
        string category = (LstCompanyCategories.SelectedItem as ListBoxItem)?.Content?.ToString();
        // Case labels must equal the list item text exactly, including Turkish characters, spacing
        // and ampersands. There is no default branch, so a list entry renamed without updating its
        // label here renders nothing.
        switch (category)
        {
            // Each group in a case sits in its own brace block so target, rKey and items can be
            // declared again for the next group. C# rejects a second local with the same name in
            // one scope.
            case "Teklif & Sipariş":
            {
                {
                    // target holds the readable group title and rKey the identifier-style group
                    // key. Both go to AddCompanyGroupBox together with the items.
                    string target = "Satış Teklifleri";
                    string rKey = "Teklifler";
                    // SettingItem arguments are key, label and kind; the kinds used in this file
                    // are "bool", "int", "combo" and "string". A combo also gets its option values
                    // as a fourth argument; here gecerlilikTarihiOnDegeriBirim offers four unit
                    // codes.
                    SettingItem[] items =
                    [
                        new("teklifOnay", "Verilen Teklif oluşturulduğunda otomatik onay verilsin mi?", "bool"),
                        new("gecerlilikTarihiOnDegeri", "Geçerlilik Tarihi Ön Değeri (sayı)", "int"),
                        new("gecerlilikTarihiOnDegeriBirim", "Geçerlilik Tarihi Birimi", "combo", ["gun", "hafta", "ay", "yil"]),
                        new("onayDurumuMikroDan", "Teklifin onay durumuna mikrodan bakılsın mı?", "bool")
                    ];
                    // One AddCompanyGroupBox call per group, made in the order the groups appear
                    // in this case.
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Alınan Teklifler";
                    // teklifOnay is also an item of the Teklifler group above. The two entries are
                    // passed under different group keys.
                    string rKey = "AlinanTeklifler";
                    SettingItem[] items =
                    [
                        new("teklifOnay", "Alınan Teklif oluşturulduğunda otomatik onay verilsin mi?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Satış Siparişi";
                    // siparisOnay is also used in SatinAlmaSiparisi, and onayDurumuMikroDan in
                    // Teklifler. Each copy is passed with its own group's key.
                    string rKey = "Siparis";
                    SettingItem[] items =
                    [
                        new("siparisOnay", "Satış siparişi ilk oluştuğunda onaysız olarak mı kayıt edilsin?", "bool"),
                        new("mailAt", "Sipariş oluştuğunda mail atılsın mı?", "bool"),
                        new("serinoKullanimZorunlu", "Satış siparişinde serino kullanımı zorunlu olsun mu?", "bool"),
                        new("partiLotKullanimZorunlu", "Satış siparişinde parti lot kullanımı zorunlu olsun mu?", "bool"),
                        new("siparisEngelleme", "Teklife bağlı değilse kaydı engellesin mi?", "bool"),
                        new("faturaEngelleme", "Fatura siparişe bağlı değilse kaydı engellesin mi?", "bool"),
                        new("sorumlulukMerkeziZorunlu", "Sorumluluk merkezi seçimi zorunlu olsun mu?", "bool"),
                        new("onayDurumuMikroDan", "Siparişin onay durumuna mikrodan bakılsın mı?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Satın Alma Siparişi";
                    string rKey = "SatinAlmaSiparisi";
                    SettingItem[] items =
                    [
                        new("siparisOnay", "Satın alma siparişi oluştuğunda onaysız olarak mı kayıt edilsin?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    // Purchase requests get a single toggle, talepOnay, under the SatinAlmaTalebi
                    // key.
                    string target = "Satın Alma Talebi";
                    string rKey = "SatinAlmaTalebi";
                    SettingItem[] items =
                    [
                        new("talepOnay", "Satın alma talebinde onay zorunlu olsun mu?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                break;
            }
            // Stock, account, VAT and currency settings are all declarative: four
            // AddCompanyGroupBox calls and no section builders.
            case "Stok & Cari & Kdv":
            {
                {
                    string target = "Stok Parametreleri";
                    string rKey = "Stoklar";
                    // EksiStokHareketi uses the same three option codes as RiskLimiti in the
                    // Cariler group. partiLotYapisi is free text, and ondalikHane is the only
                    // "int" item in this group.
                    SettingItem[] items =
                    [
                        new("EksiStokHareketi", "Eksi'ye düşüren stok hareketinde", "combo", ["hicbirsey", "uyarvedevamet", "uyarvedurdur"]),
                        new("EldekiMiktaraAcikSiparisDahilEt", "Siparişlerde stok eldeki miktara açık siparişler dahil edilsin mi?", "bool"),
                        new("HareketinMiktariGirenBirimdenGoruntulenSin", "Hareketin miktarı girilen birimden görüntülensin", "bool"),
                        new("partiLotYapisi", "Parti-lot Kod yapısı", "string"),
                        new("kodicerik", "Kod + içerik aktif olsun", "bool"),
                        new("hizliBarkodOkuma", "Hızlı Barkod Okuma", "bool"),
                        new("tekrarliBarkodOkuma", "Tekrarlı barkod okumaya izin verilsin mi?", "bool"),
                        new("ondalikHane", "Miktar Ondalık Hane Sayısı", "int")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Cari Parametreleri";
                    string rKey = "Cariler";
                    // TanimsizRiskLimiti has a two-option list of its own. Its "uyarvedurdur" code
                    // also appears in RiskLimiti's list.
                    SettingItem[] items =
                    [
                        new("RiskLimiti", "Risk Limiti Aşıldığında", "combo", ["hicbirsey", "uyarvedevamet", "uyarvedurdur"]),
                        new("TanimsizRiskLimiti", "Risk Limiti tanımlanmayan müşterilerde", "combo", ["riskLimitiDevreDisi", "uyarvedurdur"]),
                        new("cariEkstreOrjinalBakiyeGizle", "Cari Ekstre yazdırırken Orjinal Bakiye bilgisini gizle", "bool"),
                        new("cariEkstreAlternatifBakiyeGizle", "Cari Ekstre yazdırırken Alternatif Bakiye bilgisini gizle", "bool"),
                        new("cariEkstreToplamBakiyeGizle", "Cari Ekstre yazdırırken Toplam Bakiye bilgisini gizle", "bool"),
                        new("otomatikTuketiciOlustur", "Cari oluşturulduğunda otomatik tüketici oluşturulsun mu?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    // A one-item group is still built through AddCompanyGroupBox, the same way as
                    // the larger groups.
                    string target = "KDV Parametreleri";
                    string rKey = "Kdv";
                    SettingItem[] items =
                    [
                        new("mikroMu", "KDV'ler mikrodan çekilsin mi?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    // dovizKuruTuru picks one of four exchange-rate codes. The options are passed
                    // as the raw codes listed here.
                    string target = "Döviz Parametreleri";
                    string rKey = "Doviz";
                    SettingItem[] items =
                    [
                        new("dovizKuruTuru", "Döviz Kuru Türü", "combo", ["doviz_alis", "doviz_satis", "efektif_alis", "efektif_satis"])
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                break;
            }
            // This category mixes both styles: three declarative groups first, then five
            // parameterless section builders, called in that order.
            case "Teknik Servis & CRM":
            {
                {
                    string target = "Teknik Servis Parametreleri";
                    string rKey = "TeknikServis";
                    SettingItem[] items =
                    [
                        new("servisFormSerisi", "Servis form dizaynında gözükecek seri", "string"),
                        new("servisSiparisSerisi", "Servis sipariş serisi", "string"),
                        new("olusturanMailKopyasi", "Oluşturan kişiye mail kopyası gitsin mi?", "bool"),
                        new("mailGonderimOnay", "Süresi geçen teknik servis kayıtlarını mail göndersin mi?", "bool"),
                        new("BildirimGonderilsin", "Teknik serviste bildirim sistemi aktif mi", "bool"),
                        new("BaslatBitirKullanilsinMi", "Teknik Serviste başlat bitir kullanılsın mı?", "bool"),
                        new("YapilanIslemlerSonucZorunluOlsunMu", "Yapılan İşlemler / Sonuç zorunlu olsun mu?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "CRM Parametreleri";
                    string rKey = "CrmYetkiler";
                    // BildirimGonderilsin is also an item of the TeknikServis group. Here it is
                    // passed under the CrmYetkiler key.
                    SettingItem[] items =
                    [
                        new("cariSenkron", "Fırsat, Aktivite, Görevler ve Teknik servis mikro ile senkron çalışsın", "bool"),
                        new("BildirimGonderilsin", "Bildirim Gönderilsin", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Görev/İş Takip Parametreleri";
                    string rKey = "IsTakip";
                    // mailGonderimOnay repeats the TeknikServis item name but goes under the
                    // IsTakip key.
                    SettingItem[] items =
                    [
                        new("mailGonderimOnay", "Süresi geçen kayıtları kullanıcıya mail göndersin mi?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                // The five section builders run after the three groups, always in this fixed
                // order.
                AddGorevAlanBasliklariSection();
                AddGorevDurumlariSection();
                AddServisDurumlariSection();
                AddServisTanimlariSection();
                AddCrmTanimlariSection();
                break;
            }
            // A single large group. Its first two item keys match items in TeknikServis but are
            // passed with the GelismisTeknikServis key.
            case "Gelişmiş Teknik Servis":
            {
                {
                    string target = "Gelişmiş Teknik Servis Parametreleri";
                    string rKey = "GelismisTeknikServis";
                    // All 19 items are "string" or "bool". The six series and numbering strings
                    // come first, then five kanban visibility toggles, seven notification toggles
                    // and mailListenerMesaiAktif.
                    SettingItem[] items =
                    [
                        new("servisFormSerisi", "Servis form dizaynında gözükecek seri", "string"),
                        new("servisSiparisSerisi", "Servis sipariş serisi", "string"),
                        new("servisFaturaSerisi", "Servis fatura serisi", "string"),
                        new("servisSarfSerisi", "Servis sarf serisi", "string"),
                        new("servisDepoSiparisSerisi", "Servis depo sipariş serisi", "string"),
                        new("servisNoBaslangic", "Servis no başlangıç", "string"),
                        new("kanbanMusteriBilgisi", "Kanban - Müşteri Bilgisi görünsün", "bool"),
                        new("kanbanEtiketler", "Kanban - Etiketler görünsün", "bool"),
                        new("kanbanCihazAracBilgisi", "Kanban - Cihaz/Araç görünsün", "bool"),
                        new("kanbanTarih", "Kanban - Tarih görünsün", "bool"),
                        new("kanbanAtananlar", "Kanban - Atanan Kişiler görünsün", "bool"),
                        new("atananCihazBildirimi", "Atanan personel - Web/Mobil Cihaz Bildirimi", "bool"),
                        new("atananMailBildirimi", "Atanan personel - E-posta Bildirimi", "bool"),
                        new("olusturanCihazBildirimi", "Oluşturan personel - Web/Mobil Cihaz Bildirimi", "bool"),
                        new("olusturanMailBildirimi", "Oluşturan personel - E-posta Bildirimi", "bool"),
                        new("musteriMailBildirimi", "Müşteri - E-posta Bildirimi", "bool"),
                        new("yetkiliCihazBildirimi", "Yetkili - Web/Mobil Cihaz Bildirimi", "bool"),
                        new("yetkiliMailBildirimi", "Yetkili - E-posta Bildirimi", "bool"),
                        new("mailListenerMesaiAktif", "Mail listener mesai saati kontrolü aktif", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                break;
            }
            // SMTP has no declarative group; the whole category comes from AddFirmaSmtpSection.
            case "SMTP Ayarları":
            {
                AddFirmaSmtpSection();
                break;
            }
            // The cargo category is likewise left entirely to AddKargoEntegrasyonSection.
            case "Kargo Entegrasyonları":
            {
                AddKargoEntegrasyonSection();
                break;
            }
            case "e-Fatura & Mail":
            {
                {
                    // Four yes/no toggles for e-documents under the eFatura key.
                    string target = "E-Modül Parametreleri";
                    string rKey = "eFatura";
                    SettingItem[] items =
                    [
                        new("ayniSatirBirlestir", "E-Belgelerde aynı satırlar birleştirilsin mi?", "bool"),
                        new("cariSonBakiye", "E-Faturada cari son bakiye gözüksün mü?", "bool"),
                        new("cariOncekiBakiye", "E-Faturada cari önceki bakiye gözüksün mü?", "bool"),
                        new("anaDoviz", "E-Faturada ana döviz gözüksün mü?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Müstahsil Fatura Parametreleri";
                    string rKey = "MustahsilFatura";
                    // The labels mark these three rates as percentages, and each is declared with
                    // the "int" kind.
                    SettingItem[] items =
                    [
                        new("mustahsilBorsa", "Müstahsil Borsa (%)", "int"),
                        new("mustahsilBagkur", "Müstahsil Bağkur (%)", "int"),
                        new("mustahsilMera", "Müstahsil Mera Fonu (%)", "int")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Servis Form Parametreleri";
                    string rKey = "ServisForm";
                    SettingItem[] items =
                    [
                        new("kopyaGonder", "Servis form kopyaları başka bir mail adreslerine gitsin mi?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Mail Tema Parametreleri";
                    // This group key contains a dot, unlike every other key in the file. It is
                    // passed to AddCompanyGroupBox exactly as written.
                    string rKey = "MailTemalari.Mutabakat";
                    SettingItem[] items =
                    [
                        new("AnaRenk", "Mutabakat Maili Baskın Renk (hex kodu)", "string")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                break;
            }
            // Contract and price settings are all declarative: four groups, with no section
            // builders.
            case "Sözleşme & Fiyat":
            {
                {
                    string target = "Sipariş & Satınalma Kontrol Parametreleri";
                    string rKey = "SartParametreleri";
                    // Twelve items: six "bool" toggles and six uygunluk combos. All six combos
                    // share the same three options, which are full display phrases rather than
                    // short codes, so those phrases are the option values passed in.
                    SettingItem[] items =
                    [
                        new("SatisSartiOlmadanSiparisAlinamaz", "Satış Şartı olmadan sipariş alınamaz", "bool"),
                        new("SatinalmaSartiOlmadanSiparisAlinamaz", "Satınalma Şartı olmadan sipariş alınamaz", "bool"),
                        new("AlinanSiparisdeSatisSartiUykunlukKontrolu", "Alınan siparişte satış şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"]),
                        new("VerilenSiparisdeSatinalmaSartiUykunlukKontrolu", "Verilen siparişte satınalma şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"]),
                        new("SatisIrsaliyeFaturasindaSatisSartiUykunlukKontrolu", "Satış irsaliye/faturasında satış şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"]),
                        new("SatinalmaIrsaliyeFaturasindaSatinalmaSartiUykunlukKontrolu", "Satınalma irsaliye/faturasında satınalma şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"]),
                        new("SatisSartiOlmadanSatisIrsaliyeFaturasindaKesinleme", "Satış şartı olmadan satış irsaliye/fatura kesilemez", "bool"),
                        new("SatinalmaSartiOlmadanSatinalmaIrsaliyeFaturasindaKesinleme", "Satınalma şartı olmadan satınalma irsaliye/fatura kesilemez", "bool"),
                        new("SatisSartiOlmadanTeklifAlinamaz", "Satış Şartı olmadan teklif girilemez", "bool"),
                        new("SatinAlmaSartiOlmadanTeklifAlinamaz", "Satınalma Şartı olmadan teklif girilemez", "bool"),
                        new("SatisTeklifiSatisSartiUykunlukKontrolu", "Satış teklifinde satış şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"]),
                        new("SatinAlmaTeklifindeSatinAlmaSartiUykunlukKontrolu", "Alış teklifinde satınalma şartı uygunluk Kontrolü", "combo", ["Uygunluk Kontrol Edilmesin", "Mutlak Uygunluk Kontrolü", "Uygunluk Lehimize bozulabilir"])
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Satış Fiyatı Belirleme Parametreleri";
                    string rKey = "SatisFiyatlari";
                    // GenelFiyatKoduUygulansinMi and GenelFiyatKodu appear again in
                    // SatinAlmaFiyatlari under their own key. SatisSartiFiyatlarininCalismaSekli
                    // chooses between the netfiyat and brutfiyat codes.
                    SettingItem[] items =
                    [
                        new("SatisSartiUygulansinMi", "Satış Şartı Uygulansın", "bool"),
                        new("SorumlulukMerkeziFiyatKoduUygulansinMi", "Sorumluluk merkezi fiyat kodu uygulansın", "bool"),
                        new("GenelFiyatKoduUygulansinMi", "Genel fiyat kodu uygulansın", "bool"),
                        new("GenelFiyatKodu", "Genel Fiyat Kodu", "string"),
                        new("TanimliIlkFiyatKoduUygulansinMi", "Tanımlı ilk fiyat kodu uygulansın", "bool"),
                        new("SonSatisFiyatiUygulansinMi", "Son Satış fiyatı uygulansın", "bool"),
                        new("SifirFiyatUygulansinMi", "Sıfır fiyatlı stok fiyat kartı bulunursa fiyat sıfır olarak uygulansın", "bool"),
                        new("SatisSartiFiyatlarininCalismaSekli", "Satış şartında fiyatların çalışma şekli", "combo", ["netfiyat", "brutfiyat"])
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Satınalma Fiyatı Belirleme Parametreleri";
                    string rKey = "SatinAlmaFiyatlari";
                    // Four purchase-price items. The last two repeat names from SatisFiyatlari but
                    // are passed under the SatinAlmaFiyatlari key.
                    SettingItem[] items =
                    [
                        new("SatinAlmaSartiUygulansinMi", "Satınalma Şartı Uygulansın", "bool"),
                        new("SonGirisFiyatiUygulansinMi", "Son giriş fiyatı uygulansın", "bool"),
                        new("GenelFiyatKoduUygulansinMi", "Genel fiyat kodu uygulansın", "bool"),
                        new("GenelFiyatKodu", "Genel Fiyat Kodu", "string")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Depo İşlemleri Fiyatı Belirleme Parametreleri";
                    string rKey = "DepoFiyatlari";
                    // Warehouse pricing has a single toggle, ortalamaMaliyetKullanilsinMi.
                    SettingItem[] items =
                    [
                        new("ortalamaMaliyetKullanilsinMi", "Ürün ortalama maliyet kullanılsın mı", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                break;
            }
            // Project and contract definitions come entirely from
            // AddProjeSozlesmeTanimlariSection.
            case "Proje & Sözleşme Tanımları":
            {
                AddProjeSozlesmeTanimlariSection();
                break;
            }
            // Tax and fund parameters are left entirely to AddVergiFonParametreleriSection.
            case "Vergi & Fon Parametreleri":
            {
                AddVergiFonParametreleriSection();
                break;
            }
            // Only one group is built here, so the locals are declared directly in the case block
            // without an extra inner block.
            case "Mikro API Entegrasyonu":
            {
                string target = "Mikro v2 API Ayarları";
                string rKey = "MikroApi";
                // calismaYili is the only "int" item. The other four items, the password/hash
                // included, are "string" entries.
                SettingItem[] items =
                [
                    new("apiKey", "API Key (Zorunlu)", "string"),
                    new("firmaKodu", "Mikro Firma Kodu", "string"),
                    new("kullaniciKodu", "Mikro Kullanıcı Kodu", "string"),
                    new("sifre", "Mikro Şifre/Hash", "string"),
                    new("calismaYili", "Mikro Çalışma Yılı", "int")
                ];
                // BuildMikroApiTestPaneli() is evaluated first, as an argument, and its result
                // goes to AddCompanyGroupBox as a fourth argument. No other call in this file
                // passes one.
                AddCompanyGroupBox(target, rKey, items, BuildMikroApiTestPaneli());
                break;
            }
            // E-document settings are built entirely by AddEbelgeAyarlariSection.
            case "E-Belge (Mikro)":
            {
                AddEbelgeAyarlariSection();
                break;
            }
            // The approval-process category comes entirely from AddOnaySureciSection.
            case "Onay Süreci":
            {
                AddOnaySureciSection();
                break;
            }
            // This category opens with AddVeriEsitleSection, then builds five declarative groups,
            // and ends with AddDepartmanTanimlamaSection; the calls run in that order.
            case "Diğer Ayarlar":
            {
                AddVeriEsitleSection();
                {
                    string target = "Genel Evrak Parametreleri";
                    string rKey = "GenelEvrakParametreleri";
                    SettingItem[] items =
                    [
                        new("plasiyerKaynagi", "Plasiyer nereden gelsin?", "combo", ["kullanici_parametreleri", "cari_karti"])
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Offline Parametreleri";
                    string rKey = "OfflineYetkileri";
                    // Both offline items carry the "(Mobil)" prefix in their labels and are plain
                    // toggles.
                    SettingItem[] items =
                    [
                        new("offlineDurum", "(Mobil) Offline mod kullanılsın mı?", "bool"),
                        new("veriAktarim", "(Mobil) Veriler otomatik aktarılsın mı?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Kolay Evraklar";
                    string rKey = "KolayEvraklar";
                    // Two toggles for quick invoice and quick dispatch-note creation, under the
                    // KolayEvraklar key.
                    SettingItem[] items =
                    [
                        new("hizliFaturaOlustur", "Hızlı Fatura oluştur", "bool"),
                        new("hizliIrsaliyeOlustur", "Hızlı İrsaliye oluştur", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "İrsaliyeleşecek Evraklar";
                    string rKey = "IrsaliyelesecekEvraklar";
                    // DepoSevkFisi is a combo whose two options are the strings "true" and
                    // "false", unlike the other yes/no settings, which use the "bool" kind.
                    SettingItem[] items =
                    [
                        new("DepoSevkFisi", "Depo Sevk Fişi irsaliyeleşsin mi?", "combo", ["true", "false"])
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                {
                    string target = "Masaüstü Panel Görünürlüğü";
                    string rKey = "PanelGorunurluk";
                    // A single toggle, kullaniciLoglariGizle, under the PanelGorunurluk key.
                    SettingItem[] items =
                    [
                        new("kullaniciLoglariGizle", "Masaüstü panelinde 'Kullanıcı Logları' menüsü gizlensin mi?", "bool")
                    ];
                    AddCompanyGroupBox(target, rKey, items);
                }
                // Runs last in this category, after all five groups have been passed to
                // AddCompanyGroupBox.
                AddDepartmanTanimlamaSection();
                break;
            }
        }
    }
}
