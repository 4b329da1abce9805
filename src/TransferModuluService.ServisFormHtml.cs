/*
 * Builds the HTML for one transfer form from a CALDEVAN_transfer_kayitlari row. The method reads
 * that row into a case-insensitive dictionary, then uses its musteri code on the same open
 * connection to fetch the customer's name, phone, mail, first address and contract names. It adds
 * assigned user names, line items parsed from the row's JSON pricing data, sender company details
 * and a logo. It HTML-encodes the text values and hands everything to BuildTransferFormHtml in a
 * ServisFormViewModel. Only a non-positive id or a missing row return (false, message, ""); the
 * contract, line item, VKN and company lookups swallow their own errors and fall back to empty
 * values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QRCoder;
using Serilog;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace alvatix
{
    // ═════════════════════════════════════════════════════════════════════════
    //  TRANSFER ŞABLON HTML ÜRETİMİ
    // ═════════════════════════════════════════════════════════════════════════
    public partial class TransferModuluService
    {
        /// <summary>
        /// CALDEVAN_transfer_kayitlari kaydından transfer formu HTML'ini üretir.
        /// </summary>
        public async Task<(bool ok, string hata, string html)> BuildServisFormHtmlAsync(int servisId)
        {
            // Ids of zero or below are rejected before any table check or connection is made.
            if (servisId <= 0) return (false, "Geçersiz servis id.", "");
            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

            // This one connection serves every query below; each reader's using scope ends before
            // the next command is executed on it.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // ── 1. Ana kayıt ──────────────────────────────────────
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // SELECT * copies every column, so later D/DStr/DInt lookups can read any field by
            // name in any letter case.
            using (var cmd = new SqlCommand("SELECT * FROM CALDEVAN_transfer_kayitlari WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", servisId);
                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                // A missing row ends the method with an error text and empty HTML.
                if (!await r.ReadAsync().ConfigureAwait(false)) return (false, "Transfer kaydı bulunamadı.", "");
                // DBNull columns are stored as null so the helper readers see a plain null.
                for (var i = 0; i < r.FieldCount; i++)
                    row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            }

            // ── 2. Değişkenleri doldur ──
            string musteri    = DStr(row, "musteri");
            // The id is zero-padded to eight digits, e.g. 42 gives "TRF00000042"; PadLeft does not
            // cut ids longer than eight digits.
            string evrakNo    = "TRF" + servisId.ToString().PadLeft(8, '0');
            string tarih      = D("kayit_tarih", row);
            string sonTarih   = D("son_tarih", row);
            // The value is encoded before the empty check, so only a blank code falls back to
            // "Transfer".
            string isTipi     = System.Net.WebUtility.HtmlEncode(DStr(row, "verilen_hizmet_kod"));
            if (string.IsNullOrEmpty(isTipi)) isTipi = "Transfer";
            string yapilacakIs = System.Net.WebUtility.HtmlEncode(DStr(row, "yapilacak_is"));
            string sonuc       = System.Net.WebUtility.HtmlEncode(DStr(row, "sonuc"));
            string arayan      = System.Net.WebUtility.HtmlEncode(DStr(row, "arayan"));
            string irtibat     = System.Net.WebUtility.HtmlEncode(DStr(row, "irtibat"));
            // These start empty so the model still gets strings when musteri is blank or a lookup
            // finds no row.
            string ad = "", tel = "", posta = "", adres = "";

            if (!string.IsNullOrWhiteSpace(musteri))
            {
                // TOP 1 without ORDER BY takes whichever row the server returns first if a
                // cari_kod repeats.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 cari_unvan1, cari_CepTel, cari_EMail FROM CARI_HESAPLAR WHERE cari_kod=@kod", conn))
                {
                    cmd.Parameters.AddWithValue("@kod", musteri);
                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // DBNull becomes "" for each column instead of throwing.
                        ad    = r["cari_unvan1"]  != DBNull.Value ? r["cari_unvan1"].ToString() ?? "" : "";
                        tel   = r["cari_CepTel"]  != DBNull.Value ? r["cari_CepTel"].ToString() ?? "" : "";
                        posta = r["cari_EMail"]    != DBNull.Value ? r["cari_EMail"].ToString() ?? "" : "";
                    }
                }
                // The address with the lowest adr_adres_no is used.
                using (var cmd = new SqlCommand(
                    @"SELECT TOP 1 adr_cadde, adr_sokak, adr_ilce, adr_il
                    FROM CARI_HESAP_ADRESLERI WHERE adr_cari_kod=@kod ORDER BY adr_adres_no", conn))
                {
                    cmd.Parameters.AddWithValue("@kod", musteri);
                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var cadde = r["adr_cadde"] != DBNull.Value ? r["adr_cadde"].ToString() ?? "" : "";
                        var sokak = r["adr_sokak"] != DBNull.Value ? r["adr_sokak"].ToString() ?? "" : "";
                        var ilce  = r["adr_ilce"]  != DBNull.Value ? r["adr_ilce"].ToString() ?? "" : "";
                        var il    = r["adr_il"]    != DBNull.Value ? r["adr_il"].ToString() ?? "" : "";
                        // Trim only strips the outer spaces, so empty parts leave gaps inside;
                        // with all four parts empty the result is "/", not "".
                        adres = $"{cadde} {sokak} {ilce}/{il}".Trim();
                    }
                }
            }

            // The customer values are encoded here, once, after both lookups, so characters such
            // as < and & show as text in the form.
            ad    = System.Net.WebUtility.HtmlEncode(ad);
            tel   = System.Net.WebUtility.HtmlEncode(tel);
            posta = System.Net.WebUtility.HtmlEncode(posta);
            adres = System.Net.WebUtility.HtmlEncode(adres);

            // Contract names are collected as "A/B/" and trimmed after the loop.
            string sozlesmeAdlari = "";
            if (!string.IsNullOrWhiteSpace(musteri))
                try
                {
                    // Errors anywhere in this block, including the table setup, are swallowed;
                    // names gathered before the error are kept.
                    await new MikroV16Service(_connectionString).EnsureSozlesmeTablolariAsync().ConfigureAwait(false);
                    using var cmd = new SqlCommand(@"
                        SELECT st.adi AS sozlesme_adi FROM CALDEVAN_musteri_v2_sozlesme s
                        LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                        WHERE s.musteri_id = @id", conn);
                    // The musteri code is compared against musteri_id.
                    cmd.Parameters.AddWithValue("@id", musteri);
                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await r.ReadAsync().ConfigureAwait(false))
                        if (r["sozlesme_adi"] != DBNull.Value) sozlesmeAdlari += r["sozlesme_adi"].ToString() + "/";
                }
                catch { }
            // For example, "A/B/" becomes "A/B", and no names at all gives "Sözleşme Yok".
            sozlesmeAdlari = string.IsNullOrEmpty(sozlesmeAdlari) ? "Sözleşme Yok" : sozlesmeAdlari.TrimEnd('/');
            sozlesmeAdlari = System.Net.WebUtility.HtmlEncode(sozlesmeAdlari);

            // A one-element id list is passed; if no names come back for this id, the joined value
            // is "".
            var atananDict = await GetAtananAdlariByIsAsync(conn, new List<int> { servisId }).ConfigureAwait(false);
            string kullanicibirlestir = System.Net.WebUtility.HtmlEncode(
                atananDict.TryGetValue(servisId, out var atananlar) ? string.Join(",", atananlar) : "");

            // ── 5. Ücret & sipariş ────────
            double ucret = TransferGenelToplamTs(row);
            // Each gridData entry with a kodu becomes one order line on the form.
            var siparisler = new List<ServisFormSiparisSatiri>();
            // Any parse error drops every line, including those already added, rather than showing
            // a partial list.
            try
            {
                string ucretJson = DStr(row, "ucretlendirme_verileri");
                if (!string.IsNullOrWhiteSpace(ucretJson))
                {
                    using var doc2 = JsonDocument.Parse(ucretJson);
                    var root2 = doc2.RootElement;
                    if (root2.TryGetProperty("gridData", out var gridEl2) && gridEl2.ValueKind == JsonValueKind.Array)
                    {
                        // The row's hizmet_doviz value is applied as the currency of every line.
                        int vt2 = DInt(row, "hizmet_doviz");
                        foreach (var item in gridEl2.EnumerateArray())
                        {
                            var d = JsonElementToDict(item);
                            string kodu = DStr(d, "kodu").Trim();
                            // Entries without kodu are skipped, and an empty isim falls back to
                            // the kodu.
                            if (string.IsNullOrEmpty(kodu)) continue;
                            string isim = DStr(d, "isim").Trim(); if (string.IsNullOrEmpty(isim)) isim = kodu;
                            double fiyat  = DNum(d, "birimFiyat");
                            double miktar = DNum(d, "miktar");
                            // Tutar is price times quantity only, e.g. 12.5 × 4 = 50; tax and the
                            // three discounts are stored beside it, not applied to it.
                            siparisler.Add(new ServisFormSiparisSatiri
                            {
                                StokIsmi = WebUtility.HtmlEncode(isim), Birim = WebUtility.HtmlEncode(DStr(d, "birim")),
                                BFiyat = fiyat, Miktar = miktar, Tutar = fiyat * miktar,
                                Vergi = DNum(d, "vergi_fiyati"), Iskonto1 = DNum(d, "iskonto1"),
                                Iskonto2 = DNum(d, "iskonto2"), Iskonto3 = DNum(d, "iskonto3"),
                                DovizCinsi = vt2,
                            });
                        }
                    }
                }
            }
            catch { siparisler = new List<ServisFormSiparisSatiri>(); }

            // ── 6. UBL firma bilgisi ──
            string gonderenVkn = "";
            // The newest CALDEVAN_ebelge_ayarlari row's sube_kodu is used as the sender VKN; on
            // error it stays "".
            try
            {
                using var cmdVkn = new SqlCommand(
                    "SELECT TOP 1 sube_kodu FROM CALDEVAN_ebelge_ayarlari ORDER BY id DESC", conn);
                var obj = await cmdVkn.ExecuteScalarAsync().ConfigureAwait(false);
                // A null or DBNull scalar also leaves the VKN as "".
                gonderenVkn = obj != null && obj != DBNull.Value ? obj.ToString() ?? "" : "";
            }
            catch { }
            // If the lookup fails, firma stays null and every company field below becomes "".
            UblGonderenFirma? firma = null;
            try { firma = await MikroFirmaBilgisiStore.GetGonderenFirmaAsync(conn, gonderenVkn).ConfigureAwait(false); } catch { }
            string firmaUnvan  = WebUtility.HtmlEncode(firma?.Unvan        ?? "");
            string firmaAdres  = WebUtility.HtmlEncode(firma?.Adres        ?? "");
            string firmaIl     = WebUtility.HtmlEncode(firma?.Il           ?? "");
            string firmaIlce   = WebUtility.HtmlEncode(firma?.Ilce         ?? "");
            string firmaTel    = WebUtility.HtmlEncode(firma?.Tel          ?? "");
            string firmaFax    = WebUtility.HtmlEncode(firma?.Fax          ?? "");
            string firmaWeb    = WebUtility.HtmlEncode(firma?.WebSitesi    ?? "");
            string firmaMail   = WebUtility.HtmlEncode(firma?.Mail         ?? "");

            // Unlike the company lookup, the logo call is not wrapped, so an exception there
            // escapes the method.
            var logo = await GetTransferFirmaLogoDataUriAsync(conn).ConfigureAwait(false);

            // ── 7. Şablon modeli ve render ─────────────────────────
            var model = new ServisFormViewModel
            {
                Logo            = logo,
                Tarih           = tarih,
                ServisNo        = evrakNo,
                SonTarih        = sonTarih,
                IsTipi          = isTipi,
                Ad              = ad,
                Tel             = tel,
                Posta           = posta,
                Adres           = adres,
                SozlesmeAdlari  = sozlesmeAdlari,
                YapilacakIs     = yapilacakIs,
                Sonuc           = sonuc,
                Ucret           = ucret.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
                Siparisler      = siparisler,
                Kullanicibirlestir = kullanicibirlestir,
                Arayan          = arayan,
                Irtibat         = irtibat,
                FirmaUnvan      = firmaUnvan,
                FirmaAdres      = firmaAdres,
                FirmaIl         = firmaIl,
                FirmaIlce       = firmaIlce,
                FirmaTel        = firmaTel,
                FirmaFax        = firmaFax,
                FirmaWeb        = firmaWeb,
                FirmaMail       = firmaMail,
            };
            // Ucret was formatted with tr-TR N2 in the model, so 1234.5 appears as "1.234,50".
            string html = BuildTransferFormHtml(model);
            // An empty error string marks success alongside the rendered HTML.
            return (true, "", html);
        }
    }
}
