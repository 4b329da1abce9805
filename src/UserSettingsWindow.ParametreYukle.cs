/*
 * Fills the user settings window for one user id from two stored forms. LoadParameterSettingsAsync
 * resets every control, then reads the flat key/value rows and the single JSON record over one
 * connection. It checks that the same user is still selected, then hands the rows to
 * ParametreleriYukle and the parsed JSON root to YetkileriYukle, in that order, so a JSON value
 * overwrites a flat value aimed at the same control. The small Yukle* and Param* helpers each map
 * one stored key to one control, and they do nothing when the key, its section or the control is
 * absent. Three fields (_fatSeriRadioLoaded, _fatCariRadioLoaded, _tsAtananlarMudahaleLoaded) keep
 * raw values that no control shows, so the save path can write them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class UserSettingsWindow
    {
        /// <summary>
        /// Shows a user's stored parameters: the inverse of BtnSave_Click. Every control starts
        /// from its default (ResetAllFields); the flat rows of CALDEVAN_parametreler are applied
        /// next, then the sections of CALDEVAN_yetkiler.veri. A key that is missing, or a record
        /// that is missing or unreadable, leaves the default in place. -1 (a new user) stops after
        /// the defaults.
        /// </summary>
        private async Task LoadParameterSettingsAsync(int userId)
        {
            // ResetAllFields runs before any early return. A new user, a missing connection string
            // and a failed read therefore all leave the pages at their defaults, not at the values
            // of the user shown before.
            ResetAllFields();
            // These three fields hold raw stored values that no control shows. Clearing them here
            // keeps the previous user's values from surviving into a save made after an empty or
            // failed load.
            _fatSeriRadioLoaded = "";
            _fatCariRadioLoaded = "";
            _tsAtananlarMudahaleLoaded = 0;
            // Any negative id stops here, not only -1. Zero and positive ids go on to the
            // database.
            if (userId < 0) return;

            string connStr = GetConnectionString();
            // With no connection string nothing is read, and the defaults set above stay.
            if (string.IsNullOrEmpty(connStr)) return;

            // p collects the CALDEVAN_parametreler rows by key. veri stays null when
            // CALDEVAN_yetkiler has no row for the user or its veri column is NULL.
            var p = new Dictionary<string, string>();
            string? veri = null;
            try
            {
                // Both queries share one connection. It is disposed at the end of this block,
                // before any control is touched.
                using (var conn = new SqlConnection(connStr))
                {
                    // In WPF, when this method is started on the UI thread, each await resumes on
                    // that thread. The control updates after the awaits therefore run on the
                    // thread that owns the controls.
                    await conn.OpenAsync();
                    // The user id is passed as a parameter rather than spliced into the SQL text;
                    // the second query does the same.
                    using (var cmd = new SqlCommand("SELECT param_key, param_value FROM CALDEVAN_parametreler WHERE user_id = @uid", conn))
                    {
                        cmd.Parameters.AddWithValue("@uid", userId);
                        // The reader is declared with using inside the command block, so it is
                        // disposed before the second command runs on the same connection.
                        using var reader = await cmd.ExecuteReaderAsync();
                        // Rows are read in turn, and the dictionary indexer replaces an earlier
                        // value. If two rows carry the same key, the row read later is the one
                        // kept.
                        while (await reader.ReadAsync())
                        {
                            // A row with a NULL key has nothing to match against, so it is
                            // skipped.
                            if (reader.IsDBNull(0)) continue;
                            // Convert.ToString turns a non-text column value into text, and a NULL
                            // value is stored as an empty string. For example, the row
                            // ("dash_kurus", NULL) gives p["dash_kurus"] = "", which ParamBool
                            // later reads as unchecked.
                            p[reader.GetString(0)] = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1)) ?? "";
                        }
                    }
                    // veri is one JSON text per user, read on the connection the first query used.
                    using (var cmd = new SqlCommand("SELECT veri FROM CALDEVAN_yetkiler WHERE kullanici_id = @uid", conn))
                    {
                        cmd.Parameters.AddWithValue("@uid", userId);
                        // ExecuteScalarAsync returns the first column of the first row. That is
                        // null when there is no row and DBNull.Value when the column is NULL; with
                        // several rows only the first is used.
                        var sonuc = await cmd.ExecuteScalarAsync();
                        if (sonuc != null && sonuc != DBNull.Value) veri = sonuc.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Okunamayan kayıt: varsayılanlar kalır.
                return;
            }

            // Another user chosen while this one was loading: his load fills the pages.
            if (_selectedUserId != userId) return;

            // Flat rows are applied first and the JSON sections second. Several controls are
            // filled by both, for example Param_CariGorebilir from cari_gorebilir and from
            // Cari.Yetkiler, and the JSON value, applied later, is the one left showing.
            ParametreleriYukle(p);

            // With no JSON record (null, empty or whitespace only) the method stops after the flat
            // rows, and those values plus the defaults stay.
            if (string.IsNullOrWhiteSpace(veri)) return;
            try
            {
                // JsonDocument is disposed when the try block ends. YetkileriYukle must therefore
                // copy everything it needs into controls or fields before it returns, because the
                // JsonElements it receives cannot be read after disposal.
                using var doc = JsonDocument.Parse(veri);
                // A root that is valid JSON but not an object, such as an array or a bare string,
                // is ignored and the flat values stay.
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    YetkileriYukle(doc.RootElement);
            }
            catch (JsonException)
            {
                // Bozuk JSON: düz parametreler ve varsayılanlar kalır.
            }
        }

        /// <summary>
        /// Inverse of GetCurrentParams: one CALDEVAN_parametreler row per key.
        /// </summary>
        private void ParametreleriYukle(Dictionary<string, string> p)
        {
            // Each line changes its control only when its key is in p. A user saved before a key
            // existed keeps that control's default.
            ParamKod(p, "default_depo", Param_Default_DepoVar);
            ParamKod(p, "default_proje", Param_Default_ProjeVar);
            ParamKod(p, "default_sorm", Param_Default_SormVar);
            ParamKod(p, "default_satici", Param_Default_SaticiVar);
            // ParamBool checks the box only for exactly "1". The values "0", "true", "" and any
            // other present text all clear it.
            ParamBool(p, "can_see_cari_balance", Param_CanSeeCariBalance);
            ParamBool(p, "can_see_stock_cost", Param_CanSeeStockCost);
            ParamBool(p, "can_change_price", Param_CanChangePrice);
            ParamBool(p, "print_after_save", Param_PrintAfterSave);
            ParamBool(p, "dashboard_see_all", Param_Dashboard_CanSeeAll);
            // The dash_* flags fill the same Dash_ boxes as the Dashboard JSON section. When both
            // are stored, YetkileriYukle runs later and its value stays.
            ParamBool(p, "dash_finans", Param_Dash_Finans);
            ParamBool(p, "dash_satis", Param_Dash_Satis);
            ParamBool(p, "dash_kasa", Param_Dash_Kasa);
            ParamBool(p, "dash_stok", Param_Dash_Stok);
            ParamBool(p, "dash_siparis", Param_Dash_Siparis);
            ParamBool(p, "dash_gecikmis", Param_Dash_Gecikmis);
            ParamBool(p, "dash_satis_iade", Dash_SatisIadeDahil);
            ParamBool(p, "dash_satis_kdv", Dash_SatisKdvDahil);
            ParamBool(p, "dash_alis_iade", Dash_AlisIadeDahil);
            ParamBool(p, "dash_alis_kdv", Dash_AlisKdvDahil);
            ParamBool(p, "dash_alis_masraf", Dash_AlisMasrafDahil);
            ParamBool(p, "dash_kurus", Dash_KurusGoster);
            ParamBool(p, "dash_kur_erisim", Dash_KurErisimi);
            ParamBool(p, "dash_kdv_tevkifat", Dash_KdvTevkifatDahil);
            ParamBool(p, "dash_ekran_kor", Dash_EkranKoruyucu);
            // These text keys go into their boxes unchanged, with no number parsing or range
            // check. For example, a stored "abc" under dash_basamak is shown as abc.
            ParamMetin(p, "dash_basamak", Dash_BasamakSayisi);
            ParamMetin(p, "dash_ekran_kor_sn", Dash_EkranKoruyucuSn);
            // The five e-document series also live in the Dashboard section (EfaturaSeri,
            // EarsivSeri and so on), which overwrites these boxes when it carries them.
            ParamMetin(p, "e_fat_seri", Dash_EfaturaSeri);
            ParamMetin(p, "e_ars_seri", Dash_EarsivSeri);
            ParamMetin(p, "e_irs_seri", Dash_EirsaliyeSeri);
            ParamMetin(p, "e_smm_seri", Dash_EsmmSeri);
            ParamMetin(p, "e_mus_seri", Dash_EmustahsilSeri);
            // Of the four cari flags, view, create and edit are set again by Cari.Yetkiler in the
            // JSON; delete comes only from this row.
            ParamBool(p, "cari_gorebilir", Param_CariGorebilir);
            ParamBool(p, "cari_olusturabilir", Param_CariOlusturabilir);
            ParamBool(p, "cari_duzenleyebilir", Param_CariDuzenleyebilir);
            ParamBool(p, "cari_silebilir", Param_CariSilebilir);
            ParamBool(p, "aday_cari_gor", Param_AdayCariGorebilir);
            ParamBool(p, "aday_cari_ekle", Param_AdayCariOlusturabilir);
            // The three mobile cari flags reappear in the JSON Cari section as mDurum, mHareket
            // and mEkstre.
            ParamBool(p, "mobil_cari_durum", Param_MobilCariDurum);
            ParamBool(p, "mobil_cari_hareket", Param_MobilCariHareket);
            ParamBool(p, "mobil_cari_ekstre", Param_MobilCariEkstre);
            // ParamSecim checks the option whose value equals the stored text and clears the rest.
            // For example, "parcali" checks Param_CariListe_Parcali and clears
            // Param_CariListe_Tamami, while "Parcali" clears both because the comparison is
            // case-sensitive.
            ParamSecim(p, "cari_f10_tip", ("tamami", Param_CariListe_Tamami), ("parcali", Param_CariListe_Parcali));
            ParamMetin(p, "cari_kod_filtre", Param_CariKodBas);
            ParamMetin(p, "cari_grup_yetki", Param_CariGruplar);
            // These are the same PascalCase words the Cari.Gorme key uses, and Cari.Gorme is
            // applied later to the same four options.
            ParamSecim(p, "cari_kisit_tip", ("TemsilcisiOldugu", Param_Cari_Temsilci), ("BaslayanlariGorsun", Param_Cari_Baslayanlar), ("CariGrupGorsun", Param_Cari_Gruplar), ("Hepsi", Param_Cari_Hepsi));
            ParamSecim(p, "aday_cari_kisit_tip", ("TemsilcisiOldugu", Param_AdayCari_TemsilcisiOldugu), ("BaslayanlariGorsun", Param_AdayCari_Baslayanlar), ("CariGrupGorsun", Param_AdayCari_Gruplar), ("Hepsi", Param_AdayCari_Hepsi));
            ParamMetin(p, "aday_cari_kod", Param_AdayCariKodBas);
            ParamMetin(p, "aday_cari_gruplar", Param_AdayCariGruplar);
            // gorebilecegi_projeler is replaced by the comma-joined Gorunurluk.Gruplar list when
            // the JSON has that section.
            ParamMetin(p, "gorebilecegi_projeler", Param_GorebilecegiProjeler);
            ParamMetin(p, "cari_ozel_sorgu", Param_CariOzelSorgu);
            ParamMetin(p, "hizmet_kod_bas", Param_Hiz_KodBas);
            ParamMetin(p, "hizmet_gruplar", Param_Hiz_Gruplar);
            ParamMetin(p, "masraf_kod_bas", Param_Mas_KodBas);
            ParamMetin(p, "masraf_gruplar", Param_Mas_Gruplar);
            ParamBool(p, "ziyaret_gune_basla", Param_Ziyaret_GuneBasla);
            ParamBool(p, "ziyaret_km_zorunlu", Param_Ziyaret_KmZorunlu);
            ParamBool(p, "ziyaret_gun_kisiti", Param_Ziyaret_GunKisiti);
            // The EMod flags are repeated in the EMod JSON section as onaylamaz and iade.
            ParamBool(p, "emod_onaylayamaz", EMod_OnaylayamazMi);
            ParamBool(p, "emod_sadece_iade", EMod_SadeceIade);
            // The Stok.Yetkiler array overwrites the view, create and edit flags, and FiyatGor,
            // FiyatDuzenle, BarkodDuzenle and ResimDuzenle overwrite the price, barcode and
            // picture flags. Delete comes only from its row.
            ParamBool(p, "stok_gorebilir", Param_StokGorebilir);
            ParamBool(p, "stok_olusturabilir", Param_StokOlusturabilir);
            ParamBool(p, "stok_duzenleyebilir", Param_StokDuzenleyebilir);
            ParamBool(p, "stok_silebilir", Param_StokSilebilir);
            ParamBool(p, "stok_fiyat_gor", Param_StokFiyatGor);
            ParamBool(p, "stok_fiyat_duz", Param_StokFiyatDuzenle);
            ParamBool(p, "stok_barkod_duz", Param_StokBarkodDuzenle);
            ParamBool(p, "stok_resim_duz", Param_StokResimDuzenle);
            // min_fiyat_engeli shares its box with Stok.MinFiyat in the JSON.
            ParamBool(p, "min_fiyat_engeli", Param_MinSatisFiyatEngeli);
            ParamBool(p, "barkod_zorunlu", Param_BarkodZorunlu);
            // The flat selection uses words ("dur"/"devam"), while Stok.EnLot in the JSON uses
            // "2"/"0" for the same two buttons.
            ParamSecim(p, "lot_engeli", ("dur", Param_LotEngeli_Dur), ("devam", Param_LotEngeli_Devam));
            // In the same way, tum, pasif and depo here correspond to "1", "2" and "0" in
            // Stok.Kontrol, which sets the same three buttons.
            ParamSecim(p, "stok_kontrol_tip", ("tum", Param_StokKontrol_Tum), ("pasif", Param_StokKontrol_Pasif), ("depo", Param_StokKontrol_Depo));
            ParamSecim(p, "stok_hareket_gorunum", ("Giris", Param_StokHar_Giris), ("Cikis", Param_StokHar_Cikis), ("Hepsi", Param_StokHar_Hepsi));
            ParamMetin(p, "stok_kod_filtre", Param_StokKodFiltre);
            ParamMetin(p, "stok_ozel_sorgu", Param_StokOzelSorgu);
            // The sales series and the order, quote and invoice approval flags below are read only
            // from these rows; no JSON section sets these boxes.
            ParamMetin(p, "satis_fat_seri", Param_SatisFatSeri);
            ParamMetin(p, "satis_sip_seri", Param_SatisSipSeri);
            ParamMetin(p, "satis_tek_seri", Param_SatisTekSeri);
            ParamMetin(p, "satis_irs_seri", Param_SatisIrsSeri);
            ParamBool(p, "siparis_onay", Param_SiparisOnaylayabilir);
            ParamBool(p, "teklif_onay", Param_TeklifOnaylayabilir);
            ParamBool(p, "fatura_sil", Param_FaturaSilebilir);
            ParamBool(p, "fatura_duz", Param_FaturaDuzenleyebilir);
            // satis_gor_kisit uses words here. Fatura.fatSatisGor sets the same four buttons with
            // "1" for kendi, "3" for sorm, "2" for yok and "0" for hepsi, and its value wins when
            // present.
            ParamSecim(p, "satis_gor_kisit", ("kendi", Param_Satis_Gor_Kendi), ("sorm", Param_Satis_Gor_Sorm), ("yok", Param_Satis_Gor_Yok), ("hepsi", Param_Satis_Gor_Hepsi));
            // The purchase series and purchase flags that follow are read only from these rows.
            ParamMetin(p, "alis_fat_seri", Param_AlisFatSeri);
            ParamMetin(p, "talep_seri", Param_SatinAlmaTalepSeri);
            ParamMetin(p, "alis_sip_seri", Param_AlisSipSeri);
            ParamMetin(p, "alis_irs_seri", Param_AlisIrsSeri);
            ParamBool(p, "alis_onay", Param_SatinAlmaOnay);
            ParamBool(p, "alis_sil", Param_AlisFaturaSilebilir);
            // alis_gor_kisit has only two options, so any other stored value, such as "sorm",
            // clears both.
            ParamSecim(p, "alis_gor_kisit", ("kendi", Param_Alis_Gor_Kendi), ("hepsi", Param_Alis_Gor_Hepsi));
            // tahsilat_seri and tediye_seri fill Param_ boxes. These are separate from
            // Tah_EvrakSeri and Ted_EvrakSeri, which the Tahsilat and Tediye sections fill.
            ParamMetin(p, "tahsilat_seri", Param_TahsilatSeri);
            ParamMetin(p, "tediye_seri", Param_TediyeSeri);
            ParamBool(p, "kasa_gor", Param_KasaGorebilir);
            ParamBool(p, "banka_gor", Param_BankaGorebilir);
            ParamMetin(p, "kasa_kod_filtre", Param_KasaKodFiltre);
            ParamMetin(p, "banka_kod_filtre", Param_BankaKodFiltre);
            // depo_giris_seri, depo_cikis_seri and sevk_seri fill the same series boxes as the
            // EvrakSeri keys of DepoGiris, DepoCikis and DepoSevk. The JSON value stays when both
            // are stored.
            ParamMetin(p, "depo_giris_seri", DepoGiris_EvrakSeri);
            ParamMetin(p, "depo_cikis_seri", DepoCikis_EvrakSeri);
            ParamMetin(p, "sevk_seri", DepoSevk_EvrakSeri);
            // depo_liste is shown exactly as stored. The GorebilecegiDepolar.Depolar array, joined
            // with commas, goes into the same box later.
            ParamMetin(p, "depo_liste", Param_GorebilecegiDepolar);
            ParamBool(p, "depo_transfer_onay", Param_DepoTransferOnay);
            // sorm_liste_depo is likewise replaced by GorebilecegiSorumlulukMerkezleri.Kodlar when
            // that section exists.
            ParamMetin(p, "sorm_liste_depo", Param_GorebilecegiSorMerk_Depo);
            // The task, opportunity, activity, visit and service scopes each have a digit form in
            // their JSON section ("1" kendi, "2" yok, "0" hepsi) that targets the same buttons.
            ParamSecim(p, "crm_gorev_kisit", ("kendi", Param_CRM_Gorev_Kendi), ("yok", Param_CRM_Gorev_Yok), ("hepsi", Param_CRM_Gorev_Hepsi));
            ParamSecim(p, "crm_firsat_kisit", ("kendi", Param_CRM_Firsat_Kendi), ("yok", Param_CRM_Firsat_Yok), ("hepsi", Param_CRM_Firsat_Hepsi));
            ParamSecim(p, "aktivite_kisit", ("kendi", Param_Aktivite_Kendi), ("yok", Param_Aktivite_Yok), ("hepsi", Param_Aktivite_Hepsi));
            ParamSecim(p, "ziyaret_kisit", ("kendi", Param_Ziyaret_Kendi), ("yok", Param_Ziyaret_Yok), ("hepsi", Param_Ziyaret_Hepsi));
            ParamSecim(p, "ts_servis_kisit", ("kendi", Param_TS_Servis_Kendi), ("yok", Param_TS_Servis_Yok), ("hepsi", Param_TS_Servis_Hepsi));
            // ts_kayit_acabilir and ts_ucret_siparis are plain flags here ("1" checks), but
            // TeknikServis stores the same boxes inverted. For example, row value "1" checks
            // Param_TS_KayitAcabilir, and a JSON KayitAcabilir of 1 then unchecks it.
            ParamBool(p, "ts_kayit_acabilir", Param_TS_KayitAcabilir);
            ParamBool(p, "ts_ucret_siparis", Param_TS_UcretSiparisOlustur);
            // The same three buttons are set again from TeknikServis.Sozlesme with digits: "2"
            // engelle, "1" ucretli, "0" ac.
            ParamSecim(p, "ts_sozlesme_davranis", ("ucretli", Param_TS_Sozlesme_Ucretli), ("engelle", Param_TS_Sozlesme_Engelle), ("ac", Param_TS_Sozlesme_Ac));
            ParamMetin(p, "ts_dizayn", Param_TS_Dizayn);
            // Each ts_zor_* flag has a TeknikServis Zor* key that overwrites it one for one.
            ParamBool(p, "ts_zor_talepeden", Param_TS_Zor_TalepEden);
            ParamBool(p, "ts_zor_islemyapan", Param_TS_Zor_IslemYapan);
            ParamBool(p, "ts_zor_taleptarih", Param_TS_Zor_TalepTarihi);
            ParamBool(p, "ts_zor_termin", Param_TS_Zor_Termin);
            ParamBool(p, "ts_zor_baslangic", Param_TS_Zor_Baslangic);
            ParamBool(p, "ts_zor_bitis", Param_TS_Zor_Bitis);
            ParamBool(p, "ts_zor_tip", Param_TS_Zor_Tip);
            ParamBool(p, "ts_zor_cagrituru", Param_TS_Zor_CagriTuru);
            ParamBool(p, "ts_zor_servisturu", Param_TS_Zor_ServisTuru);
            ParamBool(p, "ts_zor_proje", Param_TS_Zor_Proje);
            ParamBool(p, "ts_zor_arac", Param_TS_Zor_Arac);
            ParamBool(p, "ts_zor_arackm", Param_TS_Zor_AracKm);
            ParamBool(p, "ts_zor_dosya", Param_TS_Zor_Dosya);
            ParamBool(p, "ts_zor_problem", Param_TS_Zor_Problem);
            ParamBool(p, "ts_zor_sonuc", Param_TS_Zor_Sonuc);
            // The document-field flags for invoice, order and dispatch forms are read only from
            // these rows.
            ParamBool(p, "doc_fat_belge", Param_Doc_Fat_BelgeNo);
            ParamBool(p, "doc_fat_odeme", Param_Doc_Fat_Odeme);
            ParamBool(p, "doc_fat_doviz", Param_Doc_Fat_Doviz);
            ParamBool(p, "doc_fat_proje", Param_Doc_Fat_Proje);
            ParamBool(p, "doc_fat_sorm", Param_Doc_Fat_Sorm);
            ParamBool(p, "doc_fat_depo", Param_Doc_Fat_Depo);
            ParamBool(p, "doc_fat_aciklama", Param_Doc_Fat_Aciklama);
            ParamBool(p, "doc_sip_belge", Param_Doc_Sip_BelgeNo);
            ParamBool(p, "doc_sip_odeme", Param_Doc_Sip_Odeme);
            ParamBool(p, "doc_sip_doviz", Param_Doc_Sip_Doviz);
            ParamBool(p, "doc_sip_proje", Param_Doc_Sip_Proje);
            ParamBool(p, "doc_sip_sorm", Param_Doc_Sip_Sorm);
            ParamBool(p, "doc_sip_depo", Param_Doc_Sip_Depo);
            ParamBool(p, "doc_sip_barkod", Param_Doc_Sip_Barkod);
            ParamBool(p, "doc_irs_belge", Param_Doc_Irs_BelgeNo);
            ParamBool(p, "doc_irs_proje", Param_Doc_Irs_Proje);
            ParamBool(p, "doc_irs_sorm", Param_Doc_Irs_Sorm);
            ParamBool(p, "doc_irs_depo", Param_Doc_Irs_Depo);
            ParamBool(p, "doc_irs_arac", Param_Doc_Irs_Arac);
            ParamBool(p, "doc_irs_sofor", Param_Doc_Irs_Sofor);
            // The general Hizmet, Masraf, Kasa, Banka and credit-card flags reappear as the
            // goruntuleme, duzenleme and olusturma entries of their sections' Yetkiler arrays.
            ParamBool(p, "hizmet_gor", Param_Hiz_Gor);
            ParamBool(p, "hizmet_duz", Param_Hiz_Duz);
            ParamBool(p, "hizmet_ac", Param_Hiz_Ac);
            ParamBool(p, "masraf_gor", Param_Mas_Gor);
            ParamBool(p, "masraf_duz", Param_Mas_Duz);
            ParamBool(p, "masraf_ac", Param_Mas_Ac);
            ParamBool(p, "kasa_genel_gor", Param_Kasa_Genel_Gor);
            ParamBool(p, "kasa_genel_duz", Param_Kasa_Genel_Duz);
            ParamBool(p, "kasa_genel_ac", Param_Kasa_Genel_Ac);
            ParamBool(p, "banka_genel_gor", Param_Banka_Genel_Gor);
            ParamBool(p, "banka_genel_duz", Param_Banka_Genel_Duz);
            ParamBool(p, "banka_genel_ac", Param_Banka_Genel_Ac);
            ParamBool(p, "kk_genel_gor", Param_KK_Genel_Gor);
            ParamBool(p, "kk_genel_duz", Param_KK_Genel_Duz);
            ParamBool(p, "kk_genel_ac", Param_KK_Genel_Ac);
            // Only see and open exist as flat keys. Param_Dem_Duz is set solely by
            // Demirbas.Yetkiler.
            ParamBool(p, "dem_gor", Param_Dem_Gor);
            ParamBool(p, "dem_ac", Param_Dem_Ac);
            ParamMetin(p, "sorm_liste", Param_GorebilecegiSorMerk);
            // Dashboard kart izinleri: anahtar, kutunun Tag'idir ("dash_" + MenuKey).
            foreach (var cb in FindVisualChildren<CheckBox>(PnlDashViewPermissions).Concat(FindVisualChildren<CheckBox>(PnlMobilDashPermissions)))
            {
                // Only boxes whose Tag is a string found in p change, and "1" is the only value
                // that checks them. Both panels are walked in one pass, so one row sets every box
                // in either panel that carries the same tag.
                if (cb.Tag is string tag && p.TryGetValue(tag, out var deger)) cb.IsChecked = deger == "1";
            }
        }

        /// <summary>
        /// Inverse of the CALDEVAN_yetkiler JSON that BtnSave_Click writes (sDtoWrapper): one block
        /// per section, one line per key.
        /// </summary>
        private void YetkileriYukle(JsonElement kok)
        {
            // A block runs only when Al finds its section as a non-null property of the root. A
            // missing section leaves every control it would set at the flat or default value.
            if (Al(kok, "Teklif", out var teklif))
            {
                // Each line in a section is independent: a missing key skips just that control,
                // and the order of lines matters only where two keys target one control.
                YukleMetin(teklif, "sSeri", Teklif_EvrakSeri);
                // The serial mode is "Otomatik" or "KendisiVersin". Any other text, including a
                // different letter case, clears both buttons.
                YukleSecim(teklif, "ssSeri", ("Otomatik", Teklif_Seri_Otomatik), ("KendisiVersin", Teklif_Seri_KendisiVersin));
                YukleSecim(teklif, "sCari", ("Hepsi", Teklif_Cari_Hepsi), ("Filtrele", Teklif_Cari_Filtrele));
                YukleMetin(teklif, "sCarKodBas", Teklif_CariKodBas);
                // YukleListe joins an array with commas, so ["120","320"] shows as 120,320. A
                // plain string is shown unchanged.
                YukleListe(teklif, "sCariGruplar", Teklif_CariGruplar);
                YukleBool(teklif, "sBelgeNoGor", Teklif_BelgeNoGor);
                YukleBool(teklif, "sBelgeNoDuz", Teklif_BelgeNoDuz);
                YukleMetin(teklif, "sBelgeNoVar", Teklif_BelgeNoVar);
                YukleBool(teklif, "sBelgeTarGor", Teklif_BelgeTarGor);
                YukleBool(teklif, "sBelgeTarDuz", Teklif_BelgeTarDuz);
                YukleBool(teklif, "sEvrakTarGor", Teklif_EvrakTarGor);
                YukleBool(teklif, "sEvrakTarDuz", Teklif_EvrakTarDuz);
                YukleBool(teklif, "sSevkTarGor", Teklif_SevkTarGor);
                YukleBool(teklif, "sSevkTarDuz", Teklif_SevkTarDuz);
                YukleBool(teklif, "sOdemePlanGor", Teklif_OdemePlanGor);
                YukleBool(teklif, "sOdemePlanDuz", Teklif_OdemePlanDuz);
                // The *Var combos are set through KodSec, with the stored text as the code to
                // pick.
                YukleKod(teklif, "sOdemePlanVar", Teklif_OdemePlanVar);
                YukleBool(teklif, "sDovizGor", Teklif_DovizGor);
                YukleBool(teklif, "sDovizDuz", Teklif_DovizDuz);
                YukleKod(teklif, "sDovizVar", Teklif_DovizVar);
                YukleBool(teklif, "sKurGor", Teklif_KurGor);
                YukleBool(teklif, "sKurDuz", Teklif_KurDuz);
                YukleBool(teklif, "sProjeGor", Teklif_ProjeGor);
                YukleBool(teklif, "sProjeDuz", Teklif_ProjeDuz);
                YukleKod(teklif, "sProjeVar", Teklif_ProjeVar);
                YukleBool(teklif, "sSormGor", Teklif_SormGor);
                YukleBool(teklif, "sSormDuz", Teklif_SormDuz);
                YukleKod(teklif, "sSormVar", Teklif_SormVar);
                YukleBool(teklif, "sSaticiGor", Teklif_SaticiGor);
                YukleBool(teklif, "sSaticiDuz", Teklif_SaticiDuz);
                YukleKod(teklif, "sSaticiVar", Teklif_SaticiVar);
                YukleBool(teklif, "sTeslimDuz", Teklif_TeslimDuz);
                YukleKod(teklif, "sTeslimVar", Teklif_TeslimVar);
                YukleBool(teklif, "sDepoDuz", Teklif_DepoDuz);
                YukleKod(teklif, "sDepoVar", Teklif_DepoVar);
                YukleBool(teklif, "sKapamaDuz", Teklif_KapamaDuz);
                YukleKod(teklif, "sKapamaVar", Teklif_KapamaVar);
                YukleMetin(teklif, "sKargoNoVar", Teklif_KargoNoVar);
                // a1Duz..a10Duz are written from the same "Gor" boxes, so the "Gor" keys are read.
                YukleBool(teklif, "a1Gor", Teklif_Acik1Gor);
                YukleBool(teklif, "a2Gor", Teklif_Acik2Gor);
                YukleBool(teklif, "a3Gor", Teklif_Acik3Gor);
                YukleBool(teklif, "a4Gor", Teklif_Acik4Gor);
                YukleBool(teklif, "a5Gor", Teklif_Acik5Gor);
                YukleBool(teklif, "a6Gor", Teklif_Acik6Gor);
                YukleBool(teklif, "a7Gor", Teklif_Acik7Gor);
                YukleBool(teklif, "a8Gor", Teklif_Acik8Gor);
                YukleBool(teklif, "a9Gor", Teklif_Acik9Gor);
                YukleBool(teklif, "a10Gor", Teklif_Acik10Gor);
                // In this section silmeYetki and guncelYetki are raw combo indexes. AlinanTeklif
                // reads keys of the same names through EvrakYetkiSec, so the two sections do not
                // share a format.
                YukleIndex(teklif, "silmeYetki", Teklif_SilmeYetki);
                // onayYetki and sipCevir always end at index 0 or 1, never -1, even if the combo
                // had no selection before.
                YukleVarYok(teklif, "onayYetki", Teklif_OnayYetki);
                YukleVarYok(teklif, "sipCevir", Teklif_SipOnayYetki);
                YukleBool(teklif, "bildirim", Teklif_BildirimGonder);
                YukleIndex(teklif, "guncelYetki", Teklif_GuncelYetki);
                YukleIndex(teklif, "gorEvrak", Teklif_GorEvrakTip);
                YukleBool(teklif, "satirDeg", Teklif_SatirFiyatDegis);
            }
            if (Al(kok, "AlinanTeklif", out var alinanTeklif))
            {
                // This section uses short keys, and several do not follow their control names:
                // adTar/adTarD fill the payment-plan boxes and adTar2/adTarD2 the currency boxes.
                YukleMetin(alinanTeklif, "aSeri", Alinan_EvrakSeri);
                YukleSecim(alinanTeklif, "aSs", ("Otomatik", Alinan_Seri_Oto), ("KendisiVersin", Alinan_Seri_El));
                YukleSecim(alinanTeklif, "aCari", ("Hepsi", Alinan_Cari_Hepsi), ("Filtrele", Alinan_Cari_Filtrele));
                YukleMetin(alinanTeklif, "aCarKod", Alinan_CariKodBas);
                YukleListe(alinanTeklif, "aCarGruplar", Alinan_CariGruplar);
                YukleBool(alinanTeklif, "abNo", Alinan_BelgeNoGor);
                YukleBool(alinanTeklif, "abNoD", Alinan_BelgeNoDuz);
                YukleMetin(alinanTeklif, "abNoVar", Alinan_BelgeNoVar);
                YukleBool(alinanTeklif, "abTar", Alinan_BelgeTarGor);
                YukleBool(alinanTeklif, "abTarD", Alinan_BelgeTarDuz);
                YukleBool(alinanTeklif, "aeTar", Alinan_EvrakTarGor);
                YukleBool(alinanTeklif, "aeTarD", Alinan_EvrakTarDuz);
                YukleBool(alinanTeklif, "asTar", Alinan_SevkTarGor);
                YukleBool(alinanTeklif, "asTarD", Alinan_SevkTarDuz);
                // amTar/amTarD carry the delivery boxes, and aTesVar holds the delivery code.
                YukleBool(alinanTeklif, "amTar", Alinan_TeslimGor);
                YukleBool(alinanTeklif, "amTarD", Alinan_TeslimDuz);
                YukleKod(alinanTeklif, "aTesVar", Alinan_TeslimVar);
                YukleBool(alinanTeklif, "adTar", Alinan_OdemePlanGor);
                YukleBool(alinanTeklif, "adTarD", Alinan_OdemePlanDuz);
                YukleKod(alinanTeklif, "aOpVar", Alinan_OdemePlanVar);
                YukleBool(alinanTeklif, "adTar2", Alinan_DovizGor);
                YukleBool(alinanTeklif, "adTarD2", Alinan_DovizDuz);
                YukleKod(alinanTeklif, "aDovVar", Alinan_DovizVar);
                YukleBool(alinanTeklif, "aKurGor", Alinan_KurGor);
                YukleBool(alinanTeklif, "aKurDuz", Alinan_KurDuz);
                YukleBool(alinanTeklif, "apTarGor", Alinan_ProjeGor);
                YukleBool(alinanTeklif, "apTarDuz", Alinan_ProjeDuz);
                YukleKod(alinanTeklif, "aProVar", Alinan_ProjeVar);
                YukleBool(alinanTeklif, "asorTar", Alinan_SormGor);
                YukleBool(alinanTeklif, "asorTarD", Alinan_SormDuz);
                YukleKod(alinanTeklif, "aSorVar", Alinan_SormVar);
                YukleBool(alinanTeklif, "adepTar", Alinan_DepoGor);
                YukleBool(alinanTeklif, "adepTarD", Alinan_DepoDuz);
                YukleKod(alinanTeklif, "aDepVar", Alinan_DepoVar);
                // ags* are the responsible-person boxes. For the seller, only aOtTarD (edit) and
                // aOtVar (code) exist, with no see key.
                YukleBool(alinanTeklif, "agsTar", Alinan_SorumluGor);
                YukleBool(alinanTeklif, "agsTarD", Alinan_SorumluDuz);
                YukleKod(alinanTeklif, "aGsVar", Alinan_SorumluVar);
                YukleBool(alinanTeklif, "aOtTarD", Alinan_SaticiDuz);
                YukleKod(alinanTeklif, "aOtVar", Alinan_SaticiVar);
                // aA1/aA2 = box 1 ... aB9/aB10 = box 10, both of a pair from the same box.
                YukleBool(alinanTeklif, "aA1", Alinan_Acik1Gor);
                YukleBool(alinanTeklif, "aA3", Alinan_Acik2Gor);
                YukleBool(alinanTeklif, "aA5", Alinan_Acik3Gor);
                YukleBool(alinanTeklif, "aA7", Alinan_Acik4Gor);
                YukleBool(alinanTeklif, "aA9", Alinan_Acik5Gor);
                YukleBool(alinanTeklif, "aB1", Alinan_Acik6Gor);
                YukleBool(alinanTeklif, "aB3", Alinan_Acik7Gor);
                YukleBool(alinanTeklif, "aB5", Alinan_Acik8Gor);
                YukleBool(alinanTeklif, "aB7", Alinan_Acik9Gor);
                YukleBool(alinanTeklif, "aB9", Alinan_Acik10Gor);
                YukleBool(alinanTeklif, "aOnay", Alinan_TeklifOnay);
                // aMin and aMax come back as numbers formatted for the current culture. For
                // example, 1500.75 shows as 1500,75 under tr-TR and as 1500.75 under en-US.
                YukleTutar(alinanTeklif, "aMin", Alinan_OnayMin);
                YukleTutar(alinanTeklif, "aMax", Alinan_OnayMax);
                // aPro, aSor and aPy are arrays, each joined with commas into its box.
                YukleListe(alinanTeklif, "aPro", Alinan_OnayProjeler);
                YukleListe(alinanTeklif, "aSor", Alinan_OnaySorm);
                YukleBool(alinanTeklif, "aOnay2", Alinan_Onaylattirma);
                YukleBool(alinanTeklif, "aSon", Alinan_SonOnaylayan);
                YukleListe(alinanTeklif, "aPy", Alinan_SecilenYetkililer);
                // YukleEvrakYetki hands the element, as stored, to EvrakYetkiSec rather than
                // reading a number or text first.
                YukleEvrakYetki(alinanTeklif, "gorEvrak", Alinan_GorEvrak);
                YukleEvrakYetki(alinanTeklif, "guncelYetki", Alinan_GuncelYetki);
                YukleEvrakYetki(alinanTeklif, "silmeYetki", Alinan_SilmeYetki);
            }
            if (Al(kok, "Siparis", out var siparis))
            {
                // Siparis keys carry the sip prefix. Its cari choice comes later in the block;
                // position does not matter, since each line reads its own key.
                YukleMetin(siparis, "sipSeri", Sip_EvrakSeri);
                YukleSecim(siparis, "sipSs", ("Otomatik", Sip_Seri_Oto), ("KendisiVersin", Sip_Seri_El));
                YukleBool(siparis, "sipBelgeNoGor", Sip_BelgeNoGor);
                YukleBool(siparis, "sipBelgeNoDuz", Sip_BelgeNoDuz);
                YukleMetin(siparis, "sipBelgeNoVar", Sip_BelgeNoVar);
                YukleBool(siparis, "sipBelgeTarGor", Sip_BelgeTarGor);
                YukleBool(siparis, "sipBelgeTarDuz", Sip_BelgeTarDuz);
                YukleBool(siparis, "sipOdemePlanGor", Sip_OdemePlanGor);
                YukleBool(siparis, "sipOdemePlanDuz", Sip_OdemePlanDuz);
                YukleKod(siparis, "sipOdemePlanVar", Sip_OdemePlanVar);
                YukleBool(siparis, "sipDovizGor", Sip_DovizGor);
                YukleBool(siparis, "sipDovizDuz", Sip_DovizDuz);
                YukleKod(siparis, "sipDovizVar", Sip_DovizVar);
                YukleBool(siparis, "sipKarsilamaTumu", Sip_KarsilamaTumu);
                YukleBool(siparis, "sipGuncelleyemez", Sip_Guncelleyemez);
                YukleBool(siparis, "sipSilemez", Sip_Silemez);
                YukleBool(siparis, "sipBarkodEkle", Sip_BarkodOkutarakEkle);
                // sipSilmeYetki and sipGuncelYetki are raw indexes, while sipGorEvrak goes through
                // EvrakYetkiSec. A change to any of these combos must keep each key's own format.
                YukleIndex(siparis, "sipSilmeYetki", Sip_SilmeYetki);
                YukleEvrakYetki(siparis, "sipGorEvrak", Sip_GorEvrak);
                YukleIndex(siparis, "sipGuncelYetki", Sip_GuncelYetki);
                // sipOnayCevir is written from Teklif_SipOnayYetki, which the Teklif section loads.
                YukleSecim(siparis, "sipCari", ("Hepsi", Sip_Cari_Hepsi), ("Filtrele", Sip_Cari_Filtrele));
                YukleMetin(siparis, "sipCarKod", Sip_CariKodBas);
                YukleListe(siparis, "sipCarGruplar", Sip_CariGruplar);
                YukleBool(siparis, "sipBildirim", Sip_BildirimGonder);
                // sipKarsilamaSayisi is shown as stored text, with no number parsing.
                YukleMetin(siparis, "sipKarsilamaSayisi", Sip_KarsilamaSayisi);
                // The default codes for project, responsibility centre, warehouse, seller and
                // delivery are set before their see/edit boxes. The order is harmless, because
                // each line reads its own key.
                YukleKod(siparis, "sipProjeVar", Sip_ProjeVar);
                YukleKod(siparis, "sipSormVar", Sip_SormVar);
                YukleKod(siparis, "sipDepoVar", Sip_DepoVar);
                YukleKod(siparis, "sipSaticiVar", Sip_SaticiVar);
                YukleKod(siparis, "sipTeslimVar", Sip_TeslimVar);
                YukleBool(siparis, "sipEvrakTarGor", Sip_EvrakTarGor);
                YukleBool(siparis, "sipEvrakTarDuz", Sip_EvrakTarDuz);
                YukleBool(siparis, "sipSevkTarGor", Sip_SevkTarGor);
                YukleBool(siparis, "sipSevkTarDuz", Sip_SevkTarDuz);
                YukleBool(siparis, "sipKurGor", Sip_KurGor);
                YukleBool(siparis, "sipKurDuz", Sip_KurDuz);
                YukleBool(siparis, "sipDepoGor", Sip_DepoGor);
                YukleBool(siparis, "sipDepoDuz", Sip_DepoDuz);
                YukleBool(siparis, "sipProjeGor", Sip_ProjeGor);
                YukleBool(siparis, "sipProjeDuz", Sip_ProjeDuz);
                YukleBool(siparis, "sipSormGor", Sip_SormGor);
                YukleBool(siparis, "sipSormDuz", Sip_SormDuz);
                YukleBool(siparis, "sipSaticiGor", Sip_SaticiGor);
                YukleBool(siparis, "sipSaticiDuz", Sip_SaticiDuz);
                YukleBool(siparis, "sipTeslimGor", Sip_TeslimGor);
                YukleBool(siparis, "sipTeslimDuz", Sip_TeslimDuz);
                YukleBool(siparis, "sipSorumluDuz", Sip_SorumluDuz);
                YukleKod(siparis, "sipSorumluVar", Sip_SorumluVar);
                YukleBool(siparis, "sipKapamaDuz", Sip_KapamaSekliDuz);
                // sipKapamaVar and sipKargoNoVar are free text here, whereas Teklif and Fatura
                // read their closing value into a combo through YukleKod.
                YukleMetin(siparis, "sipKapamaVar", Sip_KapamaSekliVar);
                YukleBool(siparis, "sipKargoNoDuz", Sip_KargoNoDuz);
                YukleMetin(siparis, "sipKargoNoVar", Sip_KargoNoVar);
                // Açıklama boxes in the form other writers use (aciklamaNGor/aciklamaNDuzenle) first;
                // the pairs BtnSave_Click writes (sipA1/sipA2 = box 1, ... sipB9/sipB10 = box 10) follow.
                SipAciklamaYukle(siparis, 1, Sip_Acik1Gor);
                SipAciklamaYukle(siparis, 2, Sip_Acik2Gor);
                SipAciklamaYukle(siparis, 3, Sip_Acik3Gor);
                SipAciklamaYukle(siparis, 4, Sip_Acik4Gor);
                SipAciklamaYukle(siparis, 5, Sip_Acik5Gor);
                SipAciklamaYukle(siparis, 6, Sip_Acik6Gor);
                SipAciklamaYukle(siparis, 7, Sip_Acik7Gor);
                SipAciklamaYukle(siparis, 8, Sip_Acik8Gor);
                SipAciklamaYukle(siparis, 9, Sip_Acik9Gor);
                SipAciklamaYukle(siparis, 10, Sip_Acik10Gor);
                // Only the odd keys are read: sipA1, sipA3, sipA5, sipA7, sipA9, then sipB1 to
                // sipB9 for boxes 6 to 10.
                YukleBool(siparis, "sipA1", Sip_Acik1Gor);
                YukleBool(siparis, "sipA3", Sip_Acik2Gor);
                YukleBool(siparis, "sipA5", Sip_Acik3Gor);
                YukleBool(siparis, "sipA7", Sip_Acik4Gor);
                YukleBool(siparis, "sipA9", Sip_Acik5Gor);
                YukleBool(siparis, "sipB1", Sip_Acik6Gor);
                YukleBool(siparis, "sipB3", Sip_Acik7Gor);
                YukleBool(siparis, "sipB5", Sip_Acik8Gor);
                YukleBool(siparis, "sipB7", Sip_Acik9Gor);
                YukleBool(siparis, "sipB9", Sip_Acik10Gor);
            }
            if (Al(kok, "VerilenSiparis", out var verilenSiparis))
            {
                // VerilenSiparis keys carry the vs prefix and otherwise follow the control names.
                YukleMetin(verilenSiparis, "vsSeri", VerSip_EvrakSeri);
                YukleSecim(verilenSiparis, "vsSs", ("Otomatik", VerSip_Seri_Oto), ("KendisiVersin", VerSip_Seri_El));
                YukleSecim(verilenSiparis, "vsCari", ("Hepsi", VerSip_Cari_Hepsi), ("Filtrele", VerSip_Cari_Filtrele));
                YukleMetin(verilenSiparis, "vsCarKod", VerSip_CariKodBas);
                YukleListe(verilenSiparis, "vsCarGruplar", VerSip_CariGruplar);
                YukleBool(verilenSiparis, "vsBelgeNoGor", VerSip_BelgeNoGor);
                YukleBool(verilenSiparis, "vsBelgeNoDuz", VerSip_BelgeNoDuz);
                YukleMetin(verilenSiparis, "vsBelgeNoVar", VerSip_BelgeNoVar);
                YukleBool(verilenSiparis, "vsBelgeTarGor", VerSip_BelgeTarGor);
                YukleBool(verilenSiparis, "vsBelgeTarDuz", VerSip_BelgeTarDuz);
                YukleBool(verilenSiparis, "vsEvrakTarGor", VerSip_EvrakTarGor);
                YukleBool(verilenSiparis, "vsEvrakTarDuz", VerSip_EvrakTarDuz);
                YukleBool(verilenSiparis, "vsSevkTarGor", VerSip_SevkTarGor);
                YukleBool(verilenSiparis, "vsSevkTarDuz", VerSip_SevkTarDuz);
                YukleBool(verilenSiparis, "vsTeslimGor", VerSip_TeslimGor);
                YukleBool(verilenSiparis, "vsTeslimDuz", VerSip_TeslimDuz);
                YukleKod(verilenSiparis, "vsTeslimVar", VerSip_TeslimVar);
                YukleBool(verilenSiparis, "vsOdemePlanGor", VerSip_OdemePlanGor);
                YukleBool(verilenSiparis, "vsOdemePlanDuz", VerSip_OdemePlanDuz);
                YukleKod(verilenSiparis, "vsOdemePlanVar", VerSip_OdemePlanVar);
                YukleBool(verilenSiparis, "vsDovizGor", VerSip_DovizGor);
                YukleBool(verilenSiparis, "vsDovizDuz", VerSip_DovizDuz);
                YukleKod(verilenSiparis, "vsDovizVar", VerSip_DovizVar);
                YukleBool(verilenSiparis, "vsKurGor", VerSip_KurGor);
                YukleBool(verilenSiparis, "vsKurDuz", VerSip_KurDuz);
                YukleBool(verilenSiparis, "vsProjeGor", VerSip_ProjeGor);
                YukleBool(verilenSiparis, "vsProjeDuz", VerSip_ProjeDuz);
                YukleKod(verilenSiparis, "vsProjeVar", VerSip_ProjeVar);
                YukleBool(verilenSiparis, "vsSormGor", VerSip_SormGor);
                YukleBool(verilenSiparis, "vsSormDuz", VerSip_SormDuz);
                YukleKod(verilenSiparis, "vsSormVar", VerSip_SormVar);
                YukleBool(verilenSiparis, "vsDepoGor", VerSip_DepoGor);
                YukleBool(verilenSiparis, "vsDepoDuz", VerSip_DepoDuz);
                YukleKod(verilenSiparis, "vsDepoVar", VerSip_DepoVar);
                // Here the responsible person has see, edit and code keys, while the seller has
                // only edit and code.
                YukleBool(verilenSiparis, "vsSorumluGor", VerSip_SorumluGor);
                YukleBool(verilenSiparis, "vsSorumluDuz", VerSip_SorumluDuz);
                YukleKod(verilenSiparis, "vsSorumluVar", VerSip_SorumluVar);
                YukleBool(verilenSiparis, "vsSaticiDuz", VerSip_SaticiDuz);
                YukleKod(verilenSiparis, "vsSaticiVar", VerSip_SaticiVar);
                // Unlike Teklif, each açıklama box in this section has its own see and edit key,
                // from vsA1Gor/vsA1Duz to vsA10Gor/vsA10Duz.
                YukleBool(verilenSiparis, "vsA1Gor", VerSip_Acik1Gor);
                YukleBool(verilenSiparis, "vsA1Duz", VerSip_Acik1Duz);
                YukleBool(verilenSiparis, "vsA2Gor", VerSip_Acik2Gor);
                YukleBool(verilenSiparis, "vsA2Duz", VerSip_Acik2Duz);
                YukleBool(verilenSiparis, "vsA3Gor", VerSip_Acik3Gor);
                YukleBool(verilenSiparis, "vsA3Duz", VerSip_Acik3Duz);
                YukleBool(verilenSiparis, "vsA4Gor", VerSip_Acik4Gor);
                YukleBool(verilenSiparis, "vsA4Duz", VerSip_Acik4Duz);
                YukleBool(verilenSiparis, "vsA5Gor", VerSip_Acik5Gor);
                YukleBool(verilenSiparis, "vsA5Duz", VerSip_Acik5Duz);
                YukleBool(verilenSiparis, "vsA6Gor", VerSip_Acik6Gor);
                YukleBool(verilenSiparis, "vsA6Duz", VerSip_Acik6Duz);
                YukleBool(verilenSiparis, "vsA7Gor", VerSip_Acik7Gor);
                YukleBool(verilenSiparis, "vsA7Duz", VerSip_Acik7Duz);
                YukleBool(verilenSiparis, "vsA8Gor", VerSip_Acik8Gor);
                YukleBool(verilenSiparis, "vsA8Duz", VerSip_Acik8Duz);
                YukleBool(verilenSiparis, "vsA9Gor", VerSip_Acik9Gor);
                YukleBool(verilenSiparis, "vsA9Duz", VerSip_Acik9Duz);
                YukleBool(verilenSiparis, "vsA10Gor", VerSip_Acik10Gor);
                YukleBool(verilenSiparis, "vsA10Duz", VerSip_Acik10Duz);
                YukleBool(verilenSiparis, "vsSipOnay", VerSip_SipOnay);
                YukleBool(verilenSiparis, "vsOnaylattirma", VerSip_Onaylattirma);
                YukleBool(verilenSiparis, "vsSonOnaylayan", VerSip_SonOnaylayan);
                // vsOnayMin and vsOnayMax go through YukleTutar. For example, a stored 2500.5
                // shows as 2500,5 under tr-TR.
                YukleTutar(verilenSiparis, "vsOnayMin", VerSip_OnayMin);
                YukleTutar(verilenSiparis, "vsOnayMax", VerSip_OnayMax);
                YukleListe(verilenSiparis, "vsOnayProjeler", VerSip_OnayProjeler);
                YukleListe(verilenSiparis, "vsOnaySorm", VerSip_OnaySorm);
                YukleListe(verilenSiparis, "vsSecilenYetkililer", VerSip_SecilenYetkililer);
                // All three document-scope combos of this section go through EvrakYetkiSec.
                YukleEvrakYetki(verilenSiparis, "vsGorEvrak", VerSip_GorEvrak);
                YukleEvrakYetki(verilenSiparis, "vsGuncelYetki", VerSip_GuncelYetki);
                YukleEvrakYetki(verilenSiparis, "vsSilmeYetki", VerSip_SilmeYetki);
            }
            if (Al(kok, "Fatura", out var fatura))
            {
                // Fatura keys carry the fat prefix and mostly follow the control names.
                YukleMetin(fatura, "fatSeri", Fat_EvrakSeri);
                YukleSecim(fatura, "fatSs", ("Otomatik", Fat_Seri_Oto), ("KendisiVersin", Fat_Seri_El));
                // "Standart" has no radio button here; BtnSave_Click writes it back from this field.
                if (Al(fatura, "fatSs", out var fatSsEl)) _fatSeriRadioLoaded = JsonMetin(fatSsEl);
                YukleSecim(fatura, "fatCari", ("Hepsi", Fat_Cari_Hepsi), ("Filtrele", Fat_Cari_Filtrele));
                // A non-"Hepsi" mode is kept as loaded when BtnSave_Click writes it back.
                if (Al(fatura, "fatCari", out var fatCariEl)) _fatCariRadioLoaded = JsonMetin(fatCariEl);
                // These four buttons were already set from satis_gor_kisit. When fatSatisGor
                // exists it replaces that choice, and a value other than "0" to "3" clears all
                // four.
                YukleSecim(fatura, "fatSatisGor", ("2", Param_Satis_Gor_Yok), ("1", Param_Satis_Gor_Kendi), ("3", Param_Satis_Gor_Sorm), ("0", Param_Satis_Gor_Hepsi));
                YukleMetin(fatura, "fatCarKod", Fat_CariKodBas);
                YukleListe(fatura, "fatCarGruplar", Fat_CariGruplar);
                // The normal/return and trade-type defaults are free text (YukleMetin) in Fatura,
                // AlisFatura and AlisIrsaliye.
                YukleBool(fatura, "fatNormalIadeGor", Fat_NormalIadeGor);
                YukleBool(fatura, "fatNormalIadeDuz", Fat_NormalIadeDuz);
                YukleMetin(fatura, "fatNormalIadeVar", Fat_NormalIadeVar);
                YukleBool(fatura, "fatTicaretTuruGor", Fat_TicaretTuruGor);
                YukleBool(fatura, "fatTicaretTuruDuz", Fat_TicaretTuruDuz);
                YukleMetin(fatura, "fatTicaretTuruVar", Fat_TicaretTuruVar);
                YukleBool(fatura, "fatBelgeNoGor", Fat_BelgeNoGor);
                YukleBool(fatura, "fatBelgeNoDuz", Fat_BelgeNoDuz);
                YukleMetin(fatura, "fatBelgeNoVar", Fat_BelgeNoVar);
                YukleBool(fatura, "fatBelgeTarGor", Fat_BelgeTarGor);
                YukleBool(fatura, "fatBelgeTarDuz", Fat_BelgeTarDuz);
                // The closing type has see and edit boxes plus a code combo set through KodSec.
                YukleBool(fatura, "fatKapamaGor", Fat_KapamaGor);
                YukleBool(fatura, "fatKapamaDuz", Fat_KapamaDuz);
                YukleKod(fatura, "fatKapamaVar", Fat_KapamaVar);
                YukleBool(fatura, "fatOdemePlanGor", Fat_OdemePlanGor);
                YukleBool(fatura, "fatOdemePlanDuz", Fat_OdemePlanDuz);
                YukleKod(fatura, "fatOdemePlanVar", Fat_OdemePlanVar);
                YukleBool(fatura, "fatDovizGor", Fat_DovizGor);
                YukleBool(fatura, "fatDovizDuz", Fat_DovizDuz);
                YukleKod(fatura, "fatDovizVar", Fat_DovizVar);
                YukleBool(fatura, "fatKurGor", Fat_KurGor);
                YukleBool(fatura, "fatKurDuz", Fat_KurDuz);
                YukleBool(fatura, "fatProjeGor", Fat_ProjeGor);
                YukleBool(fatura, "fatProjeDuz", Fat_ProjeDuz);
                YukleKod(fatura, "fatProjeVar", Fat_ProjeVar);
                YukleBool(fatura, "fatSormGor", Fat_SormGor);
                YukleBool(fatura, "fatSormDuz", Fat_SormDuz);
                YukleKod(fatura, "fatSormVar", Fat_SormVar);
                YukleBool(fatura, "fatDepoGor", Fat_DepoGor);
                YukleBool(fatura, "fatDepoDuz", Fat_DepoDuz);
                YukleKod(fatura, "fatDepoVar", Fat_DepoVar);
                YukleBool(fatura, "fatEvrakTarGor", Fat_EvrakTarGor);
                YukleBool(fatura, "fatEvrakTarDuz", Fat_EvrakTarDuz);
                YukleBool(fatura, "fatSaticiGor", Fat_SaticiGor);
                YukleBool(fatura, "fatSaticiDuz", Fat_SaticiDuz);
                YukleKod(fatura, "fatSaticiVar", Fat_SaticiVar);
                // Shipment date and delivery have edit keys only; no see key is read for them
                // here.
                YukleBool(fatura, "fatSevkTarDuz", Fat_SevkTarDuz);
                YukleBool(fatura, "fatTeslimDuz", Fat_TeslimDuz);
                YukleKod(fatura, "fatTeslimVar", Fat_TeslimVar);
                YukleBool(fatura, "fatKargoNoDuz", Fat_KargoNoDuz);
                YukleMetin(fatura, "fatKargoNoVar", Fat_KargoNoVar);
                // The export code is plain text.
                YukleMetin(fatura, "fatIhracatKodu", Fat_IhracatKodu);
                // Each açıklama box has its own see and edit key, from fatA1Gor/fatA1Duz to
                // fatA10Gor/fatA10Duz.
                YukleBool(fatura, "fatA1Gor", Fat_Acik1Gor);
                YukleBool(fatura, "fatA1Duz", Fat_Acik1Duz);
                YukleBool(fatura, "fatA2Gor", Fat_Acik2Gor);
                YukleBool(fatura, "fatA2Duz", Fat_Acik2Duz);
                YukleBool(fatura, "fatA3Gor", Fat_Acik3Gor);
                YukleBool(fatura, "fatA3Duz", Fat_Acik3Duz);
                YukleBool(fatura, "fatA4Gor", Fat_Acik4Gor);
                YukleBool(fatura, "fatA4Duz", Fat_Acik4Duz);
                YukleBool(fatura, "fatA5Gor", Fat_Acik5Gor);
                YukleBool(fatura, "fatA5Duz", Fat_Acik5Duz);
                YukleBool(fatura, "fatA6Gor", Fat_Acik6Gor);
                YukleBool(fatura, "fatA6Duz", Fat_Acik6Duz);
                YukleBool(fatura, "fatA7Gor", Fat_Acik7Gor);
                YukleBool(fatura, "fatA7Duz", Fat_Acik7Duz);
                YukleBool(fatura, "fatA8Gor", Fat_Acik8Gor);
                YukleBool(fatura, "fatA8Duz", Fat_Acik8Duz);
                YukleBool(fatura, "fatA9Gor", Fat_Acik9Gor);
                YukleBool(fatura, "fatA9Duz", Fat_Acik9Duz);
                YukleBool(fatura, "fatA10Gor", Fat_Acik10Gor);
                YukleBool(fatura, "fatA10Duz", Fat_Acik10Duz);
                // These three flags close the section and have no flat-row counterpart.
                YukleBool(fatura, "fatGuncelleyemez", Fat_Guncelleyemez);
                YukleBool(fatura, "fatSilemez", Fat_Silemez);
                YukleBool(fatura, "fatOlusturamaz", Fat_Olusturamaz);
            }
            if (Al(kok, "AlisFatura", out var alisFatura))
            {
                // AlisFatura mirrors Fatura with the afat prefix and adds an approval block at its
                // end.
                YukleMetin(alisFatura, "afatSeri", AlisFat_EvrakSeri);
                YukleSecim(alisFatura, "afatSs", ("Otomatik", AlisFat_Seri_Oto), ("KendisiVersin", AlisFat_Seri_El));
                YukleSecim(alisFatura, "afatCari", ("Hepsi", AlisFat_Cari_Hepsi), ("Filtrele", AlisFat_Cari_Filtrele));
                YukleMetin(alisFatura, "afatCarKod", AlisFat_CariKodBas);
                YukleListe(alisFatura, "afatCarGruplar", AlisFat_CariGruplar);
                YukleBool(alisFatura, "afatNormalIadeGor", AlisFat_NormalIadeGor);
                YukleBool(alisFatura, "afatNormalIadeDuz", AlisFat_NormalIadeDuz);
                YukleMetin(alisFatura, "afatNormalIadeVar", AlisFat_NormalIadeVar);
                YukleBool(alisFatura, "afatTicaretTuruGor", AlisFat_TicaretTuruGor);
                YukleBool(alisFatura, "afatTicaretTuruDuz", AlisFat_TicaretTuruDuz);
                YukleMetin(alisFatura, "afatTicaretTuruVar", AlisFat_TicaretTuruVar);
                YukleBool(alisFatura, "afatBelgeNoGor", AlisFat_BelgeNoGor);
                YukleBool(alisFatura, "afatBelgeNoDuz", AlisFat_BelgeNoDuz);
                YukleMetin(alisFatura, "afatBelgeNoVar", AlisFat_BelgeNoVar);
                YukleBool(alisFatura, "afatBelgeTarGor", AlisFat_BelgeTarGor);
                YukleBool(alisFatura, "afatBelgeTarDuz", AlisFat_BelgeTarDuz);
                YukleBool(alisFatura, "afatKapamaGor", AlisFat_KapamaGor);
                YukleBool(alisFatura, "afatKapamaDuz", AlisFat_KapamaDuz);
                YukleKod(alisFatura, "afatKapamaVar", AlisFat_KapamaVar);
                YukleBool(alisFatura, "afatOdemePlanGor", AlisFat_OdemePlanGor);
                YukleBool(alisFatura, "afatOdemePlanDuz", AlisFat_OdemePlanDuz);
                YukleKod(alisFatura, "afatOdemePlanVar", AlisFat_OdemePlanVar);
                YukleBool(alisFatura, "afatDovizGor", AlisFat_DovizGor);
                YukleBool(alisFatura, "afatDovizDuz", AlisFat_DovizDuz);
                YukleKod(alisFatura, "afatDovizVar", AlisFat_DovizVar);
                YukleBool(alisFatura, "afatKurGor", AlisFat_KurGor);
                YukleBool(alisFatura, "afatKurDuz", AlisFat_KurDuz);
                YukleBool(alisFatura, "afatProjeGor", AlisFat_ProjeGor);
                YukleBool(alisFatura, "afatProjeDuz", AlisFat_ProjeDuz);
                YukleKod(alisFatura, "afatProjeVar", AlisFat_ProjeVar);
                YukleBool(alisFatura, "afatSormGor", AlisFat_SormGor);
                YukleBool(alisFatura, "afatSormDuz", AlisFat_SormDuz);
                YukleKod(alisFatura, "afatSormVar", AlisFat_SormVar);
                YukleBool(alisFatura, "afatDepoGor", AlisFat_DepoGor);
                YukleBool(alisFatura, "afatDepoDuz", AlisFat_DepoDuz);
                YukleKod(alisFatura, "afatDepoVar", AlisFat_DepoVar);
                YukleBool(alisFatura, "afatEvrakTarGor", AlisFat_EvrakTarGor);
                YukleBool(alisFatura, "afatEvrakTarDuz", AlisFat_EvrakTarDuz);
                YukleBool(alisFatura, "afatSevkTarGor", AlisFat_SevkTarGor);
                YukleBool(alisFatura, "afatSevkTarDuz", AlisFat_SevkTarDuz);
                YukleBool(alisFatura, "afatSaticiGor", AlisFat_SaticiGor);
                YukleBool(alisFatura, "afatSaticiDuz", AlisFat_SaticiDuz);
                YukleKod(alisFatura, "afatSaticiVar", AlisFat_SaticiVar);
                // Delivery has only a code here, with no see or edit key.
                YukleKod(alisFatura, "afatTeslimVar", AlisFat_TeslimVar);
                // afatGorEvrak goes through EvrakYetkiSec. This section stores no update or delete
                // scope.
                YukleEvrakYetki(alisFatura, "afatGorEvrak", AlisFat_GorebilecegiEvraklar);
                YukleBool(alisFatura, "afatA1Gor", AlisFat_Acik1Gor);
                YukleBool(alisFatura, "afatA1Duz", AlisFat_Acik1Duz);
                YukleBool(alisFatura, "afatA2Gor", AlisFat_Acik2Gor);
                YukleBool(alisFatura, "afatA2Duz", AlisFat_Acik2Duz);
                YukleBool(alisFatura, "afatA3Gor", AlisFat_Acik3Gor);
                YukleBool(alisFatura, "afatA3Duz", AlisFat_Acik3Duz);
                YukleBool(alisFatura, "afatA4Gor", AlisFat_Acik4Gor);
                YukleBool(alisFatura, "afatA4Duz", AlisFat_Acik4Duz);
                YukleBool(alisFatura, "afatA5Gor", AlisFat_Acik5Gor);
                YukleBool(alisFatura, "afatA5Duz", AlisFat_Acik5Duz);
                YukleBool(alisFatura, "afatA6Gor", AlisFat_Acik6Gor);
                YukleBool(alisFatura, "afatA6Duz", AlisFat_Acik6Duz);
                YukleBool(alisFatura, "afatA7Gor", AlisFat_Acik7Gor);
                YukleBool(alisFatura, "afatA7Duz", AlisFat_Acik7Duz);
                YukleBool(alisFatura, "afatA8Gor", AlisFat_Acik8Gor);
                YukleBool(alisFatura, "afatA8Duz", AlisFat_Acik8Duz);
                YukleBool(alisFatura, "afatA9Gor", AlisFat_Acik9Gor);
                YukleBool(alisFatura, "afatA9Duz", AlisFat_Acik9Duz);
                YukleBool(alisFatura, "afatA10Gor", AlisFat_Acik10Gor);
                YukleBool(alisFatura, "afatA10Duz", AlisFat_Acik10Duz);
                // afatOnayFiyat is a single amount read through YukleTutar, unlike the min/max
                // pairs of AlinanTeklif and VerilenSiparis.
                YukleBool(alisFatura, "afatSipOnay", AlisFat_SipOnay);
                YukleBool(alisFatura, "afatOnaylattirma", AlisFat_Onaylattirma);
                YukleBool(alisFatura, "afatSonOnaylayan", AlisFat_SonOnaylayan);
                YukleTutar(alisFatura, "afatOnayFiyat", AlisFat_OnayFiyat);
                YukleListe(alisFatura, "afatSecilenYetkililer", AlisFat_SecilenYetkililer);
            }
            if (Al(kok, "Irsaliye", out var irsaliye))
            {
                // Irsaliye keys carry the is prefix, plus vehicle and driver keys further down.
                YukleMetin(irsaliye, "isSeri", Irs_EvrakSeri);
                YukleSecim(irsaliye, "isSs", ("Otomatik", Irs_Seri_Oto), ("KendisiVersin", Irs_Seri_El));
                YukleSecim(irsaliye, "isCari", ("Hepsi", Irs_Cari_Hepsi), ("Filtrele", Irs_Cari_Filtrele));
                YukleMetin(irsaliye, "isCarKod", Irs_CariKodBas);
                YukleListe(irsaliye, "isCarGruplar", Irs_CariGruplar);
                YukleBool(irsaliye, "isBelgeNoGor", Irs_BelgeNoGor);
                YukleBool(irsaliye, "isBelgeNoDuz", Irs_BelgeNoDuz);
                YukleMetin(irsaliye, "isBelgeNoVar", Irs_BelgeNoVar);
                YukleBool(irsaliye, "isBelgeTarGor", Irs_BelgeTarGor);
                YukleBool(irsaliye, "isBelgeTarDuz", Irs_BelgeTarDuz);
                YukleBool(irsaliye, "isOdemePlanGor", Irs_OdemePlanGor);
                YukleBool(irsaliye, "isOdemePlanDuz", Irs_OdemePlanDuz);
                YukleKod(irsaliye, "isOdemePlanVar", Irs_OdemePlanVar);
                YukleBool(irsaliye, "isDovizGor", Irs_DovizGor);
                YukleBool(irsaliye, "isDovizDuz", Irs_DovizDuz);
                YukleKod(irsaliye, "isDovizVar", Irs_DovizVar);
                YukleBool(irsaliye, "isKurGor", Irs_KurGor);
                YukleBool(irsaliye, "isKurDuz", Irs_KurDuz);
                YukleBool(irsaliye, "isProjeGor", Irs_ProjeGor);
                YukleBool(irsaliye, "isProjeDuz", Irs_ProjeDuz);
                YukleKod(irsaliye, "isProjeVar", Irs_ProjeVar);
                YukleBool(irsaliye, "isSormGor", Irs_SormGor);
                YukleBool(irsaliye, "isSormDuz", Irs_SormDuz);
                YukleKod(irsaliye, "isSormVar", Irs_SormVar);
                YukleBool(irsaliye, "isDepoGor", Irs_DepoGor);
                YukleBool(irsaliye, "isDepoDuz", Irs_DepoDuz);
                YukleKod(irsaliye, "isDepoVar", Irs_DepoVar);
                YukleBool(irsaliye, "isEvrakTarGor", Irs_EvrakTarGor);
                YukleBool(irsaliye, "isEvrakTarDuz", Irs_EvrakTarDuz);
                YukleBool(irsaliye, "isSevkTarGor", Irs_SevkTarGor);
                YukleBool(irsaliye, "isSevkTarDuz", Irs_SevkTarDuz);
                YukleBool(irsaliye, "isSaticiGor", Irs_SaticiGor);
                YukleBool(irsaliye, "isSaticiDuz", Irs_SaticiDuz);
                YukleKod(irsaliye, "isSaticiVar", Irs_SaticiVar);
                YukleBool(irsaliye, "isTeslimDuz", Irs_TeslimDuz);
                YukleKod(irsaliye, "isTeslimVar", Irs_TeslimVar);
                YukleBool(irsaliye, "isKargoNoDuz", Irs_KargoNoDuz);
                YukleMetin(irsaliye, "isKargoNoVar", Irs_KargoNoVar);
                // The stored uretmeyenOlusturur flag goes into Irs_Olusturamaz as is, without
                // inversion.
                YukleBool(irsaliye, "uretmeyenOlusturur", Irs_Olusturamaz);
                // gorEvrakYetki goes through EvrakYetkiSec, while update and delete are plain
                // flags in this section.
                YukleEvrakYetki(irsaliye, "gorEvrakYetki", Irs_GorEvrak);
                YukleBool(irsaliye, "uretmeyenGuncelleyemez", Irs_Guncelleyemez);
                YukleBool(irsaliye, "uretmeyenSilemez", Irs_Silemez);
                // The plate has see, edit and text keys. Each of the two drivers has see and edit
                // keys for the ID number, a text value for it, and text for first and last name.
                YukleBool(irsaliye, "isAracPlakaGor", Irs_AracPlakaGor);
                YukleBool(irsaliye, "isAracPlakaDuz", Irs_AracPlakaDuz);
                YukleMetin(irsaliye, "isAracPlakaVar", Irs_AracPlakaVar);
                YukleBool(irsaliye, "isSofor1TCGor", Irs_Sofor1TCGor);
                YukleBool(irsaliye, "isSofor1TCDuz", Irs_Sofor1TCDuz);
                YukleMetin(irsaliye, "isSofor1TCVar", Irs_Sofor1TCVar);
                YukleMetin(irsaliye, "isSofor1", Irs_Sofor1Ad);
                YukleMetin(irsaliye, "isSoyad1", Irs_Sofor1Soyad);
                YukleBool(irsaliye, "isSofor2TCGor", Irs_Sofor2TCGor);
                YukleBool(irsaliye, "isSofor2TCDuz", Irs_Sofor2TCDuz);
                YukleMetin(irsaliye, "isSofor2TCVar", Irs_Sofor2TCVar);
                YukleMetin(irsaliye, "isSofor2", Irs_Sofor2Ad);
                YukleMetin(irsaliye, "isSoyad2", Irs_Sofor2Soyad);
                // isim and tc repeat isSofor1/isSoyad1/isSofor1TCVar; only kod stands here alone.
                if (Al(irsaliye, "isS1", out var irsS1)) YukleMetin(irsS1, "kod", Irs_Sofor1Kod);
                if (Al(irsaliye, "isS2", out var irsS2)) YukleMetin(irsS2, "kod", Irs_Sofor2Kod);
                // Each açıklama box has its own see and edit key, from ia1Gor/ia1Duz to
                // ia10Gor/ia10Duz.
                YukleBool(irsaliye, "ia1Gor", Irs_Acik1Gor);
                YukleBool(irsaliye, "ia1Duz", Irs_Acik1Duz);
                YukleBool(irsaliye, "ia2Gor", Irs_Acik2Gor);
                YukleBool(irsaliye, "ia2Duz", Irs_Acik2Duz);
                YukleBool(irsaliye, "ia3Gor", Irs_Acik3Gor);
                YukleBool(irsaliye, "ia3Duz", Irs_Acik3Duz);
                YukleBool(irsaliye, "ia4Gor", Irs_Acik4Gor);
                YukleBool(irsaliye, "ia4Duz", Irs_Acik4Duz);
                YukleBool(irsaliye, "ia5Gor", Irs_Acik5Gor);
                YukleBool(irsaliye, "ia5Duz", Irs_Acik5Duz);
                YukleBool(irsaliye, "ia6Gor", Irs_Acik6Gor);
                YukleBool(irsaliye, "ia6Duz", Irs_Acik6Duz);
                YukleBool(irsaliye, "ia7Gor", Irs_Acik7Gor);
                YukleBool(irsaliye, "ia7Duz", Irs_Acik7Duz);
                YukleBool(irsaliye, "ia8Gor", Irs_Acik8Gor);
                YukleBool(irsaliye, "ia8Duz", Irs_Acik8Duz);
                YukleBool(irsaliye, "ia9Gor", Irs_Acik9Gor);
                YukleBool(irsaliye, "ia9Duz", Irs_Acik9Duz);
                YukleBool(irsaliye, "ia10Gor", Irs_Acik10Gor);
                YukleBool(irsaliye, "ia10Duz", Irs_Acik10Duz);
            }
            if (Al(kok, "AlisIrsaliye", out var alisIrsaliye))
            {
                // AlisIrsaliye keys carry the airs prefix and follow the control names.
                YukleMetin(alisIrsaliye, "airsSeri", AlisIrs_EvrakSeri);
                YukleSecim(alisIrsaliye, "airsSs", ("Otomatik", AlisIrs_Seri_Oto), ("KendisiVersin", AlisIrs_Seri_El));
                YukleSecim(alisIrsaliye, "airsCari", ("Hepsi", AlisIrs_Cari_Hepsi), ("Filtrele", AlisIrs_Cari_Filtrele));
                YukleMetin(alisIrsaliye, "airsCarKod", AlisIrs_CariKodBas);
                YukleListe(alisIrsaliye, "airsCarGruplar", AlisIrs_CariGruplar);
                YukleBool(alisIrsaliye, "airsNormalIadeGor", AlisIrs_NormalIadeGor);
                YukleBool(alisIrsaliye, "airsNormalIadeDuz", AlisIrs_NormalIadeDuz);
                YukleMetin(alisIrsaliye, "airsNormalIadeVar", AlisIrs_NormalIadeVar);
                YukleBool(alisIrsaliye, "airsTicaretTuruGor", AlisIrs_TicaretTuruGor);
                YukleBool(alisIrsaliye, "airsTicaretTuruDuz", AlisIrs_TicaretTuruDuz);
                YukleMetin(alisIrsaliye, "airsTicaretTuruVar", AlisIrs_TicaretTuruVar);
                YukleBool(alisIrsaliye, "airsBelgeNoGor", AlisIrs_BelgeNoGor);
                YukleBool(alisIrsaliye, "airsBelgeNoDuz", AlisIrs_BelgeNoDuz);
                YukleMetin(alisIrsaliye, "airsBelgeNoVar", AlisIrs_BelgeNoVar);
                YukleBool(alisIrsaliye, "airsBelgeTarGor", AlisIrs_BelgeTarGor);
                YukleBool(alisIrsaliye, "airsBelgeTarDuz", AlisIrs_BelgeTarDuz);
                YukleBool(alisIrsaliye, "airsKapamaGor", AlisIrs_KapamaGor);
                YukleBool(alisIrsaliye, "airsKapamaDuz", AlisIrs_KapamaDuz);
                YukleKod(alisIrsaliye, "airsKapamaVar", AlisIrs_KapamaVar);
                YukleBool(alisIrsaliye, "airsOdemePlanGor", AlisIrs_OdemePlanGor);
                YukleBool(alisIrsaliye, "airsOdemePlanDuz", AlisIrs_OdemePlanDuz);
                YukleKod(alisIrsaliye, "airsOdemePlanVar", AlisIrs_OdemePlanVar);
                YukleBool(alisIrsaliye, "airsDovizGor", AlisIrs_DovizGor);
                YukleBool(alisIrsaliye, "airsDovizDuz", AlisIrs_DovizDuz);
                YukleKod(alisIrsaliye, "airsDovizVar", AlisIrs_DovizVar);
                YukleBool(alisIrsaliye, "airsKurGor", AlisIrs_KurGor);
                YukleBool(alisIrsaliye, "airsKurDuz", AlisIrs_KurDuz);
                YukleBool(alisIrsaliye, "airsProjeGor", AlisIrs_ProjeGor);
                YukleBool(alisIrsaliye, "airsProjeDuz", AlisIrs_ProjeDuz);
                YukleKod(alisIrsaliye, "airsProjeVar", AlisIrs_ProjeVar);
                YukleBool(alisIrsaliye, "airsSormGor", AlisIrs_SormGor);
                YukleBool(alisIrsaliye, "airsSormDuz", AlisIrs_SormDuz);
                YukleKod(alisIrsaliye, "airsSormVar", AlisIrs_SormVar);
                YukleBool(alisIrsaliye, "airsDepoGor", AlisIrs_DepoGor);
                YukleBool(alisIrsaliye, "airsDepoDuz", AlisIrs_DepoDuz);
                YukleKod(alisIrsaliye, "airsDepoVar", AlisIrs_DepoVar);
                YukleBool(alisIrsaliye, "airsEvrakTarGor", AlisIrs_EvrakTarGor);
                YukleBool(alisIrsaliye, "airsEvrakTarDuz", AlisIrs_EvrakTarDuz);
                YukleBool(alisIrsaliye, "airsSevkTarGor", AlisIrs_SevkTarGor);
                YukleBool(alisIrsaliye, "airsSevkTarDuz", AlisIrs_SevkTarDuz);
                YukleBool(alisIrsaliye, "airsSaticiGor", AlisIrs_SaticiGor);
                YukleBool(alisIrsaliye, "airsSaticiDuz", AlisIrs_SaticiDuz);
                YukleKod(alisIrsaliye, "airsSaticiVar", AlisIrs_SaticiVar);
                // Each açıklama box has its own see and edit key, from airsA1Gor/airsA1Duz to
                // airsA10Gor/airsA10Duz.
                YukleBool(alisIrsaliye, "airsA1Gor", AlisIrs_Acik1Gor);
                YukleBool(alisIrsaliye, "airsA1Duz", AlisIrs_Acik1Duz);
                YukleBool(alisIrsaliye, "airsA2Gor", AlisIrs_Acik2Gor);
                YukleBool(alisIrsaliye, "airsA2Duz", AlisIrs_Acik2Duz);
                YukleBool(alisIrsaliye, "airsA3Gor", AlisIrs_Acik3Gor);
                YukleBool(alisIrsaliye, "airsA3Duz", AlisIrs_Acik3Duz);
                YukleBool(alisIrsaliye, "airsA4Gor", AlisIrs_Acik4Gor);
                YukleBool(alisIrsaliye, "airsA4Duz", AlisIrs_Acik4Duz);
                YukleBool(alisIrsaliye, "airsA5Gor", AlisIrs_Acik5Gor);
                YukleBool(alisIrsaliye, "airsA5Duz", AlisIrs_Acik5Duz);
                YukleBool(alisIrsaliye, "airsA6Gor", AlisIrs_Acik6Gor);
                YukleBool(alisIrsaliye, "airsA6Duz", AlisIrs_Acik6Duz);
                YukleBool(alisIrsaliye, "airsA7Gor", AlisIrs_Acik7Gor);
                YukleBool(alisIrsaliye, "airsA7Duz", AlisIrs_Acik7Duz);
                YukleBool(alisIrsaliye, "airsA8Gor", AlisIrs_Acik8Gor);
                YukleBool(alisIrsaliye, "airsA8Duz", AlisIrs_Acik8Duz);
                YukleBool(alisIrsaliye, "airsA9Gor", AlisIrs_Acik9Gor);
                YukleBool(alisIrsaliye, "airsA9Duz", AlisIrs_Acik9Duz);
                YukleBool(alisIrsaliye, "airsA10Gor", AlisIrs_Acik10Gor);
                YukleBool(alisIrsaliye, "airsA10Duz", AlisIrs_Acik10Duz);
            }
            if (Al(kok, "SatinAlmaTalep", out var satinAlmaTalep))
            {
                // This section uses terse keys that must stay paired exactly as written:
                // stsIn/stsInD are the normal/return boxes, stsTT the trade type and stsb the
                // document number.
                YukleMetin(satinAlmaTalep, "stsEvrakSeri", SAT_EvrakSeri);
                YukleSecim(satinAlmaTalep, "stsSs", ("Otomatik", SAT_Seri_Oto), ("KendisiVersin", SAT_Seri_El));
                YukleSecim(satinAlmaTalep, "stsCari", ("Hepsi", SAT_Cari_Hepsi), ("Filtrele", SAT_Cari_Filtrele));
                YukleMetin(satinAlmaTalep, "stsCarKod", SAT_CariKodBas);
                YukleListe(satinAlmaTalep, "stsCarGruplar", SAT_CariGruplar);
                YukleBool(satinAlmaTalep, "stsIn", SAT_NormalIadeGor);
                YukleBool(satinAlmaTalep, "stsInD", SAT_NormalIadeDuz);
                YukleMetin(satinAlmaTalep, "stsInVar", SAT_NormalIadeVar);
                YukleBool(satinAlmaTalep, "stsTT", SAT_TicaretTuruGor);
                YukleBool(satinAlmaTalep, "stsTTD", SAT_TicaretTuruDuz);
                YukleMetin(satinAlmaTalep, "stsTTVar", SAT_TicaretTuruVar);
                YukleBool(satinAlmaTalep, "stsb", SAT_BelgeNoGor);
                YukleBool(satinAlmaTalep, "stsbD", SAT_BelgeNoDuz);
                YukleMetin(satinAlmaTalep, "stsbVar", SAT_BelgeNoVar);
                YukleBool(satinAlmaTalep, "stsbT", SAT_BelgeTarGor);
                YukleBool(satinAlmaTalep, "stsbTD", SAT_BelgeTarDuz);
                // stsiT* are the closing boxes, stsir* the payment plan and stsor* the currency;
                // stskT, stsapT, stscT and stsdT follow for rate, project, centre and warehouse.
                YukleBool(satinAlmaTalep, "stsiT", SAT_KapamaGor);
                YukleBool(satinAlmaTalep, "stsiTD", SAT_KapamaDuz);
                YukleKod(satinAlmaTalep, "stsiTVar", SAT_KapamaVar);
                YukleBool(satinAlmaTalep, "stsir", SAT_OdemePlanGor);
                YukleBool(satinAlmaTalep, "stsirD", SAT_OdemePlanDuz);
                YukleKod(satinAlmaTalep, "stsirVar", SAT_OdemePlanVar);
                YukleBool(satinAlmaTalep, "stsor", SAT_DovizGor);
                YukleBool(satinAlmaTalep, "stsorD", SAT_DovizDuz);
                YukleKod(satinAlmaTalep, "stsorVar", SAT_DovizVar);
                YukleBool(satinAlmaTalep, "stskT", SAT_KurGor);
                YukleBool(satinAlmaTalep, "stskTD", SAT_KurDuz);
                YukleBool(satinAlmaTalep, "stsapT", SAT_ProjeGor);
                YukleBool(satinAlmaTalep, "stsapTD", SAT_ProjeDuz);
                YukleKod(satinAlmaTalep, "stsapVar", SAT_ProjeVar);
                YukleBool(satinAlmaTalep, "stscT", SAT_SormGor);
                YukleBool(satinAlmaTalep, "stscTD", SAT_SormDuz);
                YukleKod(satinAlmaTalep, "stscVar", SAT_SormVar);
                YukleBool(satinAlmaTalep, "stsdT", SAT_DepoGor);
                YukleBool(satinAlmaTalep, "stsdTD", SAT_DepoDuz);
                YukleKod(satinAlmaTalep, "stsdVar", SAT_DepoVar);
                YukleBool(satinAlmaTalep, "stseT", SAT_EvrakTarGor);
                YukleBool(satinAlmaTalep, "stseTD", SAT_EvrakTarDuz);
                YukleBool(satinAlmaTalep, "stssT", SAT_SevkTarGor);
                YukleBool(satinAlmaTalep, "stssTD", SAT_SevkTarDuz);
                // stsotK is the seller see box, and stsotT its edit box.
                YukleBool(satinAlmaTalep, "stsotK", SAT_SaticiGor);
                YukleBool(satinAlmaTalep, "stsotT", SAT_SaticiDuz);
                YukleKod(satinAlmaTalep, "stsotVar", SAT_SaticiVar);
                // staA1 to staA20 run in pairs. An odd key k is the see box and the next even key
                // the edit box of açıklama (k+1)/2; for example, staA13 is box 7 see and staA14 is
                // box 7 edit.
                YukleBool(satinAlmaTalep, "staA1", SAT_Acik1Gor);
                YukleBool(satinAlmaTalep, "staA2", SAT_Acik1Duz);
                YukleBool(satinAlmaTalep, "staA3", SAT_Acik2Gor);
                YukleBool(satinAlmaTalep, "staA4", SAT_Acik2Duz);
                YukleBool(satinAlmaTalep, "staA5", SAT_Acik3Gor);
                YukleBool(satinAlmaTalep, "staA6", SAT_Acik3Duz);
                YukleBool(satinAlmaTalep, "staA7", SAT_Acik4Gor);
                YukleBool(satinAlmaTalep, "staA8", SAT_Acik4Duz);
                YukleBool(satinAlmaTalep, "staA9", SAT_Acik5Gor);
                YukleBool(satinAlmaTalep, "staA10", SAT_Acik5Duz);
                YukleBool(satinAlmaTalep, "staA11", SAT_Acik6Gor);
                YukleBool(satinAlmaTalep, "staA12", SAT_Acik6Duz);
                YukleBool(satinAlmaTalep, "staA13", SAT_Acik7Gor);
                YukleBool(satinAlmaTalep, "staA14", SAT_Acik7Duz);
                YukleBool(satinAlmaTalep, "staA15", SAT_Acik8Gor);
                YukleBool(satinAlmaTalep, "staA16", SAT_Acik8Duz);
                YukleBool(satinAlmaTalep, "staA17", SAT_Acik9Gor);
                YukleBool(satinAlmaTalep, "staA18", SAT_Acik9Duz);
                YukleBool(satinAlmaTalep, "staA19", SAT_Acik10Gor);
                YukleBool(satinAlmaTalep, "staA20", SAT_Acik10Duz);
                // stsT2 is the request-approval flag, and stsZT near the end is the last-approver
                // flag.
                YukleBool(satinAlmaTalep, "stsT2", SAT_TalepOnay);
                // stsMin and stsMax are read with YukleMetin, not YukleTutar, so a stored number
                // is shown as JsonMetin renders it and is not re-formatted for the current
                // culture.
                YukleMetin(satinAlmaTalep, "stsMin", SAT_OnayMin);
                YukleMetin(satinAlmaTalep, "stsMax", SAT_OnayMax);
                YukleListe(satinAlmaTalep, "stsPro", SAT_OnayProjeler);
                YukleListe(satinAlmaTalep, "stsSor", SAT_OnaySorm);
                // These three scopes use their own words ("TumHepsi", "SadeceKendi",
                // "SorumlusuOldugu"); any other value clears all three.
                YukleSecim(satinAlmaTalep, "stsGor", ("TumHepsi", SAT_Gor_Hepsi), ("SadeceKendi", SAT_Gor_Kendi), ("SorumlusuOldugu", SAT_Gor_Sorumlu));
                YukleBool(satinAlmaTalep, "stsZT", SAT_SonOnaylayan);
            }
            if (Al(kok, "MB", out var mB))
            {
                // MB's cari choice uses "Kisitli" where most sections use "Filtrele".
                YukleMetin(mB, "stpSeri", MB_EvrakSeri);
                YukleSecim(mB, "stpSs", ("Otomatik", MB_Seri_Oto), ("KendisiVersin", MB_Seri_El));
                YukleSecim(mB, "stpCari", ("Hepsi", MB_Cari_Hepsi), ("Kisitli", MB_Cari_Kisitli));
            }
            if (Al(kok, "HesapAcilis", out var hesapAcilis))
            {
                // HesapAcilis, StokVirman and GenelVirman store only a series and its mode.
                YukleMetin(hesapAcilis, "sthSeri", HesapAcilis_EvrakSeri);
                YukleSecim(hesapAcilis, "sthSs", ("Otomatik", HesapAcilis_Seri_Oto), ("KendisiVersin", HesapAcilis_Seri_El));
            }
            if (Al(kok, "StokVirman", out var stokVirman))
            {
                YukleMetin(stokVirman, "stvSeri", StokVirman_EvrakSeri);
                YukleSecim(stokVirman, "stvSs", ("Otomatik", StokVirman_Seri_Oto), ("KendisiVersin", StokVirman_Seri_El));
            }
            if (Al(kok, "GenelVirman", out var genelVirman))
            {
                YukleMetin(genelVirman, "gvSeri", GenelVirman_EvrakSeri);
                YukleSecim(genelVirman, "gvSs", ("Otomatik", GenelVirman_Seri_Oto), ("KendisiVersin", GenelVirman_Seri_El));
            }
            if (Al(kok, "EFatura", out var eFatura))
            {
                // EFatura.Yetkiler is an array matched by objectName. EArsiv below has no incoming
                // entry, so it passes only three pairs.
                YukleYetkiler(eFatura, "Yetkiler", ("gonderilecekFaturalar", EFat_Gonderilecek), ("gonderilmisFaturalar", EFat_Gonderilmis), ("gelenFaturalar", EFat_Gelen), ("kalanKontor", EFat_Kontor));
            }
            if (Al(kok, "EArsiv", out var eArsiv))
            {
                YukleYetkiler(eArsiv, "Yetkiler", ("gonderilecekFaturalar", EArs_Gonderilecek), ("gonderilmisFaturalar", EArs_Gonderilmis), ("kalanKontor", EArs_Kontor));
            }
            if (Al(kok, "EIrsaliye", out var eIrsaliye))
            {
                // EIrsaliye uses the Irsaliyeler forms of the names in place of Faturalar.
                YukleYetkiler(eIrsaliye, "Yetkiler", ("gonderilecekIrsaliyeler", EIrs_Gonderilecek), ("gonderilmisIrsaliyeler", EIrs_Gonderilmis), ("gelenIrsaliyeler", EIrs_Gelen), ("kalanKontor", EIrs_Kontor));
            }
            if (Al(kok, "DepoNakliye", out var depoNakliye))
            {
                // DepoNakliye carries a single flag.
                YukleBool(depoNakliye, "durumDegistiremez", DepoNakliye_DurumDegistiremez);
            }
            if (Al(kok, "Gts", out var gts))
            {
                // Gts uses "1" kendi, "2" sorm and "0" hepsi. These buttons and the Gts flags have
                // no flat row.
                YukleSecim(gts, "Servis", ("1", Param_GTS_Servis_Kendi), ("2", Param_GTS_Servis_Sorm), ("0", Param_GTS_Servis_Hepsi));
                // These flags are inverted: a stored 0 checks the box and any other number
                // unchecks it. For example, KayitAcabilir 0 gives checked and 1 gives unchecked.
                YukleTersBool(gts, "KayitAcabilir", Param_GTS_KayitAcabilir);
                YukleTersBool(gts, "UcretSiparisOlustur", Param_GTS_UcretSiparis);
                // Dizayn is plain text.
                YukleMetin(gts, "Dizayn", Param_GTS_Dizayn);
                // The form delete, edit and create flags are stored plainly, not inverted.
                YukleBool(gts, "FormSil", Param_GTS_FormSilme);
                YukleBool(gts, "FormDuzenleme", Param_GTS_FormDuzenleme);
                YukleBool(gts, "FormOlusturma", Param_GTS_FormOlusturma);
            }
            if (Al(kok, "Demirbas", out var demirbas))
            {
                // Demirbas.Yetkiler is the only source for Param_Dem_Duz. Its goruntuleme and
                // olusturma entries override dem_gor and dem_ac.
                YukleYetkiler(demirbas, "Yetkiler", ("goruntuleme", Param_Dem_Gor), ("duzenleme", Param_Dem_Duz), ("olusturma", Param_Dem_Ac));
                // Onay is a flag, and Yetkililer is a list joined with commas.
                YukleBool(demirbas, "Onay", Param_Dem_Onay);
                YukleListe(demirbas, "Yetkililer", Param_Dem_Yetkililer);
                // Kisitli holds either "Kisitli" or "Hepsi".
                YukleSecim(demirbas, "Kisitli", ("Kisitli", Param_Dem_Kisitli), ("Hepsi", Param_Dem_Hepsi));
                YukleMetin(demirbas, "KodBas", Param_Dem_KodBas);
                YukleListe(demirbas, "Gruplar", Param_Dem_Gruplar);
            }
            if (Al(kok, "AdayCari", out var adayCari))
            {
                // AdayCari fills the same controls as the aday_cari_* rows, and also the edit box,
                // which has no flat key.
                YukleYetkiler(adayCari, "Yetkiler", ("goruntuleme", Param_AdayCariGorebilir), ("duzenleme", Param_AdayCariDuzenleyebilir), ("olusturma", Param_AdayCariOlusturabilir));
                // Gorme uses the same words as aday_cari_kisit_tip and replaces that choice.
                YukleSecim(adayCari, "Gorme", ("TemsilcisiOldugu", Param_AdayCari_TemsilcisiOldugu), ("BaslayanlariGorsun", Param_AdayCari_Baslayanlar), ("CariGrupGorsun", Param_AdayCari_Gruplar), ("Hepsi", Param_AdayCari_Hepsi));
                YukleMetin(adayCari, "KodBas", Param_AdayCariKodBas);
                YukleListe(adayCari, "Gruplar", Param_AdayCariGruplar);
            }
            if (Al(kok, "Cari", out var cari))
            {
                // The Cari section overrides the cari_* rows for view, edit, create, scope, code
                // prefix and groups.
                YukleYetkiler(cari, "Yetkiler", ("goruntuleme", Param_CariGorebilir), ("duzenleme", Param_CariDuzenleyebilir), ("olusturma", Param_CariOlusturabilir));
                YukleSecim(cari, "Gorme", ("TemsilcisiOldugu", Param_Cari_Temsilci), ("BaslayanlariGorsun", Param_Cari_Baslayanlar), ("CariGrupGorsun", Param_Cari_Gruplar), ("Hepsi", Param_Cari_Hepsi));
                YukleMetin(cari, "KodBas", Param_CariKodBas);
                YukleListe(cari, "Gruplar", Param_CariGruplar);
                YukleBool(cari, "mDurum", Param_MobilCariDurum);
                YukleBool(cari, "mHareket", Param_MobilCariHareket);
                YukleBool(cari, "mEkstre", Param_MobilCariEkstre);
                // MCariTur and MOzelSorgu replace cari_f10_tip and cari_ozel_sorgu.
                YukleSecim(cari, "MCariTur", ("tamami", Param_CariListe_Tamami), ("parcali", Param_CariListe_Parcali));
                YukleMetin(cari, "MOzelSorgu", Param_CariOzelSorgu);
            }
            if (Al(kok, "Gorunurluk", out var gorunurluk))
            {
                // Gruplar here fills the projects box that gorebilecegi_projeler set.
                YukleListe(gorunurluk, "Gruplar", Param_GorebilecegiProjeler);
            }
            if (Al(kok, "EMod", out var eMod))
            {
                // The EMod keys overwrite emod_onaylayamaz and emod_sadece_iade.
                YukleBool(eMod, "onaylamaz", EMod_OnaylayamazMi);
                YukleBool(eMod, "iade", EMod_SadeceIade);
            }
            if (Al(kok, "Stok", out var stok))
            {
                // Stok.Yetkiler overrides the stok_* view, edit and create rows.
                YukleYetkiler(stok, "Yetkiler", ("goruntuleme", Param_StokGorebilir), ("duzenleme", Param_StokDuzenleyebilir), ("olusturma", Param_StokOlusturabilir));
                // MinFiyat overwrites min_fiyat_engeli in the same box.
                YukleBool(stok, "MinFiyat", Param_MinSatisFiyatEngeli);
                // MinFiyatKontrol, TamAmaBagli, KKS, Lot, EskiYeni, StorPrice and KapsamStokHar are
                // constants BtnSave_Click writes on every save; no control holds them.
                YukleSecim(stok, "Kontrol", ("1", Param_StokKontrol_Tum), ("2", Param_StokKontrol_Pasif), ("0", Param_StokKontrol_Depo));
                // TurStokHar uses the same words as stok_hareket_gorunum.
                YukleSecim(stok, "TurStokHar", ("Giris", Param_StokHar_Giris), ("Cikis", Param_StokHar_Cikis), ("Hepsi", Param_StokHar_Hepsi));
                // EnLot maps "2" to dur and "0" to devam, so a stored "1" clears both.
                YukleSecim(stok, "EnLot", ("2", Param_LotEngeli_Dur), ("0", Param_LotEngeli_Devam));
                YukleBool(stok, "FiyatGor", Param_StokFiyatGor);
                YukleBool(stok, "FiyatDuzenle", Param_StokFiyatDuzenle);
                YukleBool(stok, "BarkodDuzenle", Param_StokBarkodDuzenle);
                YukleBool(stok, "ResimDuzenle", Param_StokResimDuzenle);
                // MaliyetDegistir fills Param_CanChangePrice, the box the flat key
                // can_change_price also sets.
                YukleBool(stok, "MaliyetDegistir", Param_CanChangePrice);
            }
            if (Al(kok, "Gorev", out var gorev))
            {
                // Gorev, Firsat and Aktivite each store one Kapsam digit for their three buttons.
                YukleSecim(gorev, "Kapsam", ("1", Param_CRM_Gorev_Kendi), ("2", Param_CRM_Gorev_Yok), ("0", Param_CRM_Gorev_Hepsi));
            }
            if (Al(kok, "Firsat", out var firsat))
            {
                YukleSecim(firsat, "Kapsam", ("1", Param_CRM_Firsat_Kendi), ("2", Param_CRM_Firsat_Yok), ("0", Param_CRM_Firsat_Hepsi));
            }
            if (Al(kok, "Aktivite", out var aktivite))
            {
                YukleSecim(aktivite, "Kapsam", ("1", Param_Aktivite_Kendi), ("2", Param_Aktivite_Yok), ("0", Param_Aktivite_Hepsi));
            }
            if (Al(kok, "TeknikServis", out var teknikServis))
            {
                // TeknikServis overwrites the ts_* rows; Aktif has no flat row.
                YukleSecim(teknikServis, "Servis", ("1", Param_TS_Servis_Kendi), ("2", Param_TS_Servis_Yok), ("0", Param_TS_Servis_Hepsi));
                YukleBool(teknikServis, "Aktif", Param_TS_Aktif);
                // The option order in the call does not matter, because every option is compared
                // against the stored value.
                YukleSecim(teknikServis, "Sozlesme", ("2", Param_TS_Sozlesme_Engelle), ("1", Param_TS_Sozlesme_Ucretli), ("0", Param_TS_Sozlesme_Ac));
                // These two are inverted, although ts_kayit_acabilir and ts_ucret_siparis set the
                // same boxes with "1" meaning checked.
                YukleTersBool(teknikServis, "KayitAcabilir", Param_TS_KayitAcabilir);
                YukleTersBool(teknikServis, "UcretSiparisOlustur", Param_TS_UcretSiparisOlustur);
                // No control shows this value; BtnSave_Click writes back what is loaded here.
                if (Al(teknikServis, "AtananlarMudahale", out var tsAtnEl)) _tsAtananlarMudahaleLoaded = JsonIntTolerant(tsAtnEl, 0);
                // Each Zor* key overwrites its ts_zor_* row one for one.
                YukleBool(teknikServis, "ZorTalepEden", Param_TS_Zor_TalepEden);
                YukleBool(teknikServis, "ZorIslemYapan", Param_TS_Zor_IslemYapan);
                YukleBool(teknikServis, "ZorTalepTarihi", Param_TS_Zor_TalepTarihi);
                YukleBool(teknikServis, "ZorTermin", Param_TS_Zor_Termin);
                YukleBool(teknikServis, "ZorBaslangic", Param_TS_Zor_Baslangic);
                YukleBool(teknikServis, "ZorBitis", Param_TS_Zor_Bitis);
                YukleBool(teknikServis, "ZorTip", Param_TS_Zor_Tip);
                YukleBool(teknikServis, "ZorCagriTuru", Param_TS_Zor_CagriTuru);
                YukleBool(teknikServis, "ZorServisTuru", Param_TS_Zor_ServisTuru);
                YukleBool(teknikServis, "ZorProje", Param_TS_Zor_Proje);
                YukleBool(teknikServis, "ZorArac", Param_TS_Zor_Arac);
                YukleBool(teknikServis, "ZorAracKm", Param_TS_Zor_AracKm);
                YukleBool(teknikServis, "ZorDosya", Param_TS_Zor_Dosya);
                YukleBool(teknikServis, "ZorProblem", Param_TS_Zor_Problem);
                YukleBool(teknikServis, "ZorSonuc", Param_TS_Zor_Sonuc);
                // Dizayn replaces the ts_dizayn text.
                YukleMetin(teknikServis, "Dizayn", Param_TS_Dizayn);
            }
            if (Al(kok, "Ziyaret", out var ziyaret))
            {
                // The Ziyaret keys overwrite ziyaret_kisit and the three ziyaret_* flags.
                YukleSecim(ziyaret, "Kapsam", ("1", Param_Ziyaret_Kendi), ("2", Param_Ziyaret_Yok), ("0", Param_Ziyaret_Hepsi));
                YukleBool(ziyaret, "GuneBasla", Param_Ziyaret_GuneBasla);
                YukleBool(ziyaret, "KmZorunlu", Param_Ziyaret_KmZorunlu);
                YukleBool(ziyaret, "GunKisiti", Param_Ziyaret_GunKisiti);
            }
            if (Al(kok, "Hizmet", out var hizmet))
            {
                YukleYetkiler(hizmet, "Yetkiler", ("goruntuleme", Param_Hiz_Gor), ("duzenleme", Param_Hiz_Duz), ("olusturma", Param_Hiz_Ac));
                // Kapsam for Hizmet has no flat row and uses "Hepsi"/"Kisitli".
                YukleSecim(hizmet, "Kapsam", ("Hepsi", Param_Hiz_Hepsi), ("Kisitli", Param_Hiz_Kisitli));
                YukleMetin(hizmet, "KodBas", Param_Hiz_KodBas);
                YukleListe(hizmet, "Gruplar", Param_Hiz_Gruplar);
            }
            if (Al(kok, "Masraf", out var masraf))
            {
                YukleYetkiler(masraf, "Yetkiler", ("goruntuleme", Param_Mas_Gor), ("duzenleme", Param_Mas_Duz), ("olusturma", Param_Mas_Ac));
                // Masraf adds an approval flag and an approver list to the same Yetkiler pattern.
                YukleBool(masraf, "Onay", Param_Mas_Onay);
                YukleListe(masraf, "Yetkililer", Param_Mas_Yetkililer);
                YukleSecim(masraf, "Kapsam", ("Hepsi", Param_Mas_Hepsi), ("Kisitli", Param_Mas_Kisitli));
                YukleMetin(masraf, "KodBas", Param_Mas_KodBas);
                YukleListe(masraf, "Gruplar", Param_Mas_Gruplar);
            }
            if (Al(kok, "Kasa", out var kasa))
            {
                YukleYetkiler(kasa, "Yetkiler", ("goruntuleme", Param_Kasa_Genel_Gor), ("duzenleme", Param_Kasa_Genel_Duz), ("olusturma", Param_Kasa_Genel_Ac));
                // Gorus uses "1" for own and "0" for all. Kodlar is a list joined with commas.
                YukleSecim(kasa, "Gorus", ("1", Param_Kasa_Gorus_Kendi), ("0", Param_Kasa_Gorus_Hepsi));
                YukleListe(kasa, "Kodlar", Param_Kasa_Gorebilir_Kodlar);
            }
            if (Al(kok, "Banka", out var banka))
            {
                YukleYetkiler(banka, "Yetkiler", ("goruntuleme", Param_Banka_Genel_Gor), ("duzenleme", Param_Banka_Genel_Duz), ("olusturma", Param_Banka_Genel_Ac));
                // Banka follows the same pattern as Kasa.
                YukleSecim(banka, "Gorus", ("1", Param_Banka_Gorus_Kendi), ("0", Param_Banka_Gorus_Hepsi));
                YukleListe(banka, "Kodlar", Param_Banka_Gorebilir_Kodlar);
            }
            if (Al(kok, "DepoSevk", out var depoSevk))
            {
                // The depot sections use long descriptive keys such as BelgeNoGorunsun and
                // BelgeNoDuzenleyebilir.
                YukleMetin(depoSevk, "EvrakSeri", DepoSevk_EvrakSeri);
                // DepoSevk and DepoSiparis offer three series modes, including "Standart".
                YukleSecim(depoSevk, "Seri", ("Otomatik", DepoSevk_Seri_Oto), ("Standart", DepoSevk_Seri_Std), ("KendisiVersin", DepoSevk_Seri_El));
                YukleBool(depoSevk, "BelgeNoGorunsun", DepoSevk_BelgeNoGor);
                YukleBool(depoSevk, "BelgeNoDuzenleyebilir", DepoSevk_BelgeNoDuz);
                YukleMetin(depoSevk, "BelgeNoVar", DepoSevk_BelgeNoVar);
                YukleBool(depoSevk, "BelgeTarihiGorunsun", DepoSevk_BelgeTarGor);
                YukleBool(depoSevk, "BelgeTarihiDuzenleyebilir", DepoSevk_BelgeTarDuz);
                YukleBool(depoSevk, "KaynakGorunsun", DepoSevk_KaynakGor);
                YukleBool(depoSevk, "KaynakDuzenleyebilir", DepoSevk_KaynakDuz);
                // The source and target codes are set through KodSec.
                YukleKod(depoSevk, "KaynakVar", DepoSevk_KaynakVar);
                YukleBool(depoSevk, "HedefGorunsun", DepoSevk_HedefGor);
                YukleBool(depoSevk, "HedefDuzenleyebilir", DepoSevk_HedefDuz);
                YukleKod(depoSevk, "HedefVar", DepoSevk_HedefVar);
                YukleBool(depoSevk, "EvrakTarihiGorunsun", DepoSevk_EvrakTarGor);
                YukleBool(depoSevk, "EvrakTarihiDuzenleyebilir", DepoSevk_EvrakTarDuz);
                // All three document scopes of the depot sections go through EvrakYetkiSec.
                YukleEvrakYetki(depoSevk, "GorebilecegiEvraklar", DepoSevk_GorEvrak);
                YukleEvrakYetki(depoSevk, "GuncelleyebilirEvraklar", DepoSevk_GuncelYetki);
                YukleEvrakYetki(depoSevk, "SilebilirEvraklar", DepoSevk_SilmeYetki);
            }
            if (Al(kok, "DepoSiparis", out var depoSiparis))
            {
                // DepoSiparis repeats the DepoSevk keys and adds project and responsibility-centre
                // keys.
                YukleMetin(depoSiparis, "EvrakSeri", DepoSip_EvrakSeri);
                YukleSecim(depoSiparis, "Seri", ("Otomatik", DepoSip_Seri_Oto), ("Standart", DepoSip_Seri_Std), ("KendisiVersin", DepoSip_Seri_El));
                YukleBool(depoSiparis, "BelgeNoGorunsun", DepoSip_BelgeNoGor);
                YukleBool(depoSiparis, "BelgeNoDuzenleyebilir", DepoSip_BelgeNoDuz);
                YukleMetin(depoSiparis, "BelgeNoVar", DepoSip_BelgeNoVar);
                YukleBool(depoSiparis, "BelgeTarihiGorunsun", DepoSip_BelgeTarGor);
                YukleBool(depoSiparis, "BelgeTarihiDuzenleyebilir", DepoSip_BelgeTarDuz);
                YukleBool(depoSiparis, "KaynakGorunsun", DepoSip_KaynakGor);
                YukleBool(depoSiparis, "KaynakDuzenleyebilir", DepoSip_KaynakDuz);
                YukleKod(depoSiparis, "KaynakVar", DepoSip_KaynakVar);
                YukleBool(depoSiparis, "HedefGorunsun", DepoSip_HedefGor);
                YukleBool(depoSiparis, "HedefDuzenleyebilir", DepoSip_HedefDuz);
                YukleKod(depoSiparis, "HedefVar", DepoSip_HedefVar);
                YukleBool(depoSiparis, "EvrakTarihiGorunsun", DepoSip_EvrakTarGor);
                YukleBool(depoSiparis, "EvrakTarihiDuzenleyebilir", DepoSip_EvrakTarDuz);
                YukleBool(depoSiparis, "ProjeGorunsun", DepoSip_ProjeGor);
                YukleBool(depoSiparis, "ProjeDuzenleyebilir", DepoSip_ProjeDuz);
                YukleKod(depoSiparis, "ProjeVar", DepoSip_ProjeVar);
                YukleBool(depoSiparis, "SorumluMerkezGorunsun", DepoSip_SormGor);
                YukleBool(depoSiparis, "SorumluMerkezDuzenleyebilir", DepoSip_SormDuz);
                YukleKod(depoSiparis, "SorumluMerkezVar", DepoSip_SormVar);
                // SorumluMerkezGorevTipiVar is applied to DepoSip_SormVar right after
                // SorumluMerkezVar, so when both keys exist the second one is what the combo
                // shows.
                YukleKod(depoSiparis, "SorumluMerkezGorevTipiVar", DepoSip_SormVar);
                YukleEvrakYetki(depoSiparis, "GorebilecegiEvraklar", DepoSip_GorEvrak);
                YukleEvrakYetki(depoSiparis, "GuncelleyebilirEvraklar", DepoSip_GuncelYetki);
                YukleEvrakYetki(depoSiparis, "SilebilirEvraklar", DepoSip_SilmeYetki);
            }
            if (Al(kok, "Tahsilat", out var tahsilat))
            {
                // Tahsilat and Tediye share one key layout, each with its own controls.
                YukleMetin(tahsilat, "EvrakSeri", Tah_EvrakSeri);
                YukleSecim(tahsilat, "Seri", ("Otomatik", Tah_Seri_Oto), ("Standart", Tah_Seri_Std), ("KendisiVersin", Tah_Seri_El));
                // The cari choice here is "Hepsi" or "Kisitli".
                YukleSecim(tahsilat, "Cari", ("Hepsi", Tah_Cari_Hepsi), ("Kisitli", Tah_Cari_Kisitli));
                YukleMetin(tahsilat, "CariKodBaslangic", Tah_CariKodBas);
                YukleListe(tahsilat, "CariGruplar", Tah_CariGruplar);
                YukleBool(tahsilat, "BelgeNoGorunsun", Tah_BelgeNoGor);
                YukleBool(tahsilat, "BelgeNoDuzenleyebilir", Tah_BelgeNoDuz);
                YukleMetin(tahsilat, "BelgeNoVar", Tah_BelgeNoVar);
                YukleBool(tahsilat, "BelgeTarihiGorunsun", Tah_BelgeTarGor);
                YukleBool(tahsilat, "BelgeTarihiDuzenleyebilir", Tah_BelgeTarDuz);
                YukleBool(tahsilat, "OdemePlanGorunsun", Tah_OdemePlanGor);
                YukleBool(tahsilat, "OdemePlanDuzenleyebilir", Tah_OdemePlanDuz);
                YukleKod(tahsilat, "OdemePlanVar", Tah_OdemePlanVar);
                YukleBool(tahsilat, "DovizGorunsun", Tah_DovizGor);
                YukleBool(tahsilat, "DovizDuzenleyebilir", Tah_DovizDuz);
                YukleKod(tahsilat, "DovizVar", Tah_DovizVar);
                YukleBool(tahsilat, "KurGorunsun", Tah_KurGor);
                YukleBool(tahsilat, "KurDuzenleyebilir", Tah_KurDuz);
                YukleBool(tahsilat, "ProjeGorunsun", Tah_ProjeGor);
                YukleBool(tahsilat, "ProjeDuzenleyebilir", Tah_ProjeDuz);
                YukleKod(tahsilat, "ProjeVar", Tah_ProjeVar);
                YukleBool(tahsilat, "SorumluMerkezGorunsun", Tah_SormGor);
                YukleBool(tahsilat, "SorumluMerkezDuzenleyebilir", Tah_SormDuz);
                YukleKod(tahsilat, "SorumluMerkezVar", Tah_SormVar);
                YukleBool(tahsilat, "EvrakTarihiGorunsun", Tah_EvrakTarGor);
                YukleBool(tahsilat, "EvrakTarihiDuzenleyebilir", Tah_EvrakTarDuz);
                YukleBool(tahsilat, "SevkTarihiGorunsun", Tah_SevkTarGor);
                YukleBool(tahsilat, "SevkTarihiDuzenleyebilir", Tah_SevkTarDuz);
                YukleBool(tahsilat, "SaticiGorunsun", Tah_SaticiGor);
                YukleBool(tahsilat, "SaticiDuzenleyebilir", Tah_SaticiDuz);
                YukleKod(tahsilat, "SaticiVar", Tah_SaticiVar);
                // Each açıklama box has an AcikNGorunsun and an AcikNDuzenleyebilir key.
                YukleBool(tahsilat, "Acik1Gorunsun", Tah_Acik1Gor);
                YukleBool(tahsilat, "Acik1Duzenleyebilir", Tah_Acik1Duz);
                YukleBool(tahsilat, "Acik2Gorunsun", Tah_Acik2Gor);
                YukleBool(tahsilat, "Acik2Duzenleyebilir", Tah_Acik2Duz);
                YukleBool(tahsilat, "Acik3Gorunsun", Tah_Acik3Gor);
                YukleBool(tahsilat, "Acik3Duzenleyebilir", Tah_Acik3Duz);
                YukleBool(tahsilat, "Acik4Gorunsun", Tah_Acik4Gor);
                YukleBool(tahsilat, "Acik4Duzenleyebilir", Tah_Acik4Duz);
                YukleBool(tahsilat, "Acik5Gorunsun", Tah_Acik5Gor);
                YukleBool(tahsilat, "Acik5Duzenleyebilir", Tah_Acik5Duz);
                YukleBool(tahsilat, "Acik6Gorunsun", Tah_Acik6Gor);
                YukleBool(tahsilat, "Acik6Duzenleyebilir", Tah_Acik6Duz);
                YukleBool(tahsilat, "Acik7Gorunsun", Tah_Acik7Gor);
                YukleBool(tahsilat, "Acik7Duzenleyebilir", Tah_Acik7Duz);
                YukleBool(tahsilat, "Acik8Gorunsun", Tah_Acik8Gor);
                YukleBool(tahsilat, "Acik8Duzenleyebilir", Tah_Acik8Duz);
                YukleBool(tahsilat, "Acik9Gorunsun", Tah_Acik9Gor);
                YukleBool(tahsilat, "Acik9Duzenleyebilir", Tah_Acik9Duz);
                YukleBool(tahsilat, "Acik10Gorunsun", Tah_Acik10Gor);
                YukleBool(tahsilat, "Acik10Duzenleyebilir", Tah_Acik10Duz);
                // Tahsilat and Tediye store their three document-scope combos as raw indexes,
                // unlike the depot sections, which use EvrakYetkiSec.
                YukleIndex(tahsilat, "SilebilirEvraklar", Tah_SilmeYetki);
                YukleIndex(tahsilat, "GuncelleyebilirEvraklar", Tah_GuncelYetki);
                YukleIndex(tahsilat, "GorebilecegiEvraklar", Tah_GorYetki);
            }
            if (Al(kok, "Tediye", out var tediye))
            {
                // Tediye mirrors Tahsilat key for key.
                YukleMetin(tediye, "EvrakSeri", Ted_EvrakSeri);
                YukleSecim(tediye, "Seri", ("Otomatik", Ted_Seri_Oto), ("Standart", Ted_Seri_Std), ("KendisiVersin", Ted_Seri_El));
                YukleSecim(tediye, "Cari", ("Hepsi", Ted_Cari_Hepsi), ("Kisitli", Ted_Cari_Kisitli));
                YukleMetin(tediye, "CariKodBaslangic", Ted_CariKodBas);
                YukleListe(tediye, "CariGruplar", Ted_CariGruplar);
                YukleBool(tediye, "BelgeNoGorunsun", Ted_BelgeNoGor);
                YukleBool(tediye, "BelgeNoDuzenleyebilir", Ted_BelgeNoDuz);
                YukleMetin(tediye, "BelgeNoVar", Ted_BelgeNoVar);
                YukleBool(tediye, "BelgeTarihiGorunsun", Ted_BelgeTarGor);
                YukleBool(tediye, "BelgeTarihiDuzenleyebilir", Ted_BelgeTarDuz);
                YukleBool(tediye, "OdemePlanGorunsun", Ted_OdemePlanGor);
                YukleBool(tediye, "OdemePlanDuzenleyebilir", Ted_OdemePlanDuz);
                YukleKod(tediye, "OdemePlanVar", Ted_OdemePlanVar);
                YukleBool(tediye, "DovizGorunsun", Ted_DovizGor);
                YukleBool(tediye, "DovizDuzenleyebilir", Ted_DovizDuz);
                YukleKod(tediye, "DovizVar", Ted_DovizVar);
                YukleBool(tediye, "KurGorunsun", Ted_KurGor);
                YukleBool(tediye, "KurDuzenleyebilir", Ted_KurDuz);
                YukleBool(tediye, "ProjeGorunsun", Ted_ProjeGor);
                YukleBool(tediye, "ProjeDuzenleyebilir", Ted_ProjeDuz);
                YukleKod(tediye, "ProjeVar", Ted_ProjeVar);
                YukleBool(tediye, "SorumluMerkezGorunsun", Ted_SormGor);
                YukleBool(tediye, "SorumluMerkezDuzenleyebilir", Ted_SormDuz);
                YukleKod(tediye, "SorumluMerkezVar", Ted_SormVar);
                YukleBool(tediye, "EvrakTarihiGorunsun", Ted_EvrakTarGor);
                YukleBool(tediye, "EvrakTarihiDuzenleyebilir", Ted_EvrakTarDuz);
                YukleBool(tediye, "SevkTarihiGorunsun", Ted_SevkTarGor);
                YukleBool(tediye, "SevkTarihiDuzenleyebilir", Ted_SevkTarDuz);
                YukleBool(tediye, "SaticiGorunsun", Ted_SaticiGor);
                YukleBool(tediye, "SaticiDuzenleyebilir", Ted_SaticiDuz);
                YukleKod(tediye, "SaticiVar", Ted_SaticiVar);
                YukleBool(tediye, "Acik1Gorunsun", Ted_Acik1Gor);
                YukleBool(tediye, "Acik1Duzenleyebilir", Ted_Acik1Duz);
                YukleBool(tediye, "Acik2Gorunsun", Ted_Acik2Gor);
                YukleBool(tediye, "Acik2Duzenleyebilir", Ted_Acik2Duz);
                YukleBool(tediye, "Acik3Gorunsun", Ted_Acik3Gor);
                YukleBool(tediye, "Acik3Duzenleyebilir", Ted_Acik3Duz);
                YukleBool(tediye, "Acik4Gorunsun", Ted_Acik4Gor);
                YukleBool(tediye, "Acik4Duzenleyebilir", Ted_Acik4Duz);
                YukleBool(tediye, "Acik5Gorunsun", Ted_Acik5Gor);
                YukleBool(tediye, "Acik5Duzenleyebilir", Ted_Acik5Duz);
                YukleBool(tediye, "Acik6Gorunsun", Ted_Acik6Gor);
                YukleBool(tediye, "Acik6Duzenleyebilir", Ted_Acik6Duz);
                YukleBool(tediye, "Acik7Gorunsun", Ted_Acik7Gor);
                YukleBool(tediye, "Acik7Duzenleyebilir", Ted_Acik7Duz);
                YukleBool(tediye, "Acik8Gorunsun", Ted_Acik8Gor);
                YukleBool(tediye, "Acik8Duzenleyebilir", Ted_Acik8Duz);
                YukleBool(tediye, "Acik9Gorunsun", Ted_Acik9Gor);
                YukleBool(tediye, "Acik9Duzenleyebilir", Ted_Acik9Duz);
                YukleBool(tediye, "Acik10Gorunsun", Ted_Acik10Gor);
                YukleBool(tediye, "Acik10Duzenleyebilir", Ted_Acik10Duz);
                YukleIndex(tediye, "SilebilirEvraklar", Ted_SilmeYetki);
                YukleIndex(tediye, "GuncelleyebilirEvraklar", Ted_GuncelYetki);
                YukleIndex(tediye, "GorebilecegiEvraklar", Ted_GorYetki);
            }
            if (Al(kok, "KrediKarti", out var krediKarti))
            {
                // The credit-card section follows the Kasa pattern.
                YukleYetkiler(krediKarti, "Yetkiler", ("goruntuleme", Param_KK_Genel_Gor), ("duzenleme", Param_KK_Genel_Duz), ("olusturma", Param_KK_Genel_Ac));
                YukleSecim(krediKarti, "Gorus", ("1", Param_KK_Gorus_Kendi), ("0", Param_KK_Gorus_Hepsi));
                YukleListe(krediKarti, "Kodlar", Param_KK_Gorebilir_Kodlar);
            }
            if (Al(kok, "DepoGiris", out var depoGiris))
            {
                YukleMetin(depoGiris, "EvrakSeri", DepoGiris_EvrakSeri);
                // DepoGiris has no KendisiVersin button, so a stored "KendisiVersin" clears both
                // Otomatik and Standart.
                YukleSecim(depoGiris, "Seri", ("Otomatik", DepoGiris_Seri_Oto), ("Standart", DepoGiris_Seri_Std));
                YukleBool(depoGiris, "BelgeNoGorunsun", DepoGiris_BelgeNoGor);
                YukleBool(depoGiris, "BelgeNoDuzenleyebilir", DepoGiris_BelgeNoDuz);
                YukleMetin(depoGiris, "BelgeNoVar", DepoGiris_BelgeNoVar);
                YukleBool(depoGiris, "BelgeTarihiGorunsun", DepoGiris_BelgeTarGor);
                YukleBool(depoGiris, "BelgeTarihiDuzenleyebilir", DepoGiris_BelgeTarDuz);
                YukleBool(depoGiris, "OdemePlanGorunsun", DepoGiris_OdemePlanGor);
                YukleBool(depoGiris, "OdemePlanDuzenleyebilir", DepoGiris_OdemePlanDuz);
                YukleKod(depoGiris, "OdemePlanVar", DepoGiris_OdemePlanVar);
                YukleBool(depoGiris, "DepoGorunsun", DepoGiris_DepoGor);
                YukleBool(depoGiris, "DepoDuzenleyebilir", DepoGiris_DepoDuz);
                YukleKod(depoGiris, "DepoVar", DepoGiris_DepoVar);
                // DepoGiris has a source code combo but no see or edit key for it.
                YukleKod(depoGiris, "KaynakVar", DepoGiris_KaynakVar);
                YukleBool(depoGiris, "EvrakTarihiGorunsun", DepoGiris_EvrakTarGor);
                YukleBool(depoGiris, "EvrakTarihiDuzenleyebilir", DepoGiris_EvrakTarDuz);
                YukleEvrakYetki(depoGiris, "GorebilecegiEvraklar", DepoGiris_GorEvrak);
                YukleEvrakYetki(depoGiris, "GuncelleyebilirEvraklar", DepoGiris_GuncelYetki);
                YukleEvrakYetki(depoGiris, "SilebilirEvraklar", DepoGiris_SilmeYetki);
                // The receiver and shipment-date boxes come last in the section.
                YukleBool(depoGiris, "AsilTeslimAlanGorunsun", DepoGiris_AsilTeslimGor);
                YukleBool(depoGiris, "AsilTeslimAlanDuzenleyebilir", DepoGiris_AsilTeslimDuz);
                YukleBool(depoGiris, "SevkTarihiGorunsun", DepoGiris_SevkTarGor);
                YukleBool(depoGiris, "SevkTarihiDuzenleyebilir", DepoGiris_SevkTarDuz);
            }
            if (Al(kok, "DepoCikis", out var depoCikis))
            {
                YukleMetin(depoCikis, "EvrakSeri", DepoCikis_EvrakSeri);
                // DepoCikis repeats the DepoGiris keys and adds HedefVar.
                YukleSecim(depoCikis, "Seri", ("Otomatik", DepoCikis_Seri_Oto), ("Standart", DepoCikis_Seri_Std));
                YukleBool(depoCikis, "BelgeNoGorunsun", DepoCikis_BelgeNoGor);
                YukleBool(depoCikis, "BelgeNoDuzenleyebilir", DepoCikis_BelgeNoDuz);
                YukleMetin(depoCikis, "BelgeNoVar", DepoCikis_BelgeNoVar);
                YukleBool(depoCikis, "BelgeTarihiGorunsun", DepoCikis_BelgeTarGor);
                YukleBool(depoCikis, "BelgeTarihiDuzenleyebilir", DepoCikis_BelgeTarDuz);
                YukleBool(depoCikis, "OdemePlanGorunsun", DepoCikis_OdemePlanGor);
                YukleBool(depoCikis, "OdemePlanDuzenleyebilir", DepoCikis_OdemePlanDuz);
                YukleKod(depoCikis, "OdemePlanVar", DepoCikis_OdemePlanVar);
                YukleBool(depoCikis, "DepoGorunsun", DepoCikis_DepoGor);
                YukleBool(depoCikis, "DepoDuzenleyebilir", DepoCikis_DepoDuz);
                YukleKod(depoCikis, "DepoVar", DepoCikis_DepoVar);
                YukleKod(depoCikis, "KaynakVar", DepoCikis_KaynakVar);
                // HedefVar writes to DepoCikis_DepoVar after DepoVar, so the target code replaces
                // the warehouse code when both are stored.
                YukleKod(depoCikis, "HedefVar", DepoCikis_DepoVar);
                YukleBool(depoCikis, "EvrakTarihiGorunsun", DepoCikis_EvrakTarGor);
                YukleBool(depoCikis, "EvrakTarihiDuzenleyebilir", DepoCikis_EvrakTarDuz);
                YukleEvrakYetki(depoCikis, "GorebilecegiEvraklar", DepoCikis_GorEvrak);
                YukleEvrakYetki(depoCikis, "GuncelleyebilirEvraklar", DepoCikis_GuncelYetki);
                YukleEvrakYetki(depoCikis, "SilebilirEvraklar", DepoCikis_SilmeYetki);
                YukleBool(depoCikis, "AsilTeslimAlanGorunsun", DepoCikis_AsilTeslimGor);
                YukleBool(depoCikis, "AsilTeslimAlanDuzenleyebilir", DepoCikis_AsilTeslimDuz);
                YukleBool(depoCikis, "SevkTarihiGorunsun", DepoCikis_SevkTarGor);
                YukleBool(depoCikis, "SevkTarihiDuzenleyebilir", DepoCikis_SevkTarDuz);
            }
            if (Al(kok, "GorebilecegiDepolar", out var gorebilecegiDepolar))
            {
                // Depolar replaces the depo_liste text with the array joined by commas.
                YukleListe(gorebilecegiDepolar, "Depolar", Param_GorebilecegiDepolar);
            }
            if (Al(kok, "GorebilecegiSorumlulukMerkezleri", out var gorebilecegiSorumlulukMerkezleri))
            {
                // Kodlar replaces the sorm_liste_depo text.
                YukleListe(gorebilecegiSorumlulukMerkezleri, "Kodlar", Param_GorebilecegiSorMerk_Depo);
            }
            if (Al(kok, "Dashboard", out var dashboard))
            {
                // DashGorunum and MobilDash are passed whole to ApplyDashYetkiJsonArray, each with
                // its own panel. This runs after the Tag loop in ParametreleriYukle has set the
                // same two panels.
                if (Al(dashboard, "DashGorunum", out var dashGorunum)) ApplyDashYetkiJsonArray(dashGorunum, PnlDashViewPermissions);
                if (Al(dashboard, "MobilDash", out var mobilDash)) ApplyDashYetkiJsonArray(mobilDash, PnlMobilDashPermissions);
                // These flags overwrite the dash_* rows for the same boxes.
                YukleBool(dashboard, "SatisIadeDahil", Dash_SatisIadeDahil);
                YukleBool(dashboard, "SatisKdvDahil", Dash_SatisKdvDahil);
                YukleBool(dashboard, "AlisIadeDahil", Dash_AlisIadeDahil);
                YukleBool(dashboard, "AlisKdvDahil", Dash_AlisKdvDahil);
                YukleBool(dashboard, "AlisMasrafDahil", Dash_AlisMasrafDahil);
                YukleBool(dashboard, "KurusGoster", Dash_KurusGoster);
                YukleBool(dashboard, "KurErisimi", Dash_KurErisimi);
                YukleBool(dashboard, "KdvTevkifatDahil", Dash_KdvTevkifatDahil);
                YukleBool(dashboard, "EkranKoruyucu", Dash_EkranKoruyucu);
                // The digit counts are shown as text, with no parsing.
                YukleMetin(dashboard, "BasamakSayisi", Dash_BasamakSayisi);
                // EvrakBasamak, AltToplamBasamak and MusteriSozlesme exist only in this section.
                YukleMetin(dashboard, "EvrakBasamak", Dash_EvrakBasamak);
                YukleMetin(dashboard, "AltToplamBasamak", Dash_AltToplamBasamak);
                YukleBool(dashboard, "MusteriSozlesme", Dash_MusteriSozlesme);
                YukleMetin(dashboard, "EkranKoruyucuSn", Dash_EkranKoruyucuSn);
                // The series replace the e_*_seri rows.
                YukleMetin(dashboard, "EfaturaSeri", Dash_EfaturaSeri);
                YukleMetin(dashboard, "EarsivSeri", Dash_EarsivSeri);
                YukleMetin(dashboard, "EirsaliyeSeri", Dash_EirsaliyeSeri);
                YukleMetin(dashboard, "EsmmSeri", Dash_EsmmSeri);
                YukleMetin(dashboard, "EmustahsilSeri", Dash_EmustahsilSeri);
            }
        }

        /// <summary>
        /// Al succeeds only when o is an object, the key exists and its value is not JSON null.
        /// Both {"Teklif": null} and {} make Al(kok, "Teklif", ...) false, and a call on an array
        /// or string returns false rather than letting TryGetProperty throw.
        /// </summary>
        private static bool Al(JsonElement o, string anahtar, out JsonElement deger)
        {
            // deger must be assigned before the && chain can stop early, because an out parameter
            // has to be set on every path.
            deger = default;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(anahtar, out deger) && deger.ValueKind != JsonValueKind.Null;
        }

        /// <summary>
        /// The box's current state is passed to JsonBoolTolerant as the second argument. A null box
        /// or a missing key leaves the box untouched.
        /// </summary>
        private static void YukleBool(JsonElement o, string anahtar, ToggleButton? kutu)
        {
            if (kutu != null && Al(o, anahtar, out var v)) kutu.IsChecked = JsonBoolTolerant(v, kutu.IsChecked == true);
        }

        /// <summary>Flags stored inverted (checked = 0, unchecked = 1).</summary>
        private static void YukleTersBool(JsonElement o, string anahtar, ToggleButton? kutu)
        {
            // The second argument is the stored form of the box's current state (checked gives 0,
            // unchecked gives 1). If JsonIntTolerant returns that value, the box keeps its state.
            if (kutu != null && Al(o, anahtar, out var v)) kutu.IsChecked = JsonIntTolerant(v, kutu.IsChecked == true ? 0 : 1) == 0;
        }

        /// <summary>
        /// The text from JsonMetin replaces the box's whole content.
        /// </summary>
        private static void YukleMetin(JsonElement o, string anahtar, TextBox? kutu)
        {
            if (kutu != null && Al(o, anahtar, out var v)) kutu.Text = JsonMetin(v);
        }

        /// <summary>
        /// Amounts BtnSave_Click parses with the current culture and stores as JSON numbers; shown
        /// again in the current culture so the next save parses the same value.
        /// </summary>
        private static void YukleTutar(JsonElement o, string anahtar, TextBox? kutu)
        {
            // A null box or a missing key leaves the text as it was.
            if (kutu == null || !Al(o, anahtar, out var v)) return;
            // Only a JSON number that fits in decimal is re-formatted. A number beyond decimal's
            // range, such as 1e30, or a string such as "1.500,00" is shown as JsonMetin renders
            // it.
            kutu.Text = v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var tutar)
                ? tutar.ToString(System.Globalization.CultureInfo.CurrentCulture)
                : JsonMetin(v);
        }

        /// <summary>Lists saved from comma-separated text go back as comma-separated text.</summary>
        private static void YukleListe(JsonElement o, string anahtar, TextBox? kutu)
        {
            // A null box or a missing key leaves the text as it was.
            if (kutu == null || !Al(o, anahtar, out var v)) return;
            // Array items go through JsonMetin one by one, so ["A","B"] gives A,B, a one-item
            // array gives that item with no comma, and [] gives an empty box.
            kutu.Text = v.ValueKind == JsonValueKind.Array
                ? string.Join(",", v.EnumerateArray().Select(JsonMetin))
                : JsonMetin(v);
        }

        /// <summary>
        /// The stored value, turned into text, is handed to KodSec for the combo.
        /// </summary>
        private static void YukleKod(JsonElement o, string anahtar, ComboBox? kutu)
        {
            if (kutu != null && Al(o, anahtar, out var v)) KodSec(kutu, JsonMetin(v));
        }

        /// <summary>Raw SelectedIndex values (-1 = nothing selected).</summary>
        private static void YukleIndex(JsonElement o, string anahtar, ComboBox? kutu)
        {
            // The current SelectedIndex is the second argument, and the stored number is assigned
            // directly with no range check here.
            if (kutu != null && Al(o, anahtar, out var v)) kutu.SelectedIndex = JsonIntTolerant(v, kutu.SelectedIndex);
        }

        /// <summary>"Var" (index 1) stored as 1/true, anything else as 0/false.</summary>
        private static void YukleVarYok(JsonElement o, string anahtar, ComboBox? kutu)
        {
            // Only index 0 or 1 is ever set. Any value JsonBoolTolerant does not read as true
            // selects index 0, since false is its second argument.
            if (kutu != null && Al(o, anahtar, out var v)) kutu.SelectedIndex = JsonBoolTolerant(v, false) ? 1 : 0;
        }

        private static void YukleEvrakYetki(JsonElement o, string anahtar, ComboBox? kutu)
        {
            // The element is passed as stored, so EvrakYetkiSec decides how to read it.
            if (kutu != null && Al(o, anahtar, out var v)) EvrakYetkiSec(kutu, v);
        }

        /// <summary>
        /// Option sets stored as one value: the option whose value matches is checked, the others
        /// cleared. A value no option carries clears them all, which BtnSave_Click writes back as
        /// its fallback.
        /// </summary>
        private static void YukleSecim(JsonElement o, string anahtar, params (string Deger, ToggleButton? Kutu)[] secenekler)
        {
            // A missing key returns before any option changes, so the default choice stays; only a
            // present key can clear all options.
            if (!Al(o, anahtar, out var v)) return;
            // The value is turned into text once and compared with each option's text.
            string deger = JsonMetin(v);
            // Every option is visited, so on a match exactly the options carrying that value are
            // checked. If two options shared a value, both would be checked.
            foreach (var (d, kutu) in secenekler)
                if (kutu != null) kutu.IsChecked = string.Equals(deger, d, StringComparison.Ordinal);
        }

        /// <summary>"Yetkiler" arrays of {etiket, objectName, izingor}.</summary>
        private static void YukleYetkiler(JsonElement o, string anahtar, params (string ObjectName, ToggleButton? Kutu)[] kutular)
        {
            // A value that is not an array, such as an object keyed by name, is ignored.
            if (!Al(o, anahtar, out var dizi) || dizi.ValueKind != JsonValueKind.Array) return;
            // Entries are applied in array order, so when two entries share an objectName the
            // later one decides.
            foreach (var oge in dizi.EnumerateArray())
            {
                // Entries that are not objects or lack objectName are skipped. An entry without
                // izingor matches its box but changes nothing.
                if (oge.ValueKind != JsonValueKind.Object || !oge.TryGetProperty("objectName", out var ad)) continue;
                // Each entry is compared with every pair. An objectName that no pair lists is
                // ignored.
                foreach (var (objectName, kutu) in kutular)
                    if (kutu != null && JsonMetin(ad) == objectName && oge.TryGetProperty("izingor", out var izin))
                        kutu.IsChecked = JsonBoolTolerant(izin, kutu.IsChecked == true);
            }
        }

        private static void ParamBool(Dictionary<string, string> p, string anahtar, ToggleButton? kutu)
        {
            // Only "1" checks the box; any other present value, including "", clears it.
            if (kutu != null && p.TryGetValue(anahtar, out var v)) kutu.IsChecked = v == "1";
        }

        private static void ParamMetin(Dictionary<string, string> p, string anahtar, TextBox? kutu)
        {
            // Stored text goes in as is, and a NULL column value arrives here as an empty string.
            if (kutu != null && p.TryGetValue(anahtar, out var v)) kutu.Text = v;
        }

        private static void ParamKod(Dictionary<string, string> p, string anahtar, ComboBox? kutu)
        {
            // The stored text is handed to KodSec as the code to pick, as in YukleKod.
            if (kutu != null && p.TryGetValue(anahtar, out var v)) KodSec(kutu, v);
        }

        private static void ParamSecim(Dictionary<string, string> p, string anahtar, params (string Deger, ToggleButton? Kutu)[] secenekler)
        {
            // This follows the same rule as YukleSecim: a missing key changes nothing, and a
            // present value checks only the options that equal it exactly, case included.
            if (!p.TryGetValue(anahtar, out var deger)) return;
            foreach (var (d, kutu) in secenekler)
                if (kutu != null) kutu.IsChecked = string.Equals(deger, d, StringComparison.Ordinal);
        }
    }
}
