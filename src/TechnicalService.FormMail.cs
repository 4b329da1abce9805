/*
 * Builds a printable service-form HTML page from a view model, and emails a rendered service form
 * to a main address with CC copies. SendServisFormMailAsync reads the JSON payload and gathers CC
 * addresses from three places: the payload, the newest firm-permission config row, and optionally
 * the creator's user record. It then gets the HTML from RenderServisFormHtmlCoreAsync and passes
 * everything to MailService. JsonBoolFlexible reads loosely typed flags for both the payload and
 * the config. The shared tr-TR culture TrTr formats the money amounts in the HTML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TechnicalService
    {
        /// <summary>
        /// Servis formu HTML yapısı.
        /// </summary>
        private static string BuildTeknikDizaynHtml(ServisFormViewModel m)
        {
            // A null field becomes an empty string before encoding, so a missing value renders as
            // blank text rather than throwing.
            string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
            // Two decimals with Turkish grouping, e.g. 1234.5 becomes "1.234,50".
            static string F2(double v) => v.ToString("N2", TrTr);
            // Whole quantities print without decimals and others use invariant formatting, e.g.
            // 3.0 gives "3" and 2.5 gives "2.5" (dot, not comma).
            static string Num(double v) => v == Math.Floor(v) ? ((long)v).ToString(CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);

            // The page is assembled in order: static head and styles, header and customer block,
            // an optional pricing table, then the signature and company footer.
            var sb = new StringBuilder();
            sb.Append(@"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta http-equiv=""Content-Type"" content=""charset=utf-8"" />
<title>Teknik Servis Form</title>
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
            // Header and customer values pass through Enc, but YapilacakIs and Sonuc below are
            // inserted as they are, so any markup they hold is rendered.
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
<div class=""ana-baslik"">Servis Formu</div>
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
{m.YapilacakIs}
</div>
<div class=""baslik-3""><b>İŞLEM SONUCU</b></div>
<div class=""icerik-3"" style=""height:auto;"">
{m.Sonuc}
</div>
<div class=""icerik-4"">
<b>Servis Ücreti :</b>&nbsp;&nbsp; {Enc(m.Ucret)}
</div>
<div class=""clear""></div>
</div>");
            // Siparisler must not be null; when it is empty the whole pricing section, including
            // the totals, is left out.
            if (m.Siparisler.Count > 0)
            {
                sb.Append(@"<div class=""siparisler"">
<div class=""ana-baslik"">Ücretlendirme</div>
<br>
<table>
<tr><th>Ürün Adı</th><th>Birim Fiyat</th><th>Miktar</th><th>Tutar</th></tr>");
                // Starts as the lira symbol so rows with an unknown currency code still get a
                // symbol.
                string lastSym = "₺";
                double toplam = 0, kdv = 0, iskonto = 0;
                foreach (ServisFormSiparisSatiri r in m.Siparisler)
                {
                    // Code 0 gives ₺, 1 gives $ and 2 gives €. Any other code keeps the previous
                    // row's symbol, so the row before it decides which symbol is shown.
                    lastSym = r.DovizCinsi == 0 ? "₺" : r.DovizCinsi == 1 ? "$" : r.DovizCinsi == 2 ? "€" : lastSym;
                    toplam += r.Tutar;
                    kdv += r.Vergi;
                    // All three discount fields are summed into a single discount total.
                    iskonto += r.Iskonto1 + r.Iskonto2 + r.Iskonto3;
                    sb.Append($@"<tr>
<td>{Enc(r.StokIsmi)}</td>
<td>{F2(r.BFiyat)} {lastSym}</td>
<td>{Num(r.Miktar)} {Enc(r.Birim)}</td>
<td style=""text-align:right"">{F2(r.Tutar)} {lastSym}</td>
</tr>");
                }

                sb.Append("</table></div>");
                // Totals use the symbol of the last row. Example: toplam 100, iskonto 10 and kdv
                // 18 give an Ara Toplam of 90 and a Genel Toplam of 108.
                sb.Append($@"<div class=""siparisler-alt"">
<table>
<tr><td>Toplam</td><td>:</td><td align=""right"">{F2(toplam)} {lastSym}</td></tr>
<tr><td>İskonto</td><td>:</td><td align=""right"">{F2(iskonto)} {lastSym}</td></tr>
<tr><td>Ara Toplam</td><td>:</td><td align=""right"">{F2(toplam - iskonto)} {lastSym}</td></tr>
<tr><td>Kdv</td><td>:</td><td align=""right"">{F2(kdv)} {lastSym}</td></tr>
<tr><td>Genel Toplam</td><td>:</td><td align=""right"">{F2(toplam - iskonto + kdv)} {lastSym}</td></tr>
</table>
</div>
<div class=""clear""></div>");
            }

            // The fax part, with its "/ " separator, is added only when FirmaFax is non-empty.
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

        /// <summary>Servis formunu ana adrese ve kopya adreslerine e-posta ile gönderir.</summary>
public async Task<object> SendServisFormMailAsync(JsonElement payload)
{
    // A missing servisId defaults to 0. gelismisMi is true only when the property exists and
    // JsonBoolFlexible accepts it.
    int servisId = GetInt(payload, "servisId", 0);
    bool gelismisMi = payload.TryGetProperty("gelismisMi", out var gm) && JsonBoolFlexible(gm);
    string formTipi = GetStr(payload, "formTipi", "");
    JsonElement fd = default;
    // formData counts only when it is a JSON object; otherwise the main address is empty and the
    // method stops at the next check.
    bool hasFd = payload.TryGetProperty("formData", out fd) && fd.ValueKind == JsonValueKind.Object;
    string ana = hasFd ? GetStr(fd, "anaMailAdresi", "") : "";
    // Returns before any database work, so no connection is opened for a request that has no main
    // address.
    if (string.IsNullOrWhiteSpace(ana)) return new { status = "error", message = "Ana e-posta adresi girilmedi." };
    List<string> ccList = new();
    // Only non-blank string entries are taken; numbers, nulls and blank strings in the array are
    // skipped.
    if (hasFd && fd.TryGetProperty("ccMailAdresleri", out var ccArr) && ccArr.ValueKind == JsonValueKind.Array)
        foreach (var item in ccArr.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                ccList.Add(item.GetString()!);
    // This one connection serves both the settings read and the creator lookup.
    using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync().ConfigureAwait(false);
    var (mailKopyCc, olusturanKopya) = await GetTeknikServisMailAyarlariAsync(conn).ConfigureAwait(false);
    // Config addresses are appended after the payload ones without removing duplicates.
    ccList.AddRange(mailKopyCc);
    if (olusturanKopya)
    {
        // Any exception during the creator lookup is caught and ignored, so the mail is still
        // sent, just without the creator's copy.
        try
        {
            int? olusturanId = null;
            // With gelismisMi true, a trimmed, case-insensitive formTipi of "kabul" reads the
            // acceptance-form table, and any other value reads the maintenance-form table. With
            // gelismisMi false, the sorumlusu column of the istak table is used.
            string sqlS = gelismisMi
                ? (string.Equals(formTipi?.Trim(), "kabul", StringComparison.OrdinalIgnoreCase)
                    ? "SELECT olusturan_kullanici_id FROM CALDEVAN_servis_kabul_formlari WHERE id=@id"
                    : "SELECT olusturan_kullanici_id FROM CALDEVAN_servis_bakim_formlari WHERE id=@id")
                : "SELECT sorumlusu FROM CALDEVAN_istak WHERE id=@id";
            using (var cmdS = new SqlCommand(sqlS, conn))
            {
                cmdS.Parameters.AddWithValue("@id", servisId);
                var r = await cmdS.ExecuteScalarAsync().ConfigureAwait(false);
                // A missing row or a DB null leaves olusturanId null.
                if (r != null && r != DBNull.Value) olusturanId = Convert.ToInt32(r);
            }
            // When the record gives no positive id, the payload's kullanici_id is used instead,
            // but only if it is positive.
            if ((!olusturanId.HasValue || olusturanId.Value <= 0))
            {
                int kid = GetInt(payload, "kullanici_id", 0);
                if (kid > 0) olusturanId = kid;
            }
            if (olusturanId.HasValue && olusturanId.Value > 0)
            {
                // Looks up the user's e-mail; a null or blank value adds nothing to the CC list.
                using var cmdU = new SqlCommand("SELECT eposta FROM CALDEVAN_kullanicilar WHERE id=@id", conn);
                cmdU.Parameters.AddWithValue("@id", olusturanId.Value);
                var em = await cmdU.ExecuteScalarAsync().ConfigureAwait(false);
                if (em != null && em != DBNull.Value)
                {
                    string es = em.ToString();
                    if (!string.IsNullOrWhiteSpace(es)) ccList.Add(es);
                }
            }
        }
        catch { }
    }
    // The HTML is rendered only after the CC list is complete. A render failure returns its error
    // message and no mail is sent.
    var (ok, errMsg, html) = await RenderServisFormHtmlCoreAsync(servisId, gelismisMi, formTipi).ConfigureAwait(false);
    if (!ok) return new { status = "error", message = errMsg };
    var _svc = new MailService(_connectionString);
    // The fixed module key "teknik-servis" and servisId are passed along with the recipients,
    // subject, body and sender display name.
    var mailResult = await _svc.SendMailAsync(
        "teknik-servis",
        servisId,
        ana,
        ccList,
        "Destek / Servis / Hizmet Formu",
        html,
        "Pritezo Bilgilendirme Sistemi").ConfigureAwait(false);
    // The mail service's status and message are passed through unchanged.
    return new { status = mailResult.Status, message = mailResult.Message };
}

/// <summary>
/// Accepts JSON true, the strings "true" or "1" (trimmed, any case), or the integer 1. Everything
/// else is false, e.g. "yes", 2, 1.5 or null.
/// </summary>
internal static bool JsonBoolFlexible(JsonElement el)
{
    if (el.ValueKind == JsonValueKind.True) return true;
    if (el.ValueKind == JsonValueKind.False) return false;
    if (el.ValueKind == JsonValueKind.String)
    {
        var s = (el.GetString() ?? "").Trim().ToLowerInvariant();
        return s == "true" || s == "1";
    }
    // TryGetInt32 fails for non-integers such as 1.5, so those fall through to false.
    if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i == 1;
    return false;
}

/// <summary>
/// MAIL YÖNETİMİ&gt;&gt;Firma yetkilendirmesi: teknik servis e-posta listesi ve oluşturan kullanıcıya otomatik CC.
/// </summary>
private static async Task<(List<string> mailCc, bool olusturanKopya)> GetTeknikServisMailAyarlariAsync(SqlConnection conn)
{
    // Defaults: no CC addresses and no creator copy.
    var cc = new List<string>();
    bool olusturanKopya = false;
    try
    {
        // Only the newest config row by id is read.
        using var cmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
        var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // An empty table or a null column returns the defaults.
        if (o != null && o != DBNull.Value)
        {
            // Expects a shape like
            // {"TeknikServis":{"mailAdresleri":[...],"olusturanMailKopyasi":true}}. A parse error
            // is caught and the defaults are returned.
            using var doc = JsonDocument.Parse(o.ToString() ?? "{}");
            if (doc.RootElement.TryGetProperty("TeknikServis", out var ts) && ts.ValueKind == JsonValueKind.Object)
            {
                // Only non-blank string entries become CC addresses.
                if (ts.TryGetProperty("mailAdresleri", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var item in arr.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())) cc.Add(item.GetString()!);
                // The flag is read loosely, so true, "1" and 1 all turn on the creator copy.
                if (ts.TryGetProperty("olusturanMailKopyasi", out var ok)) olusturanKopya = JsonBoolFlexible(ok);
            }
        }
    }
    catch { }
    return (cc, olusturanKopya);
}

        /// <summary>
        /// A mutable filter holder whose list fields start as empty lists, never null, so callers
        /// can add to them without checks.
        /// </summary>
        private sealed class ServisFiltre
        {
            public System.DateTime IlkTarih;
            public System.DateTime SonTarih;
            public int TarihTuru;
            public System.Collections.Generic.List<int> Atanan = new System.Collections.Generic.List<int>();
            public System.Collections.Generic.List<string> SecilenMusteriler = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<int> Durumlar = new System.Collections.Generic.List<int>();
            public System.Collections.Generic.List<int> Projeler = new System.Collections.Generic.List<int>();
        }

        /// <summary>
        /// Shared Turkish culture used by F2 for number grouping and the decimal comma.
        /// </summary>
        private static readonly System.Globalization.CultureInfo TrTr = new System.Globalization.CultureInfo("tr-TR");

    }
}
