/*
 * Declares the fixed data behind the company settings window: a default JSON document of
 * per-module settings, tuple tables that pair keys with labels or with table and column names, a
 * colour palette, and two holder classes for CRM definition cards and colour choices. The tables
 * are static and readonly, so every window instance shares the same arrays. The only logic is
 * CrmTanimKarti.SeciliListe, which turns a possibly out-of-range tab index into a usable list
 * entry, and GfAlaniDoldur, which writes a value into a text box looked up by key in
 * _ebelgeGfControls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace alvatix;

public partial class CompanySettingsWindow : Window
{
    /// <summary>
    /// A raw string literal, so the JSON needs no escaping of quotes. Each top-level key maps to an
    /// object of defaults for one area. Flags start as false and lists as empty arrays, while a few
    /// fields hold null, empty strings or numbers. The closing quotes sit at column zero, so the
    /// leading indentation stays in the text, which JSON parsing ignores.
    /// </summary>
    private static readonly string DefaultFirmaYetkileriJson = """
{
            "GenelEvrakParametreleri": { "plasiyerKaynagi": "kullanici_parametreleri" },
            "Teklifler": { "teklifOnay": false, "gecerlilikTarihiOnDegeri": 30, "gecerlilikTarihiOnDegeriBirim": "gun", "onayDurumuMikroDan": false, "onaylayabilirPersoneller": [] },
            "AlinanTeklifler": { "teklifOnay": false, "onaylayabilirPersoneller": [] },
            "SatinAlmaTalebi": { "talepOnay": false, "onaylayabilirPersoneller": [] },
            "Siparis": { "siparisOnay": false, "mailAt": false, "mailAdresleri": [], "serinoKullanimZorunlu": false, "partiLotKullanimZorunlu": false, "siparisEngelleme": false, "faturaEngelleme": false, "sorumlulukMerkeziZorunlu": false, "onayDurumuMikroDan": false, "onaylayabilirPersoneller": [] },
            "SatinAlmaSiparisi": { "siparisOnay": false, "onaylayabilirPersoneller": [] },
            "ServisForm": { "kopyaGonder": false, "mailAdresleri": [] },
            "Stoklar": { "EksiStokHareketi": "hicbirsey", "GorulecekFiyatListeleri": [], "AlisFiyatiIcinKullanilacakFiyatListesi": null, "EldekiMiktaraAcikSiparisDahilEt": false, "partiLotYapisi": "", "HareketinMiktariGirenBirimdenGoruntulenSin": false, "kodicerik": false, "kodBaslangic": 0, "koduzunluk": 1, "miktarBaslangic": 0, "miktaruzunluk": 1, "ondalikHane": 2, "hizliBarkodOkuma": false, "tekrarliBarkodOkuma": false },
            "Cariler": { "RiskLimiti": "uyarvedurdur", "TanimsizRiskLimiti": "uyarvedurdur", "cariEkstreOrjinalBakiyeGizle": false, "cariEkstreAlternatifBakiyeGizle": false, "cariEkstreToplamBakiyeGizle": false, "otomatikTuketiciOlustur": false },
            "Kdv": { "mikroMu": false },
            "Doviz": { "dovizKuruTuru": "doviz_alis" },
            "TeknikServis": { "servisFormSerisi": "", "servisSiparisSerisi": "", "mailAdresleri": [], "olusturanMailKopyasi": false, "mailGonderimOnay": false, "BildirimGonderilsin": false, "BildirimGruplari": { "atanan": { "aktif": false, "device": false, "mail": false }, "olusturan": { "aktif": false, "device": false, "mail": false }, "musteri": { "aktif": false, "mail": false } }, "BaslatBitirKullanilsinMi": false, "YapilanIslemlerSonucZorunluOlsunMu": false, "TarihFiltresizDurumlar": [] },
            "GelismisTeknikServis": { "servisFormSerisi": "", "servisSiparisSerisi": "", "servisFaturaSerisi": "", "servisSarfSerisi": "", "servisDepoSiparisSerisi": "", "mailAdresleri": [], "servisNoBaslangic": "", "kanbanMusteriBilgisi": false, "kanbanEtiketler": false, "kanbanCihazAracBilgisi": false, "kanbanTarih": false, "kanbanAtananlar": false, "atananCihazBildirimi": false, "atananMailBildirimi": false, "olusturanCihazBildirimi": false, "olusturanMailBildirimi": false, "musteriMailBildirimi": false, "yetkiliCihazBildirimi": false, "yetkiliMailBildirimi": false, "yetkiliKullaniciId": null, "mailListenerMesaiAktif": false, "whatsappMesajSablonu": "" },
            "eFatura": { "ayniSatirBirlestir": false, "cariSonBakiye": false, "cariOncekiBakiye": false, "anaDoviz": false, "GizlenecekSeriler": [] },
            "MustahsilFatura": { "mustahsilBorsa": 0, "mustahsilBagkur": 0, "mustahsilMera": 0 },
            "CrmYetkiler": { "cariSenkron": false, "BildirimGonderilsin": false, "GorevBildirimGruplari": { "atanan": { "aktif": false, "device": false, "mail": false }, "olusturan": { "aktif": false, "device": false, "mail": false }, "musteri": { "aktif": false, "mail": false } } },
            "IsTakip": { "mailGonderimOnay": false, "TarihFiltresizDurumlar": [] },
            "SartParametreleri": { "SatisSartiOlmadanSiparisAlinamaz": false, "SatinalmaSartiOlmadanSiparisAlinamaz": false, "AlinanSiparisdeSatisSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin", "VerilenSiparisdeSatinalmaSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin", "SatisIrsaliyeFaturasindaSatisSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin", "SatinalmaIrsaliyeFaturasindaSatinalmaSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin", "SatisSartiOlmadanSatisIrsaliyeFaturasindaKesinleme": false, "SatinalmaSartiOlmadanSatinalmaIrsaliyeFaturasindaKesinleme": false, "SatisSartiOlmadanTeklifAlinamaz": false, "SatinAlmaSartiOlmadanTeklifAlinamaz": false, "SatisTeklifiSatisSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin", "SatinAlmaTeklifindeSatinAlmaSartiUykunlukKontrolu": "Uygunluk Kontrol Edilmesin" },
            "SatisFiyatlari": { "SatisSartiUygulansinMi": false, "SorumlulukMerkeziFiyatKoduUygulansinMi": false, "GenelFiyatKoduUygulansinMi": false, "GenelFiyatKodu": "", "TanimliIlkFiyatKoduUygulansinMi": false, "SonSatisFiyatiUygulansinMi": false, "SifirFiyatUygulansinMi": false, "SatisSartiFiyatlarininCalismaSekli": "netfiyat" },
            "SatinAlmaFiyatlari": { "SatinAlmaSartiUygulansinMi": false, "SonGirisFiyatiUygulansinMi": false, "GenelFiyatKoduUygulansinMi": false, "GenelFiyatKodu": "" },
            "DepoFiyatlari": { "ortalamaMaliyetKullanilsinMi": false },
            "MailTemalari": { "Mutabakat": { "AnaRenk": "#1890ff" } },
            "MikroApi": { "apiKey": "", "firmaKodu": "", "kullaniciKodu": "", "sifre": "", "calismaYili": 0 },
            "OfflineYetkileri": { "offlineDurum": false, "veriAktarim": false },
            "KolayEvraklar": { "hizliFaturaOlustur": false, "hizliIrsaliyeOlustur": false },
            "IrsaliyelesecekEvraklar": { "DepoSevkFisi": false }
        }
""";

    /// <summary>
    /// An immutable description of one setting. Key, Label and Type are fixed by the constructor
    /// and exposed through get-only properties.
    /// </summary>
    private class SettingItem
    {
        public string Key { get; }
        public string Label { get; }
        /// <summary>
        /// Type is a free string that nothing here checks, so any value the caller passes is stored
        /// as is.
        /// </summary>
        public string Type { get; }
        /// <summary>
        /// Stays null when the constructor is called without options.
        /// </summary>
        public string[]? Options { get; }
        public SettingItem(string key, string label, string type, string[]? options = null)
        {
            // All four values are assigned together, so a built item never changes afterwards.
            Key = key; Label = label; Type = type; Options = options;
        }
    }

    // ————————————————— T E K N İ K   S E R V İ S   D E F İ N İ Ş
    // Tanım tabloları (Servis Tipi / Türü / Çağrı Türü / Araç): anahtar→(tablo, sütun).
    private static readonly (string Key, string Label, string Tablo, string Sutun)[] SERVIS_TANIM_TABLOLARI =
    {
        ("tip", "Servis Tipi", "CALDEVAN_is_tipleri", "adi"),
        ("tur", "Servis Türü", "CALDEVAN_is_turleri", "adi"),
        ("cagri", "Çağrı Türü", "CALDEVAN_cagri_turleri", "adi"),
        ("arac", "Araç", "CALDEVAN_ulasim_araclari", "arac_adi")
    };

    // —————————————————— CRM T A N I M L A R I
    private static readonly (string Grup, string Aciklama, (string Etiket, string FiltrePrefix, bool DefaultDurum)[] Listeler)[] CRM_TANIM_GRUPLARI =
    {
        ("Fırsat", "Fırsat formundaki durum / tip / tür seçim listeleri.",
            new[] { ("Durum", "CALDEVAN_firsat_durumlari", true), ("Tip", "CALDEVAN_firsat_tipleri", false), ("Tür", "CALDEVAN_firsat_turleri", false) }),
        ("Aktivite", "Aktivite formundaki durum / tip / tür seçim listeleri.",
            new[] { ("Durum", "CALDEVAN_aktivite_durumlari", true), ("Tip", "CALDEVAN_aktivite_tipleri", false), ("Tür", "CALDEVAN_aktivite_turleri", false) }),
        ("Ziyaret", "Ziyaret formundaki tip / tür seçim listeleri.",
            new[] { ("Tip", "CALDEVAN_ziyaretler_tip", false), ("Tür", "CALDEVAN_ziyaretler_tur", false) })
    };

    /// <summary>
    /// Twenty-four colours in #rrggbb form, laid out six per row.
    /// </summary>
    private static readonly string[] CRM_RENK_PALETI =
    {
        "#e74c3c", "#e67e22", "#f1c40f", "#2ecc71", "#1abc9c", "#3498db",
        "#9b59b6", "#34495e", "#c0392b", "#d35400", "#f39c12", "#27ae60",
        "#16a085", "#2980b9", "#8e44ad", "#2c3e50", "#ff7675", "#fab1a0",
        "#ffeaa7", "#55efc4", "#74b9ff", "#a29bfe", "#6c757d", "#95a5a6"
    };

    /// <summary>
    /// Mutable state for one CRM definition card: its group, the lists it can switch between, the
    /// selected tab, and the WPF controls built for it. The control fields are nullable because
    /// they stay null until something assigns them.
    /// </summary>
    private sealed class CrmTanimKarti
    {
        public string Grup = "";
        /// <summary>
        /// Holds (Etiket, FiltrePrefix, DefaultDurum) in the same order as the entries in
        /// CRM_TANIM_GRUPLARI. The empty default is only a placeholder, because SeciliListe reads
        /// index 0 and needs at least one entry.
        /// </summary>
        public (string Etiket, string FiltrePrefix, bool DefaultDurum)[] Listeler = Array.Empty<(string, string, bool)>();
        /// <summary>
        /// Defaults to 0, which selects the first list.
        /// </summary>
        public int Secili;
        /// <summary>
        /// The field is readonly, but only the reference is fixed: buttons can still be added to or
        /// removed from the list.
        /// </summary>
        public readonly List<Button> Sekmeler = new();
        public StackPanel? ListPanel;
        public TextBox? TxtAd;
        public CrmRenkSecim? Renk;
        // (FiltrePrefix, Etiket, DefaultDurum)
        public (string filtrePrefix, string etiket, bool defaultDurum) SeciliListe()
        {
            // An out-of-range selection falls back to the first list instead of throwing. For a
            // Ziyaret card with two lists, Secili = 5 or Secili = -1 both give idx 0, while Secili
            // = 1 keeps 1.
            int idx = Secili < 0 || Secili >= Listeler.Length ? 0 : Secili;
            // Tuple deconstruction follows stored order, so the first element is the label and the
            // second is the filter prefix.
            var (etiket, filtre, durum) = Listeler[idx];
            // The result is reordered to (filtrePrefix, etiket, defaultDurum), which the comment
            // above describes. Callers must read it in that order and not in the stored order.
            return (filtre, etiket, durum);
        }
    }

    /// <summary>
    /// Holds one colour choice together with the UI elements that show it.
    /// </summary>
    private sealed class CrmRenkSecim
    {
        public string Renk = "";
        /// <summary>Paletteki eşlenik (açık) ton; yalnız paletten kurulan seçimde dolu.</summary>
        public string Karanlik = "";
        /// <summary>
        /// Fully qualified to System.Windows.Controls.Border, the same type the file's using
        /// directive already brings into scope.
        /// </summary>
        public System.Windows.Controls.Border? Kutu;
        /// <summary>
        /// Typed as FrameworkElement, so any WPF element can serve as the root.
        /// </summary>
        public FrameworkElement? Kok;

        /// <summary>
        /// Leaves Renk and Karanlik as empty strings, with no palette pairing.
        /// </summary>
        public CrmRenkSecim() { }

        /// <summary>
        /// Sets both colours at once. This is the only way here to fill Karanlik when an object is
        /// created.
        /// </summary>
        public CrmRenkSecim(string renk, string karanlik)
        {
            Renk = renk;
            Karanlik = karanlik;
        }
    }

    // —————————————————— P R O J E   A L A N I   T A N I M L A R I
    // Proje ve sözleşme tanım tabloları.
    private static readonly (string Baslik, string Tablo, string ColKey, string ColValue, string? ColExtra,
        string[]? ExtraSecenek)[] PROJE_SOZLESME_TANIMLARI =
    {
        ("Proje Ek Inputu", "CALDEVAN_proje_labelleri", "label", "tip", "combo", new[] { "metin", "parasal" }),
        ("Proje Durumu", "CALDEVAN_proje_durumlari", "adi", "renk", "renk", null),
        ("Proje Tipi", "CALDEVAN_proje_tipleri", "ad", null, null, null),
        ("Sözleşme Etiketi", "CALDEVAN_sozlesme_etiketleri", "label", null, null, null)
    };

    // —————————————————— O R T A K   T A N I M L A R
    private static readonly (string Key, string Title)[] SMTP_PREFIXLERI =
    {
        ("teknik-servis", "Teknik Servis"), ("gorevler", "Görevler"),
        ("satis-faturalari", "Satış Faturaları"), ("satis-teklifi", "Satış Teklifi"),
        ("satis-siparisi", "Satış Siparişi"), ("satis-irsaliyesi", "Satış İrsaliyesi"),
        ("cok-dovizli-satis-teklifi", "Çok Dövizli Satış Teklifi"), ("alis-faturasi", "Alış Faturası"),
        ("alis-teklifi", "Alınan Teklif"), ("giris-irsaliyesi", "Alış İrsaliyesi"),
        ("satinalma-siparisi", "Satınalma Sipariş"), ("cok-dovizli-satinalma-siparisi", "Çok Dövizli Alış Siparişi"),
        ("satin-alma-talep", "Satınalma Talep"), ("ithalat-siparisi", "İthalat İrsaliyesi"),
        ("ihrac-irsaliyesi", "İhraç İrsaliyesi"), ("depo-islemleri", "Depo İşlemleri"),
        ("siparisler", "Siparişler"), ("mutabakat", "Mutabakat"), ("onay-bildirimi", "Onay Bildirimi"),
        ("odeme-kanali", "Ödeme Kanalı"), ("personel-sistemi", "Personel Sistemi"),
        ("bayi-mail-dogrulama", "Bayi Mail Doğrulama")
    };

    // (anahtar, etiket)
    private static readonly (string Key, string Label)[] GfFields =
    {
        ("gf_unvan", "Firma Ünvanı"),
        ("gf_vergi_no", "Vergi No"),
        ("gf_vergi_dairesi", "Vergi Dairesi"),
        ("gf_mail", "Firma Maili"),
        ("gf_tel", "Firma Telefonu"),
        ("gf_fax", "Firma Fax"),
        ("gf_adres", "Adres"),
        ("gf_il", "İl"),
        ("gf_ilce", "İlçe"),
        ("gf_ulke", "Ülke"),
        ("gf_posta_kodu", "Posta Kodu"),
        ("gf_ticaretsicilno", "Ticaret Sicil No"),
        ("gf_mersisno", "Mersis No"),
        ("gf_web_sitesi", "Web Sitesi")
    };

    /// <summary>
    /// Each entry pairs a kebab-case key with a display label, and "tumu" stands for all documents.
    /// Several keys, such as satis-teklifi, satis-siparisi and satinalma-siparisi, match keys in
    /// SMTP_PREFIXLERI.
    /// </summary>
    private static readonly (string Key, string Label)[] OnaySureciSayfalari =
    {
        ("tumu", "Tüm Evraklar"),
        ("satis-teklifi", "Satış Teklifi"),
        ("satis-siparisi", "Satış Siparişi"),
        ("satinalma-teklifi", "Satın Alma Teklifi"),
        ("satinalma-siparisi", "Satın Alma Siparişi"),
        ("satinalma-talebi", "Satın Alma Talebi"),
        ("depolar-arasi-siparis", "Depolar Arası Sipariş"),
        ("e-belgeler", "E-Belgeler")
    };

    /// <summary>
    /// Writes val into the text box registered under key. A key with no box is ignored silently.
    /// With onlyEmpty set, text the box already holds is kept.
    /// </summary>
    private void GfAlaniDoldur(string key, string? val, bool onlyEmpty)
    {
        TextBox t;
        // The null-forgiving t! is allowed because t is used only after TryGetValue returns true.
        // An unknown key returns before any text is touched.
        if (!_ebelgeGfControls.TryGetValue(key, out t!)) return;
        // Whitespace-only text counts as empty. For example, with onlyEmpty true, a box holding "
        // " is overwritten, but one holding "ABC Ltd" keeps its text.
        if (onlyEmpty && !string.IsNullOrWhiteSpace(t.Text)) return;
        // A null val clears the box to an empty string, so a missing value also removes old text
        // unless onlyEmpty stopped the call earlier.
        t.Text = val ?? "";
    }
}
