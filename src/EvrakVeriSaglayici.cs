/*
 * Reads one sales invoice from SQL Server into the field layout that Katalog advertises, for
 * document types that HasProvider accepts. GetDataAsync routes by normalized type to
 * SatisFaturasiAsync, which first loads the header row, then uses its cha_guid to load the stock
 * lines. While reading the lines it sums the totals, then writes those totals, their wording and
 * the account balance from CariBakiyeAsync back into the header dictionary. The caller must pass
 * an open connection, which is never opened or closed here. The header and each line are
 * case-insensitive dictionaries keyed by SQL column aliases.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Tasarım Studio için evrak tipine göre alan kataloğu ve belge verisi sağlayan ara yüz.
///   - HasProvider: evrak tipi için sağlayıcı olup olmadığını bildirir
///   - Katalog(): başlık alanları + satır kolonları (fieldName, açıklama)
///   - GetDataAsync(conn, ...): belgeyi okuyup doldurur
/// Etkin tip: "satis-faturasi" (cha_evrak_tip=63).
/// </summary>
internal static class EvrakVeriSaglayici
{
    /// <summary>
    /// Null becomes an empty string and the value is trimmed and lower-cased with invariant
    /// culture, so " Satis-Faturasi " matches "satis-faturasi" in every switch here.
    /// </summary>
    private static string Norm(string? e) => (e ?? "").Trim().ToLowerInvariant();

    public static bool HasProvider(string? evrak) => Norm(evrak) == "satis-faturasi";

    /// <summary>Tüm alanlar + satır-kolonları (fieldName, açıklama) — Tasarım Studio'daki alan haritası buna göre kurulur.</summary>
    public static (List<(string, string)> baslik, List<(string, string)> satir)? Katalog(string? evrak)
    {
        // Unknown types return null rather than empty lists. Each pair is (fieldName, label), and
        // field names must match the SQL aliases in SatisFaturasiAsync for the designer to find
        // values.
        return Norm(evrak) switch
        {
            "satis-faturasi" => (
                new List<(string, string)>
                {
                    ("cari_kod","Cari Kodu"), ("cari_unvan1","Cari Ünvan"), ("cari_unvan2","Cari Ünvan 2"),
                    ("vergi_dairesi","Vergi Dairesi"), ("vergi_no","Vergi / TC No"), ("cari_adres","Cari Adres"),
                    ("cari_il","İl"), ("telefon","Telefon"), ("email","E-Posta"), ("cari_web","Web"),
                    ("plasiyer","Plasiyer"), ("plasiyer_kod","Plasiyer Kodu"),
                    ("fatura_seri","Fatura Seri"), ("fatura_sira","Fatura Sıra"), ("belge_no","Belge No"),
                    ("fatura_tarihi","Fatura Tarihi"), ("belge_tarihi","Belge Tarihi"), ("aciklama","Açıklama"),
                    ("ettn","ETTN"),
                    ("doviz","Döviz"), ("doviz_adi","Döviz Adı"), ("doviz_kuru","Döviz Kuru"),
                    ("odeme_plani","Ödeme Planı"), ("ticaret_turu","Ticaret Türü"),
                    ("proje_kodu","Proje Kodu"), ("proje_adi","Proje Adı"),
                    ("sorm_kodu","Sorm. Mrk. Kodu"), ("sorm_adi","Sorm. Mrk. Adı"),
                    ("ara_toplam","Ara Toplam"), ("iskonto_toplam","İskonto Toplam"),
                    ("kdv_toplam","KDV Toplam"), ("genel_toplam","Genel Toplam"),
                    ("genel_toplam_yazi","Tutar (Yazıyla)"), ("bakiye","Cari Bakiye")
                },
                new List<(string, string)>
                {
                    ("sira","Sıra"), ("stok_kodu","Stok Kodu"), ("stok_adi","Stok Adı"), ("barkod","Barkod"),
                    ("birim","Birim"), ("miktar","Miktar"), ("birim_fiyat","Birim Fiyat"),
                    ("iskonto","İskonto"), ("iskonto1","İskonto 1"), ("iskonto2","İskonto 2"), ("iskonto3","İskonto 3"),
                    ("kdv_orani","KDV %"), ("kdv_tutar","KDV Tutarı"), ("net_tutar","Net Tutar"), ("tutar","Tutar"),
                    ("depo","Depo"), ("satir_aciklama","Satır Açıklama")
                }),
            _ => null
        };
    }

    /// <summary>
    /// Returns null both for an unsupported type and for an invoice whose seri/sira has no matching
    /// header row.
    /// </summary>
    public static async Task<(Dictionary<string, object?> baslik, List<Dictionary<string, object?>> satirlar)?> GetDataAsync(SqlConnection conn, string? evrak, string seri, int sira)
    {
        return Norm(evrak) switch
        {
            "satis-faturasi" => await SatisFaturasiAsync(conn, seri, sira).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>Satış faturası okuyucu: başlık, kalemler, dip-toplamlar ve cari bakiye.</summary>
    private static async Task<(Dictionary<string, object?>, List<Dictionary<string, object?>>)?> SatisFaturasiAsync(SqlConnection conn, string seri, int sira)
    {
        // Case-insensitive keys let designer field names match aliases regardless of case. The
        // header also keeps columns absent from Katalog, such as cha_guid and doviz_no.
        var header = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Both values are carried out of the first using block: chaGuid keys the line query and
        // cariKod keys the balance lookup.
        string chaGuid = "", cariKod = "";
        string hdrSql = @"
SELECT TOP 1
  vt.cha_Guid          AS cha_guid,
  vt.cha_evrakno_seri  AS fatura_seri,
  vt.cha_evrakno_sira  AS fatura_sira,
  vt.cha_belge_no      AS belge_no,
  CONVERT(varchar(10), vt.cha_tarihi, 104)     AS fatura_tarihi,
  CONVERT(varchar(10), vt.cha_belge_tarih, 104) AS belge_tarihi,
  vt.cha_aciklama      AS aciklama,
  vt.cha_uuid          AS ettn,
  vt.cha_d_cins        AS doviz_no,
  vt.cha_altd_kur      AS doviz_kuru,
  vt.cha_ticaret_turu  AS ticaret_turu,
  CASE vt.cha_d_cins WHEN 0 THEN N'TL' WHEN 1 THEN N'USD' WHEN 2 THEN N'EUR' ELSE N'' END AS doviz,
  CASE vt.cha_d_cins WHEN 0 THEN N'Türk Lirası' WHEN 1 THEN N'Amerikan Doları' WHEN 2 THEN N'Euro' ELSE N'' END AS doviz_adi,
  cariler.cari_kod     AS cari_kod,
  cariler.cari_unvan1  AS cari_unvan1,
  cariler.cari_unvan2  AS cari_unvan2,
  cariler.cari_vdaire_adi AS vergi_dairesi,
  cariler.cari_vdaire_no  AS vergi_no,
  cariler.cari_wwwadresi  AS cari_web,
  personel.cari_per_kod   AS plasiyer_kod,
  LTRIM(RTRIM(ISNULL(personel.cari_per_adi,'') + ' ' + ISNULL(personel.cari_per_soyadi,''))) AS plasiyer,
  personel.cari_per_cepno AS telefon,
  personel.cari_per_mail  AS email,
  proje.pro_kodu AS proje_kodu, proje.pro_adi AS proje_adi,
  sorm.som_kod AS sorm_kodu, sorm.som_isim AS sorm_adi,
  odeme.odp_no AS odeme_plani,
  adr.adr_il AS cari_il,
  LTRIM(RTRIM(ISNULL(adr.adr_cadde,'') + ' ' + ISNULL(adr.adr_sokak,'') + ' ' + ISNULL(adr.adr_ilce,'') + ' ' + ISNULL(adr.adr_il,'') + ' ' + ISNULL(adr.adr_ulke,''))) AS cari_adres
FROM CARI_HESAP_HAREKETLERI vt
LEFT OUTER JOIN CARI_PERSONEL_TANIMLARI personel ON vt.cha_satici_kodu = personel.cari_per_kod
LEFT OUTER JOIN CARI_HESAPLAR cariler ON vt.cha_kod = cariler.cari_kod
LEFT OUTER JOIN PROJELER proje ON vt.cha_projekodu = proje.pro_kodu
LEFT OUTER JOIN SORUMLULUK_MERKEZLERI sorm ON vt.cha_srmrkkodu = sorm.som_kod
LEFT OUTER JOIN ODEME_PLANLARI odeme ON vt.cha_vade = odeme.odp_no
OUTER APPLY (SELECT TOP 1 adr_cadde, adr_sokak, adr_ilce, adr_il, adr_ulke
             FROM CARI_HESAP_ADRESLERI WHERE adr_cari_kod = cariler.cari_kod AND adr_adres_no = vt.cha_adres_no) adr
WHERE vt.cha_evrak_tip = 63 AND ISNULL(vt.cha_evrakno_seri,'') = @seri AND vt.cha_evrakno_sira = @sira AND vt.cha_kasa_hizmet = 0
ORDER BY vt.cha_satir_no ASC";

        // Each command lives in its own block so its reader is disposed before the next command
        // runs. A SqlConnection without MARS allows only one open reader at a time.
        using (var cmd = new SqlCommand(hdrSql, conn) { CommandTimeout = 30 })
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            // TOP 1 with ORDER BY cha_satir_no takes the first movement row of the invoice. No row
            // means the invoice does not exist.
            if (!await rd.ReadAsync().ConfigureAwait(false)) return null;
            // Database nulls are stored as C# null, not DBNull, so consumers need only a null
            // check.
            for (int i = 0; i < rd.FieldCount; i++) header[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            // Null or missing values become empty strings, so the later queries always receive a
            // non-null parameter.
            chaGuid = header.TryGetValue("cha_guid", out var g) ? g?.ToString() ?? "" : "";
            cariKod = header.TryGetValue("cari_kod", out var ck) ? ck?.ToString() ?? "" : "";
        }

        var satirlar = new List<Dictionary<string, object?>>();
        // Totals accumulate as double while the lines stream in, so no second pass over satirlar
        // is needed.
        double araToplam = 0, kdvToplam = 0, iskToplam = 0;
        string satirSql = @"
SELECT
  sth.sth_satirno AS sira,
  sth.sth_stok_kod AS stok_kodu,
  stok.sto_isim AS stok_adi,
  stok.sto_birim1_ad AS birim,
  sth.sth_miktar AS miktar,
  ISNULL(sth.sth_tutar,0) AS tutar,
  CASE WHEN sth.sth_miktar <> 0 THEN ROUND(sth.sth_tutar / sth.sth_miktar, 4) ELSE 0 END AS birim_fiyat,
  ISNULL(sth.sth_iskonto1,0) AS iskonto1,
  ISNULL(sth.sth_iskonto2,0) AS iskonto2,
  ISNULL(sth.sth_iskonto3,0) AS iskonto3,
  (ISNULL(sth.sth_iskonto1,0)+ISNULL(sth.sth_iskonto2,0)+ISNULL(sth.sth_iskonto3,0)) AS iskonto,
  ISNULL(sth.sth_vergi,0) AS kdv_tutar,
  CASE WHEN ISNULL(sth.sth_tutar,0) - (ISNULL(sth.sth_iskonto1,0)+ISNULL(sth.sth_iskonto2,0)+ISNULL(sth.sth_iskonto3,0)) <> 0
    THEN ROUND(sth.sth_vergi / (ISNULL(sth.sth_tutar,0) - (ISNULL(sth.sth_iskonto1,0)+ISNULL(sth.sth_iskonto2,0)+ISNULL(sth.sth_iskonto3,0))) * 100, 2) ELSE 0 END AS kdv_orani,
  (ISNULL(sth.sth_tutar,0) - (ISNULL(sth.sth_iskonto1,0)+ISNULL(sth.sth_iskonto2,0)+ISNULL(sth.sth_iskonto3,0))) AS net_tutar,
  sth.sth_aciklama AS satir_aciklama,
  dep.dep_adi AS depo,
  (SELECT TOP 1 bar_kodu FROM BARKOD_TANIMLARI WHERE bar_stokkodu = sth.sth_stok_kod) AS barkod
FROM STOK_HAREKETLERI sth
LEFT OUTER JOIN STOKLAR stok ON stok.sto_kod = sth.sth_stok_kod
LEFT OUTER JOIN DEPOLAR dep ON dep.dep_no = sth.sth_giris_depo_no
WHERE sth.sth_fat_uid = @fatUid
ORDER BY sth.sth_satirno ASC";

        using (var cmd = new SqlCommand(satirSql, conn) { CommandTimeout = 60 })
        {
            // The Guid read from the header is passed as a string, and SQL Server converts it for
            // comparison with sth_fat_uid.
            cmd.Parameters.AddWithValue("@fatUid", chaGuid);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                var kv = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rd.FieldCount; i++) kv[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                // ToD turns null into 0. Example: line tutar values 50 and 30 with iskonto 5 and 0
                // give araToplam 80 and iskToplam 5.
                araToplam += ToD(kv.TryGetValue("tutar", out var a) ? a : null);
                kdvToplam += ToD(kv.TryGetValue("kdv_tutar", out var b) ? b : null);
                iskToplam += ToD(kv.TryGetValue("iskonto", out var c) ? c : null);
                satirlar.Add(kv);
            }
        }
        // Grand total is subtotal less discounts plus VAT. Example: tutar 100, discounts 10,
        // VAT 18 gives ara_toplam 100, iskonto_toplam 10, genel_toplam 108.
        var genel = araToplam - iskToplam + kdvToplam;
        // These keys overwrite nothing from the header query; they fill the Katalog fields
        // ara_toplam through genel_toplam.
        header["ara_toplam"] = araToplam; header["iskonto_toplam"] = iskToplam; header["kdv_toplam"] = kdvToplam; header["genel_toplam"] = genel;
        // Any exception from the number-to-words conversion leaves an empty string instead of
        // failing the whole document. "TL" is passed as the currency unit.
        try { header["genel_toplam_yazi"] = "YALNIZ " + RakamToYazi.SayiyiYaziyaCevir(genel, "TL"); } catch { header["genel_toplam_yazi"] = ""; }
        // Null when the invoice has no account code or the balance query fails.
        header["bakiye"] = await CariBakiyeAsync(conn, cariKod).ConfigureAwait(false);
        return (header, satirlar);
    }

    private static async Task<object?> CariBakiyeAsync(SqlConnection conn, string cariKod)
    {
        // No account code means no balance query and a null result.
        if (string.IsNullOrWhiteSpace(cariKod)) return null;
        try
        {
            // Versiyon toleransı: fonksiyonun parametre sayısına göre çağrı biçimi seçilir.
            int paramSayisi;
            // If the function does not exist, OBJECT_ID yields NULL, the count is 0, and the
            // three-NULL form is chosen; the call then fails and the catch returns null.
            using (var pcCmd = new SqlCommand("SELECT COUNT(*) FROM sys.parameters WHERE object_id = OBJECT_ID('dbo.fn_CariHesapAnaDovizBakiye')", conn))
                paramSayisi = Convert.ToInt32(await pcCmd.ExecuteScalarAsync().ConfigureAwait(false));
            // Only a count of exactly 15 gets four NULL placeholders; every other count gets
            // three.
            string ozel = paramSayisi == 15 ? "NULL, NULL, NULL, NULL" : "NULL, NULL, NULL";
            // The account code goes in as @k. The last four arguments are flags read from
            // vw_Gendata, which is joined on 1=1 so its columns are available on every row, and
            // TOP 1 keeps a single result.
            string bakSql = "SELECT TOP 1 dbo.fn_CariHesapAnaDovizBakiye('', 0, @k, '', '', " + ozel + ", 0" +
                ", g.MusteriTeminatMektubu_Bakiyeyi_Etkilemesin_fl" +
                ", g.FirmaTeminatMektubu_Bakiyeyi_Etkilemesin_fl" +
                ", g.DepozitoCeki_Bakiyeyi_Etkilemesin_fl" +
                ", g.DepozitoSenedi_Bakiyeyi_Etkilemesin_fl" +
                ") AS bakiye FROM dbo.CARI_HESAPLAR c LEFT OUTER JOIN dbo.vw_Gendata g ON 1=1";
            using var cmd = new SqlCommand(bakSql, conn);
            cmd.CommandTimeout = 30;
            cmd.Parameters.AddWithValue("@k", cariKod);
            var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // SQL NULL and an empty result are both reported as null.
            return v == null || v is DBNull ? null : v;
        }
        catch { return null; }
    }

    private static double ToD(object? v) => v == null || v is DBNull ? 0 : Convert.ToDouble(v);
}
