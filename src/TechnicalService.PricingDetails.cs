/*
 * Builds a pricing view for a technical-service record and collects the customer's e-mail
 * addresses and contact names. The pricing read runs in a fixed order. It first looks up the
 * record's document series and sequence in CALDEVAN_istak, then reads the matching SIPARISLER
 * lines joined to stock, service, expense, fixed-asset, customer, project, responsibility-centre
 * and depot tables. For each line it runs a serial-number query and a tax lookup on the same open
 * connection. The result is one object with three parts: header fields taken from the last line
 * read, a grid entry per line, and withholding data mapped from a numeric type. The address lookup
 * resolves a customer code from either the service record or a form table, then merges the
 * addresses it finds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using QRCoder;
using PuppeteerSharp;

namespace alvatix
{
    // ─── Teknik Servis ──────────────────────────────────────

    public partial class TechnicalService
    {
        /// <summary>
        /// Returns an anonymous object with masterData, gridData and tevkifatData. One connection
        /// is opened here and used by every query the method runs, including the per-line serial
        /// and tax lookups.
        /// </summary>
        public async Task<object> GetPricingDetailsAsync(int serviceId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            string seri = "";
            string sira = "";
            // Reads the document series and sequence stored on the service record. Both stay empty
            // when no row matches the id or when the columns are NULL.
            using (var cmdSeri = new SqlCommand("SELECT evrak_seri, evrak_sira FROM CALDEVAN_istak WHERE id=@id", conn))
            {
                cmdSeri.Parameters.AddWithValue("@id", serviceId);
                using var rs = await cmdSeri.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rs.ReadAsync().ConfigureAwait(false))
                {
                    seri = rs["evrak_seri"] != DBNull.Value ? rs["evrak_seri"].ToString() ?? "" : "";
                    sira = rs["evrak_sira"] != DBNull.Value ? rs["evrak_sira"].ToString() ?? "" : "";
                }
            }

            // With no sequence there is no document to read. The method returns the same
            // three-part shape with null header values, an empty grid and an empty withholding
            // object, so callers can rely on the keys being present. The series is still echoed
            // back.
            if (string.IsNullOrEmpty(sira))
            {
                return new
                {
                    masterData = new {
                        serviceAutoId = 0,
                        createUser = (object?)null,
                        evrak_seri = seri,
                        evrak_sira = sira,
                        evrak_tarih = (object?)null,
                        belge_no = (object?)null,
                        belge_tarih = (object?)null,
                        evrak_teslim_tarihi = (object?)null,
                        odeme_plani = (object?)null,
                        cari_sormerk = (object?)null,
                        sorumlu_kod = (object?)null,
                        teslim_turu = (object?)null,
                        cari_kodu = (object?)null,
                        cari_ismi = (object?)null,
                        opType = (object?)null,
                        dovizText = (object?)null,
                        dovizType = (object?)null,
                        gecerlilik_tarihi = (object?)null,
                        proje_kodu = (object?)null,
                        depo_kodu = (object?)null,
                        masterInfoDifferent = "false"
                    },
                    gridData = new List<object>(),
                    tevkifatData = new { }
                };
            }

            // Selects the lines of the document whose series and sequence match, limited to
            // sip_tip = 0 and sip_cins = 0 and sorted by sip_satirno. Every join is a LEFT JOIN,
            // so a line is kept even when its code has no match in the stock, service, expense or
            // fixed-asset tables. The barcode subquery takes any one barcode row for the stock
            // code.
            string query = @"SELECT vt.sip_Guid, vt.sip_adresno, vt.sip_belge_tarih, vt.sip_evrakno_seri, vt.sip_evrakno_sira,
                    vt.sip_belgeno, vt.sip_tarih, vt.sip_gecerlilik_tarihi, vt.sip_doviz_cinsi, vt.sip_doviz_kuru, vt.sip_teslimturu,
                    vt.sip_harekettipi, vt.sip_stok_kod, vt.sip_miktar, vt.sip_b_fiyat, vt.sip_tutar, vt.sip_vergi_pntr, vt.sip_vergi,
                    vt.sip_masvergi, vt.sip_kar_orani, vt.sip_birim_pntr,
                    vt.sip_iskonto_1, vt.sip_iskonto_2, vt.sip_iskonto_3, vt.sip_iskonto_4, vt.sip_iskonto_5, vt.sip_iskonto_6,
                    vt.sip_iskonto1, vt.sip_iskonto2, vt.sip_iskonto3, vt.sip_iskonto4, vt.sip_iskonto5, vt.sip_iskonto6,
                    vt.sip_masraf_1, vt.sip_masraf_2, vt.sip_masraf_3, vt.sip_masraf_4,
                    vt.sip_masraf1, vt.sip_masraf2, vt.sip_masraf3, vt.sip_masraf4,
                    vt.sip_aciklama, vt.sip_teslim_tarih, vt.sip_create_user, vt.sip_otvtutari, vt.sip_Otv_Vergi,
                    vt.sip_teklif_uid, vt.sip_lot_no, vt.sip_parti_kodu, vt.sip_opno, vt.sip_cari_grupno, vt.sip_cari_sormerk,
                    vt.sip_projekodu, vt.sip_depono, vt.sip_Tevkifat_turu,
                    stoklar.sto_detay_takip, stoklar.sto_doviz_cinsi, stoklar.sto_otvuygulama, stoklar.sto_otvtutar, stoklar.sto_otvbirimi,
                    stoklar.sto_isim, hizmetler.hiz_isim, stoklar.sto_birim1_ad, stoklar.sto_birim2_ad, stoklar.sto_birim3_ad, stoklar.sto_birim4_ad,
                    stoklar.sto_birim1_katsayi, stoklar.sto_birim2_katsayi, stoklar.sto_birim3_katsayi, stoklar.sto_birim4_katsayi,
                    hizmetler.hiz_birim_ad, masraflar.his_isim, masraflar.his_birim_ad, demirbaslar.dem_isim, demirbaslar.dem_birim,
                    (select top 1 bar_kodu from BARKOD_TANIMLARI where bar_stokkodu=vt.sip_stok_kod) as sto_barkod,
                    personel.cari_per_kod,
                    cariler.msg_S_1032 as cari_kodu, cariler.msg_S_1033 as cari_ismi,
                    dbo.fn_EldekiMiktar(vt.sip_stok_kod) AS eldeki_miktar,
                    proje.msg_S_0078 as proje_kodu, sorm.msg_S_0078 as sorm_kodu, depo.dep_no as depo_kodu
                FROM SIPARISLER as vt
                LEFT JOIN CARI_PERSONEL_TANIMLARI as personel ON vt.sip_satici_kod = personel.cari_per_kod
                LEFT JOIN CARI_HESAPLAR_CHOOSE_3 as cariler ON vt.sip_musteri_kod = cariler.msg_S_1032
                LEFT JOIN PROJELER_CHOOSE_2 as proje ON vt.sip_projekodu = proje.msg_S_0078
                LEFT JOIN SORUMLULUK_MERKEZLERI_CHOOSE_2 as sorm ON vt.sip_cari_sormerk = sorm.msg_S_0078
                LEFT JOIN DEPOLAR as depo ON depo.dep_no = vt.sip_depono
                LEFT JOIN STOKLAR as stoklar ON vt.sip_stok_kod = stoklar.sto_kod
                LEFT JOIN HIZMET_HESAPLARI as hizmetler ON vt.sip_stok_kod = hizmetler.hiz_kod
                LEFT JOIN MASRAF_HESAPLARI as masraflar ON vt.sip_stok_kod = masraflar.his_kod
                LEFT JOIN DEMIRBASLAR as demirbaslar ON vt.sip_stok_kod = demirbaslar.dem_kod
                WHERE vt.sip_evrakno_seri=@seri AND vt.sip_evrakno_sira=@sira AND vt.sip_tip=0 AND vt.sip_cins=0
                ORDER BY vt.sip_satirno ASC";

            // These header values start from defaults and are overwritten inside the loop. If the
            // query returns no lines they are returned as they stand, for example payment plan "0"
            // and exchange rate 1.0.
            var grid = new List<object>();
            string createUser = "";
            string evrakSeriOut = seri, evrakSiraOut = sira, cariKoduOut = "", cariIsmiOut = "";
            object? tarihOut = null, teslimTarihiOut = null, belgeTarihiOut = null, gecerlilikOut = null;
            string belgeNoOut = "", odemePlaniOut = "0", sorumluOut = "", teslimTuruOut = "";
            int adresNoOut = 0, dovizOut = 0;
            double dovizKuruOut = 1.0;
            string sormMerkOut = "", projeOut = "", depoOut = "";

            // Withholding type of the last line read; it is mapped to a rate and a code only after
            // the loop ends.
            int tevTur = 0;

            using var cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                int hareket = GetInt(rd, "sip_harekettipi");
                string cinsi = "", birim = "", isim = "";

                // The movement type decides which joined table supplies the line's kind label,
                // unit and name: 0 stock, 1 service, 2 expense, 3 fixed asset. Any other value
                // leaves all three as empty strings.
                if (hareket == 0)
                {
                    cinsi = "Stok"; birim = GetStr(rd, "sto_birim1_ad"); isim = GetStr(rd, "sto_isim");
                }
                else if (hareket == 1)
                {
                    cinsi = "Hizmet"; birim = GetStr(rd, "hiz_birim_ad"); isim = GetStr(rd, "hiz_isim");
                }
                else if (hareket == 2)
                {
                    cinsi = "Masraf"; birim = GetStr(rd, "his_birim_ad"); isim = GetStr(rd, "his_isim");
                }
                else if (hareket == 3)
                {
                    cinsi = "Demirbaş"; birim = GetStr(rd, "dem_birim"); isim = GetStr(rd, "dem_isim");
                }

                string sipGuid = GetStr(rd, "sip_Guid");
                string stokKod = GetStr(rd, "sip_stok_kod");
                var seriNoData = new List<object>();

                // Serial numbers are fetched only for stock lines. They are matched by the line's
                // GUID and stock code, so the list stays empty for every other kind of line.
                if (hareket == 0)
                {
                    using var cmdSn = new SqlCommand(@"SELECT ChHar_Guid, ChHar_SeriNo, chz_aciklama1, chz_aciklama2, chz_parca_serino,
                                chz_grup_kodu, chz_parca_garantisi
                            FROM CIHAZ_HAREKETLERI LEFT OUTER JOIN STOK_SERINO_TANIMLARI ON chz_serino = ChHar_SeriNo
                            WHERE ChHar_master_uid=@guid AND chz_stok_kodu=@stokKod", conn);
                    cmdSn.Parameters.AddWithValue("@guid", sipGuid);
                    cmdSn.Parameters.AddWithValue("@stokKod", stokKod);
                    using var rs = await cmdSn.ExecuteReaderAsync().ConfigureAwait(false);
                    // Serial rows are numbered from 1 within each line, and the counter restarts
                    // for every grid entry.
                    int snNo = 1;
                    while (await rs.ReadAsync().ConfigureAwait(false))
                    {
                        seriNoData.Add(new
                        {
                            row_id = snNo,
                            cihazhrkGuid = rs["ChHar_Guid"]?.ToString() ?? "",
                            serino = rs["ChHar_SeriNo"]?.ToString() ?? "",
                            c_aciklama1 = rs["chz_aciklama1"] == DBNull.Value ? "" : rs["chz_aciklama1"].ToString(),
                            c_aciklama2 = rs["chz_aciklama2"] == DBNull.Value ? "" : rs["chz_aciklama2"].ToString(),
                            cparca_serino = rs["chz_parca_serino"] == DBNull.Value ? "" : rs["chz_parca_serino"].ToString(),
                            cgrup_kodu = rs["chz_grup_kodu"] == DBNull.Value ? "" : rs["chz_grup_kodu"].ToString(),
                            cparca_garantisi = rs["chz_parca_garantisi"] == DBNull.Value ? 0 : rs["chz_parca_garantisi"],
                            Kesilsin = true
                        });
                        snNo++;
                    }
                }

                // The per-line currency value is 1.0 only when the stock's currency column reads
                // exactly "0". Otherwise it is the line's raw exchange rate, which may itself be
                // 0.
                double anaDoviz = GetStr(rd, "sto_doviz_cinsi") == "0" ? 1.0 : GetDbl(rd, "sip_doviz_kuru");
                double p = GetDbl(rd, "sip_doviz_kuru");

                // The batch and lot are joined with "&" only when a batch code exists. For
                // example, batch "P1" with lot 5 gives "P1&5", while an empty batch gives ""
                // whatever the lot is.
                string partiLotStr = string.IsNullOrEmpty(GetStr(rd, "sip_parti_kodu")) ? "" : GetStr(rd, "sip_parti_kodu") + "&" + GetInt(rd, "sip_lot_no");
                double alisFi = GetDbl(rd, "sip_kar_orani");
                double birimFi = GetDbl(rd, "sip_b_fiyat");
                // The base price comes from sip_kar_orani, and the margin is the unit price's
                // percentage above it. For example, base 80 and unit price 100 give (100 - 80) /
                // 80 * 100 = 25. A base of 0 avoids the division and yields 100.
                double karOran = alisFi != 0 ? ((birimFi - alisFi) / alisFi) * 100.0 : 100.0;

                string detayTakip = GetStr(rd, "sto_detay_takip");
                bool durum = false, durum1 = false;
                // Detail-tracking value "2" sets durum and value "3" sets durum1. Any other value
                // leaves both false, so at most one flag is true.
                if (detayTakip == "2") { durum = true; durum1 = false; }
                else if (detayTakip == "3") { durum = false; durum1 = true; }

                // Tax information is looked up once per line from the line's tax pointer, using
                // the same connection while the line reader is still open.
                var kdvInfo = await GetKdvInfoAsync(conn, GetInt(rd, "sip_vergi_pntr")).ConfigureAwait(false);

                // The grid entry has two similar totals. tutar is recomputed as unit price times
                // quantity, for example 12.5 × 4 = 50. toplam is the stored sip_tutar. A zero
                // exchange rate is shown as 1.0 here, and miktar and miktar1 carry the same
                // quantity.
                grid.Add(new
                {
                    sipGuid = sipGuid,
                    cinsi = cinsi,
                    barcode = GetStr(rd, "sto_barkod"),
                    stok_kod = stokKod,
                    isim = isim,
                    birim = birim,
                    doviz = anaDoviz,
                    dovizKuru = p == 0 ? 1.0 : p,
                    miktar = GetDbl(rd, "sip_miktar"),
                    bir = GetStr(rd, "sto_birim2_ad"),
                    uc = GetStr(rd, "sto_birim3_ad"),
                    dorduncu = GetStr(rd, "sto_birim4_ad"),
                    birkat = GetDbl(rd, "sto_birim2_katsayi"),
                    ucuncukat = GetDbl(rd, "sto_birim3_katsayi"),
                    dorductukat = GetDbl(rd, "sto_birim4_katsayi"),
                    birim_pntr = GetInt(rd, "sip_birim_pntr"),
                    miktar1 = GetDbl(rd, "sip_miktar"),
                    eldenmiktar = GetDbl(rd, "eldeki_miktar"),
                    lotNo = partiLotStr,
                    tevkifatid = GetInt(rd, "sip_Tevkifat_turu"),
                    atarih = GetStr(rd, "sip_teslim_tarih"),
                    birimfiyat = birimFi,
                    tutar = birimFi * GetDbl(rd, "sip_miktar"),
                    alisFi = alisFi,
                    karOran = karOran,
                    seriNoData = seriNoData,
                    durum = durum,
                    durum1 = durum1,
                    detay_takip = detayTakip,
                    vergi = kdvInfo,
                    sip_masvergi = GetStr(rd, "sip_masvergi"),
                    sip_vergi = GetDbl(rd, "sip_vergi"),
                    iskonto1 = GetDbl(rd, "sip_iskonto_1"),
                    iskonto2 = GetDbl(rd, "sip_iskonto_2"),
                    iskonto3 = GetDbl(rd, "sip_iskonto_3"),
                    iskonto4 = GetDbl(rd, "sip_iskonto_4"),
                    iskonto5 = GetDbl(rd, "sip_iskonto_5"),
                    iskonto6 = GetDbl(rd, "sip_iskonto_6"),
                    iskontotutari_1 = GetInt(rd, "sip_iskonto1"),
                    iskontotutari_2 = GetInt(rd, "sip_iskonto2"),
                    iskontotutari_3 = GetInt(rd, "sip_iskonto3"),
                    iskontotutari_4 = GetInt(rd, "sip_iskonto4"),
                    iskontotutari_5 = GetInt(rd, "sip_iskonto5"),
                    iskontotutari_6 = GetInt(rd, "sip_iskonto6"),
                    masraf1 = GetDbl(rd, "sip_masraf_1"),
                    masraf2 = GetDbl(rd, "sip_masraf_2"),
                    masraf3 = GetDbl(rd, "sip_masraf_3"),
                    masraf4 = GetDbl(rd, "sip_masraf_4"),
                    masraftutari_1 = GetInt(rd, "sip_masraf1"),
                    masraftutari_2 = GetInt(rd, "sip_masraf2"),
                    masraftutari_3 = GetInt(rd, "sip_masraf3"),
                    masraftutari_4 = GetInt(rd, "sip_masraf4"),
                    toplam = GetDbl(rd, "sip_tutar"),
                    aciklama = GetStr(rd, "sip_aciklama"),
                    adet = GetStr(rd, "sip_teklif_uid"),
                    isEditable = "true",
                    option1 = 0,
                    point = GetStr(rd, "proje_kodu"),
                    description_ = GetStr(rd, "sorm_kodu"),
                    depoKodu = GetInt(rd, "depo_kodu"),
                    otvToplam = GetDbl(rd, "sip_otvtutari"),
                    otvUygula = 0,
                    stOtvUygula = GetStr(rd, "sto_otvuygulama"),
                    stOtvTutar = GetDbl(rd, "sto_otvtutar"),
                    stOtvBirim = GetStr(rd, "sto_otvbirimi"),
                    option12 = 0,
                    depo_isim = 0
                });

                // The header fields are reassigned on every line. Because lines are sorted by
                // sip_satirno, the returned header reflects the line with the highest sequence
                // number.
                createUser = GetStr(rd, "sip_create_user");
                evrakSeriOut = GetStr(rd, "sip_evrakno_seri");
                evrakSiraOut = GetStr(rd, "sip_evrakno_sira");
                tarihOut = GetStr(rd, "sip_tarih");
                teslimTarihiOut = GetStr(rd, "sip_teslim_tarih");
                belgeNoOut = GetStr(rd, "sip_belgeno");
                belgeTarihiOut = GetStr(rd, "sip_belge_tarih");
                // An empty payment-plan number is reported as "0", which matches the default used
                // when there are no lines.
                odemePlaniOut = string.IsNullOrEmpty(GetStr(rd, "sip_opno")) ? "0" : GetStr(rd, "sip_opno");
                sorumluOut = GetStr(rd, "cari_per_kod");
                teslimTuruOut = GetStr(rd, "sip_teslimturu");
                cariKoduOut = GetStr(rd, "cari_kodu");
                cariIsmiOut = GetStr(rd, "cari_ismi");
                dovizOut = GetInt(rd, "sip_doviz_cinsi");
                // The rate shown for the header is forced to 1.0 when sip_doviz_cinsi is 0,
                // otherwise the raw rate of the last line, which may itself be 0.
                dovizKuruOut = dovizOut == 0 ? 1.0 : p;
                gecerlilikOut = GetStr(rd, "sip_gecerlilik_tarihi");
                sormMerkOut = GetStr(rd, "sorm_kodu");
                projeOut = GetStr(rd, "proje_kodu");
                depoOut = GetStr(rd, "depo_kodu");
                adresNoOut = GetInt(rd, "sip_adresno");
                // Only the last line's withholding type reaches tevkifatData, even though each
                // grid entry also carries its own tevkifatid.
                tevTur = GetInt(rd, "sip_Tevkifat_turu");
            }

            // A type of 0, or any unmapped type, yields rate 0.0 and code 0.
            var tevInfo = MapTevkifatTuru(tevTur);

            return new
            {
                masterData = new
                {
                    serviceAutoId = adresNoOut,
                    createUser = createUser,
                    evrak_seri = evrakSeriOut,
                    evrak_sira = evrakSiraOut,
                    evrak_tarih = tarihOut,
                    belge_no = belgeNoOut,
                    belge_tarih = belgeTarihiOut,
                    evrak_teslim_tarihi = teslimTarihiOut,
                    odeme_plani = odemePlaniOut,
                    cari_sormerk = sormMerkOut,
                    sorumlu_kod = sorumluOut,
                    teslim_turu = teslimTuruOut,
                    cari_kodu = cariKoduOut,
                    cari_ismi = cariIsmiOut,
                    opType = 0,
                    dovizText = dovizOut,
                    dovizType = dovizKuruOut,
                    gecerlilik_tarihi = gecerlilikOut,
                    proje_kodu = projeOut,
                    depo_kodu = depoOut,
                    masterInfoDifferent = grid.Count > 0 ? "true" : "false"
                },
                gridData = grid,
                tevkifatData = new
                {
                    tevkifatKodu = tevTur,
                    tevkifatOrani = tevInfo.Rate,
                    tevkifatAciklamasi = tevInfo.Code
                }
            };
        }

        /// <summary>
        /// Maps a withholding type number to a rate and a code. For example, type 8 gives (0.2,
        /// 102). The code is typed as object because one case returns a string instead of a number.
        /// </summary>
        internal static (double Rate, object Code) MapTevkifatTuru(int turu)
        {
            switch (turu)
            {
                case 8: return (0.2, 102);
                case 1: return (0.3, 31);
                case 3: return (0.4, 21);
                case 9: return (0.5, 105);
                case 10: return (0.7, 107);
                case 2: return (0.9, 91);
                // This is the only case whose code is text; every other case returns an int.
                case 7: return (1.0, "TAM");
                case 4: return (0.33, 32);
                case 5: return (0.16, 61);
                case 6: return (0.8, 45);
                // Unknown types, including 0 and negatives, fall through to a zero rate and a zero
                // code.
                default: return (0.0, 0);
            }
        }

        public async Task<object> SendServiceFormEmailAsync(int serviceId, string email, string cc = "")
        {
            await LogWriteAsync("teknik-servis", serviceId, 1, $"Servis formu e-posta denemesi ({email}, CC: {cc}) — Faz 2 bekleniyor, GÖNDERİLMEDİ.");
            return new
            {
                result = "error",
                message = "Servis formu e-posta ile gönderme bu EXE sürümünde henüz desteklenmiyor (Faz 2'de eklenecek)."
            };
        }

        /// <summary>
        /// Resolves a customer account code and returns a list of e-mail addresses for it. When
        /// gelismisMi is false the code comes from the service record. When it is true the id
        /// refers to a form row, and the code is resolved through that form.
        /// </summary>
        public async Task<List<string>> GetMusteriMailAdresleriAsync(int servisId, bool gelismisMi = false, string formTipi = "")
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            string cariKod = "";
            var ekAdresler = new List<string>();

            // In the simple path, the service record's musteri column is used directly as the
            // account code. A missing row or a NULL value leaves it empty, and then no addresses
            // are looked up.
            if (!gelismisMi)
            {
                using var cmd = new SqlCommand("SELECT musteri FROM CALDEVAN_istak WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@id", servisId);
                var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                cariKod = val != null && val != DBNull.Value ? val.ToString() ?? "" : "";
            }
            else
            {
                // The form table is chosen by a trimmed, case-insensitive match on "kabul". A null
                // or any other value selects the maintenance-form table, so only these two fixed
                // names ever reach the interpolated query.
                string tablo = (string.Equals(formTipi?.Trim(), "kabul", StringComparison.OrdinalIgnoreCase)) ? "CALDEVAN_servis_kabul_formlari" : "CALDEVAN_servis_bakim_formlari";
                string musteriKodu = "";
                int cihazAracSecim = 0;

                try
                {
                    using var cmd = new SqlCommand($"SELECT musteri_kodu, cihaz_arac_secim FROM {tablo} WHERE id = @id", conn);
                    cmd.Parameters.AddWithValue("@id", servisId);
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        musteriKodu = rd["musteri_kodu"] != DBNull.Value ? rd["musteri_kodu"].ToString() ?? "" : "";
                        if (rd["cihaz_arac_secim"] != DBNull.Value)
                            cihazAracSecim = Convert.ToInt32(rd["cihaz_arac_secim"]);
                    }
                }
                catch (SqlException)
                {
                    // A SQL error while reading the form row ends the method with an empty list
                    // rather than an exception.
                    return new List<string>();
                }

                // Selection value 2 treats the form's musteri_kodu as the account code itself. Any
                // other value treats it as an end-user code that still has to be resolved.
                if (cihazAracSecim == 2)
                {
                    cariKod = musteriKodu;
                }
                else
                {
                    // The end-user row supplies both the account code and its own first e-mail
                    // address. That address is kept as an extra, ahead of the account's addresses.
                    if (!string.IsNullOrWhiteSpace(musteriKodu))
                    {
                        using var cmd = new SqlCommand("SELECT TOP 1 tuk_cari_kodu, tuk_email1 FROM SON_KULLANICILAR WITH (NOLOCK) WHERE tuk_kodu = @kod", conn);
                        cmd.Parameters.AddWithValue("@kod", musteriKodu);
                        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                        if (await rd.ReadAsync().ConfigureAwait(false))
                        {
                            cariKod = rd["tuk_cari_kodu"] != DBNull.Value ? rd["tuk_cari_kodu"].ToString() ?? "" : "";
                            string tukEmail = rd["tuk_email1"] != DBNull.Value ? rd["tuk_email1"].ToString() ?? "" : "";
                            if (!string.IsNullOrWhiteSpace(tukEmail))
                                ekAdresler.Add(tukEmail.Trim());
                        }
                    }
                }
            }

            // The result starts with the end-user address, if one was found, and then the
            // account's document addresses are appended.
            var sonuc = new List<string>(ekAdresler);

            if (!string.IsNullOrWhiteSpace(cariKod))
            {
                // Account addresses are fetched only when a non-blank account code was resolved,
                // so the end-user address alone can still be returned.
                var v16Service = new MikroV16Service(_connectionString);
                sonuc.AddRange(await v16Service.GetMusteriMailAdresleriEvraklarAsync(cariKod, 0).ConfigureAwait(false));
            }

            return sonuc
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Collects uppercase contact names for a customer code from two sources into one set.
        /// Names that are identical after uppercasing are kept once.
        /// </summary>
        public async Task<object> GetCustomerContactsAsync(string customerCode)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Collecting into a HashSet removes exact duplicates across both queries.
            var contacts = new HashSet<string>();

            // 1. From Mikro yetkililer
            string q1 = "SELECT RTRIM(mye_isim) + ' ' + RTRIM(mye_soyisim) as yetkili FROM CARI_HESAP_YETKILILERI WHERE mye_cari_kod = @code";
            using (var cmd1 = new SqlCommand(q1, conn))
            {
                cmd1.Parameters.AddWithValue("@code", customerCode);
                using var reader1 = await cmd1.ExecuteReaderAsync();
                while (await reader1.ReadAsync())
                {
                    // A NULL result from the name concatenation reads as DBNull, and its ToString
                    // gives "". That empty entry is removed by the final filter.
                    contacts.Add(reader1["yetkili"].ToString()?.ToUpper() ?? "");
                }
            }

            // 2. From CALDEVAN_istak historically
            string q2 = "SELECT DISTINCT arayan, irtibat FROM CALDEVAN_istak WHERE musteri = @code";
            // This second query runs only after the first reader has been disposed at the end of
            // the using block above.
            using var cmd2 = new SqlCommand(q2, conn);
            cmd2.Parameters.AddWithValue("@code", customerCode);
            using var reader2 = await cmd2.ExecuteReaderAsync();
            while (await reader2.ReadAsync())
            {
                // The caller and the contact person are each added separately when they are not
                // NULL, so one row can add two names.
                if (reader2["arayan"] != DBNull.Value) contacts.Add(reader2["arayan"].ToString()?.ToUpper() ?? "");
                if (reader2["irtibat"] != DBNull.Value) contacts.Add(reader2["irtibat"].ToString()?.ToUpper() ?? "");
            }

            // Removes the empty string that NULL or blank values may have put into the set, and
            // returns the remaining names as a list.
            return contacts.Where(c => !string.IsNullOrEmpty(c)).ToList();
        }
    }
}
