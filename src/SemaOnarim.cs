/*
 * Repairs table schemas one table at a time by building one T-SQL batch per entry in Tablolar and
 * running it on the caller's connection. If the table is missing, the batch does nothing.
 * Otherwise it adds each listed column that is absent, always as nullable. It then builds ALTER
 * COLUMN ... NULL statements for NOT NULL columns that the code does not write and runs them
 * dynamically. Tables are handled in array order, and a failure on one is logged as a warning so
 * the rest are still processed.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// Tablo şeması onarımı: eksik kolonları ekler, kodun yazmadığı zorunlu kolonları NULL kabul eder hale getirir.
/// </summary>
internal static class SemaOnarim
{
    /// <summary>
    /// The connection must already be open; it is neither opened nor closed here. If the token is
    /// cancelled, each remaining table's command throws, is caught and logged, so the method
    /// finishes without throwing.
    /// </summary>
    public static async Task CalistirAsync(SqlConnection conn, CancellationToken token = default)
    {
        foreach (var t in Tablolar)
        {
            try
            {
                var sb = new StringBuilder();
                // Wrapping everything in IF OBJECT_ID ... BEGIN ... END makes a missing table a
                // silent no-op instead of an error.
                sb.Append($"IF OBJECT_ID('{t.Tablo}') IS NOT NULL BEGIN ");
                foreach (var (kolon, tip) in t.Kolonlar)
                    sb.Append($"IF COL_LENGTH('{t.Tablo}','{kolon}') IS NULL ALTER TABLE {t.Tablo} ADD [{kolon}] {tip} NULL; ");

                // Turns the names into a quoted SQL list; for example, {"ad","renk"} becomes
                // 'ad','renk'. The list must be non-empty because NOT IN () is not valid T-SQL,
                // and every entry in Tablolar provides names.
                var kodListesi = string.Join(",", Array.ConvertAll(t.KodunKolonlari, x => "'" + x + "'"));
                // ALTER COLUMN restates the type, so its size is rebuilt from sys.columns. For
                // nvarchar and nchar, max_length is in bytes and is halved (nvarchar(50) stores
                // 100, giving "(50)"), and -1 gives MAX. decimal and numeric keep precision and
                // scale, and other types get no suffix. Only NOT NULL columns with no default, not
                // identity, not computed, not named id, not in the code's list and not in a
                // primary key or unique index are relaxed. An empty @g skips the EXEC.
                sb.Append($@"
DECLARE @g NVARCHAR(MAX) = N'';
SELECT @g = @g + 'ALTER TABLE {t.Tablo} ALTER COLUMN [' + c.name + '] ' + ty.name +
  CASE WHEN ty.name IN ('nvarchar','nchar') THEN '(' + CASE WHEN c.max_length=-1 THEN 'MAX' ELSE CAST(c.max_length/2 AS varchar(10)) END + ')'
       WHEN ty.name IN ('varchar','char','varbinary','binary') THEN '(' + CASE WHEN c.max_length=-1 THEN 'MAX' ELSE CAST(c.max_length AS varchar(10)) END + ')'
       WHEN ty.name IN ('decimal','numeric') THEN '(' + CAST(c.precision AS varchar(10)) + ',' + CAST(c.scale AS varchar(10)) + ')'
       ELSE '' END + ' NULL; '
FROM sys.columns c JOIN sys.types ty ON ty.user_type_id=c.user_type_id
WHERE c.object_id=OBJECT_ID('{t.Tablo}') AND c.is_nullable=0 AND c.is_identity=0 AND c.is_computed=0 AND c.default_object_id=0
  AND c.name <> 'id' AND c.name NOT IN ({kodListesi})
  AND NOT EXISTS (SELECT 1 FROM sys.index_columns ic JOIN sys.indexes i ON i.object_id=ic.object_id AND i.index_id=ic.index_id
                  WHERE ic.object_id=c.object_id AND ic.column_id=c.column_id AND (i.is_primary_key=1 OR i.is_unique=1));
IF LEN(ISNULL(@g,'')) > 0 EXEC sp_executesql @g;
END");

                // One command per table, on the shared connection.
                using var cmd = new SqlCommand(sb.ToString(), conn);
                // Each table's batch gets 20 seconds before it times out.
                cmd.CommandTimeout = 20;
                await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The table name is logged, and the loop moves on to the next entry.
                Log.Warning(ex, "[SemaOnarim] {Tablo} onarılamadı", t.Tablo);
            }
        }
    }

    /// <summary>
    /// Each entry gives a table name, then the (name, SQL type) columns to add when missing, then
    /// the columns the code writes, which keep their NOT NULL state. Newly added columns also
    /// appear in the second list, and they are nullable already.
    /// </summary>
    private static readonly TabloOnarimi[] Tablolar =
    {
        new("CALDEVAN_aday_cari_alt_bilgi",
            new[] { ("created_at", "DATETIME"), ("updated_at", "DATETIME") },
            new[] { "cari_kod", "vergi_dairesi", "ver_daire_ad", "vergi_no", "web_adres", "eposta", "telno", "created_at", "updated_at" }),
        new("CALDEVAN_aday_cari_gorevleri",
            new[] { ("created_at", "DATETIME"), ("updated_at", "DATETIME") },
            new[] { "aday_cari_kod", "adaycr_yetkili1_gorevi", "adaycr_yetkili2_gorevi", "adaycr_yetkili3_gorevi", "adaycr_yetkili4_gorevi", "adaycr_yetkili5_gorevi",
                    "cep1no2", "cep2no2", "cep3no2", "cep4no2", "cep5no2", "created_at", "updated_at" }),
        new("CALDEVAN_aktivite_tipleri",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
        new("CALDEVAN_aktivite_turleri",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
        new("CALDEVAN_aktiviteler",
            new[] { ("tur_id", "INT"), ("tarih", "DATETIME"), ("ilgili_firsat_id", "INT"), ("notlar", "NVARCHAR(MAX)"), ("olusturan_id", "INT"), ("created_at", "DATETIME") },
            new[] { "tur_id", "tarih", "musteri_kod", "ilgili_firsat_id", "notlar", "olusturan_id", "created_at", "create_date", "update_date", "kullanici_id",
                    "musteri_tipi", "musteri_yetkilisi", "aktivite_turu", "aktivite_tipi", "aktivite_durum", "aktivite_tarih", "hatirlatma_tarihi", "aciklama",
                    "konum", "firsat", "per_kod", "data" }),
        new("CALDEVAN_dashboard_gorunum",
            new[] { ("prefix", "NVARCHAR(50)") },
            new[] { "kullanici_id", "layout", "components", "update_date", "prefix" }),
        new("CALDEVAN_firsat_tipleri",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
        new("CALDEVAN_firsat_turleri",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
        new("CALDEVAN_firsatlar",
            new[] { ("firsat_adi", "NVARCHAR(500)"), ("degeri", "FLOAT"), ("olasilik", "INT"), ("beklenen_kapanis", "DATETIME"), ("durum_id", "INT"), ("olusturan_id", "INT"), ("created_at", "DATETIME") },
            new[] { "musteri_kod", "firsat_adi", "degeri", "olasilik", "beklenen_kapanis", "durum_id", "olusturan_id", "aciklama", "created_at", "create_date",
                    "update_date", "kullanici_id", "musteri_tipi", "musteri_yetkilisi", "aktivite_turu", "aktivite_tipi", "aktivite_durum", "aktivite_tarih",
                    "hatirlatma_tarihi", "konum", "firsatTutari", "firsatButcesi", "firsatBeklenenKar", "firsatGerceklesmeOlasiligi", "referans", "data" }),
        new("CALDEVAN_onay_parametreleri",
            new[] { ("created_at", "DATETIME"), ("updated_at", "DATETIME") },
            new[] { "page", "veri", "update_user", "created_at", "updated_at" }),
        new("CALDEVAN_personel_kasa_baglantilari",
            new[] { ("kasa_kod_tl", "NVARCHAR(50)"), ("kasa_kod_usd", "NVARCHAR(50)"), ("kasa_kod_eur", "NVARCHAR(50)") },
            new[] { "personel_kodu", "kasa_kod", "kasa_kod_tl", "kasa_kod_usd", "kasa_kod_eur", "update_date" }),
        new("CALDEVAN_projeler",
            new[] { ("ust_proje", "INT"), ("musteri2", "INT"), ("proje_tipi", "INT"), ("notlar", "NVARCHAR(MAX)"), ("teklif_tarihi", "DATETIME"),
                    ("baslangic_tarihi", "DATETIME"), ("bitis_tarihi", "DATETIME"), ("etkiYuzdesi", "FLOAT"), ("dinamik_degiskenler", "NVARCHAR(MAX)"),
                    ("depo", "NVARCHAR(50)"), ("srm_merkezi", "NVARCHAR(50)"), ("stok_kodu", "NVARCHAR(50)"), ("is_emri", "NVARCHAR(50)"),
                    ("tamamlanmaYuzdesi", "FLOAT"), ("ihtiyac_listesi", "NVARCHAR(MAX)"), ("main_image", "NVARCHAR(MAX)"), ("yuzde", "FLOAT"),
                    ("create_date", "DATETIME"), ("update_date", "DATETIME") },
            new[] { "ust_proje", "sorumlusu", "proje_kodu", "proje_adi", "musteri", "musteri2", "proje_tipi", "notlar", "teklif_tarihi", "baslangic_tarihi",
                    "bitis_tarihi", "durum", "etkiYuzdesi", "dinamik_degiskenler", "depo", "srm_merkezi", "stok_kodu", "is_emri", "tamamlanmaYuzdesi",
                    "ihtiyac_listesi", "main_image", "yuzde", "create_date", "update_date" }),
        new("CALDEVAN_ziyaret_saatleri",
            new[] { ("kullanici_id", "INT") },
            new[] { "kullanici_id", "musteri_id", "musteri_adi", "ziyaret_saati", "periyot", "ayar_tipi", "guncelleme_tarihi" }),
        new("CALDEVAN_ziyaretler",
            new[] { ("tarih", "DATETIME"), ("konum", "NVARCHAR(500)"), ("notlar", "NVARCHAR(MAX)"), ("resim_yolu", "NVARCHAR(1000)"), ("olusturan_id", "INT"), ("created_at", "DATETIME") },
            new[] { "musteri_kod", "tarih", "konum", "notlar", "resim_yolu", "olusturan_id", "created_at", "create_date", "update_date", "baslangic_tarih",
                    "bitis_tarih", "baslama_tarih", "bitirme_tarih", "kullanici_id", "musteri_tip", "tip", "tur", "aciklama", "atananlar", "yetkililer",
                    "adres_id", "enlem", "boylam", "baslangic_enlemBoylam", "bitis_enlemBoylam", "rota_uid", "sira" }),
        new("CALDEVAN_ziyaretler_tip",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
        new("CALDEVAN_ziyaretler_tur",
            new[] { ("renk", "NVARCHAR(20)") },
            new[] { "ad", "renk" }),
    };

    /// <summary>
    /// An immutable holder; the constructor stores the given arrays as they are.
    /// </summary>
    private sealed class TabloOnarimi
    {
        public readonly string Tablo;
        /// <summary>
        /// Pairs of column name and SQL type text; the type text goes into ALTER TABLE ... ADD
        /// exactly as written.
        /// </summary>
        public readonly (string, string)[] Kolonlar;
        public readonly string[] KodunKolonlari;

        public TabloOnarimi(string tablo, (string, string)[] kolonlar, string[] kodunKolonlari)
        {
            Tablo = tablo;
            Kolonlar = kolonlar;
            KodunKolonlari = kodunKolonlari;
        }
    }
}
