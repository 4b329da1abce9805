/*
 * Puts the user-settings window's controls back to fixed default values in one straight pass.
 * Check boxes get true or false. Text boxes get an empty string or a numeric string. Selectors get
 * index 0 or a null value, and code-backed selectors receive a code string through KodSec. No
 * control value is read, so the result does not depend on what the form showed before the call.
 * Most controls are named directly from the markup, while a few groups are reached at run time
 * through FindName or FindVisualChildren. Statements run top to bottom, so a control set twice
 * ends with the later value.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace alvatix
{
    public partial class UserSettingsWindow
    {
        /// <summary>
        /// Every assignment is unconditional, with no early exit. Each control named directly must
        /// exist in the window's markup for this partial class to compile, whereas the FindName
        /// lookups further down tolerate absent elements. Defaults differ by section: most document
        /// sections start with their Gor and Duz boxes checked, while the right-menu flags, the
        /// Teklif Gor/Duz pairs and the Dem editing flags start cleared. Copying a line from one
        /// section to another can therefore change the resulting defaults.
        /// </summary>
        private void ResetAllFields()
        {
            // 1. SAĞ MENÜ PARAMETRELERİ
            KodSec(Param_Default_DepoVar, ""); KodSec(Param_Default_ProjeVar, "");
            // Each KodSec call takes a control and a code string. The right-menu default selectors
            // receive the empty string. Further down the same helper is called with "0" or with
            // fixed codes, so every code-backed selector in this method is reset through KodSec,
            // except the four Teklif selectors that have SelectedValue set to null.
            KodSec(Param_Default_SormVar, ""); KodSec(Param_Default_SaticiVar, "");
            // All five right-menu flags start cleared. The dashboard tile boxes just below start
            // checked, so the two groups have opposite defaults.
            Param_CanSeeCariBalance.IsChecked = false; Param_CanSeeStockCost.IsChecked = false;
            Param_CanChangePrice.IsChecked = false; Param_PrintAfterSave.IsChecked = false;
            Param_Dashboard_CanSeeAll.IsChecked = false;

            // The six Param_Dash_ tile boxes start checked, so a freshly reset form shows every
            // tile as enabled.
            Param_Dash_Finans.IsChecked = true; Param_Dash_Satis.IsChecked = true;
            Param_Dash_Kasa.IsChecked = true; Param_Dash_Stok.IsChecked = true;
            Param_Dash_Siparis.IsChecked = true; Param_Dash_Gecikmis.IsChecked = true;

            // The two permission panels are walked with FindVisualChildren rather than naming each
            // CheckBox, and every CheckBox the helper yields is checked. A CheckBox added to
            // either panel is therefore reset to true without any change to this method. A
            // CheckBox placed outside PnlDashViewPermissions or PnlMobilDashPermissions is not
            // reached by these loops.
            foreach (var tgl in FindVisualChildren<CheckBox>(PnlDashViewPermissions)) tgl.IsChecked = true;
            foreach (var tgl in FindVisualChildren<CheckBox>(PnlMobilDashPermissions)) tgl.IsChecked = true;

            // The Dash_ flags alternate by kind. The IadeDahil, MasrafDahil, KurErisimi,
            // EkranKoruyucu and MusteriSozlesme boxes start checked. The KdvDahil, KurusGoster and
            // KdvTevkifatDahil boxes start cleared.
            Dash_SatisIadeDahil.IsChecked = true; Dash_SatisKdvDahil.IsChecked = false;
            Dash_AlisIadeDahil.IsChecked = true; Dash_AlisKdvDahil.IsChecked = false;
            Dash_AlisMasrafDahil.IsChecked = true; Dash_KurusGoster.IsChecked = false;
            Dash_KurErisimi.IsChecked = true; Dash_KdvTevkifatDahil.IsChecked = false;
            // The digit-count fields are text boxes, so their defaults are strings.
            // Dash_BasamakSayisi, Dash_EvrakBasamak and Dash_AltToplamBasamak each receive "2",
            // which leaves none of them empty after a reset.
            Dash_EkranKoruyucu.IsChecked = true; Dash_BasamakSayisi.Text = "2";
            Dash_EvrakBasamak.Text = "2"; Dash_AltToplamBasamak.Text = "2";
            // Dash_EkranKoruyucu is checked at the start of the previous line, and its companion
            // text box Dash_EkranKoruyucuSn receives "900" here. The flag is therefore never left
            // on with its value box blank.
            Dash_MusteriSozlesme.IsChecked = true; Dash_EkranKoruyucuSn.Text = "900";

            // The sales and purchase series boxes further down are cleared to empty strings. These
            // five E-prefixed series boxes instead receive fixed three-letter texts, with three
            // sharing one value and the other two each different, so none of them is blank after a
            // reset.
            Dash_EfaturaSeri.Text = "IYI"; Dash_EarsivSeri.Text = "IYI";
            Dash_EirsaliyeSeri.Text = "IYI"; Dash_EsmmSeri.Text = "ISM"; Dash_EmustahsilSeri.Text = "MMM";

            // 2. KART VE İŞLEM
            Param_CariGorebilir.IsChecked = true; Param_CariOlusturabilir.IsChecked = false;
            Param_CariDuzenleyebilir.IsChecked = false; Param_CariSilebilir.IsChecked = false;
            Param_AdayCariGorebilir.IsChecked = false; Param_AdayCariOlusturabilir.IsChecked = false;

            // The three mobile Cari flags start cleared, independently of the Cari view flag
            // above.
            Param_MobilCariDurum.IsChecked = false; Param_MobilCariHareket.IsChecked = false;
            Param_MobilCariEkstre.IsChecked = false;

            // Each scope group pairs a Hepsi or Tamami box with filter text boxes. The box starts
            // checked and the filter texts (Param_CariKodBas, Param_CariGruplar,
            // Param_CariOzelSorgu and the AdayCari and project lists) are emptied, so no old
            // filter text remains behind a checked scope box.
            Param_CariListe_Tamami.IsChecked = true; Param_CariKodBas.Text = ""; Param_CariGruplar.Text = "";
            Param_Cari_Hepsi.IsChecked = true; Param_AdayCari_Hepsi.IsChecked = true;
            Param_CariOzelSorgu.Text = ""; Param_AdayCariKodBas.Text = ""; Param_AdayCariGruplar.Text = ""; Param_GorebilecegiProjeler.Text = "";

            // Both EMod flags start cleared.
            EMod_OnaylayamazMi.IsChecked = false; EMod_SadeceIade.IsChecked = false;

            // The Stok group follows the Cari pattern: view starts checked, while create, edit,
            // delete, the price, barcode and image flags and the two restriction flags start
            // cleared.
            Param_StokGorebilir.IsChecked = true; Param_StokOlusturabilir.IsChecked = false;
            Param_StokDuzenleyebilir.IsChecked = false; Param_StokSilebilir.IsChecked = false;
            Param_StokFiyatGor.IsChecked = false; Param_StokFiyatDuzenle.IsChecked = false;
            Param_StokBarkodDuzenle.IsChecked = false; Param_StokResimDuzenle.IsChecked = false;
            Param_MinSatisFiyatEngeli.IsChecked = false; Param_BarkodZorunlu.IsChecked = false;
            // For these Stok groups a single option each (Param_LotEngeli_Devam,
            // Param_StokKontrol_Depo, Param_StokHar_Hepsi) is set to true. No sibling option is
            // cleared here, so the state of any other option in those groups depends on how those
            // controls react.
            Param_LotEngeli_Devam.IsChecked = true;
            Param_StokKontrol_Depo.IsChecked = true; Param_StokHar_Hepsi.IsChecked = true;
            // The Stok filter text boxes are emptied, matching the checked Param_StokHar_Hepsi
            // scope just above.
            Param_StokKodFiltre.Text = ""; Param_StokOzelSorgu.Text = "";

            // The four sales series text boxes are emptied, so no series prefix is preset after a
            // reset.
            Param_SatisFatSeri.Text = "";
            Param_SatisSipSeri.Text = "";
            Param_SatisTekSeri.Text = "";
            Param_SatisIrsSeri.Text = "";

            // Order and quotation approval start cleared, as do invoice delete and edit on the
            // lines that follow.
            Param_SiparisOnaylayabilir.IsChecked = false;
            Param_TeklifOnaylayabilir.IsChecked = false;

            Param_FaturaSilebilir.IsChecked = false;
            Param_FaturaDuzenleyebilir.IsChecked = false;

            // The sales visibility scope starts at Hepsi. Param_Alis_Gor_Hepsi does the same for
            // purchasing further down.
            Param_Satis_Gor_Hepsi.IsChecked = true;

            // The four purchase series text boxes are emptied in the same way as the sales series
            // boxes.
            Param_AlisFatSeri.Text = "";
            Param_SatinAlmaTalepSeri.Text = "";
            Param_AlisSipSeri.Text = "";
            Param_AlisIrsSeri.Text = "";

            Param_SatinAlmaOnay.IsChecked = false;

            Param_AlisFaturaSilebilir.IsChecked = false;

            Param_Alis_Gor_Hepsi.IsChecked = true;

            // The collection and payment series boxes of this group are emptied. The Tah_ and Ted_
            // sections later clear their own Tah_EvrakSeri and Ted_EvrakSeri boxes separately.
            Param_TahsilatSeri.Text = "";
            Param_TediyeSeri.Text = "";

            // Param_KasaGorebilir and Param_BankaGorebilir start cleared. The separate
            // Param_Kasa_Genel_ and Param_Banka_Genel_ boxes set later start checked. These are
            // distinct controls, each reset on its own.
            Param_KasaGorebilir.IsChecked = false; Param_BankaGorebilir.IsChecked = false;
            Param_KasaKodFiltre.Text = ""; Param_BankaKodFiltre.Text = "";

            // 3. Depo görünürlük yetkileri
            Param_GorebilecegiDepolar.Text = ""; Param_GorebilecegiSorMerk_Depo.Text = "";
            Param_DepoTransferOnay.IsChecked = false;

            // 3. Depo Girişi (GirEvr)
            DepoGiris_EvrakSeri.Text = ""; DepoGiris_Seri_Std.IsChecked = true; DepoGiris_BelgeNoGor.IsChecked = true; DepoGiris_BelgeNoDuz.IsChecked = true;
            DepoGiris_BelgeNoVar.Text = ""; DepoGiris_BelgeTarGor.IsChecked = true; DepoGiris_BelgeTarDuz.IsChecked = true;
            // Code selectors follow a fixed rule across the method: OdemePlan and Doviz selectors
            // receive "0", and other selectors receive "" unless a fixed code is given. For
            // example, DepoGiris_OdemePlanVar gets "0" while DepoGiris_DepoVar and
            // DepoGiris_KaynakVar get "".
            DepoGiris_OdemePlanGor.IsChecked = true; DepoGiris_OdemePlanDuz.IsChecked = true; KodSec(DepoGiris_OdemePlanVar, "0");
            DepoGiris_DepoGor.IsChecked = true; DepoGiris_DepoDuz.IsChecked = true; KodSec(DepoGiris_DepoVar, "");
            KodSec(DepoGiris_KaynakVar, "");
            // The remaining DepoGiris date fields start both visible and editable, like the
            // BelgeNo, BelgeTar, OdemePlan and Depo pairs above.
            DepoGiris_EvrakTarGor.IsChecked = true; DepoGiris_EvrakTarDuz.IsChecked = true;
            DepoGiris_AsilTeslimGor.IsChecked = true; DepoGiris_AsilTeslimDuz.IsChecked = true;
            DepoGiris_SevkTarGor.IsChecked = true; DepoGiris_SevkTarDuz.IsChecked = true;

            // 4. Depo Çıkışı
            DepoCikis_EvrakSeri.Text = ""; DepoCikis_Seri_Oto.IsChecked = true; DepoCikis_BelgeNoGor.IsChecked = true; DepoCikis_BelgeNoDuz.IsChecked = true;
            DepoCikis_BelgeNoVar.Text = ""; DepoCikis_BelgeTarGor.IsChecked = true; DepoCikis_BelgeTarDuz.IsChecked = true;
            DepoCikis_OdemePlanGor.IsChecked = true; DepoCikis_OdemePlanDuz.IsChecked = true; KodSec(DepoCikis_OdemePlanVar, "0");
            DepoCikis_DepoGor.IsChecked = true; DepoCikis_DepoDuz.IsChecked = true; KodSec(DepoCikis_DepoVar, "");
            KodSec(DepoCikis_KaynakVar, "");
            DepoCikis_EvrakTarGor.IsChecked = true; DepoCikis_EvrakTarDuz.IsChecked = true;
            DepoCikis_AsilTeslimGor.IsChecked = true; DepoCikis_AsilTeslimDuz.IsChecked = true;
            DepoCikis_SevkTarGor.IsChecked = true; DepoCikis_SevkTarDuz.IsChecked = true;

            // 5. Depo Sevk (DepSevEvr)
            DepoSevk_EvrakSeri.Text = ""; DepoSevk_Seri_El.IsChecked = true; DepoSevk_BelgeNoGor.IsChecked = true; DepoSevk_BelgeNoDuz.IsChecked = true;
            DepoSevk_BelgeNoVar.Text = ""; DepoSevk_BelgeTarGor.IsChecked = true; DepoSevk_BelgeTarDuz.IsChecked = true;
            DepoSevk_KaynakGor.IsChecked = true; DepoSevk_KaynakDuz.IsChecked = true; KodSec(DepoSevk_KaynakVar, "");
            DepoSevk_HedefGor.IsChecked = true; DepoSevk_HedefDuz.IsChecked = true; KodSec(DepoSevk_HedefVar, "");
            DepoSevk_EvrakTarGor.IsChecked = true; DepoSevk_EvrakTarDuz.IsChecked = true;
            // These selectors across many sections are reset together to their first entry. Among
            // them is the DepoSip group, whose other fields follow later. The default a user gets
            // is whichever item is listed first in each selector's markup, so reordering items
            // there changes what a reset selects.
            Alinan_GorEvrak.SelectedIndex = 0; Alinan_GuncelYetki.SelectedIndex = 0; Alinan_SilmeYetki.SelectedIndex = 0;
            VerSip_GorEvrak.SelectedIndex = 0; VerSip_GuncelYetki.SelectedIndex = 0; VerSip_SilmeYetki.SelectedIndex = 0;
            Sip_GorEvrak.SelectedIndex = 0; Irs_GorEvrak.SelectedIndex = 0;
            DepoGiris_GorEvrak.SelectedIndex = 0; DepoGiris_GuncelYetki.SelectedIndex = 0; DepoGiris_SilmeYetki.SelectedIndex = 0;
            DepoCikis_GorEvrak.SelectedIndex = 0; DepoCikis_GuncelYetki.SelectedIndex = 0; DepoCikis_SilmeYetki.SelectedIndex = 0;
            DepoSevk_GorEvrak.SelectedIndex = 0; DepoSevk_GuncelYetki.SelectedIndex = 0; DepoSevk_SilmeYetki.SelectedIndex = 0;
            DepoSip_GorEvrak.SelectedIndex = 0; DepoSip_GuncelYetki.SelectedIndex = 0; DepoSip_SilmeYetki.SelectedIndex = 0;




            // Depo Sipariş
            DepoSip_EvrakSeri.Text = "";
            // DepoSip repeats the DepoSevk layout and adds Proje and Sorm pairs. All four of its
            // code selectors receive "". Its permission selectors were already set a few lines
            // above.
            DepoSip_Seri_El.IsChecked = true; DepoSip_BelgeNoGor.IsChecked = true; DepoSip_BelgeNoDuz.IsChecked = true;
            DepoSip_BelgeNoVar.Text = "";
            DepoSip_BelgeTarGor.IsChecked = true; DepoSip_BelgeTarDuz.IsChecked = true;
            DepoSip_KaynakGor.IsChecked = true; DepoSip_KaynakDuz.IsChecked = true; KodSec(DepoSip_KaynakVar, "");
            DepoSip_HedefGor.IsChecked = true; DepoSip_HedefDuz.IsChecked = true; KodSec(DepoSip_HedefVar, "");
            DepoSip_EvrakTarGor.IsChecked = true; DepoSip_EvrakTarDuz.IsChecked = true;
            DepoSip_ProjeGor.IsChecked = true; DepoSip_ProjeDuz.IsChecked = true; KodSec(DepoSip_ProjeVar, "");
            DepoSip_SormGor.IsChecked = true; DepoSip_SormDuz.IsChecked = true; KodSec(DepoSip_SormVar, "");

            // 6. CRM AYARLARI
            Param_CRM_Gorev_Hepsi.IsChecked = true;
            // All four CRM scope boxes start at Hepsi.
            Param_CRM_Firsat_Hepsi.IsChecked = true;
            Param_Aktivite_Hepsi.IsChecked = true;
            Param_Ziyaret_Hepsi.IsChecked = true;

            // 7. TERZİ SERVİSİ
            Param_GTS_Servis_Hepsi.IsChecked = true;
            // The Param_GTS_ flags start checked except Param_GTS_FormSilme. The design text is
            // emptied. The same values are assigned again at the end of the method, and those
            // later lines are the ones that stand.
            Param_GTS_KayitAcabilir.IsChecked = true;
            Param_GTS_UcretSiparis.IsChecked = true;
            Param_GTS_FormOlusturma.IsChecked = true;
            Param_GTS_FormDuzenleme.IsChecked = true;
            Param_GTS_FormSilme.IsChecked = false;
            Param_GTS_Dizayn.Text = "";

            // 8. TEKNİK SERVİS
            Param_TS_Servis_Hepsi.IsChecked = true;
            // In the Param_TS_ group only the five flags up to Param_TS_Aktif start checked. Every
            // Param_TS_Zor_ box, fifteen in all, starts cleared.
            Param_TS_Sozlesme_Ac.IsChecked = true;
            Param_TS_KayitAcabilir.IsChecked = true;
            Param_TS_UcretSiparisOlustur.IsChecked = true;
            Param_TS_Aktif.IsChecked = true;
            Param_TS_Zor_TalepEden.IsChecked = false;
            Param_TS_Zor_IslemYapan.IsChecked = false;
            Param_TS_Zor_TalepTarihi.IsChecked = false;
            Param_TS_Zor_Termin.IsChecked = false;
            Param_TS_Zor_Baslangic.IsChecked = false;
            Param_TS_Zor_Bitis.IsChecked = false;
            Param_TS_Zor_Tip.IsChecked = false;
            Param_TS_Zor_CagriTuru.IsChecked = false;
            Param_TS_Zor_ServisTuru.IsChecked = false;
            Param_TS_Zor_Proje.IsChecked = false;
            Param_TS_Zor_Arac.IsChecked = false;
            Param_TS_Zor_AracKm.IsChecked = false;
            Param_TS_Zor_Dosya.IsChecked = false;
            Param_TS_Zor_Problem.IsChecked = false;
            Param_TS_Zor_Sonuc.IsChecked = false;
            // The design text is emptied together with the TS flags.
            Param_TS_Dizayn.Text = "";
            // This writes a field rather than a control. It returns to 0 together with the TS
            // controls, so whatever it holds does not carry over past a reset.
            _tsAtananlarMudahaleLoaded = 0;

            // 9. BELGE DETAYLARI
            Param_Doc_Fat_BelgeNo.IsChecked = true; Param_Doc_Fat_Odeme.IsChecked = true;
            // Every Param_Doc_ box for Fat, Sip and Irs starts checked. Each of the three groups
            // has its own extra field (Aciklama, Barkod, Arac and Sofor).
            Param_Doc_Fat_Doviz.IsChecked = true; Param_Doc_Fat_Proje.IsChecked = true;
            Param_Doc_Fat_Sorm.IsChecked = true; Param_Doc_Fat_Depo.IsChecked = true; Param_Doc_Fat_Aciklama.IsChecked = true;

            Param_Doc_Sip_BelgeNo.IsChecked = true; Param_Doc_Sip_Odeme.IsChecked = true;
            Param_Doc_Sip_Doviz.IsChecked = true; Param_Doc_Sip_Proje.IsChecked = true;
            Param_Doc_Sip_Sorm.IsChecked = true; Param_Doc_Sip_Depo.IsChecked = true; Param_Doc_Sip_Barkod.IsChecked = true;

            Param_Doc_Irs_BelgeNo.IsChecked = true; Param_Doc_Irs_Proje.IsChecked = true;
            Param_Doc_Irs_Sorm.IsChecked = true; Param_Doc_Irs_Depo.IsChecked = true;
            Param_Doc_Irs_Arac.IsChecked = true; Param_Doc_Irs_Sofor.IsChecked = true;

            // 10. HİZMETLER VE MASRAFLAR
            Param_Hiz_Gor.IsChecked = true; Param_Hiz_Duz.IsChecked = true; Param_Hiz_Ac.IsChecked = true; Param_Hiz_Hepsi.IsChecked = true;
            Param_Mas_Gor.IsChecked = true; Param_Mas_Duz.IsChecked = true; Param_Mas_Ac.IsChecked = true; Param_Mas_Onay.IsChecked = false;
            Param_Mas_Yetkililer.Text = ""; Param_Mas_Hepsi.IsChecked = true;

            // 11. KASA ve BANKA
            Param_Kasa_Genel_Gor.IsChecked = true; Param_Kasa_Genel_Duz.IsChecked = true; Param_Kasa_Genel_Ac.IsChecked = true;
            Param_Kasa_Gorus_Hepsi.IsChecked = true; Param_Kasa_Gorebilir_Kodlar.Text = "";

            // The Tah_ section follows the standard document layout. Seri_El is checked, the Cari
            // scope starts at Hepsi with empty filters, and every Gor/Duz pair starts checked.
            Tah_EvrakSeri.Text = ""; Tah_Seri_El.IsChecked = true;
            Tah_Cari_Hepsi.IsChecked = true; Tah_CariKodBas.Text = ""; Tah_CariGruplar.Text = "";
            Tah_BelgeNoGor.IsChecked = true; Tah_BelgeNoDuz.IsChecked = true; Tah_BelgeNoVar.Text = "";
            Tah_BelgeTarGor.IsChecked = true; Tah_BelgeTarDuz.IsChecked = true;
            // As elsewhere, the OdemePlan and Doviz selectors receive "0". Proje, Sorm and Satici
            // on the lines below receive "".
            Tah_OdemePlanGor.IsChecked = true; Tah_OdemePlanDuz.IsChecked = true; KodSec(Tah_OdemePlanVar, "0");
            Tah_DovizGor.IsChecked = true; Tah_DovizDuz.IsChecked = true; KodSec(Tah_DovizVar, "0");
            Tah_KurGor.IsChecked = true; Tah_KurDuz.IsChecked = true;
            Tah_EvrakTarGor.IsChecked = true; Tah_EvrakTarDuz.IsChecked = true;
            Tah_SevkTarGor.IsChecked = true; Tah_SevkTarDuz.IsChecked = true;
            Tah_ProjeGor.IsChecked = true; Tah_ProjeDuz.IsChecked = true; KodSec(Tah_ProjeVar, "");
            Tah_SormGor.IsChecked = true; Tah_SormDuz.IsChecked = true; KodSec(Tah_SormVar, "");
            Tah_SaticiGor.IsChecked = true; Tah_SaticiDuz.IsChecked = true; KodSec(Tah_SaticiVar, "");
            // The ten description pairs are reached by composed name instead of by field. For
            // example, i = 3 looks up "Tah_Acik3Gor" and "Tah_Acik3Duz". FindName returns null for
            // a name that is not registered, the pattern test then fails, and that index is
            // skipped.
            for (int i = 1; i <= 10; i++)
            {
                // The explicit cast runs before the pattern test. A null result passes through the
                // cast, but an element registered under this name that is not a CheckBox makes the
                // cast throw rather than being skipped.
                if ((CheckBox?)FindName($"Tah_Acik{i}Gor") is CheckBox toggleGor) toggleGor.IsChecked = true;
                if ((CheckBox?)FindName($"Tah_Acik{i}Duz") is CheckBox toggleDuz) toggleDuz.IsChecked = true;
            }
            // The three Tah_ permission selectors go to their first entry, like the selectors
            // grouped near the DepoSevk section.
            Tah_SilmeYetki.SelectedIndex = 0;
            Tah_GuncelYetki.SelectedIndex = 0;
            Tah_GorYetki.SelectedIndex = 0;

            // Ted_ mirrors Tah_ field for field, including the "0" codes for OdemePlan and Doviz
            // and the empty codes for Proje, Sorm and Satici.
            Ted_EvrakSeri.Text = ""; Ted_Seri_El.IsChecked = true;
            Ted_Cari_Hepsi.IsChecked = true; Ted_CariKodBas.Text = ""; Ted_CariGruplar.Text = "";
            Ted_BelgeNoGor.IsChecked = true; Ted_BelgeNoDuz.IsChecked = true; Ted_BelgeNoVar.Text = "";
            Ted_BelgeTarGor.IsChecked = true; Ted_BelgeTarDuz.IsChecked = true;
            Ted_OdemePlanGor.IsChecked = true; Ted_OdemePlanDuz.IsChecked = true; KodSec(Ted_OdemePlanVar, "0");
            Ted_DovizGor.IsChecked = true; Ted_DovizDuz.IsChecked = true; KodSec(Ted_DovizVar, "0");
            Ted_KurGor.IsChecked = true; Ted_KurDuz.IsChecked = true;
            Ted_EvrakTarGor.IsChecked = true; Ted_EvrakTarDuz.IsChecked = true;
            Ted_SevkTarGor.IsChecked = true; Ted_SevkTarDuz.IsChecked = true;
            Ted_ProjeGor.IsChecked = true; Ted_ProjeDuz.IsChecked = true; KodSec(Ted_ProjeVar, "");
            Ted_SormGor.IsChecked = true; Ted_SormDuz.IsChecked = true; KodSec(Ted_SormVar, "");
            Ted_SaticiGor.IsChecked = true; Ted_SaticiDuz.IsChecked = true; KodSec(Ted_SaticiVar, "");
            // Same name-composed lookup as the Tah_ loop, with the Ted_ prefix. For example, i =
            // 10 builds "Ted_Acik10Gor".
            for (int i = 1; i <= 10; i++)
            {
                if ((CheckBox?)FindName($"Ted_Acik{i}Gor") is CheckBox toggleGor) toggleGor.IsChecked = true;
                if ((CheckBox?)FindName($"Ted_Acik{i}Duz") is CheckBox toggleDuz) toggleDuz.IsChecked = true;
            }
            Ted_SilmeYetki.SelectedIndex = 0;
            Ted_GuncelYetki.SelectedIndex = 0;
            Ted_GorYetki.SelectedIndex = 0;

            // These two Kasa controls receive the same values as in the section-11 lines above.
            // Because this line runs later, it decides the final value if the two ever differ.
            Param_Kasa_Gorus_Hepsi.IsChecked = true; Param_Kasa_Gorebilir_Kodlar.Text = "";
            // Bank and credit-card defaults follow the Kasa pattern: the Genel flags and Hepsi
            // start checked, and the visible-code list is emptied.
            Param_Banka_Genel_Gor.IsChecked = true; Param_Banka_Genel_Duz.IsChecked = true; Param_Banka_Genel_Ac.IsChecked = true;
            Param_Banka_Gorus_Hepsi.IsChecked = true; Param_Banka_Gorebilir_Kodlar.Text = "";

            // 12. KREDİ KARTI
            Param_KK_Genel_Gor.IsChecked = true; Param_KK_Genel_Duz.IsChecked = true; Param_KK_Genel_Ac.IsChecked = true;
            Param_KK_Gorus_Hepsi.IsChecked = true; Param_KK_Gorebilir_Kodlar.Text = "";

            // 13. DEMİRBAŞLAR
            Param_Dem_Gor.IsChecked = true; Param_Dem_Duz.IsChecked = false; Param_Dem_Ac.IsChecked = false; Param_Dem_Onay.IsChecked = false;
            Param_Dem_Yetkililer.Text = ""; Param_Dem_Hepsi.IsChecked = true; Param_Dem_KodBas.Text = ""; Param_Dem_Gruplar.Text = "";
            // This clears Param_GorebilecegiSorMerk. It is a separate control from
            // Param_GorebilecegiSorMerk_Depo, which was cleared earlier with the depot visibility
            // list.
            Param_GorebilecegiSorMerk.Text = "";

            // EVRAK AYARLARI
            Teklif_EvrakSeri.Text = "";
            // Teklif uses the Seri_Otomatik option, and its Cari scope starts at Hepsi with empty
            // filters.
            Teklif_Seri_Otomatik.IsChecked = true;
            Teklif_Cari_Hepsi.IsChecked = true;
            Teklif_CariKodBas.Text = ""; Teklif_CariGruplar.Text = "";

            // Teklif defaults run opposite to the neighbouring document sections. Its BelgeNo,
            // date, OdemePlan, Doviz, Kur, Proje, Sorm and Satici Gor/Duz pairs all start cleared.
            Teklif_BelgeNoGor.IsChecked = false; Teklif_BelgeNoDuz.IsChecked = false;
            Teklif_BelgeNoVar.Text = "";

            Teklif_BelgeTarGor.IsChecked = false; Teklif_BelgeTarDuz.IsChecked = false;
            Teklif_EvrakTarGor.IsChecked = false; Teklif_EvrakTarDuz.IsChecked = false;
            Teklif_SevkTarGor.IsChecked = false; Teklif_SevkTarDuz.IsChecked = false;

            // Four Teklif selectors are cleared by setting SelectedValue to null instead of going
            // through KodSec. Teklif_DovizVar still uses KodSec with "0", so the two reset paths
            // are mixed within this section.
            Teklif_OdemePlanGor.IsChecked = false; Teklif_OdemePlanDuz.IsChecked = false; Teklif_OdemePlanVar.SelectedValue = null;
            Teklif_DovizGor.IsChecked = false; Teklif_DovizDuz.IsChecked = false; KodSec(Teklif_DovizVar, "0");
            Teklif_KurGor.IsChecked = false; Teklif_KurDuz.IsChecked = false;

            Teklif_ProjeGor.IsChecked = false; Teklif_ProjeDuz.IsChecked = false; Teklif_ProjeVar.SelectedValue = null;
            Teklif_SormGor.IsChecked = false; Teklif_SormDuz.IsChecked = false; Teklif_SormVar.SelectedValue = null;
            Teklif_SaticiGor.IsChecked = false; Teklif_SaticiDuz.IsChecked = false; Teklif_SaticiVar.SelectedValue = null;

            // Teslim, Depo and Kapama have only Duz boxes here, and these start checked. Their
            // code selectors receive "".
            Teklif_TeslimDuz.IsChecked = true; KodSec(Teklif_TeslimVar, "");
            Teklif_DepoDuz.IsChecked = true; KodSec(Teklif_DepoVar, "");
            Teklif_KapamaDuz.IsChecked = true; KodSec(Teklif_KapamaVar, "");
            Teklif_KargoNoVar.Text = "";

            // Only the Gor boxes of the ten Teklif descriptions are reset, and they start cleared.
            // No Teklif_AcikNDuz box is set here.
            Teklif_Acik1Gor.IsChecked = false; Teklif_Acik2Gor.IsChecked = false; Teklif_Acik3Gor.IsChecked = false; Teklif_Acik4Gor.IsChecked = false; Teklif_Acik5Gor.IsChecked = false;
            Teklif_Acik6Gor.IsChecked = false; Teklif_Acik7Gor.IsChecked = false; Teklif_Acik8Gor.IsChecked = false; Teklif_Acik9Gor.IsChecked = false; Teklif_Acik10Gor.IsChecked = false;

            // The Teklif approval, delete, update and visibility selectors go to their first
            // entry. Notification sending and line price change start cleared.
            Teklif_SilmeYetki.SelectedIndex = 0;
            Teklif_OnayYetki.SelectedIndex = 0;
            Teklif_SipOnayYetki.SelectedIndex = 0; Teklif_BildirimGonder.IsChecked = false;
            Teklif_GuncelYetki.SelectedIndex = 0; Teklif_GorEvrakTip.SelectedIndex = 0;
            Teklif_SatirFiyatDegis.IsChecked = false;
            #region SATIŞ MUHASEBE MODÜLÜ

            // 1. ALINAN SİPARİŞ
            Alinan_EvrakSeri.Text = ""; Alinan_Seri_El.IsChecked = true;
            // Alinan follows the standard layout with Seri_El checked and the Cari scope at Hepsi.
            Alinan_Cari_Hepsi.IsChecked = true; Alinan_CariKodBas.Text = ""; Alinan_CariGruplar.Text = "";
            // These two calls, together with KodSec(Alinan_SormVar, "05") below, are the only
            // KodSec calls in the method that pass a code other than "" or "0". Changing any of
            // them changes the default for this section alone.
            KodSec(Alinan_DepoVar, "148"); KodSec(Alinan_SorumluVar, "PRS.999");
            // Alinan_BelgeNoGor starts cleared while Alinan_BelgeNoDuz starts checked. Every other
            // Alinan Gor/Duz pair starts with both boxes checked.
            Alinan_BelgeNoGor.IsChecked = false; Alinan_BelgeNoDuz.IsChecked = true; Alinan_BelgeNoVar.Text = "";
            Alinan_BelgeTarGor.IsChecked = true; Alinan_BelgeTarDuz.IsChecked = true;
            Alinan_EvrakTarGor.IsChecked = true; Alinan_EvrakTarDuz.IsChecked = true;
            Alinan_SevkTarGor.IsChecked = true; Alinan_SevkTarDuz.IsChecked = true;
            Alinan_TeslimGor.IsChecked = true; Alinan_TeslimDuz.IsChecked = true; KodSec(Alinan_TeslimVar, "");
            Alinan_OdemePlanGor.IsChecked = true; Alinan_OdemePlanDuz.IsChecked = true; KodSec(Alinan_OdemePlanVar, "0");
            Alinan_DovizGor.IsChecked = true; Alinan_DovizDuz.IsChecked = true; KodSec(Alinan_DovizVar, "0");
            Alinan_ProjeGor.IsChecked = true; Alinan_ProjeDuz.IsChecked = true; KodSec(Alinan_ProjeVar, "");
            // Here the Sorm selector receives the fixed "05". In every other section the Sorm
            // selector receives "".
            Alinan_SormGor.IsChecked = true; Alinan_SormDuz.IsChecked = true; KodSec(Alinan_SormVar, "05");
            // Satici has only a Duz box in this section. Its selector is reset through KodSec with
            // "", like the Satici selectors of the other sections.
            Alinan_SaticiDuz.IsChecked = true; KodSec(Alinan_SaticiVar, "");
            Alinan_KurGor.IsChecked = true; Alinan_KurDuz.IsChecked = true;
            Alinan_SonOnaylayan.IsChecked = false;
            Alinan_DepoGor.IsChecked = true; Alinan_DepoDuz.IsChecked = true;
            Alinan_SorumluGor.IsChecked = true; Alinan_SorumluDuz.IsChecked = true;
            // These three Sip_ controls are reset inside the Alinan block. Sip_KarsilamaSayisi
            // receives the text "0", so it holds a number-like value rather than being empty.
            Sip_CariGruplar.Text = "";
            Sip_BildirimGonder.IsChecked = false;
            Sip_KarsilamaSayisi.Text = "0";
            // Hizmet/masraf grupları
            if (FindName("Param_Hiz_KodBas") is TextBox _eHb) _eHb.Text = "";
            if (FindName("Param_Hiz_Gruplar") is TextBox _eHg) _eHg.Text = "";
            if (FindName("Param_Mas_KodBas") is TextBox _eMb) _eMb.Text = "";
            if (FindName("Param_Mas_Gruplar") is TextBox _eMg) _eMg.Text = "";
            
            
            
            // The three Ziyaret flags are looked up by name in the same way and start cleared when
            // present. The matching Param_Ziyaret_Hepsi box was set directly in the CRM block.
            if (FindName("Param_Ziyaret_GuneBasla") is CheckBox _elZBG) _elZBG.IsChecked = false;
            if (FindName("Param_Ziyaret_KmZorunlu") is CheckBox _elZKM) _elZKM.IsChecked = false;
            if (FindName("Param_Ziyaret_GunKisiti") is CheckBox _elZGK) _elZGK.IsChecked = false;
            
            
            
            // Only the Gor boxes of the ten Alinan descriptions are set, all checked.
            Alinan_Acik1Gor.IsChecked = true;  Alinan_Acik2Gor.IsChecked = true;  Alinan_Acik3Gor.IsChecked = true;  Alinan_Acik4Gor.IsChecked = true;  Alinan_Acik5Gor.IsChecked = true;
            Alinan_Acik6Gor.IsChecked = true;  Alinan_Acik7Gor.IsChecked = true;  Alinan_Acik8Gor.IsChecked = true;  Alinan_Acik9Gor.IsChecked = true;  Alinan_Acik10Gor.IsChecked = true;
            // Alinan approval starts off. OnayMin and OnayMax both receive "0", and the project,
            // Sorm and authorised-person lists are emptied.
            Alinan_TeklifOnay.IsChecked = false;
            Alinan_Onaylattirma.IsChecked = false;
            Alinan_OnayMin.Text = "0"; Alinan_OnayMax.Text = "0";
            Alinan_OnayProjeler.Text = "";
            Alinan_OnaySorm.Text = "";
            Alinan_SecilenYetkililer.Text = "";

            // 2. SATIŞ SİPARİŞ
            Sip_EvrakSeri.Text = ""; Sip_Seri_Oto.IsChecked = true;
            // Sip uses Seri_Oto, and its BelgeNo, BelgeTar, OdemePlan and Doviz pairs start
            // checked.
            Sip_BelgeNoGor.IsChecked = true; Sip_BelgeNoDuz.IsChecked = true; Sip_BelgeNoVar.Text = "";
            Sip_BelgeTarGor.IsChecked = true; Sip_BelgeTarDuz.IsChecked = true;
            Sip_OdemePlanGor.IsChecked = true; Sip_OdemePlanDuz.IsChecked = true; KodSec(Sip_OdemePlanVar, "0");
            Sip_DovizGor.IsChecked = true; Sip_DovizDuz.IsChecked = true; KodSec(Sip_DovizVar, "0");
            // Sip_KarsilamaTumu and Sip_BarkodOkutarakEkle start checked. The two restriction
            // flags, Sip_Guncelleyemez and Sip_Silemez, start cleared.
            Sip_KarsilamaTumu.IsChecked = true;
            Sip_Guncelleyemez.IsChecked = false; Sip_Silemez.IsChecked = false;
            Sip_BarkodOkutarakEkle.IsChecked = true;
            Sip_SilmeYetki.SelectedIndex = 0;
            Sip_GuncelYetki.SelectedIndex = 0;
            Sip_Cari_Hepsi.IsChecked = true; Sip_CariKodBas.Text = "";
            // The five remaining Sip code selectors are reset on one line, all with "". The
            // Gor/Duz pairs for the same fields follow.
            KodSec(Sip_ProjeVar, ""); KodSec(Sip_SormVar, ""); KodSec(Sip_DepoVar, ""); KodSec(Sip_SaticiVar, ""); KodSec(Sip_TeslimVar, "");
            Sip_EvrakTarGor.IsChecked = true; Sip_EvrakTarDuz.IsChecked = true;
            Sip_SevkTarGor.IsChecked = true; Sip_SevkTarDuz.IsChecked = true;
            Sip_KurGor.IsChecked = true; Sip_KurDuz.IsChecked = true;
            Sip_DepoGor.IsChecked = true; Sip_DepoDuz.IsChecked = true;
            Sip_ProjeGor.IsChecked = true; Sip_ProjeDuz.IsChecked = true;
            Sip_SormGor.IsChecked = true; Sip_SormDuz.IsChecked = true;
            Sip_SaticiGor.IsChecked = true; Sip_SaticiDuz.IsChecked = true;
            Sip_TeslimGor.IsChecked = true; Sip_TeslimDuz.IsChecked = true;
            // Sorumlu, KapamaSekli and KargoNo have only Duz boxes here, and these start checked.
            // Sip_KapamaSekliVar is reset as text, not through KodSec.
            Sip_SorumluDuz.IsChecked = true; KodSec(Sip_SorumluVar, "");
            Sip_KapamaSekliDuz.IsChecked = true; Sip_KapamaSekliVar.Text = "";
            Sip_KargoNoDuz.IsChecked = true; Sip_KargoNoVar.Text = "";
            // As in Alinan, only the Gor boxes of the ten Sip descriptions are set.
            Sip_Acik1Gor.IsChecked = true; Sip_Acik2Gor.IsChecked = true; Sip_Acik3Gor.IsChecked = true; Sip_Acik4Gor.IsChecked = true; Sip_Acik5Gor.IsChecked = true;
            Sip_Acik6Gor.IsChecked = true; Sip_Acik7Gor.IsChecked = true; Sip_Acik8Gor.IsChecked = true; Sip_Acik9Gor.IsChecked = true; Sip_Acik10Gor.IsChecked = true;

            // 3. VERİLEN SİPARİŞ
            VerSip_EvrakSeri.Text = ""; VerSip_Seri_El.IsChecked = true;
            // The VerSip Cari scope starts at Hepsi with empty filters. Approval flags start
            // cleared, with OnayMin and OnayMax at "0".
            VerSip_Cari_Hepsi.IsChecked = true; VerSip_CariKodBas.Text = ""; VerSip_CariGruplar.Text = "";
            VerSip_SipOnay.IsChecked = false;
            VerSip_Onaylattirma.IsChecked = false; VerSip_SonOnaylayan.IsChecked = false;
            VerSip_OnayMin.Text = "0"; VerSip_OnayMax.Text = "0"; VerSip_OnayProjeler.Text = ""; VerSip_OnaySorm.Text = ""; VerSip_SecilenYetkililer.Text = "";
            VerSip_BelgeNoGor.IsChecked = true; VerSip_BelgeNoDuz.IsChecked = true; VerSip_BelgeNoVar.Text = "";
            VerSip_BelgeTarGor.IsChecked = true; VerSip_BelgeTarDuz.IsChecked = true;
            VerSip_EvrakTarGor.IsChecked = true; VerSip_EvrakTarDuz.IsChecked = true;
            VerSip_SevkTarGor.IsChecked = true; VerSip_SevkTarDuz.IsChecked = true;
            VerSip_TeslimGor.IsChecked = true; VerSip_TeslimDuz.IsChecked = true; KodSec(VerSip_TeslimVar, "");
            // VerSip resets its OdemePlan and Doviz selectors with "0", as elsewhere.
            VerSip_OdemePlanGor.IsChecked = true; VerSip_OdemePlanDuz.IsChecked = true; KodSec(VerSip_OdemePlanVar, "0");
            VerSip_DovizGor.IsChecked = true; VerSip_DovizDuz.IsChecked = true; KodSec(VerSip_DovizVar, "0");
            VerSip_KurGor.IsChecked = true; VerSip_KurDuz.IsChecked = true;
            VerSip_ProjeGor.IsChecked = true; VerSip_ProjeDuz.IsChecked = true; KodSec(VerSip_ProjeVar, "");
            VerSip_SormGor.IsChecked = true; VerSip_SormDuz.IsChecked = true; KodSec(VerSip_SormVar, "");
            VerSip_DepoGor.IsChecked = true; VerSip_DepoDuz.IsChecked = true; KodSec(VerSip_DepoVar, "");
            VerSip_SorumluGor.IsChecked = true; VerSip_SorumluDuz.IsChecked = true; KodSec(VerSip_SorumluVar, "");
            // VerSip has a Satici Duz box but no Satici Gor box in this method. Its selector still
            // receives "".
            VerSip_SaticiDuz.IsChecked = true; KodSec(VerSip_SaticiVar, "");
            // Unlike Alinan and Sip, VerSip sets both Gor and Duz for each of its ten
            // descriptions, all checked.
            VerSip_Acik1Gor.IsChecked = true; VerSip_Acik1Duz.IsChecked = true;
            VerSip_Acik2Gor.IsChecked = true; VerSip_Acik2Duz.IsChecked = true;
            VerSip_Acik3Gor.IsChecked = true; VerSip_Acik3Duz.IsChecked = true;
            VerSip_Acik4Gor.IsChecked = true; VerSip_Acik4Duz.IsChecked = true;
            VerSip_Acik5Gor.IsChecked = true; VerSip_Acik5Duz.IsChecked = true;
            VerSip_Acik6Gor.IsChecked = true; VerSip_Acik6Duz.IsChecked = true;
            VerSip_Acik7Gor.IsChecked = true; VerSip_Acik7Duz.IsChecked = true;
            VerSip_Acik8Gor.IsChecked = true; VerSip_Acik8Duz.IsChecked = true;
            VerSip_Acik9Gor.IsChecked = true; VerSip_Acik9Duz.IsChecked = true;
            VerSip_Acik10Gor.IsChecked = true; VerSip_Acik10Duz.IsChecked = true;

            // 4. SATIŞ FATURA
            Fat_EvrakSeri.Text = ""; Fat_Seri_El.IsChecked = true;
            // Fat uses Seri_El, and its Cari scope starts at Hepsi. The Guncelleyemez, Silemez and
            // Olusturamaz restrictions start cleared.
            Fat_Cari_Hepsi.IsChecked = true; Fat_CariKodBas.Text = ""; Fat_CariGruplar.Text = "";
            Fat_Guncelleyemez.IsChecked = false; Fat_Silemez.IsChecked = false; Fat_Olusturamaz.IsChecked = false;
            // NormalIade and TicaretTuru values are text boxes here and receive "0" directly, not
            // through KodSec.
            Fat_NormalIadeGor.IsChecked = true; Fat_NormalIadeDuz.IsChecked = true; Fat_NormalIadeVar.Text = "0";
            Fat_TicaretTuruGor.IsChecked = true; Fat_TicaretTuruDuz.IsChecked = true; Fat_TicaretTuruVar.Text = "0";
            Fat_BelgeNoGor.IsChecked = true; Fat_BelgeNoDuz.IsChecked = true; Fat_BelgeNoVar.Text = "";
            Fat_BelgeTarGor.IsChecked = true; Fat_BelgeTarDuz.IsChecked = true;
            // Fat_KapamaVar receives "0" through KodSec, which departs from the "" used for the
            // Teklif Kapama selector.
            Fat_KapamaGor.IsChecked = true; Fat_KapamaDuz.IsChecked = true; KodSec(Fat_KapamaVar, "0");
            Fat_OdemePlanGor.IsChecked = true; Fat_OdemePlanDuz.IsChecked = true; KodSec(Fat_OdemePlanVar, "0");
            Fat_DovizGor.IsChecked = true; Fat_DovizDuz.IsChecked = true; KodSec(Fat_DovizVar, "0");
            Fat_KurGor.IsChecked = true; Fat_KurDuz.IsChecked = true;
            Fat_ProjeGor.IsChecked = true; Fat_ProjeDuz.IsChecked = true; KodSec(Fat_ProjeVar, "");
            Fat_SormGor.IsChecked = true; Fat_SormDuz.IsChecked = true; KodSec(Fat_SormVar, "");
            Fat_DepoGor.IsChecked = true; Fat_DepoDuz.IsChecked = true; KodSec(Fat_DepoVar, "");
            Fat_EvrakTarGor.IsChecked = true; Fat_EvrakTarDuz.IsChecked = true;
            Fat_SaticiGor.IsChecked = true; Fat_SaticiDuz.IsChecked = true; KodSec(Fat_SaticiVar, "");
            // SevkTar, Teslim and KargoNo have only Duz boxes in Fat, all checked. The export code
            // text is emptied.
            Fat_SevkTarDuz.IsChecked = true;
            Fat_TeslimDuz.IsChecked = true; KodSec(Fat_TeslimVar, "");
            Fat_KargoNoDuz.IsChecked = true; Fat_KargoNoVar.Text = "";
            Fat_IhracatKodu.Text = "";
            // Each of the ten Fat descriptions gets both its Gor and Duz box checked.
            Fat_Acik1Gor.IsChecked = true; Fat_Acik1Duz.IsChecked = true;
            Fat_Acik2Gor.IsChecked = true; Fat_Acik2Duz.IsChecked = true;
            Fat_Acik3Gor.IsChecked = true; Fat_Acik3Duz.IsChecked = true;
            Fat_Acik4Gor.IsChecked = true; Fat_Acik4Duz.IsChecked = true;
            Fat_Acik5Gor.IsChecked = true; Fat_Acik5Duz.IsChecked = true;
            Fat_Acik6Gor.IsChecked = true; Fat_Acik6Duz.IsChecked = true;
            Fat_Acik7Gor.IsChecked = true; Fat_Acik7Duz.IsChecked = true;
            Fat_Acik8Gor.IsChecked = true; Fat_Acik8Duz.IsChecked = true;
            Fat_Acik9Gor.IsChecked = true; Fat_Acik9Duz.IsChecked = true;
            Fat_Acik10Gor.IsChecked = true; Fat_Acik10Duz.IsChecked = true;

            // 5. ALIŞ FATURA
            AlisFat_EvrakSeri.Text = ""; AlisFat_Seri_El.IsChecked = true;
            // AlisFat combines the Fat field layout with the VerSip approval block.
            // AlisFat_SipOnay, Onaylattirma and SonOnaylayan start cleared.
            AlisFat_Cari_Hepsi.IsChecked = true; AlisFat_CariKodBas.Text = ""; AlisFat_CariGruplar.Text = "";
            AlisFat_SipOnay.IsChecked = false;
            AlisFat_Onaylattirma.IsChecked = false; AlisFat_SonOnaylayan.IsChecked = false;
            // Only one approval amount, AlisFat_OnayFiyat, receives "0" in this section. The
            // responsible-person list is emptied.
            AlisFat_OnayFiyat.Text = "0"; AlisFat_SecilenYetkililer.Text = "";
            AlisFat_NormalIadeGor.IsChecked = true; AlisFat_NormalIadeDuz.IsChecked = true; AlisFat_NormalIadeVar.Text = "0";
            AlisFat_TicaretTuruGor.IsChecked = true; AlisFat_TicaretTuruDuz.IsChecked = true; AlisFat_TicaretTuruVar.Text = "0";
            AlisFat_BelgeNoGor.IsChecked = true; AlisFat_BelgeNoDuz.IsChecked = true; AlisFat_BelgeNoVar.Text = "";
            AlisFat_BelgeTarGor.IsChecked = true; AlisFat_BelgeTarDuz.IsChecked = true;
            AlisFat_KapamaGor.IsChecked = true; AlisFat_KapamaDuz.IsChecked = true; KodSec(AlisFat_KapamaVar, "0");
            AlisFat_OdemePlanGor.IsChecked = true; AlisFat_OdemePlanDuz.IsChecked = true; KodSec(AlisFat_OdemePlanVar, "0");
            AlisFat_DovizGor.IsChecked = true; AlisFat_DovizDuz.IsChecked = true; KodSec(AlisFat_DovizVar, "0");
            AlisFat_KurGor.IsChecked = true; AlisFat_KurDuz.IsChecked = true;
            AlisFat_ProjeGor.IsChecked = true; AlisFat_ProjeDuz.IsChecked = true; KodSec(AlisFat_ProjeVar, "");
            AlisFat_SormGor.IsChecked = true; AlisFat_SormDuz.IsChecked = true; KodSec(AlisFat_SormVar, "");
            AlisFat_DepoGor.IsChecked = true; AlisFat_DepoDuz.IsChecked = true; KodSec(AlisFat_DepoVar, "");
            AlisFat_EvrakTarGor.IsChecked = true; AlisFat_EvrakTarDuz.IsChecked = true;
            AlisFat_SevkTarGor.IsChecked = true; AlisFat_SevkTarDuz.IsChecked = true;
            AlisFat_SaticiGor.IsChecked = true; AlisFat_SaticiDuz.IsChecked = true; KodSec(AlisFat_SaticiVar, "");
            // AlisFat_TeslimVar is reset with "" even though no Teslim Gor/Duz boxes are set for
            // AlisFat in this method.
            KodSec(AlisFat_TeslimVar, "");
            // The AlisFat document-visibility selector goes to its first entry.
            AlisFat_GorebilecegiEvraklar.SelectedIndex = 0;
            AlisFat_Acik1Gor.IsChecked = true; AlisFat_Acik1Duz.IsChecked = true;
            AlisFat_Acik2Gor.IsChecked = true; AlisFat_Acik2Duz.IsChecked = true;
            AlisFat_Acik3Gor.IsChecked = true; AlisFat_Acik3Duz.IsChecked = true;
            AlisFat_Acik4Gor.IsChecked = true; AlisFat_Acik4Duz.IsChecked = true;
            AlisFat_Acik5Gor.IsChecked = true; AlisFat_Acik5Duz.IsChecked = true;
            AlisFat_Acik6Gor.IsChecked = true; AlisFat_Acik6Duz.IsChecked = true;
            AlisFat_Acik7Gor.IsChecked = true; AlisFat_Acik7Duz.IsChecked = true;
            AlisFat_Acik8Gor.IsChecked = true; AlisFat_Acik8Duz.IsChecked = true;
            AlisFat_Acik9Gor.IsChecked = true; AlisFat_Acik9Duz.IsChecked = true;
            AlisFat_Acik10Gor.IsChecked = true; AlisFat_Acik10Duz.IsChecked = true;

            // 6. SATIŞ İRSALİYE
            Irs_EvrakSeri.Text = ""; Irs_Seri_El.IsChecked = true;
            // Irs uses Seri_El, with the Cari scope at Hepsi and its three restriction flags
            // cleared.
            Irs_Cari_Hepsi.IsChecked = true; Irs_CariKodBas.Text = ""; Irs_CariGruplar.Text = "";
            Irs_Guncelleyemez.IsChecked = false; Irs_Silemez.IsChecked = false; Irs_Olusturamaz.IsChecked = false;
            // The vehicle and both driver blocks start visible and editable. Every plate, ID,
            // name, surname and code text is emptied.
            Irs_AracPlakaGor.IsChecked = true; Irs_AracPlakaDuz.IsChecked = true; Irs_AracPlakaVar.Text = "";
            Irs_Sofor1TCGor.IsChecked = true; Irs_Sofor1TCDuz.IsChecked = true; Irs_Sofor1TCVar.Text = "";
            Irs_Sofor1Ad.Text = ""; Irs_Sofor1Soyad.Text = ""; Irs_Sofor1Kod.Text = "";
            Irs_Sofor2TCGor.IsChecked = true; Irs_Sofor2TCDuz.IsChecked = true; Irs_Sofor2TCVar.Text = "";
            Irs_Sofor2Ad.Text = ""; Irs_Sofor2Soyad.Text = ""; Irs_Sofor2Kod.Text = "";
            Irs_BelgeNoGor.IsChecked = true; Irs_BelgeNoDuz.IsChecked = true; Irs_BelgeNoVar.Text = "";
            Irs_BelgeTarGor.IsChecked = true; Irs_BelgeTarDuz.IsChecked = true;
            // Irs code selectors follow the rule: "0" for OdemePlan and Doviz, "" for Proje, Sorm,
            // Depo, Satici and Teslim.
            Irs_OdemePlanGor.IsChecked = true; Irs_OdemePlanDuz.IsChecked = true; KodSec(Irs_OdemePlanVar, "0");
            Irs_DovizGor.IsChecked = true; Irs_DovizDuz.IsChecked = true; KodSec(Irs_DovizVar, "0");
            Irs_KurGor.IsChecked = true; Irs_KurDuz.IsChecked = true;
            Irs_ProjeGor.IsChecked = true; Irs_ProjeDuz.IsChecked = true; KodSec(Irs_ProjeVar, "");
            Irs_SormGor.IsChecked = true; Irs_SormDuz.IsChecked = true; KodSec(Irs_SormVar, "");
            Irs_DepoGor.IsChecked = true; Irs_DepoDuz.IsChecked = true; KodSec(Irs_DepoVar, "");
            Irs_EvrakTarGor.IsChecked = true; Irs_EvrakTarDuz.IsChecked = true;
            Irs_SevkTarGor.IsChecked = true; Irs_SevkTarDuz.IsChecked = true;
            Irs_SaticiGor.IsChecked = true; Irs_SaticiDuz.IsChecked = true; KodSec(Irs_SaticiVar, "");
            Irs_TeslimDuz.IsChecked = true; KodSec(Irs_TeslimVar, "");
            Irs_KargoNoDuz.IsChecked = true; Irs_KargoNoVar.Text = "";
            Irs_Acik1Gor.IsChecked = true; Irs_Acik1Duz.IsChecked = true;
            Irs_Acik2Gor.IsChecked = true; Irs_Acik2Duz.IsChecked = true;
            Irs_Acik3Gor.IsChecked = true; Irs_Acik3Duz.IsChecked = true;
            Irs_Acik4Gor.IsChecked = true; Irs_Acik4Duz.IsChecked = true;
            Irs_Acik5Gor.IsChecked = true; Irs_Acik5Duz.IsChecked = true;
            Irs_Acik6Gor.IsChecked = true; Irs_Acik6Duz.IsChecked = true;
            Irs_Acik7Gor.IsChecked = true; Irs_Acik7Duz.IsChecked = true;
            Irs_Acik8Gor.IsChecked = true; Irs_Acik8Duz.IsChecked = true;
            Irs_Acik9Gor.IsChecked = true; Irs_Acik9Duz.IsChecked = true;
            Irs_Acik10Gor.IsChecked = true; Irs_Acik10Duz.IsChecked = true;

            // 7. ALIŞ İRSALİYE
            AlisIrs_EvrakSeri.Text = ""; AlisIrs_Seri_El.IsChecked = true;
            // AlisIrs follows the AlisFat layout without the approval block. Its NormalIade and
            // TicaretTuru text boxes receive "0".
            AlisIrs_Cari_Hepsi.IsChecked = true; AlisIrs_CariKodBas.Text = ""; AlisIrs_CariGruplar.Text = "";
            AlisIrs_NormalIadeGor.IsChecked = true; AlisIrs_NormalIadeDuz.IsChecked = true; AlisIrs_NormalIadeVar.Text = "0";
            AlisIrs_TicaretTuruGor.IsChecked = true; AlisIrs_TicaretTuruDuz.IsChecked = true; AlisIrs_TicaretTuruVar.Text = "0";
            AlisIrs_BelgeNoGor.IsChecked = true; AlisIrs_BelgeNoDuz.IsChecked = true; AlisIrs_BelgeNoVar.Text = "";
            AlisIrs_BelgeTarGor.IsChecked = true; AlisIrs_BelgeTarDuz.IsChecked = true;
            // Kapama, OdemePlan and Doviz selectors receive "0", and the other AlisIrs selectors
            // receive "".
            AlisIrs_KapamaGor.IsChecked = true; AlisIrs_KapamaDuz.IsChecked = true; KodSec(AlisIrs_KapamaVar, "0");
            AlisIrs_OdemePlanGor.IsChecked = true; AlisIrs_OdemePlanDuz.IsChecked = true; KodSec(AlisIrs_OdemePlanVar, "0");
            AlisIrs_DovizGor.IsChecked = true; AlisIrs_DovizDuz.IsChecked = true; KodSec(AlisIrs_DovizVar, "0");
            AlisIrs_KurGor.IsChecked = true; AlisIrs_KurDuz.IsChecked = true;
            AlisIrs_ProjeGor.IsChecked = true; AlisIrs_ProjeDuz.IsChecked = true; KodSec(AlisIrs_ProjeVar, "");
            AlisIrs_SormGor.IsChecked = true; AlisIrs_SormDuz.IsChecked = true; KodSec(AlisIrs_SormVar, "");
            AlisIrs_DepoGor.IsChecked = true; AlisIrs_DepoDuz.IsChecked = true; KodSec(AlisIrs_DepoVar, "");
            AlisIrs_EvrakTarGor.IsChecked = true; AlisIrs_EvrakTarDuz.IsChecked = true;
            AlisIrs_SevkTarGor.IsChecked = true; AlisIrs_SevkTarDuz.IsChecked = true;
            AlisIrs_SaticiGor.IsChecked = true; AlisIrs_SaticiDuz.IsChecked = true; KodSec(AlisIrs_SaticiVar, "");
            AlisIrs_Acik1Gor.IsChecked = true; AlisIrs_Acik1Duz.IsChecked = true;
            AlisIrs_Acik2Gor.IsChecked = true; AlisIrs_Acik2Duz.IsChecked = true;
            AlisIrs_Acik3Gor.IsChecked = true; AlisIrs_Acik3Duz.IsChecked = true;
            AlisIrs_Acik4Gor.IsChecked = true; AlisIrs_Acik4Duz.IsChecked = true;
            AlisIrs_Acik5Gor.IsChecked = true; AlisIrs_Acik5Duz.IsChecked = true;
            AlisIrs_Acik6Gor.IsChecked = true; AlisIrs_Acik6Duz.IsChecked = true;
            AlisIrs_Acik7Gor.IsChecked = true; AlisIrs_Acik7Duz.IsChecked = true;
            AlisIrs_Acik8Gor.IsChecked = true; AlisIrs_Acik8Duz.IsChecked = true;
            AlisIrs_Acik9Gor.IsChecked = true; AlisIrs_Acik9Duz.IsChecked = true;
            AlisIrs_Acik10Gor.IsChecked = true; AlisIrs_Acik10Duz.IsChecked = true;

            // 8. SATIN ALMA TALEBİ (SAT)
            SAT_EvrakSeri.Text = ""; SAT_Seri_Oto.IsChecked = true;
            // SAT uses Seri_Oto and starts with approval off, OnayMin and OnayMax at "0", and
            // empty project and Sorm lists.
            SAT_Cari_Hepsi.IsChecked = true; SAT_CariKodBas.Text = ""; SAT_CariGruplar.Text = "";
            SAT_TalepOnay.IsChecked = false;
            SAT_SonOnaylayan.IsChecked = false;
            SAT_OnayMin.Text = "0"; SAT_OnayMax.Text = "0"; SAT_OnayProjeler.Text = ""; SAT_OnaySorm.Text = "";
            // Ayrintilar
            SAT_Gor_Hepsi.IsChecked = true;
            SAT_NormalIadeGor.IsChecked = true; SAT_NormalIadeDuz.IsChecked = true; SAT_NormalIadeVar.Text = "0";
            SAT_TicaretTuruGor.IsChecked = true; SAT_TicaretTuruDuz.IsChecked = true; SAT_TicaretTuruVar.Text = "0";
            SAT_BelgeNoGor.IsChecked = true; SAT_BelgeNoDuz.IsChecked = true; SAT_BelgeNoVar.Text = "";
            SAT_BelgeTarGor.IsChecked = true; SAT_BelgeTarDuz.IsChecked = true;
            // SAT resets its Kapama, OdemePlan and Doviz selectors with "0", matching the AlisFat
            // and AlisIrs sections.
            SAT_KapamaGor.IsChecked = true; SAT_KapamaDuz.IsChecked = true; KodSec(SAT_KapamaVar, "0");
            SAT_OdemePlanGor.IsChecked = true; SAT_OdemePlanDuz.IsChecked = true; KodSec(SAT_OdemePlanVar, "0");
            SAT_DovizGor.IsChecked = true; SAT_DovizDuz.IsChecked = true; KodSec(SAT_DovizVar, "0");
            SAT_KurGor.IsChecked = true; SAT_KurDuz.IsChecked = true;
            SAT_ProjeGor.IsChecked = true; SAT_ProjeDuz.IsChecked = true; KodSec(SAT_ProjeVar, "");
            SAT_SormGor.IsChecked = true; SAT_SormDuz.IsChecked = true; KodSec(SAT_SormVar, "");
            SAT_DepoGor.IsChecked = true; SAT_DepoDuz.IsChecked = true; KodSec(SAT_DepoVar, "");
            SAT_EvrakTarGor.IsChecked = true; SAT_EvrakTarDuz.IsChecked = true;
            SAT_SevkTarGor.IsChecked = true; SAT_SevkTarDuz.IsChecked = true;
            SAT_SaticiGor.IsChecked = true; SAT_SaticiDuz.IsChecked = true; KodSec(SAT_SaticiVar, "");
            SAT_Acik1Gor.IsChecked = true; SAT_Acik1Duz.IsChecked = true;
            SAT_Acik2Gor.IsChecked = true; SAT_Acik2Duz.IsChecked = true;
            SAT_Acik3Gor.IsChecked = true; SAT_Acik3Duz.IsChecked = true;
            SAT_Acik4Gor.IsChecked = true; SAT_Acik4Duz.IsChecked = true;
            SAT_Acik5Gor.IsChecked = true; SAT_Acik5Duz.IsChecked = true;
            SAT_Acik6Gor.IsChecked = true; SAT_Acik6Duz.IsChecked = true;
            SAT_Acik7Gor.IsChecked = true; SAT_Acik7Duz.IsChecked = true;
            SAT_Acik8Gor.IsChecked = true; SAT_Acik8Duz.IsChecked = true;
            SAT_Acik9Gor.IsChecked = true; SAT_Acik9Duz.IsChecked = true;
            SAT_Acik10Gor.IsChecked = true; SAT_Acik10Duz.IsChecked = true;

            // 9. SENET VE ÇEK
            MB_EvrakSeri.Text = ""; MB_Seri_El.IsChecked = true;
            // MB, HesapAcilis, StokVirman and GenelVirman only have their series text emptied and
            // Seri_El checked. MB alone also resets its Cari scope.
            MB_Cari_Hepsi.IsChecked = true;

            // 10. AÇILIŞ BAKİYESİ
            HesapAcilis_EvrakSeri.Text = ""; HesapAcilis_Seri_El.IsChecked = true;

            // 11. STOK VİRMANI (STV)
            StokVirman_EvrakSeri.Text = ""; StokVirman_Seri_El.IsChecked = true;

            // 12. GENEL VİRMAN
            GenelVirman_EvrakSeri.Text = ""; GenelVirman_Seri_El.IsChecked = true;

            // Every E-document flag of the three groups starts checked. EArs has no Gelen box
            // among them.
            EFat_Gonderilecek.IsChecked = true; EFat_Gonderilmis.IsChecked = true; EFat_Gelen.IsChecked = true; EFat_Kontor.IsChecked = true;
            EArs_Gonderilecek.IsChecked = true; EArs_Gonderilmis.IsChecked = true; EArs_Kontor.IsChecked = true;
            EIrs_Gonderilecek.IsChecked = true; EIrs_Gonderilmis.IsChecked = true; EIrs_Gelen.IsChecked = true; EIrs_Kontor.IsChecked = true;

            // This DepoNakliye restriction starts cleared.
            DepoNakliye_DurumDegistiremez.IsChecked = false;

            #endregion

            // ================================================================
            // 6. TERZİ SERVİSİ
            // ================================================================
            Param_GTS_Servis_Hepsi.IsChecked = true;
            // These Param_GTS_ values are written a second time, after the earlier block. Because
            // this block runs last, it sets the values the GTS controls hold when the method
            // returns, and a change made only to the earlier block is overwritten here.
            Param_GTS_KayitAcabilir.IsChecked = true;
            Param_GTS_UcretSiparis.IsChecked = true;
            Param_GTS_FormOlusturma.IsChecked = true;
            Param_GTS_FormDuzenleme.IsChecked = true;
            Param_GTS_FormSilme.IsChecked = false;
            Param_GTS_Dizayn.Text = "";
            // ================================================================
            // 13. DEMİRBAŞLAR
            // ================================================================
            Param_Dem_Gor.IsChecked = true;
            // The Dem controls are also written a second time, with the same values as the earlier
            // Dem block. This later block is the one whose values remain after the method ends.
            Param_Dem_Duz.IsChecked = false;
            Param_Dem_Ac.IsChecked = false;
            Param_Dem_Onay.IsChecked = false;
            Param_Dem_Yetkililer.Text = "";
            Param_Dem_Hepsi.IsChecked = true;
            Param_Dem_KodBas.Text = "";
            Param_Dem_Gruplar.Text = "";
        }
    }
}
