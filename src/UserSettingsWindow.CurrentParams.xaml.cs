/*
 * Turns the settings window's controls into flat string parameters and JSON-ready arrays, merges
 * JSON trees, and switches which parameter-category panel is shown. GetCurrentParams reads each
 * checkbox as "1" or "0", each radio group as a fixed string code and each text box as its raw
 * text. It also picks up the tagged checkboxes under the two dashboard permission panels by their
 * Tag. BuildDashYetkiJsonDizi reads checkbox Tags under a given panel in the same way, but looks
 * them up with a "dash_" prefix. The selection handler hides every category panel and then shows
 * the one whose key matches the selected list item's Tag.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
namespace alvatix;

public partial class UserSettingsWindow : Window
    {
        // Dashboard ziyaretçi izin widget'larını JSON dizisine çevirir
        private object[] BuildDashYetkiJsonDizi(Panel panel, params (string Key, (string Label, string CbName)[] Items)[] gruplar)
        {
            // Only checkboxes whose Tag is a string are used. Grouping by Tag before ToDictionary
            // keeps duplicate tags from throwing, and the first checkbox in visual-tree order
            // wins. An indeterminate (null) IsChecked counts as false.
            var map = FindVisualChildren<CheckBox>(panel)
                .Where(c => c.Tag is string)
                .GroupBy(c => (string)c.Tag)
                .ToDictionary(g => g.Key, g => g.First().IsChecked ?? false);
            // The items of all groups are flattened in order, and the group Key does not appear in
            // the output. Each item is cast to object so the array holds the anonymous objects,
            // which a JSON serializer writes by their runtime properties.
            return gruplar.SelectMany(g => g.Items).Select(it => (object)new
            {
                Label = it.Label,
                Key = it.CbName,
                V = map.TryGetValue("dash_" + it.CbName, out var v) ? v : true
            }).ToArray();
        }

    /// <summary>
    /// Merges newNode into baseNode in place. When both sides hold an object under the same key it
    /// recurses, so sibling keys already in base survive. Any other value, including arrays,
    /// replaces the base value whole. Example: base {"a":{"x":1,"y":2}} and new
    /// {"a":{"y":3},"b":[1]} give {"a":{"x":1,"y":3},"b":[1]}.
    /// </summary>
    private static void DeepMergeJson(System.Text.Json.Nodes.JsonObject baseNode, System.Text.Json.Nodes.JsonObject newNode)
    {
        foreach (var kvp in newNode.ToList())
        {
            if (kvp.Value is System.Text.Json.Nodes.JsonObject newChild &&
                baseNode[kvp.Key] is System.Text.Json.Nodes.JsonObject baseChild)
            {
                DeepMergeJson(baseChild, newChild);
            }
            else baseNode[kvp.Key] = kvp.Value == null ? null : System.Text.Json.Nodes.JsonNode.Parse(kvp.Value.ToJsonString());
        }
    }

    /// <summary>
    /// Builds a new dictionary on each call, with every value stored as a string. Assignments run
    /// top to bottom, so a later write to the same key replaces an earlier one.
    /// </summary>
    private Dictionary<string, string> GetCurrentParams()
    {
        var p = new Dictionary<string, string>();
        // Both unchecked and indeterminate (null) states map to "0".
        Func<CheckBox, string> chk = c => c.IsChecked == true ? "1" : "0";

        p["default_depo"] = Kod(Param_Default_DepoVar);
        p["default_proje"] = Kod(Param_Default_ProjeVar);
        p["default_sorm"] = Kod(Param_Default_SormVar);
        p["default_satici"] = Kod(Param_Default_SaticiVar);
        p["can_see_cari_balance"] = chk(Param_CanSeeCariBalance);
        p["can_see_stock_cost"] = chk(Param_CanSeeStockCost);
        p["can_change_price"] = chk(Param_CanChangePrice);
        p["print_after_save"] = chk(Param_PrintAfterSave);
        p["dashboard_see_all"] = chk(Param_Dashboard_CanSeeAll);
        p["dash_finans"] = chk(Param_Dash_Finans);
        p["dash_satis"] = chk(Param_Dash_Satis);
        p["dash_kasa"] = chk(Param_Dash_Kasa);
        p["dash_stok"] = chk(Param_Dash_Stok);
        p["dash_siparis"] = chk(Param_Dash_Siparis);
        p["dash_gecikmis"] = chk(Param_Dash_Gecikmis);
        // Dash özet ve rapor öğe toggle'ları — CheckBox.Tag'den alınan anahtarlar
        foreach (var cb in FindVisualChildren<CheckBox>(PnlDashViewPermissions).Concat(FindVisualChildren<CheckBox>(PnlMobilDashPermissions)))
        {
            // Untagged checkboxes are skipped. If both panels hold a checkbox with the same Tag,
            // the mobile panel's checkbox is enumerated last and its value is kept.
            if (cb.Tag != null) p[cb.Tag.ToString()] = chk(cb);
        }
        // Dashboard hariç/dahil toggle'ları ve görünüm seçenekleri
        p["dash_satis_iade"] = chk(Dash_SatisIadeDahil);
        p["dash_satis_kdv"] = chk(Dash_SatisKdvDahil);
        p["dash_alis_iade"] = chk(Dash_AlisIadeDahil);
        p["dash_alis_kdv"] = chk(Dash_AlisKdvDahil);
        p["dash_alis_masraf"] = chk(Dash_AlisMasrafDahil);
        p["dash_kurus"] = chk(Dash_KurusGoster);
        p["dash_kur_erisim"] = chk(Dash_KurErisimi);
        p["dash_kdv_tevkifat"] = chk(Dash_KdvTevkifatDahil);
        p["dash_ekran_kor"] = chk(Dash_EkranKoruyucu);
        // Numeric-looking fields are stored as raw text with no parsing or range check at this
        // point.
        p["dash_basamak"] = Dash_BasamakSayisi.Text;
        p["dash_ekran_kor_sn"] = Dash_EkranKoruyucuSn.Text;
        // E-Dönüşüm seri alanları
        p["e_fat_seri"] = Dash_EfaturaSeri.Text;
        p["e_ars_seri"] = Dash_EarsivSeri.Text;
        p["e_irs_seri"] = Dash_EirsaliyeSeri.Text;
        p["e_smm_seri"] = Dash_EsmmSeri.Text;
        p["e_mus_seri"] = Dash_EmustahsilSeri.Text;


        p["cari_gorebilir"] = chk(Param_CariGorebilir);
        p["cari_olusturabilir"] = chk(Param_CariOlusturabilir);
        p["cari_duzenleyebilir"] = chk(Param_CariDuzenleyebilir);
        p["cari_silebilir"] = chk(Param_CariSilebilir);
        p["aday_cari_gor"] = chk(Param_AdayCariGorebilir);
        p["aday_cari_ekle"] = chk(Param_AdayCariOlusturabilir);
        p["mobil_cari_durum"] = chk(Param_MobilCariDurum);
        p["mobil_cari_hareket"] = chk(Param_MobilCariHareket);
        p["mobil_cari_ekstre"] = chk(Param_MobilCariEkstre);
        // Two-way choice: "tamami" only when that radio is checked, otherwise "parcali".
        p["cari_f10_tip"] = Param_CariListe_Tamami.IsChecked == true ? "tamami" : "parcali";
        p["cari_kod_filtre"] = Param_CariKodBas.Text; p["cari_grup_yetki"] = Param_CariGruplar.Text;

        // The radios are tested in a fixed order and the first checked one wins. When none is
        // checked the value falls back to "Hepsi".
        p["cari_kisit_tip"] = Param_Cari_Temsilci.IsChecked == true ? "TemsilcisiOldugu" : (Param_Cari_Baslayanlar.IsChecked == true ? "BaslayanlariGorsun" : (Param_Cari_Gruplar.IsChecked == true ? "CariGrupGorsun" : "Hepsi"));
        p["aday_cari_kisit_tip"] = Param_AdayCari_TemsilcisiOldugu.IsChecked == true ? "TemsilcisiOldugu" : (Param_AdayCari_Baslayanlar.IsChecked == true ? "BaslayanlariGorsun" : (Param_AdayCari_Gruplar.IsChecked == true ? "CariGrupGorsun" : "Hepsi"));
        p["aday_cari_kod"] = Param_AdayCariKodBas.Text; p["aday_cari_gruplar"] = Param_AdayCariGruplar.Text;
        p["gorebilecegi_projeler"] = Param_GorebilecegiProjeler.Text;
        p["cari_ozel_sorgu"] = Param_CariOzelSorgu.Text;
        p["hizmet_kod_bas"] = Param_Hiz_KodBas.Text; p["hizmet_gruplar"] = Param_Hiz_Gruplar.Text;
        p["masraf_kod_bas"] = Param_Mas_KodBas.Text; p["masraf_gruplar"] = Param_Mas_Gruplar.Text;
        p["ziyaret_gune_basla"] = chk(Param_Ziyaret_GuneBasla);
        p["ziyaret_km_zorunlu"] = chk(Param_Ziyaret_KmZorunlu);
        p["ziyaret_gun_kisiti"] = chk(Param_Ziyaret_GunKisiti);
        p["emod_onaylayamaz"] = chk(EMod_OnaylayamazMi);
        p["emod_sadece_iade"] = chk(EMod_SadeceIade);

        p["stok_gorebilir"] = chk(Param_StokGorebilir);
        p["stok_olusturabilir"] = chk(Param_StokOlusturabilir);
        p["stok_duzenleyebilir"] = chk(Param_StokDuzenleyebilir);
        p["stok_silebilir"] = chk(Param_StokSilebilir);
        p["stok_fiyat_gor"] = chk(Param_StokFiyatGor);
        p["stok_fiyat_duz"] = chk(Param_StokFiyatDuzenle);
        p["stok_barkod_duz"] = chk(Param_StokBarkodDuzenle);
        p["stok_resim_duz"] = chk(Param_StokResimDuzenle);
        p["min_fiyat_engeli"] = chk(Param_MinSatisFiyatEngeli);
        p["barkod_zorunlu"] = chk(Param_BarkodZorunlu);
        // Any state other than the "dur" radio being checked, including nothing selected, yields
        // "devam".
        p["lot_engeli"] = (Param_LotEngeli_Dur.IsChecked == true ? "dur" : "devam");
        // With neither the "tum" nor the "pasif" radio checked, the value falls back to "depo".
        p["stok_kontrol_tip"] = (Param_StokKontrol_Tum.IsChecked == true ? "tum" : (Param_StokKontrol_Pasif.IsChecked == true ? "pasif" : "depo"));
        p["stok_hareket_gorunum"] = (Param_StokHar_Giris.IsChecked == true ? "Giris" : (Param_StokHar_Cikis.IsChecked == true ? "Cikis" : "Hepsi"));
        p["stok_kod_filtre"] = Param_StokKodFiltre.Text;
        p["stok_ozel_sorgu"] = Param_StokOzelSorgu.Text;


        p["satis_fat_seri"] = Param_SatisFatSeri.Text;
        p["satis_sip_seri"] = Param_SatisSipSeri.Text;
        p["satis_tek_seri"] = Param_SatisTekSeri.Text;
        p["satis_irs_seri"] = Param_SatisIrsSeri.Text;
        p["siparis_onay"] = chk(Param_SiparisOnaylayabilir);
        p["teklif_onay"] = chk(Param_TeklifOnaylayabilir);
        p["fatura_sil"] = chk(Param_FaturaSilebilir);
        p["fatura_duz"] = chk(Param_FaturaDuzenleyebilir);
        // Four-way choice tested as kendi, then sorm, then yok, with "hepsi" when none of those is
        // checked.
        p["satis_gor_kisit"] = (Param_Satis_Gor_Kendi.IsChecked == true ? "kendi" : (Param_Satis_Gor_Sorm.IsChecked == true ? "sorm" : (Param_Satis_Gor_Yok.IsChecked == true ? "yok" : "hepsi")));

        p["alis_fat_seri"] = Param_AlisFatSeri.Text;
        p["talep_seri"] = Param_SatinAlmaTalepSeri.Text;
        p["alis_sip_seri"] = Param_AlisSipSeri.Text;
        p["alis_irs_seri"] = Param_AlisIrsSeri.Text;
        p["alis_onay"] = chk(Param_SatinAlmaOnay);
        p["alis_sil"] = chk(Param_AlisFaturaSilebilir);
        // Only the "kendi" radio is read, so every other state is stored as "hepsi".
        p["alis_gor_kisit"] = (Param_Alis_Gor_Kendi.IsChecked == true ? "kendi" : "hepsi");

        p["tahsilat_seri"] = Param_TahsilatSeri.Text;
        p["tediye_seri"] = Param_TediyeSeri.Text;
        p["kasa_gor"] = chk(Param_KasaGorebilir);
        p["banka_gor"] = chk(Param_BankaGorebilir);
        p["kasa_kod_filtre"] = Param_KasaKodFiltre.Text; p["banka_kod_filtre"] = Param_BankaKodFiltre.Text;

        p["depo_giris_seri"] = DepoGiris_EvrakSeri.Text;
        p["depo_cikis_seri"] = DepoCikis_EvrakSeri.Text;
        p["sevk_seri"] = DepoSevk_EvrakSeri.Text;
        // This key is always written as an empty string, whatever the window shows.
        p["virman_seri"] = "";
        p["depo_liste"] = Param_GorebilecegiDepolar.Text;
        p["depo_transfer_onay"] = chk(Param_DepoTransferOnay);
        p["sorm_liste_depo"] = Param_GorebilecegiSorMerk_Depo.Text;

        // The same pattern is used for each CRM and service restriction below: "kendi", then
        // "yok", with "hepsi" as the fallback.
        p["crm_gorev_kisit"] = (Param_CRM_Gorev_Kendi.IsChecked == true ? "kendi" : (Param_CRM_Gorev_Yok.IsChecked == true ? "yok" : "hepsi"));
        p["crm_firsat_kisit"] = (Param_CRM_Firsat_Kendi.IsChecked == true ? "kendi" : (Param_CRM_Firsat_Yok.IsChecked == true ? "yok" : "hepsi"));
        p["aktivite_kisit"] = (Param_Aktivite_Kendi.IsChecked == true ? "kendi" : (Param_Aktivite_Yok.IsChecked == true ? "yok" : "hepsi"));
        p["ziyaret_kisit"] = (Param_Ziyaret_Kendi.IsChecked == true ? "kendi" : (Param_Ziyaret_Yok.IsChecked == true ? "yok" : "hepsi"));
        p["ts_servis_kisit"] = (Param_TS_Servis_Kendi.IsChecked == true ? "kendi" : (Param_TS_Servis_Yok.IsChecked == true ? "yok" : "hepsi"));
        p["ts_kayit_acabilir"] = chk(Param_TS_KayitAcabilir);
        p["ts_ucret_siparis"] = chk(Param_TS_UcretSiparisOlustur);
        // A contract-behaviour choice where "ucretli" is tested before "engelle", and "ac" is the
        // fallback.
        p["ts_sozlesme_davranis"] = (Param_TS_Sozlesme_Ucretli.IsChecked == true ? "ucretli" : (Param_TS_Sozlesme_Engelle.IsChecked == true ? "engelle" : "ac"));
        p["ts_dizayn"] = Param_TS_Dizayn.Text;
        // TS zorunlu alan isteğe bağlı hale getirme
        p["ts_zor_talepeden"] = chk(Param_TS_Zor_TalepEden);
        p["ts_zor_islemyapan"] = chk(Param_TS_Zor_IslemYapan);
        p["ts_zor_taleptarih"] = chk(Param_TS_Zor_TalepTarihi);
        p["ts_zor_termin"] = chk(Param_TS_Zor_Termin);
        p["ts_zor_baslangic"] = chk(Param_TS_Zor_Baslangic);
        p["ts_zor_bitis"] = chk(Param_TS_Zor_Bitis);
        p["ts_zor_tip"] = chk(Param_TS_Zor_Tip);
        p["ts_zor_cagrituru"] = chk(Param_TS_Zor_CagriTuru);
        p["ts_zor_servisturu"] = chk(Param_TS_Zor_ServisTuru);
        p["ts_zor_proje"] = chk(Param_TS_Zor_Proje);
        p["ts_zor_arac"] = chk(Param_TS_Zor_Arac);
        p["ts_zor_arackm"] = chk(Param_TS_Zor_AracKm);
        p["ts_zor_dosya"] = chk(Param_TS_Zor_Dosya);
        p["ts_zor_problem"] = chk(Param_TS_Zor_Problem);
        p["ts_zor_sonuc"] = chk(Param_TS_Zor_Sonuc);

        p["doc_fat_belge"] = chk(Param_Doc_Fat_BelgeNo);
        p["doc_fat_odeme"] = chk(Param_Doc_Fat_Odeme);
        p["doc_fat_doviz"] = chk(Param_Doc_Fat_Doviz);
        p["doc_fat_proje"] = chk(Param_Doc_Fat_Proje);
        p["doc_fat_sorm"] = chk(Param_Doc_Fat_Sorm);
        p["doc_fat_depo"] = chk(Param_Doc_Fat_Depo);
        p["doc_fat_aciklama"] = chk(Param_Doc_Fat_Aciklama);
        p["doc_sip_belge"] = chk(Param_Doc_Sip_BelgeNo);
        p["doc_sip_odeme"] = chk(Param_Doc_Sip_Odeme);
        p["doc_sip_doviz"] = chk(Param_Doc_Sip_Doviz);
        p["doc_sip_proje"] = chk(Param_Doc_Sip_Proje);
        p["doc_sip_sorm"] = chk(Param_Doc_Sip_Sorm);
        p["doc_sip_depo"] = chk(Param_Doc_Sip_Depo);
        p["doc_sip_barkod"] = chk(Param_Doc_Sip_Barkod);
        p["doc_irs_belge"] = chk(Param_Doc_Irs_BelgeNo);
        p["doc_irs_proje"] = chk(Param_Doc_Irs_Proje);
        p["doc_irs_sorm"] = chk(Param_Doc_Irs_Sorm);
        p["doc_irs_depo"] = chk(Param_Doc_Irs_Depo);
        p["doc_irs_arac"] = chk(Param_Doc_Irs_Arac);
        p["doc_irs_sofor"] = chk(Param_Doc_Irs_Sofor);
        p["hizmet_gor"] = chk(Param_Hiz_Gor);
        p["hizmet_duz"] = chk(Param_Hiz_Duz);
        p["hizmet_ac"] = chk(Param_Hiz_Ac);
        p["masraf_gor"] = chk(Param_Mas_Gor);
        p["masraf_duz"] = chk(Param_Mas_Duz);
        p["masraf_ac"] = chk(Param_Mas_Ac);
        p["kasa_genel_gor"] = chk(Param_Kasa_Genel_Gor);
        p["kasa_genel_duz"] = chk(Param_Kasa_Genel_Duz);
        p["kasa_genel_ac"] = chk(Param_Kasa_Genel_Ac);
        p["banka_genel_gor"] = chk(Param_Banka_Genel_Gor);
        p["banka_genel_duz"] = chk(Param_Banka_Genel_Duz);
        p["banka_genel_ac"] = chk(Param_Banka_Genel_Ac);
        p["kk_genel_gor"] = chk(Param_KK_Genel_Gor);
        p["kk_genel_duz"] = chk(Param_KK_Genel_Duz);
        p["kk_genel_ac"] = chk(Param_KK_Genel_Ac);
        p["dem_gor"] = chk(Param_Dem_Gor);
        p["dem_ac"] = chk(Param_Dem_Ac);
        // sorm_liste is written separately from sorm_liste_depo, so the two keep independent
        // values.
        p["sorm_liste"] = Param_GorebilecegiSorMerk.Text;

        return p;
    }
    private void LstParamCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change before the named panels are assigned, so a null PnlParam_Genel is
        // taken as a sign the panels are not yet available.
        if (PnlParam_Genel == null) return;

        // Keys must match the Tag strings of the ListBoxItems. A Tag with no entry here hides
        // every panel and shows none.
        var panels = new Dictionary<string, StackPanel>
        {
            {"genel", PnlParam_Genel }, {"cari", PnlParam_Cari }, {"stok", PnlParam_Stok }, {"satis", PnlParam_Satis }, {"satinAlma", PnlParam_SatinAlma }, {"finans", PnlParam_Finans }, {"depo", PnlParam_Depo }, {"crm", PnlParam_CRM }, {"evrakDetay", PnlParam_Other },
            {"teklif", PnlParam_Teklif }, {"alinanTeklif", PnlParam_AlinanTeklif }, {"siparis", PnlParam_Siparis }, {"verilenSiparis", PnlParam_VerSip },
            {"fatura", PnlParam_Fat }, {"alisFatura", PnlParam_AlisFat }, {"irsaliye", PnlParam_Irs }, {"alisIrsaliye", PnlParam_AlisIrs },
            {"satTalep", PnlParam_SAT }, {"masrafBeyan", PnlParam_MasrafBeyan },
            {"hizmet", PnlParam_Hizmet }, {"masraf", PnlParam_Masraf },
            {"kasa", PnlParam_Kasa }, {"banka", PnlParam_Banka }, {"krediKarti", PnlParam_KrediKarti }, {"tahsilat", PnlParam_Tahsilat }, {"tediye", PnlParam_Tediye }, {"hesapAcilis", PnlParam_HesapAcilis },
            {"stokVirman", PnlParam_StokVirman }, {"genelVirman", PnlParam_GenelVirman },
            {"eFatura", PnlParam_EFatura }, {"eArsiv", PnlParam_EArsiv }, {"eIrsaliye", PnlParam_EIrsaliye },
            {"depoNakliye", PnlParam_DepoNakliye },
            {"gts", PnlParam_GTS },
            {"demirbas", PnlParam_Demirbas }
        };

        var item = LstParamCategories.SelectedItem as ListBoxItem;
        // A missing item or a missing Tag becomes an empty key.
        string key = item?.Tag?.ToString() ?? "";

        // Group header items, whose tags start with "grp", return here before any panel is hidden,
        // so the previously shown panel stays visible.
        if (key == "" || key.StartsWith("grp")) return; // hem boş hem'de grup başlıkları ignore edilsin

        // Every panel is collapsed first, so at most one panel is visible once the matching panel
        // is shown.
        foreach (var p in panels.Values) p.Visibility = Visibility.Collapsed;
        if (panels.TryGetValue(key, out var pnl)) pnl.Visibility = Visibility.Visible;
    }
}
