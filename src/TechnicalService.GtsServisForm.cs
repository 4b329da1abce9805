/*
 * Builds the HTML for one technical-service form, either an acceptance form or a maintenance form.
 * It reads the form row, then resolves the customer's name, phone, e-mail and address from either
 * the end-user table or the account tables. It also gathers contract names, the assigned team or
 * users, priced lines from a JSON column, the issuing company's details and a logo, and passes
 * them all to BuildTeknikDizaynHtml. Every query shares one open SqlConnection and runs one after
 * another, each reader closed before the next starts. An invalid id, a missing row or a
 * SqlException while reading that row returns false with a message. Later lookups either fall back
 * to empty values or let their exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TechnicalService
    {
        /// <summary>
        /// Returns (ok, mesaj, html), where mesaj is a Turkish error text on failure and html is
        /// empty unless ok is true.
        /// </summary>
        private async Task<(bool ok, string mesaj, string html)> RenderGtsServisFormHtmlCoreAsync(int formId, string formTipi)
        {
            // This check runs before any connection is opened, so ids of zero or below cost no
            // database round trip.
            if (formId <= 0)
                return (false, "Geçersiz form id.", "");

            // Only "kabul" (trimmed, any case) selects the acceptance tables; null, empty or any
            // other value selects the maintenance tables.
            bool kabulMu = string.Equals((formTipi ?? "").Trim(), "kabul", StringComparison.OrdinalIgnoreCase);
            // Both table names are concatenated straight into SQL text at the form query and the
            // assignee query, so they must remain these fixed literals.
            string tablo = kabulMu ? "CALDEVAN_servis_kabul_formlari" : "CALDEVAN_servis_bakim_formlari";
            string atananlarTablo = kabulMu ? "CALDEVAN_servis_kabul_formu_atananlar" : "CALDEVAN_servis_bakim_formu_atananlar";

            using var conn = new Microsoft.Data.SqlClient.SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // The case-insensitive comparer lets Get and RowStr find columns whatever casing the
            // database returns; DB nulls are stored as null.
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The LEFT JOIN keeps forms with no matching service type, leaving servis_tipi_adi
                // null, which later reads as "".
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT f.*, gst.adi AS servis_tipi_adi
                    FROM " + tablo + " f\n                    LEFT JOIN CALDEVAN_gts_servis_tipleri gst ON gst.id = f.servis_tipi\n                    WHERE f.id = @id", conn);
                cmd.Parameters.AddWithValue("@id", formId);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                // Returning here still disposes the reader and command through their using
                // declarations.
                if (!await rd.ReadAsync().ConfigureAwait(false))
                    return (false, kabulMu ? "Servis kabul formu bulunamadı." : "Servis bakım formu bulunamadı.", "");
                // Every column is copied into row so the reader can close at the end of this try.
                // The later queries reuse the same connection, which by default allows only one
                // open reader at a time.
                for (int i = 0; i < rd.FieldCount; i++)
                    row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                return (false, "Gelişmiş teknik servis kayıtları okunamadı: " + ex.Message, "");
            }

            // The number is the series prefix plus the id left-padded to eight digits, e.g. prefix
            // "A" and id 42 give "A00000042"; ids longer than eight digits are kept whole.
            string seri = await GetServisFormSerisiAsync(conn).ConfigureAwait(false);
            string servisNo = seri + formId.ToString().PadLeft(8, '0');
            string tarih = Get("kabul_tarihi");
            // Acceptance forms show the estimated delivery date and maintenance forms the actual
            // delivery date, both formatted by Get.
            string sonTarih = kabulMu ? Get("tahmini_teslim_tarihi") : Get("teslim_tarihi");
            string isTipi = WebUtility.HtmlEncode(RowStr("servis_tipi_adi"));
            string yapilacakIs = WebUtility.HtmlEncode(RowStr("ariza_aciklamasi"));
            // For maintenance the performed work and final status are joined with a space and
            // trimmed, so an empty part leaves no stray space.
            string sonuc = WebUtility.HtmlEncode(kabulMu ? RowStr("notlar") : (RowStr("yapilan_islemler") + " " + RowStr("son_durum_aciklamasi")).Trim());
            string arayan = WebUtility.HtmlEncode(RowStr("talepEdenKisi"));
            // The contact field reuses the requester's already-encoded name.
            string irtibat = arayan;

            string musteriKodu = RowStr("musteri_kodu");
            int cihazArac = 0;
            // A missing, null or non-numeric selection leaves cihazArac at 0; only the value 2
            // makes musteri_kodu count as an account code.
            if (row.TryGetValue("cihaz_arac_secim", out var caV) && caV != null && caV != DBNull.Value)
            {
                try { cihazArac = Convert.ToInt32(caV); } catch { cihazArac = 0; }
            }
            bool cariMu = cihazArac == 2;
            string cariKodu = cariMu ? musteriKodu : "";

            string ad = "", tel = "", posta = "", adres = "";
            // In the end-user branch, musteri_kodu is looked up in SON_KULLANICILAR, and the
            // account code comes from that row rather than from the form.
            if (!cariMu && !string.IsNullOrWhiteSpace(musteriKodu))
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"SELECT TOP 1 tuk_ismi, tuk_cari_kodu,
                        tuk_Adr1_Cadde, tuk_Adr1_Sokak, tuk_Adr1_Ilce, tuk_Adr1_Il,
                        tuk_Tel1_TelNo1, tuk_email1
                    FROM SON_KULLANICILAR WITH (NOLOCK) WHERE tuk_kodu = @kod", conn);
                cmd.Parameters.AddWithValue("@kod", musteriKodu);
                // The reader sits in its own block so it is closed before the fallback title query
                // runs on the same connection.
                using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        ad = Gs(rd, "tuk_ismi");
                        tel = Gs(rd, "tuk_Tel1_TelNo1");
                        posta = Gs(rd, "tuk_email1");
                        // Parts join as "street road district/province"; Trim removes only outer
                        // spaces, so all-empty parts still give "/".
                        adres = $"{Gs(rd, "tuk_Adr1_Cadde")} {Gs(rd, "tuk_Adr1_Sokak")} {Gs(rd, "tuk_Adr1_Ilce")}/{Gs(rd, "tuk_Adr1_Il")}".Trim();
                        cariKodu = Gs(rd, "tuk_cari_kodu");
                    }
                }
                // When the end user has no name but is linked to an account, the account title is
                // used as the name.
                if (string.IsNullOrWhiteSpace(ad) && !string.IsNullOrWhiteSpace(cariKodu))
                {
                    using var cmdCa = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 cari_unvan1 FROM CARI_HESAPLAR WITH (NOLOCK) WHERE cari_kod=@kod", conn);
                    cmdCa.Parameters.AddWithValue("@kod", cariKodu);
                    var o = await cmdCa.ExecuteScalarAsync().ConfigureAwait(false);
                    // ExecuteScalarAsync yields null when no row matches, which is handled the
                    // same as a DB null.
                    ad = o == null || o == DBNull.Value ? "" : o.ToString() ?? "";
                }
            }
            else if (cariMu && !string.IsNullOrWhiteSpace(cariKodu))
            {
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"SELECT TOP 1 cari_unvan1, cari_CepTel, cari_EMail FROM CARI_HESAPLAR WITH (NOLOCK) WHERE cari_kod=@kod", conn))
                {
                    cmd.Parameters.AddWithValue("@kod", cariKodu);
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        ad = rd["cari_unvan1"] == DBNull.Value ? "" : rd["cari_unvan1"].ToString() ?? "";
                        tel = rd["cari_CepTel"] == DBNull.Value ? "" : rd["cari_CepTel"].ToString() ?? "";
                        posta = rd["cari_EMail"] == DBNull.Value ? "" : rd["cari_EMail"].ToString() ?? "";
                    }
                }
                // Of the account's addresses, the one with the lowest adr_adres_no is used.
                using var cmdA = new Microsoft.Data.SqlClient.SqlCommand(@"SELECT TOP 1 adr_cadde, adr_sokak, adr_ilce, adr_il
                    FROM CARI_HESAP_ADRESLERI WITH (NOLOCK) WHERE adr_cari_kod=@kod ORDER BY adr_adres_no", conn);
                cmdA.Parameters.AddWithValue("@kod", cariKodu);
                using var rdA = await cmdA.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rdA.ReadAsync().ConfigureAwait(false))
                {
                    string cadde = rdA["adr_cadde"] == DBNull.Value ? "" : rdA["adr_cadde"].ToString() ?? "";
                    string sokak = rdA["adr_sokak"] == DBNull.Value ? "" : rdA["adr_sokak"].ToString() ?? "";
                    string ilce = rdA["adr_ilce"] == DBNull.Value ? "" : rdA["adr_ilce"].ToString() ?? "";
                    string il = rdA["adr_il"] == DBNull.Value ? "" : rdA["adr_il"].ToString() ?? "";
                    adres = $"{cadde} {sokak} {ilce}/{il}".Trim();
                }
            }

            // Encoding happens only after both branches, so the raw values were the ones used as
            // query parameters.
            ad = WebUtility.HtmlEncode(ad);
            tel = WebUtility.HtmlEncode(tel);
            posta = WebUtility.HtmlEncode(posta);
            adres = WebUtility.HtmlEncode(adres);

            string sozlesmeAdlari = "";
            // Contracts are keyed by the account code, which in the end-user branch may have come
            // from the end-user row.
            if (!string.IsNullOrWhiteSpace(cariKodu))
            {
                try
                {
                    // The table-ensure call sits inside the try, so its failure, like a query
                    // failure, just leaves the contract list empty.
                    var mkSoz = new MikroV16Service(_connectionString);
                    await mkSoz.EnsureSozlesmeTablolariAsync().ConfigureAwait(false);
                    using var cmdS = new Microsoft.Data.SqlClient.SqlCommand(@"
                        SELECT st.adi AS sozlesme_adi FROM CALDEVAN_musteri_v2_sozlesme s
                        LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                        WHERE s.musteri_id = @id", conn);
                    cmdS.Parameters.AddWithValue("@id", cariKodu);
                    using var rdS = await cmdS.ExecuteReaderAsync().ConfigureAwait(false);
                    // Names accumulate with a trailing slash, e.g. "A/" then "A/B/".
                    while (await rdS.ReadAsync().ConfigureAwait(false))
                    {
                        if (rdS["sozlesme_adi"] != DBNull.Value)
                            sozlesmeAdlari += rdS["sozlesme_adi"].ToString() + "/";
                    }
                }
                catch { }
            }
            // "A/B/" becomes "A/B"; with no contracts the text "Sözleşme Yok" is shown instead.
            sozlesmeAdlari = string.IsNullOrEmpty(sozlesmeAdlari) ? "Sözleşme Yok" : sozlesmeAdlari.TrimEnd('/');
            sozlesmeAdlari = WebUtility.HtmlEncode(sozlesmeAdlari);

            // A team code on the form wins; only without one are the individually assigned users
            // listed.
            string ekipKodu = RowStr("ekip");
            var adlar = new List<string>();
            if (string.IsNullOrWhiteSpace(ekipKodu))
            {
                // This query has no try, so its exceptions propagate. Assignments whose user row
                // is missing give a null name and are skipped.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT k.tamad FROM " + atananlarTablo + " a LEFT JOIN CALDEVAN_kullanicilar k ON k.id = a.kullanici_id WHERE a.servis_formu_id=@id", conn);
                cmd.Parameters.AddWithValue("@id", formId);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await rd.ReadAsync().ConfigureAwait(false))
                {
                    string ad0 = rd["tamad"] == DBNull.Value ? "" : rd["tamad"].ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(ad0)) adlar.Add(ad0);
                }
            }
            else
            {
                try
                {
                    using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 ekip_adi FROM CALDEVAN_ekipler WHERE ekip_kodu=@k", conn);
                    cmd.Parameters.AddWithValue("@k", ekipKodu);
                    var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string en = o == null || o == DBNull.Value ? "" : o.ToString() ?? "";
                    // The team name falls back to the raw team code when it is not found or blank,
                    // and also when the lookup throws.
                    adlar.Add(string.IsNullOrWhiteSpace(en) ? ekipKodu : en);
                }
                catch
                {
                    adlar.Add(ekipKodu);
                }
            }
            // Names are joined with a bare comma, with no space.
            string kullanicibirlestir = WebUtility.HtmlEncode(string.Join(",", adlar));

            var siparisRows = new List<ServisFormSiparisSatiri>();
            double genelToplam = 0;
            // The pricing JSON is expected to be an object with genelToplam and a gridData array.
            // A parse or read error is swallowed, keeping any total and rows already collected.
            string ucretJson = RowStr("ucretlendirme_verileri");
            if (!string.IsNullOrWhiteSpace(ucretJson))
            {
                try
                {
                    using var jdoc = System.Text.Json.JsonDocument.Parse(ucretJson);
                    var root = jdoc.RootElement;
                    if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("genelToplam", out var gt))
                            genelToplam = GtsSayi(gt);
                        if (root.TryGetProperty("gridData", out var grid) && grid.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var el in grid.EnumerateArray())
                            {
                                double birim = GtsAlanSayi(el, "birimFiyat");
                                double miktar = GtsAlanSayi(el, "miktar");
                                // Only an absent tutar falls back to unit price times quantity,
                                // e.g. 10 × 3 = 30. A present but unparsable tutar becomes 0.
                                double tutar = el.TryGetProperty("tutar", out var tEl) ? GtsSayi(tEl) : birim * miktar;
                                string isim = GetStr(el, "isim", "");
                                string cins = GetStr(el, "cinsi", "Stok");
                                // DovizCinsi is cast from a double, so any fraction is truncated.
                                // Name and unit come from GetStr with the fallbacks shown.
                                siparisRows.Add(new ServisFormSiparisSatiri
                                {
                                    StokIsmi = isim,
                                    Birim = GetStr(el, "birim", "ADET"),
                                    BFiyat = birim,
                                    Miktar = miktar,
                                    Tutar = tutar,
                                    Vergi = GtsAlanSayi(el, "vergi_fiyati"),
                                    Iskonto1 = GtsAlanSayi(el, "iskonto1"),
                                    Iskonto2 = GtsAlanSayi(el, "iskonto2"),
                                    Iskonto3 = GtsAlanSayi(el, "iskonto3"),
                                    DovizCinsi = (int)GtsAlanSayi(el, "dovizCinsi")
                                });
                            }
                        }
                    }
                }
                catch { }
            }
            // The total uses the Turkish culture with two decimals, so 1234.5 prints as
            // "1.234,50".
            string ucretStr = genelToplam.ToString("N2", TrTr);

            string subeKodu = "";
            try
            {
                // The branch code is taken from the newest settings row by id; on any error it
                // stays empty.
                using var cmdS = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 sube_kodu FROM CALDEVAN_ebelge_ayarlari ORDER BY id DESC", conn);
                var sc = await cmdS.ExecuteScalarAsync().ConfigureAwait(false);
                subeKodu = sc == null || sc == DBNull.Value ? "" : sc.ToString() ?? "";
            }
            catch { }
            UblGonderenFirma gonderenFirma = null;
            // If the company lookup fails or returns null, every Firma* field below becomes an
            // empty string.
            try { gonderenFirma = await MikroFirmaBilgisiStore.GetGonderenFirmaAsync(conn, subeKodu).ConfigureAwait(false); }
            catch { }

            // Logo is an empty string when no usable logo exists.
            string logo = await GetFirmaLogoDataUriAsync(conn).ConfigureAwait(false);

            // The text fields are already HTML-encoded here, except Logo, Tarih, ServisNo,
            // SonTarih and Ucret, which are passed as built.
            string html = BuildTeknikDizaynHtml(new ServisFormViewModel
            {
                Logo = logo,
                Tarih = tarih,
                ServisNo = servisNo,
                SonTarih = sonTarih,
                IsTipi = isTipi,
                Ad = ad,
                Tel = tel,
                Posta = posta,
                Adres = adres,
                SozlesmeAdlari = sozlesmeAdlari,
                YapilacakIs = yapilacakIs,
                Sonuc = sonuc,
                Ucret = ucretStr,
                Siparisler = siparisRows,
                Kullanicibirlestir = kullanicibirlestir,
                Arayan = arayan,
                Irtibat = irtibat,
                FirmaUnvan = WebUtility.HtmlEncode(gonderenFirma?.Unvan ?? ""),
                FirmaAdres = WebUtility.HtmlEncode(gonderenFirma?.Adres ?? ""),
                FirmaIl = WebUtility.HtmlEncode(gonderenFirma?.Il ?? ""),
                FirmaIlce = WebUtility.HtmlEncode(gonderenFirma?.Ilce ?? ""),
                FirmaTel = WebUtility.HtmlEncode(gonderenFirma?.Tel ?? ""),
                FirmaFax = WebUtility.HtmlEncode(gonderenFirma?.Fax ?? ""),
                FirmaWeb = WebUtility.HtmlEncode(gonderenFirma?.WebSitesi ?? ""),
                FirmaMail = WebUtility.HtmlEncode(gonderenFirma?.Mail ?? ""),
            });
            return (true, "", html);

            // Get formats DateTime values as dd.MM.yyyy in the Turkish culture and turns missing
            // or null columns into "".
            string Get(string k)
            {
                if (!row.TryGetValue(k, out var v) || v == null || v == DBNull.Value)
                    return "";
                return v is DateTime dt ? dt.ToString("dd.MM.yyyy", TrTr) : v.ToString() ?? "";
            }

            string RowStr(string k)
            {
                // Unlike Get, RowStr applies no date formatting, just ToString or "".
                return row.TryGetValue(k, out var v) && v != null && v != DBNull.Value ? v.ToString() ?? "" : "";
            }

            // Reading by name through the reader indexer throws if the column is not in the select
            // list, so names passed here must match the queries.
            static string Gs(Microsoft.Data.SqlClient.SqlDataReader r, string k)
            {
                return r[k] == DBNull.Value ? "" : r[k].ToString() ?? "";
            }
        }

        /// <summary>
        /// Numbers are read directly. Strings are trimmed, then tried in the invariant culture and
        /// then in the Turkish culture, so "3.5" gives 3.5. Empty strings, unparsable text and
        /// every other JSON kind give 0.
        /// </summary>
        internal static double GtsSayi(System.Text.Json.JsonElement el)
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
                return el.GetDouble();
            if (el.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                string t = (el.GetString() ?? "").Trim();
                if (t.Length == 0) return 0;
                if (double.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d))
                    return d;
                if (double.TryParse(t, System.Globalization.NumberStyles.Any, TrTr, out var d2))
                    return d2;
            }
            return 0;
        }

        private static double GtsAlanSayi(System.Text.Json.JsonElement obj, string ad)
        {
            // A non-object element or a missing property yields 0 instead of throwing.
            if (obj.ValueKind != System.Text.Json.JsonValueKind.Object || !obj.TryGetProperty(ad, out var p))
                return 0;
            return GtsSayi(p);
        }

        private static async Task<string> GetFirmaLogoDataUriAsync(Microsoft.Data.SqlClient.SqlConnection conn)
        {
            try
            {
                // The newest file in the 'firma-logo' folder, by insertion time, is used as the
                // logo.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"SELECT TOP 1 dosya_tip, dosya_icerik FROM CALDEVAN_dosyalar
                    WHERE klasor = 'firma-logo' ORDER BY eklenme_tar DESC", conn);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rd.ReadAsync().ConfigureAwait(false))
                {
                    byte[] bytes = rd["dosya_icerik"] == DBNull.Value ? null : (byte[])rd["dosya_icerik"];
                    // The MIME type defaults to image/png when the stored type is null or empty.
                    string tip = rd["dosya_tip"] == DBNull.Value ? "image/png" : (rd["dosya_tip"].ToString() ?? "").Length > 0 ? rd["dosya_tip"].ToString() : "image/png";
                    if (bytes != null && bytes.Length > 0)
                        return "data:" + tip + ";base64," + Convert.ToBase64String(bytes);
                }
            }
            catch { }
            // An empty string is returned when there is no row, when the content is null or empty,
            // or when any error occurs.
            return "";
        }
    }
}
