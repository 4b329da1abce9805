/*
 * Renders a service form as a printable HTML page from a view model, and answers JSON-payload
 * lookups against SQL Server. The lookups search accounts, list stock and service codes from
 * active contracts, pick a default price for a stock code and gather contact names. Each query
 * method opens its own SqlConnection from _connectionString and disposes it through using. Several
 * of them catch every exception and return empty results instead. The file also holds small static
 * helpers that read values out of string-keyed dictionaries with fallbacks, pair column names with
 * SQL parameters, round amounts and build ledger-line dictionaries.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    // Transfer Modülü servisi.
    public partial class TransferModuluService
    {
        /// <summary>
        /// Builds the whole document in one StringBuilder: a fixed head with inline CSS, then the
        /// header, customer, request, result and fee blocks, an optional pricing table, and the
        /// signature and company footer. Model values in the markup go through Enc, so characters
        /// like &lt; and &amp; are escaped before reaching the page.
        /// </summary>
        private static string BuildTransferFormHtml(ServisFormViewModel m)
        {
            // Null becomes an empty string before encoding, so a missing field renders blank
            // instead of throwing.
            string Enc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
            // Two decimals in Turkish culture, where the group separator is a dot and the decimal
            // separator is a comma: 1234.5 becomes "1.234,50".
            string F2(double v) => v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
            // Whole quantities print without decimals and fractional ones with an invariant dot:
            // 3.0 gives "3", 2.5 gives "2.5".
            string Num(double v) => v == Math.Floor(v) ? ((long)v).ToString(CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            // This block is a plain verbatim string, not interpolated, so the CSS braces need no
            // escaping; moving it into a $@ string would require doubling every brace.
            sb.Append(@"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta http-equiv=""Content-Type"" content=""charset=utf-8"" />
<title>Transfer Formu</title>
<style>
.clear{clear:both;}
.container-a4{width:687px;height:auto;position:relative;margin:auto;}
body{font-family:DejaVu Sans, sans-serif;font-size:11px;}
td{padding:0px;font-size:12px;}
header{width:100%;height:auto;border:0px solid #000;display:flex;justify-content:space-between;align-items:center;}
table{display:table;border-collapse:separate;box-sizing:border-box;text-indent:initial;white-space:normal;line-height:normal;font-weight:normal;font-size:medium;font-style:normal;text-align:start;border-spacing:2px;border-color:gray;font-variant:normal;}
tbody{display:table-row-group;vertical-align:middle;border-color:inherit;}
.ycs-g{width:100%;height:auto;margin:auto;border:0px solid #000;}
.ycs-logo{width:220px;height:auto;border:0px solid #000;}
.header-sag{width:400px;border:0px solid #000;margin-top:-10px;}
.ana-baslik{width:calc(100% - 10px);border-left:10px solid #6990d2;text-align:center;font-size:16px;margin-top:10px;padding:5px;background:#0045ab;color:#fff;}
.baslik-2{width:100%;padding:5px;border:0px solid #000;margin-top:10px;}
.baslik-3{width:100%;padding:5px;border:0px solid #000;margin-top:5px;}
.icerik-1{width:100%;padding:5px;height:auto;border-radius:5px;font-size:12px;border:1px solid #000;margin-top:0px;}
.icerik-2{width:100%;padding:5px;height:auto;border-radius:5px;font-size:12px;border:1px solid #000;margin-top:0px;}
.icerik-3{width:100%;padding:5px;min-height:80px;height:auto;border-radius:5px;font-size:12px;border:1px solid #000;margin-top:0px;}
.icerik-4{width:100%;padding:5px;height:auto;border-radius:5px;font-size:12px;border:1px solid #000;margin-top:10px;}
.icerik-5{width:100%;padding:5px;height:auto;min-height:75px;text-align:center;border-radius:5px;font-size:12px;border:1px solid #000;margin-top:20px;align-items:center;}
.icerik-6{width:100%;padding:5px;text-align:center;height:auto;border-radius:5px;font-size:10px;border:1px solid #000;margin-top:10px;}
.siparisler{width:100%;padding:0px;text-align:justify;height:auto;border-radius:5px;font-size:12px;border:0px solid #000;margin-top:10px;}
.siparisler table{border-collapse:collapse;width:100%;}
.siparisler th{font-size:12px;text-align:left;background:#f2f2f2;padding:5px;}
.siparisler td{font-size:12px;text-align:left;border-bottom:1px solid #f2f2f2;padding:5px;}
.siparisler-alt{width:300px;float:right;margin-top:20px;}
.siparisler-alt table{border-collapse:collapse;width:300px;}
.siparisler-alt td{border-bottom:1px solid #f2f2f2;}
@media print{ body{ -webkit-print-color-adjust:exact; } }
</style>
</head>
<body>
<div class=""container-a4"">
<div style=""border:0px solid #000;width:100%;"">
<header>");
            // Interpolated verbatim string: quotes are doubled, and only the {Enc(...)}
            // placeholders are substituted.
            sb.Append($@"<div class=""ycs-logo""><img src=""{Enc(m.Logo)}"" width=""200""></div>
<div style=""float:right;padding:auto;"" class=""header-sag"">
<table style=""float:right; margin-top:-46px"">
<table style=""width:400px;"">
<tbody>
<tr>
<td width=""80""><b>Talep Tarihi</b></td><td>:</td><td width=""100"">{Enc(m.Tarih)}</td>
<td width=""80""><b>Servis No</b></td><td>:</td><td width=""50"">{Enc(m.ServisNo)}</td>
</tr>
<tr>
<td><b>Teslim Tarihi</b></td><td>:</td><td>{Enc(m.SonTarih)}</td>
<td><b>Hizmet Tipi</b></td><td>:</td><td>{Enc(m.IsTipi)}</td>
</tr>
</tbody>
</table>
</div>
</header>
<div class=""ana-baslik"">Transfer Formu</div>
<div class=""clear""></div>
<div class=""baslik-2""><b>MÜŞTERİ BİLGİLERİ</b></div>
<div class=""icerik-1"">
<table>
<tr><td>Ünvan</td><td>:</td><td>{Enc(m.Ad)}</td></tr>
<tr><td>Tel</td><td>:</td><td>{Enc(m.Tel)}</td></tr>
<tr><td>E-mail</td><td>:</td><td>{Enc(m.Posta)}</td></tr>
<tr><td>Adres</td><td>:</td><td>{Enc(m.Adres)}</td></tr>
<tr><td>Sözleşme</td><td>:</td><td>{Enc(m.SozlesmeAdlari)}</td></tr>
</table>
</div>
<div class=""baslik-3""><b>MÜŞTERİ TALEBİ</b></div>
<div class=""icerik-2"">
{Enc(m.YapilacakIs)}
</div>
<div class=""baslik-3""><b>İŞLEM SONUCU</b></div>
<div class=""icerik-3"" style=""height:auto;"">
{Enc(m.Sonuc)}
</div>
<div class=""icerik-4"">
<b>Servis Ücreti :</b>&nbsp;&nbsp; {Enc(m.Ucret)}
</div>
<div class=""clear""></div>
</div>");

            // Sipariş (Ücretlendirme) tablosu — sipariş varsa eklenir.
            if (m.Siparisler.Count > 0)
            {
                // The pricing table header is written only inside this branch, so a form without
                // order lines has no pricing table at all.
                sb.Append(@"<div class=""siparisler"">
<div class=""ana-baslik"">Ücretlendirme</div>
<br>
<table>
<tr><th>Ürün Adı</th><th>Birim Fiyat</th><th>Miktar</th><th>Tutar</th></tr>");
                // Lira is the starting symbol, used when no row carries a recognised currency
                // code.
                string dovizSimb = "₺";
                double toplam = 0, kdvT = 0, iskT = 0;
                foreach (var s in m.Siparisler)
                {
                    // Codes 0, 1 and 2 pick ₺, $ and €; any other code keeps the previous symbol.
                    // Because the variable outlives the loop, the totals block shows the symbol
                    // left by the last row with a recognised code.
                    dovizSimb = s.DovizCinsi switch { 0 => "₺", 1 => "$", 2 => "€", _ => dovizSimb };
                    // Running sums are taken across all rows in their own amounts, with no
                    // currency conversion between rows.
                    toplam += s.Tutar;
                    kdvT += s.Vergi;
                    // The three discount fields of each row are added into a single discount
                    // total.
                    iskT += s.Iskonto1 + s.Iskonto2 + s.Iskonto3;
                    sb.Append($@"<tr>
<td>{Enc(s.StokIsmi)}</td>
<td>{F2(s.BFiyat)} {dovizSimb}</td>
<td>{Num(s.Miktar)} {Enc(s.Birim)}</td>
<td style=""text-align:right"">{F2(s.Tutar)} {dovizSimb}</td>
</tr>");
                }
                // Closes the item table before the totals block, which floats right beneath it.
                sb.Append("</table></div>");
                // Ara Toplam is toplam minus discounts, and Genel Toplam adds tax on top: toplam
                // 1000, iskT 100, kdvT 180 gives 900 and then 1080.
                sb.Append($@"<div class=""siparisler-alt"">
<table>
<tr><td>Toplam</td><td>:</td><td align=""right"">{F2(toplam)} {dovizSimb}</td></tr>
<tr><td>İskonto</td><td>:</td><td align=""right"">{F2(iskT)} {dovizSimb}</td></tr>
<tr><td>Ara Toplam</td><td>:</td><td align=""right"">{F2(toplam - iskT)} {dovizSimb}</td></tr>
<tr><td>Kdv</td><td>:</td><td align=""right"">{F2(kdvT)} {dovizSimb}</td></tr>
<tr><td>Genel Toplam</td><td>:</td><td align=""right"">{F2(toplam - iskT + kdvT)} {dovizSimb}</td></tr>
</table>
</div>
<div class=""clear""></div>");
            }

            // Signature boxes and the company footer. The fax part, with its "/ " separator,
            // appears only when FirmaFax is non-empty.
            sb.Append($@"<div class=""icerik-5"">
<div style=""margin-top:0px;border:0px solid #000;float:left; margin-left:85px"">Personel<br>{Enc(m.Kullanicibirlestir)}<br></div>
<div style=""margin-top:0px;border:0px solid #000; float:right; margin-right:85px"">Müşteri: Talep Eden / İşlemi Yapılan<br>{Enc(m.Arayan)} / {Enc(m.Irtibat)}<br></div>
<div class=""clear""></div>
</div>
<div class=""icerik-6"">
{Enc(m.FirmaUnvan)}<br>
{Enc(m.FirmaAdres)} {Enc(m.FirmaIl)}/{Enc(m.FirmaIlce)}
<br> Tel/Fax:{Enc(m.FirmaTel)}{(string.IsNullOrEmpty(m.FirmaFax) ? "" : "/ " + Enc(m.FirmaFax))}<br>
{Enc(m.FirmaWeb)} {Enc(m.FirmaMail)}
</div>
</div>
</body>
</html>");
            return sb.ToString();
        }
        // ---- Cari & sözleşme ----
        // Cari arama: cari_baglanti_tipi 1/2 olan ilk 50 cari, ünvana göre sıralı.
        public async Task<object> TedarikciAraAsync(JsonElement payload)
        {
            // The search term is trimmed; an empty term means no text filter, only the TOP 50
            // link-type restriction.
            var ara = GetStr(payload, "ara", "").Trim();
            var list = new List<object>();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            // Rows are capped at 50 and read under NOLOCK. Only accounts whose cari_baglanti_tipi
            // is 1 or 2 are included.
            var sql = @"SELECT TOP 50 cari_kod, cari_unvan1, cari_unvan2 FROM CARI_HESAPLAR WITH (NOLOCK) WHERE cari_baglanti_tipi IN (1,2)";
            // The filter is appended only when a term exists, and one @ara parameter serves all
            // three LIKE tests.
            if (!string.IsNullOrEmpty(ara)) sql += " AND (cari_kod LIKE @ara OR cari_unvan1 LIKE @ara OR cari_unvan2 LIKE @ara)";
            // ORDER BY is appended last so it follows the optional filter clause in either case.
            sql += " ORDER BY cari_unvan1 ASC";
            using var cmd = new SqlCommand(sql, conn);
            // The term is wrapped in % for contains matching. Any % or _ typed by the user also
            // act as LIKE wildcards.
            if (!string.IsNullOrEmpty(ara)) cmd.Parameters.AddWithValue("@ara", "%" + ara + "%");
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                // DBNull columns become empty strings, so the join below never sees null.
                var kod = rd["cari_kod"] != DBNull.Value ? (rd["cari_kod"].ToString() ?? "") : "";
                var u1 = rd["cari_unvan1"] != DBNull.Value ? (rd["cari_unvan1"].ToString() ?? "") : "";
                var u2 = rd["cari_unvan2"] != DBNull.Value ? (rd["cari_unvan2"].ToString() ?? "") : "";
                // Only non-blank title parts are joined with one space: "ABC" and "" give "ABC";
                // "ABC" and "LTD" give "ABC LTD".
                var unvan = string.Join(" ", new[] { u1, u2 }.Where(s => !string.IsNullOrWhiteSpace(s)));
                list.Add(new { kod, unvan });
            }
            // Returns a list of anonymous { kod, unvan } objects in the query's title order.
            return list;
        }
        // Seçili carinin aktif sözleşmelerindeki (bitis_tarihi >= bugün) stok & hizmet kalemleri.
        // Hata olursa boş listeler döner.
        public async Task<object> GetCariSozlesmeKalemleriAsync(JsonElement payload)
        {
            // A missing key yields "", which the blank check below turns into the empty result.
            var cariKodu = GetStr(payload, "cariKodu", "");
            // The same empty shape is returned for a blank account code and for any failure.
            var bos = new { stoklar = new List<string>(), hizmetler = new List<string>() };
            if (string.IsNullOrWhiteSpace(cariKodu)) return bos;
            var stoklar = new List<string>();
            var hizmetler = new List<string>();
            try
            {
                // The contract tables are ensured before the query that reads them, on the same
                // connection string.
                var sv = new MikroV16Service(_connectionString);
                await sv.EnsureSozlesmeTablolariAsync().ConfigureAwait(false);
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                // The LEFT JOIN can yield null stok or hizmetKodu for a contract without a
                // definition row; those values are skipped below. Contracts ending today still
                // count, since the end date is compared against today's date.
                using var cmd = new SqlCommand(@"
                    SELECT st.stok AS stok, st.hizmetKodu AS hizmetKodu
                    FROM CALDEVAN_musteri_v2_sozlesme s
                    LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                    WHERE s.musteri_id = @kod AND s.bitis_tarihi >= CAST(GETDATE() AS DATE)", conn);
                cmd.Parameters.AddWithValue("@kod", cariKodu);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await rd.ReadAsync().ConfigureAwait(false))
                {
                    var stok = rd["stok"] == DBNull.Value ? "" : (rd["stok"].ToString() ?? "").Trim();
                    var hizmet = rd["hizmetKodu"] == DBNull.Value ? "" : (rd["hizmetKodu"].ToString() ?? "").Trim();
                    // Blank values are dropped, so each list holds only real codes.
                    if (!string.IsNullOrEmpty(stok)) stoklar.Add(stok);
                    if (!string.IsNullOrEmpty(hizmet)) hizmetler.Add(hizmet);
                }
            }
            catch { return bos; }
            // Duplicates are removed case-insensitively, keeping the first spelling in the order
            // the rows were read.
            return new
            {
                stoklar = stoklar.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                hizmetler = hizmetler.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };
        }
        /// <summary>
        /// Two-step default price lookup. A positive standard cost wins, with currency code 0.
        /// Failing that, the first non-cancelled sales-list price by list order is used if
        /// positive, with its currency, or null when that column is null. Otherwise, or on any
        /// exception, it returns (0, null).
        /// </summary>
        private async Task<(double fiyat, int? doviz)> StokVarsayilanFiyatAsync(string stokKod)
        {
            var bos = (0d, (int?)null);
            // A null code is treated as empty, so it returns the zero result without touching the
            // database.
            var k = (stokKod ?? "").Trim();
            if (string.IsNullOrEmpty(k)) return bos;
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SqlCommand("SELECT TOP 1 sto_standartmaliyet FROM STOKLAR WITH (NOLOCK) WHERE sto_kod=@k", conn))
                {
                    cmd.Parameters.AddWithValue("@k", k);
                    var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    var mal = v == null || v == DBNull.Value ? 0d : Convert.ToDouble(v);
                    // Zero or negative cost falls through to the sales price list rather than
                    // being returned.
                    if (mal > 0) return (mal, 0);
                }
                // A null sfiyat_iptal counts as not cancelled, the same as 0. The lowest list
                // number is tried first.
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 sfiyat_fiyati, sfiyat_doviz FROM STOK_SATIS_FIYAT_LISTELERI WITH (NOLOCK)
                    WHERE sfiyat_stokkod=@k AND (sfiyat_iptal = 0 OR sfiyat_iptal IS NULL)
                    ORDER BY sfiyat_listesirano ASC", conn))
                {
                    cmd.Parameters.AddWithValue("@k", k);
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        var f = rd["sfiyat_fiyati"] == DBNull.Value ? 0d : Convert.ToDouble(rd["sfiyat_fiyati"]);
                        int? d = rd["sfiyat_doviz"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["sfiyat_doviz"]);
                        // A non-positive list price is not returned, so the method ends with the
                        // zero result.
                        if (f > 0) return (f, d);
                    }
                }
            }
            catch { }
            return bos;
        }
        // Seçili carinin yetkilileri (CARI_HESAP_YETKILILERI) ile bu carinin transfer kayıtlarında
        // geçen arayan/irtibat isimlerinin büyük harfli birleşimi.
        public async Task<object> GetTransferMusteriKontaklariAsync(JsonElement payload)
        {
            // A blank account code returns an empty list without ensuring tables or opening a
            // connection.
            var cariKodu = GetStr(payload, "cariKodu", "");
            if (string.IsNullOrWhiteSpace(cariKodu)) return new List<string>();
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // Names are upper-cased with Turkish rules before insertion, so "ali veli" becomes
            // "ALİ VELİ". The case-insensitive set then merges repeats from both sources.
            var kontaklar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The transfer tables are ensured first because the second query reads
                // CALDEVAN_transfer_kayitlari.
                await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SqlCommand("SELECT mye_isim, mye_soyisim FROM CARI_HESAP_YETKILILERI WITH (NOLOCK) WHERE mye_cari_kod=@kod", conn))
                {
                    cmd.Parameters.AddWithValue("@kod", cariKodu);
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        var isim = rd["mye_isim"] != DBNull.Value ? (rd["mye_isim"].ToString() ?? "") : "";
                        var soyisim = rd["mye_soyisim"] != DBNull.Value ? (rd["mye_soyisim"].ToString() ?? "") : "";
                        // First and last name are joined and trimmed. A row with both parts empty
                        // adds nothing.
                        var k = (isim + " " + soyisim).Trim();
                        if (!string.IsNullOrEmpty(k)) kontaklar.Add(k.ToUpper(tr));
                    }
                }
                // DISTINCT applies to the arayan and irtibat pair, so each column is still added
                // separately and repeats are removed by the set.
                using (var cmd = new SqlCommand("SELECT DISTINCT arayan, irtibat FROM CALDEVAN_transfer_kayitlari WHERE musteri=@kod", conn))
                {
                    cmd.Parameters.AddWithValue("@kod", cariKodu);
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        var a = rd["arayan"] == DBNull.Value ? "" : (rd["arayan"].ToString() ?? "").Trim();
                        var i = rd["irtibat"] == DBNull.Value ? "" : (rd["irtibat"].ToString() ?? "").Trim();
                        if (!string.IsNullOrEmpty(a)) kontaklar.Add(a.ToUpper(tr));
                        if (!string.IsNullOrEmpty(i)) kontaklar.Add(i.ToUpper(tr));
                    }
                }
            }
            catch { }
            // Names come back in the set's enumeration order, not sorted.
            return kontaklar.Where(k => !string.IsNullOrEmpty(k)).ToList();
        }
        /// <summary>
        /// Six payload keys naming document series settings.
        /// </summary>
        static readonly string[] TransferSeriAnahtarlari = { "musteriSiparisSerisi", "musteriFaturaSerisi", "tedarikSiparisSerisi", "faturasizMusteriSiparisSerisi", "faturasizMusteriFaturaSerisi", "faturasizTedarikSiparisSerisi" };
        /// <summary>
        /// Four accepted date-filter period names.
        /// </summary>
        static readonly string[] TransferTarihFiltresiSecenekleri = { "gunluk", "haftalik", "aylik", "yillik" };
        /// <summary>
        /// Maps ERP transfer type codes to Turkish display labels.
        /// </summary>
        static readonly Dictionary<string, string> ErpAktarimEtiketleri = new Dictionary<string, string>
        {
            ["SIPARIS"] = "Müşteri Siparişi",
            ["TEDARIK_SIPARIS"] = "Tedarik Siparişi",
            ["FATURA"] = "Fatura",
            ["KASA_DEKONT"] = "Virman Dekontu"
        };
        /// <summary>
        /// A missing key yields null. S below then turns a missing key or a null value into "".
        /// </summary>
        static object? R(string k, Dictionary<string, object?> g) => g.TryGetValue(k, out var v) ? v : null;
        static string S(string k, Dictionary<string, object?> g) => R(k, g)?.ToString() ?? "";
        static object? V(string k, Dictionary<string, object?> row) => row.TryGetValue(k, out var v) ? v : null;
        static string Vs(string k, Dictionary<string, object?> row) => V(k, row)?.ToString() ?? "";
        /// <summary>
        /// A missing key or null value gives def. An unconvertible value, DBNull included, also
        /// gives def. Strings are parsed with the current culture.
        /// </summary>
        static double Vn(string k, double def, Dictionary<string, object?> row)
        {
            var v = V(k, row);
            if (v == null) return def;
            try { return Convert.ToDouble(v); } catch { return def; }
        }
        /// <summary>
        /// Like Vn, but Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2
        /// and 3.5 gives 4.
        /// </summary>
        static int Vi(string k, int def, Dictionary<string, object?> row)
        {
            var v = V(k, row);
            if (v == null) return def;
            try { return Convert.ToInt32(v); } catch { return def; }
        }
        /// <summary>
        /// Keeps cols and pars in step, so index i of each refers to the same column. Null is
        /// stored as DBNull and the parameter is named "@" plus the column name.
        /// </summary>
        static void Add(string col, object? val, List<string> cols, List<SqlParameter> pars)
        {
            cols.Add(col);
            pars.Add(new SqlParameter("@" + col, val ?? (object)DBNull.Value));
        }
        /// <summary>
        /// Same missing-key-to-null and missing-or-null-to-"" lookups as R and S, under other
        /// names.
        /// </summary>
        static object? Rr(string k, Dictionary<string, object?> g) => g.TryGetValue(k, out var v) ? v : null;
        static string Sr(string k, Dictionary<string, object?> g) => Rr(k, g)?.ToString() ?? "";
        static object? Pt(string k, Dictionary<string, object?> g) => g.TryGetValue(k, out var v) ? v : null;
        static string Pts(string k, Dictionary<string, object?> g) => Pt(k, g)?.ToString() ?? "";
        /// <summary>
        /// A tax number with no total gives 0.
        /// </summary>
        static double Vt(int no, Dictionary<int, double> vergiTotals) => vergiTotals.TryGetValue(no, out var t) ? t : 0d;
        /// <summary>
        /// Returns vFiyat only for the line whose number equals kdvNo3, and 0 for every other line.
        /// </summary>
        static double Kp(int satirNo, int kdvNo3, double vFiyat) => kdvNo3 == satirNo ? vFiyat : 0d;
        /// <summary>
        /// Midpoints round away from zero: 2.125 gives 2.13, where MidpointRounding.ToEven would
        /// give 2.12.
        /// </summary>
        internal static double R2(double n) => Math.Round(n, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Builds one ledger line with case-insensitive keys. Series, sequence, description, type,
        /// line number and rate come from the arguments, and the evrak type and cinsi are fixed at
        /// 33 and 5. Both dates are set to the current time, and the transfer id goes into belge_no
        /// as text. Account, currency and amount are read from bacak; a rate read as 0 is replaced
        /// by 1.
        /// </summary>
        static Dictionary<string, object?> Bac(Dictionary<string, object?> bacak, int satirNo, int tip, string seri, int transferId, int sira, string aciklama, double altdKur) => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["cha_evrakno_seri"] = seri,
            ["cha_evrakno_sira"] = sira,
            ["cha_evrak_tip"] = 33,
            ["cha_cinsi"] = 5,
            ["cha_tarihi"] = DateTime.Now,
            ["cha_belge_no"] = transferId.ToString(),
            ["cha_belge_tarih"] = DateTime.Now,
            ["cha_aciklama"] = aciklama,
            ["cha_projekodu"] = "",
            ["cha_altd_kur"] = altdKur,
            ["cha_grupno"] = 0,
            ["cha_srmrkkodu"] = "",
            ["cha_vade"] = 0,
            ["cha_satir_no"] = satirNo,
            ["cha_tip"] = tip,
            ["cha_kod"] = DStr(bacak, "cha_kod"),
            ["cha_cari_cins"] = DInt(bacak, "cha_cari_cins"),
            ["cha_d_cins"] = DInt(bacak, "d_cins"),
            ["cha_d_kur"] = DNum(bacak, "d_kur") is var dk && dk != 0 ? dk : 1,
            ["cha_meblag"] = DNum(bacak, "meblag")
        };
        /// <summary>
        /// A missing key or any non-DateTime value gives ""; dates are formatted with the invariant
        /// culture.
        /// </summary>
        static string D(string k, Dictionary<string, object?> row)
        {
            var v = row.TryGetValue(k, out var o) ? o : null;
            return v is DateTime d ? d.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Records a monthly amount and currency per trimmed code. Empty codes are skipped, and
        /// when istenen is non-empty only codes in it count, compared case-insensitively. The first
        /// value stored for a code stays; later ones are ignored, with lookups using sonuc's own
        /// comparer.
        /// </summary>
        static void AzAylik(string rawKod, double aylik, int? doviz, List<string> istenen, Dictionary<string, (double, int?)> sonuc)
        {
            var k = (rawKod ?? "").Trim();
            if (string.IsNullOrEmpty(k)) return;
            if (istenen.Count > 0 && !istenen.Contains(k, StringComparer.OrdinalIgnoreCase)) return;
            if (sonuc.ContainsKey(k)) return;
            sonuc[k] = (aylik, doviz);
        }
    }
}
