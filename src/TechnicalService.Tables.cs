/*
 * Creates, migrates and reads the technical-service job tables in SQL Server.
 * EnsureTechnicalServiceTablesExistAsync first moves legacy unprefixed tables to their CALDEVAN_
 * names, then creates or adapts the job, status, lookup, user and log tables in one batch;
 * GetDefaultDurumAsync and GetTeknikServisUsersAsync call it before they read.
 * ServisListeGuncelleAsync refreshes a single job, either with its own query and row shape or
 * through the shared list query. GetResponsibilityCentersAsync narrows the centre list to the
 * codes found in the user's permission JSON. All the methods that query open their own connection
 * from _connectionString.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace alvatix;

public partial class TechnicalService
{
    public async Task<object> ServisListeGuncelleAsync(System.Text.Json.JsonElement payload)
    {
        // A missing "data" property, or one that is not a JSON object, gives an empty list before
        // any connection is opened.
        if (!payload.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Object) return new List<object>();
        string subAction = GetStr(data, "action", "");
        int id = GetInt(data, "id", 0);
        // GetInt falls back to 0 when id is absent, so both a missing id and a non-positive id end
        // here with an empty list.
        if (id <= 0) return new List<object>();

        using SqlConnection conn = new SqlConnection(_connectionString);
        // The same open connection is passed to GetKisilerAsync and GetSorumluAdiAsync for each
        // row read below.
        await conn.OpenAsync().ConfigureAwait(false);

        // action === 'getServislerDefault' → tek kayda özel sorgu; aksi halde ortak liste shape'i.
        if (subAction == "getServislerDefault")
        {
            var _sorgParams = new List<SqlParameter> { new SqlParameter("@id", id) };
            // The LEFT OUTER JOINs keep the job even when its type, call type or customer row is
            // missing. In that case is_tipi, is_cagri_turu or musteri_adi come back NULL and later
            // become "". The customer is matched on cari_kod against the text column musteri.
            string _sqlD = @"SELECT CALDEVAN_istak.*, tp.adi AS is_tipi, ct.adi AS is_cagri_turu, c.cari_unvan1 AS musteri_adi
                    FROM CALDEVAN_istak
                    LEFT OUTER JOIN CALDEVAN_is_tipleri tp ON tp.id = CALDEVAN_istak.is_tipi
                    LEFT OUTER JOIN CALDEVAN_cagri_turleri ct ON ct.id = CALDEVAN_istak.cagri
                    LEFT OUTER JOIN CARI_HESAPLAR c ON c.cari_kod = CALDEVAN_istak.musteri
                    WHERE CALDEVAN_istak.id = @id";
            var _defaultList = new List<object>();
            using (var cmd = new SqlCommand(_sqlD, conn))
            {
                cmd.Parameters.AddRange(_sorgParams.ToArray());
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await rd.ReadAsync().ConfigureAwait(false))
                {
                    var row = new Dictionary<string, object?>();
                    // DBNull is turned into C# null here, so the `?.ToString() ?? ""` calls below
                    // yield "" for NULL columns.
                    for (int i = 0; i < rd.FieldCount; i++) row[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
                    int rid = Convert.ToInt32(row["id"]);
                    var kullaniciIds = await GetKisilerAsync(conn, rid).ConfigureAwait(false);
                    // A NULL sorumlusu becomes "0". Any non-numeric text makes TryParse fail and
                    // leaves sorIdD at 0, so GetSorumluAdiAsync is then asked for id 0.
                    int.TryParse(row["sorumlusu"]?.ToString() ?? "0", out int sorIdD);
                    string sorAdiD = await GetSorumluAdiAsync(conn, sorIdD).ConfigureAwait(false);
                    // The 100 is applied by SubstrTs before HTML decoding and tag stripping. The
                    // limit therefore counts the stored, still-encoded text, not the characters
                    // that are finally shown.
                    string yapD = StripTagsTs(System.Net.WebUtility.HtmlDecode(SubstrTs(row["yapilacak_is"]?.ToString() ?? "", 100)));
                    // Builds the fixed row shape: part_id repeats id, and part_category is a
                    // two-item array of job type name then call type name. part_desc,
                    // part_completion_rate and both image fields are always empty strings. The
                    // date fields pass the raw column values through, or null.
                    _defaultList.Add(new {
                        id = rid,
                        part_id = rid,
                        part = yapD,
                        part_desc = "",
                        part_status = row["durum"],
                        part_completion_rate = "",
                        part_category = new[] { row["is_tipi"]?.ToString() ?? "", row["is_cagri_turu"]?.ToString() ?? "" },
                        part_customer_name = KisaltTs(row["musteri_adi"]?.ToString() ?? "", 40),
                        part_user = kullaniciIds,
                        part_leader = row["sorumlusu"],
                        part_customer_img = "",
                        part_leader_img = "",
                        part_leader_name = sorAdiD,
                        start_date = row["tarih"],
                        end_date = row["son_tarih"],
                        create_date = row["kayit_tarih"],
                        update_date = row["islem_tarih"]
                    });
                }
            }
            // Holds one entry for each row matching the id, and is empty when no job has that id.
            return _defaultList;
        }

        // This branch builds its own @id parameter because the filter text passed below refers to
        // @id by name.
        var ekParams = new List<SqlParameter> { new SqlParameter("@id", id) };
        // The shared list query, limited to the one job by the @id filter, in the list's shape.
        return await FetchServislerListeRowsAsync(conn, "CALDEVAN_istak.id = @id", ekParams, includeAnaCari: true).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Moves each legacy unprefixed table to its CALDEVAN_ name. If a CALDEVAN_ table with that
    /// name already exists, it is first renamed with the suffix "_eski_esitleme" so the legacy data
    /// can take the name. A table that is already moved is not found under its old name, so running
    /// this again does nothing. Example: "istak" becomes "CALDEVAN_istak".
    /// </summary>
    private async Task EskiTablolariOnekeTasiAsync(SqlConnection conn)
    {
        // Each name here is a legacy table; the method tries to give it the CALDEVAN_ prefix, for
        // example "gorevler" becomes "CALDEVAN_gorevler".
        string[] tablolar = {
            "istak","istak_kullanici","isler_yorum","is_tipleri","is_turleri","cagri_turleri","ulasim_araclari",
            "hedef_tanimlari","asama_tanimlari","tablo_gorunumleri","gorevler","gorevler_calisan","gorevler_yorum","gorev_durumlari","gorevler_label1","gorevler_label2","gorevler_label3","gorevler_label4","firsatlar","firsatlar_yorum","firsat_durumlari","aktiviteler","teklif_asamalari",
            "projeler_v2","projeler_kullanici","sozlesme_tanimlari","musteri_v2_sozlesme","ekipler","eislemler","dosyalar","evrak_donusumleri","menu_yetki_v2","pazaryeri_kategori_eslesmeleri","pazaryeri_marka_eslesmeleri","transfer_parametreler","yazdirma_kontrol","yetkiler" };
        // Each table runs in its own try, so a failed rename is logged and the loop goes on with
        // the next name.
        foreach (var t in tablolar)
        {
            try
            {
                // OBJECT_ID with type 'U' matches only user tables. If the legacy name is absent
                // the batch returns 0 and changes nothing. Otherwise any table already holding the
                // CALDEVAN_ name is renamed with the _eski_esitleme suffix, the legacy table takes
                // the CALDEVAN_ name, and the batch returns 1.
                using var cmd = new SqlCommand(@"
                        DECLARE @eski SYSNAME = @t, @yeni SYSNAME = 'CALDEVAN_' + @t;
                        IF OBJECT_ID(@eski,'U') IS NOT NULL
                        BEGIN
                            -- Hedef ad doluysa (eski esitlemenin artik tablosu) kenara al.
                            IF OBJECT_ID(@yeni,'U') IS NOT NULL
                            BEGIN
                                DECLARE @kenar SYSNAME = @yeni + '_eski_esitleme';
                                IF OBJECT_ID(@kenar,'U') IS NULL
                                    EXEC sp_rename @yeni, @kenar;
                                ELSE
                                    EXEC sp_rename @yeni, @kenar;
                            END
                            EXEC sp_rename @eski, @yeni;
                            SELECT 1;
                        END
                        ELSE SELECT 0;", conn);
                // The table name is sent as a parameter into the T-SQL variables and is never
                // concatenated into the command text.
                cmd.Parameters.AddWithValue("@t", t);
                // Sets a 60-second limit for each rename batch.
                cmd.CommandTimeout = 60;
                object? sonuc = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // Only a result of 1, meaning a table was actually moved, writes the information
                // log. A result of 0, meaning the table was already moved or never existed, is
                // silent.
                if (sonuc != null && sonuc != DBNull.Value && Convert.ToInt32(sonuc) == 1)
                    Serilog.Log.Information("[Şema] {Eski} tablosu CALDEVAN_{Eski} olarak taşındı", t, t);
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and swallowed, so schema setup continues with
                // the other tables.
                Serilog.Log.Warning(ex, "[Şema] {Tablo} tablosu CALDEVAN_ önekine taşınamadı", t);
            }
        }
    }

    /// <summary>
    /// Runs the prefix move first, then one large T-SQL batch whose every step is guarded so it can
    /// run again safely. It creates missing tables and seeds the lookups, renames
    /// CALDEVAN_servis_durumlari to CALDEVAN_is_durumlari, and converts named colours to hex. It
    /// then swaps rows so that id 1 is the completed status; for example, with Beklemede at id 1
    /// and Tamamlandı at id 3, the contents of rows 1 and 3 are exchanged and jobs with durum=3
    /// move to 1. Finally it adds missing columns and the log table. Errors are not caught here.
    /// </summary>
    public async Task EnsureTechnicalServiceTablesExistAsync()
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // ÖNCE taşı: aşağıdaki IF NOT EXISTS blokları CALDEVAN_ adıyla tablo arıyor.
        await EskiTablolariOnekeTasiAsync(conn).ConfigureAwait(false);

        // Ground-truth check for CALDEVAN_istak
        string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_istak' AND xtype='U')
                CREATE TABLE CALDEVAN_istak (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    tarih DATETIME DEFAULT GETDATE(),
                    son_tarih DATETIME,
                    talep_tarihi DATETIME DEFAULT GETDATE(),
                    termin_tarihi DATETIME,
                    musteri NVARCHAR(50) DEFAULT '',
                    yapilacak_is NVARCHAR(MAX),
                    guncel_durum NVARCHAR(MAX),
                    sonuc NVARCHAR(MAX),
                    sorumlusu INT DEFAULT 0,
                    durum INT DEFAULT 1,
                    is_tipi INT DEFAULT 0,
                    is_turu INT DEFAULT 0,
                    cagri INT DEFAULT 0,
                    arayan NVARCHAR(250) DEFAULT '',
                    irtibat NVARCHAR(250) DEFAULT '',
                    arac INT DEFAULT 0,
                    sormMerk INT DEFAULT 0,
                    km INT DEFAULT 0,
                    evrak_seri NVARCHAR(10) DEFAULT '',
                    evrak_sira NVARCHAR(20) DEFAULT '',
                    kayit_tarih DATETIME DEFAULT GETDATE(),
                    islem_tarih DATETIME DEFAULT GETDATE(),
                    ucret FLOAT DEFAULT 0,
                    ucretlendirme NVARCHAR(MAX)
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_istak_kullanici' AND xtype='U')
                CREATE TABLE CALDEVAN_istak_kullanici (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    is_id INT,
                    kullanici_id INT
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_isler_yorum' AND xtype='U')
                CREATE TABLE CALDEVAN_isler_yorum (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    is_id INT,
                    kullanici_id INT,
                    yorumlar NVARCHAR(MAX),
                    tarih DATETIME DEFAULT GETDATE()
                );

                -- ESKI TABLODAN TASIMA: mevcut kurulumlarda durumlar CALDEVAN_servis_durumlari'nda.
                -- Hedef tablo yoksa eskisini ADIYLA tasi (veri + id'ler korunur, CALDEVAN_istak.durum
                -- referanslari bozulmaz), sonra kolonlari hedef semaya uydur.
                IF OBJECT_ID('CALDEVAN_servis_durumlari','U') IS NOT NULL
                   AND OBJECT_ID('CALDEVAN_is_durumlari','U') IS NULL
                BEGIN
                    EXEC sp_rename 'CALDEVAN_servis_durumlari', 'CALDEVAN_is_durumlari';

                    IF COL_LENGTH('CALDEVAN_is_durumlari','bg_badge') IS NOT NULL
                       AND COL_LENGTH('CALDEVAN_is_durumlari','renk') IS NULL
                        EXEC sp_rename 'CALDEVAN_is_durumlari.bg_badge', 'renk', 'COLUMN';

                    -- sira bos kalmissa order_no'dan doldur, sonra order_no'yu birak.
                    -- DIKKAT: order_no'nun DEFAULT kisiti var (DF__...__order__XXXX) ve kisit
                    -- dururken DROP COLUMN 'is dependent on column' ile basarisiz oluyor.
                    -- Kisit adi otomatik uretildigi icin once dinamik bulunup birakiliyor.
                    IF COL_LENGTH('CALDEVAN_is_durumlari','order_no') IS NOT NULL
                    BEGIN
                        EXEC sp_executesql N'UPDATE CALDEVAN_is_durumlari SET sira = order_no WHERE sira IS NULL';

                        DECLARE @kisitAdi SYSNAME;
                        SELECT @kisitAdi = dc.name
                        FROM sys.default_constraints dc
                        JOIN sys.columns c ON c.object_id = dc.parent_object_id
                                          AND c.column_id = dc.parent_column_id
                        WHERE dc.parent_object_id = OBJECT_ID('CALDEVAN_is_durumlari') AND c.name = 'order_no';

                        IF @kisitAdi IS NOT NULL
                            EXEC('ALTER TABLE CALDEVAN_is_durumlari DROP CONSTRAINT [' + @kisitAdi + ']');

                        EXEC sp_executesql N'ALTER TABLE CALDEVAN_is_durumlari DROP COLUMN order_no';
                    END
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_is_durumlari' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_is_durumlari (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        durum_adi NVARCHAR(100),
                        renk NVARCHAR(20),
                        sira INT NULL,
                        varsayilan INT NOT NULL DEFAULT 0
                    );
                    -- KANONİK KONVANSİYON: id=1 = Tamamlandı (PHP servis-durumlari.php id=1'i HER ZAMAN
                    -- 'Tamamlandı' #00875a override eder; GetServiceStatusesAsync birebir). Eski seed
                    -- Beklemede'yi id=1'e koyuyordu → Beklemede listede 'Tamamlandı' görünüyordu.
                    -- Renkler bootstrap adı DEĞİL hex (board bgBadge/bgButton'ı doğrudan CSS'e basar).
                    INSERT INTO CALDEVAN_is_durumlari (durum_adi, renk, sira, varsayilan) VALUES
                    ('Tamamlandı', '#00875a', 3, 1), ('Beklemede', '#ffab00', 1, 0), ('İşlemde', '#0065ff', 2, 0);
                END

                -- PHP ground-truth ile ayni ada gecildi: CALDEVAN_servis_durumlari -> CALDEVAN_is_durumlari.
                -- Kolonlar da hedef semaya uyduruldu: bg_badge -> renk, order_no KALDIRILDI
                -- (sira zaten ayni isi goruyordu; eski kod ISNULL(sira, order_no) ile yedekliyordu).
                -- Eski tablo varsa asagidaki tasima blogu iceri gi aktarir.
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_is_durumlari' AND COLUMN_NAME='sira')
                    ALTER TABLE CALDEVAN_is_durumlari ADD sira INT NULL;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_is_durumlari' AND COLUMN_NAME='varsayilan')
                    ALTER TABLE CALDEVAN_is_durumlari ADD varsayilan INT NOT NULL DEFAULT 0;

                -- Eski seed'in bootstrap renk adları hex'e çevrilir (board geçersiz CSS rengi basıyordu) — idempotent.
                UPDATE CALDEVAN_is_durumlari SET renk = CASE renk
                    WHEN 'success' THEN '#00875a' WHEN 'warning' THEN '#ffab00' WHEN 'info' THEN '#0065ff'
                    WHEN 'danger' THEN '#dc3545' WHEN 'primary' THEN '#0065ff' ELSE renk END
                WHERE renk IN ('success','warning','info','danger','primary');

                -- KANONİK SWAP (görevlerdeki desenle aynı): id=1 'Tamamland%' değilse ve 'Tamamland%' satırı
                -- başka id'deyse iki satırın İÇERİĞİ takas edilir ve CALDEVAN_istak.durum referansları 1↔t remap edilir
                -- (atomik + idempotent — takas sonrası koşul sağlanmaz). Eski seed'li DB'lerde Beklemede(id1)
                -- listede 'Tamamlandı' görünüyor ve durum=1 kayıtlar yanlış kolona düşüyordu.
                -- DİNAMİK SQL şart: bu KOCA ensure TEK batch — sira/varsayilan kolonları henüz ALTER edilmemiş
                -- eski DB'de inline referans tüm batch'i DERLEMEDE öldürür (deferred name resolution tuzağı).
                EXEC sp_executesql N'
                DECLARE @st INT = (SELECT TOP 1 id FROM CALDEVAN_is_durumlari
                                   WHERE (durum_adi LIKE N''Tamamland%'' OR durum_adi LIKE N''TAMAMLAND%'') ORDER BY id ASC);
                IF @st IS NOT NULL AND @st <> 1
                   AND EXISTS (SELECT 1 FROM CALDEVAN_is_durumlari WHERE id = 1)
                   AND NOT EXISTS (SELECT 1 FROM CALDEVAN_is_durumlari WHERE id = 1
                                   AND (durum_adi LIKE N''Tamamland%'' OR durum_adi LIKE N''TAMAMLAND%''))
                BEGIN
                    BEGIN TRAN;
                    UPDATE d SET durum_adi = o.durum_adi, renk = o.renk,
                                 sira = o.sira, varsayilan = o.varsayilan
                    FROM CALDEVAN_is_durumlari d
                    JOIN CALDEVAN_is_durumlari o ON (d.id = 1 AND o.id = @st) OR (d.id = @st AND o.id = 1);
                    -- Remap TEK YÖNLÜ (görevlerden FARKLI): UI id=1''i override ile ZATEN hep ''Tamamlandı''
                    -- gösteriyordu → durum=1 kayıtların niyeti Tamamlandı, DOKUNULMAZ. Eski Tamamlandı
                    -- satırını (@st) seçmiş kayıtlar kanonik id=1''e taşınır.
                    UPDATE CALDEVAN_istak SET durum = 1 WHERE durum = @st;
                    COMMIT;
                END';

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_is_tipleri' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_is_tipleri (id INT IDENTITY(1,1) PRIMARY KEY, adi NVARCHAR(100));
                    INSERT INTO CALDEVAN_is_tipleri (adi) VALUES ('Kurulum'), ('Arıza'), ('Bakım'), ('Eğitim');
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_ulasim_araclari' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_ulasim_araclari (id INT IDENTITY(1,1) PRIMARY KEY, arac_adi NVARCHAR(100));
                    INSERT INTO CALDEVAN_ulasim_araclari (arac_adi) VALUES ('Şahsi Araç'), ('Toplu Taşıma'), ('Şirket Aracı 06 ABC 123');
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_cagri_turleri' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_cagri_turleri (id INT IDENTITY(1,1) PRIMARY KEY, adi NVARCHAR(100));
                    INSERT INTO CALDEVAN_cagri_turleri (adi) VALUES ('Telefon'), ('E-Posta'), ('WhatsApp'), ('Web Form');
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_is_turleri' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_is_turleri (id INT IDENTITY(1,1) PRIMARY KEY, adi NVARCHAR(100));
                    INSERT INTO CALDEVAN_is_turleri (adi) VALUES ('Yerinde Servis'), ('Atölye Servis'), ('Uzaktan Destek');
                END

                -- getUsers (teknik-servis/kullanicilar) — GetOnayKullanicilariAsync ile AYNI ID uzayı
                -- (CALDEVAN_kullanicilar). MikroV16Service kendi bağlantısında ayrıca ensure ediyor olabilir;
                -- TechnicalService kendi bağlantısını kullandığı için burada da idempotent garanti edilir.
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CALDEVAN_kullanicilar')
                BEGIN
                    CREATE TABLE CALDEVAN_kullanicilar (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        tamad NVARCHAR(255),
                        eposta NVARCHAR(255) UNIQUE,
                        sifre NVARCHAR(255),
                        telefon NVARCHAR(50),
                        durum BIT DEFAULT 1,
                        created_at DATETIME DEFAULT GETDATE()
                    );
                END

                -- getDefaultDurum: hiç varsayilan=1 satırı yoksa 'Tamamlandı' adlı durumu varsayılan yap
                -- (PHP: is_durumlari where varsayilan=1, yoksa sabit fallback 1 kullanır — bkz GetDefaultDurumAsync).
                EXEC sp_executesql N'IF NOT EXISTS (SELECT 1 FROM CALDEVAN_is_durumlari WHERE varsayilan = 1)
                    UPDATE TOP (1) CALDEVAN_is_durumlari SET varsayilan = 1 WHERE durum_adi = N''Tamamlandı'';';

                -- FAZ B: CALDEVAN_kullanicilar.resim — PHP con_main.user.resim (yorum/log avatar'ı). EXE'de
                -- kullanıcı fotoğrafı henüz yönetilmiyor (NULL kalabilir, GetServisByIdAsync varsayılan
                -- avatar'a düşer — PHP ile aynı fallback davranışı).
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_kullanicilar' AND COLUMN_NAME='resim')
                    ALTER TABLE CALDEVAN_kullanicilar ADD resim NVARCHAR(500) NULL;

                -- FAZ B: servis_log audit — PHP ground-truth con_main (MERKEZİ/tüm-firma ortak MySQL) tablosudur;
                -- EXE'de merkezi eşdeğeri yok, bilinçli deviation olarak FİRMA-LOKAL CALDEVAN_servis_log kullanılıyor
                -- (bkz EXE_TASIMA_LOG.md Faz B notu). Kolonlar PHP servisLogKaydet() ile birebir.
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_servis_log' AND xtype='U')
                CREATE TABLE CALDEVAN_servis_log (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    servis_id INT NOT NULL,
                    kullanici_id INT NULL,
                    islem_tipi NVARCHAR(20) NOT NULL,
                    islem_tarihi DATETIME NOT NULL DEFAULT GETDATE(),
                    eski_veri NVARCHAR(MAX) NULL,
                    yeni_veri NVARCHAR(MAX) NULL
                );
            ";


        // The whole script is sent as a single command. Statements that use the sira or varsayilan
        // columns are wrapped in sp_executesql so the batch still compiles on a database where
        // those columns are added later in the same script.
        using var cmd = new SqlCommand(sql, conn);
        // If any statement in the batch fails, the exception leaves this method and reaches the
        // caller.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the lowest id among the status rows marked varsayilan = 1. It falls back to 1 when
    /// no row is marked, and the result is boxed as an int.
    /// </summary>
    public async Task<object> GetDefaultDurumAsync()
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // The ensure call runs on its own connection. It must finish first, because it guarantees
        // the table and the varsayilan column and may mark the Tamamlandı row as the default.
        await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
        using var cmd = new SqlCommand("SELECT TOP 1 id FROM CALDEVAN_is_durumlari WHERE varsayilan = 1 ORDER BY id", conn);
        object? res = await cmd.ExecuteScalarAsync();
        // A NULL or empty result gives 1, which the schema setup keeps as the completed status.
        return res != null && res != DBNull.Value ? Convert.ToInt32(res) : 1;
    }

    /// <summary>
    /// Returns the responsibility-centre codes the user may see, or null. Null means no filter
    /// applies and covers several cases: a user id that is not positive, no active permission row,
    /// JSON without GorebilecegiSorumlulukMerkezleri.Kodlar as an array, a list with only blank
    /// entries, or any parse or query error.
    /// </summary>
    private static async Task<List<string>> GetSormMerkGorebilecegiListesiAsync(SqlConnection conn, int kullaniciId)
    {
        // A user id of 0 or below returns before any query, which the caller treats as no filter.
        if (kullaniciId <= 0) return null;
        try
        {
            using var cmd = new SqlCommand("SELECT TOP 1 veri FROM CALDEVAN_yetkiler WHERE kullanici_id=@uid AND durum=1", conn);
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            var veri = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (veri == null || veri == DBNull.Value) return null;
            // An empty value parses as "{}", which has no GorebilecegiSorumlulukMerkezleri
            // property and so gives null.
            using var doc = System.Text.Json.JsonDocument.Parse(veri.ToString() ?? "{}");
            if (doc.RootElement.TryGetProperty("GorebilecegiSorumlulukMerkezleri", out var sM) &&
                sM.ValueKind == System.Text.Json.JsonValueKind.Object &&
                sM.TryGetProperty("Kodlar", out var arr) &&
                arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach (var el in arr.EnumerateArray())
                {
                    // Elements that are not strings are kept as their JSON text, so the number 120
                    // becomes "120". A JSON null becomes "" and is skipped on the next line.
                    var s = el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString() : el.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                }
                // A list with only blank entries returns null instead of an empty list, so the
                // caller shows every centre rather than none.
                return list.Count > 0 ? list : null;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Lists responsibility centres as som_kod and som_isim ordered by code. When the user's
    /// permission JSON holds codes, only those codes are returned; otherwise every centre is
    /// returned.
    /// </summary>
    public async Task<object> GetResponsibilityCentersAsync(int kullaniciId)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // Kullanıcının yetkiler.GorebilecegiSorumlulukMerkezleri.Kodlar listesi varsa sorumluluk merkezleri ona göre filtrelenir.
        var gorM = await GetSormMerkGorebilecegiListesiAsync(conn, kullaniciId).ConfigureAwait(false);
        // som_isim joins code and name as "code - name". With SQL Server's default null handling,
        // a NULL name makes the whole expression NULL, which the reader then turns into "".
        string sql = @"SELECT msg_S_0078 AS som_kod, (msg_S_0078 + ' - ' + msg_S_0870) AS som_isim
                        FROM SORUMLULUK_MERKEZLERI_CHOOSE_2";
        if (gorM != null && gorM.Count > 0)
        {
            var parms = new List<string>();
            // One placeholder per code. For ["100","200"] the clause becomes "WHERE msg_S_0078 IN
            // (@m0,@m1)", so the codes are never placed in the SQL text.
            for (int i = 0; i < gorM.Count; i++) parms.Add("@m" + i);
            sql += " WHERE msg_S_0078 IN (" + string.Join(",", parms) + ")";
        }
        // ORDER BY is appended after the optional WHERE clause so the statement stays valid with
        // or without the filter.
        sql += " ORDER BY msg_S_0078 ASC";

        var list = new List<object>();
        using var cmd = new SqlCommand(sql, conn);
        if (gorM != null && gorM.Count > 0)
        {
            // The loop uses the same indexes as the placeholder loop above, so each @mN gets
            // gorM[N].
            for (int i = 0; i < gorM.Count; i++) cmd.Parameters.AddWithValue("@m" + i, gorM[i]);
        }
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A NULL column reads as DBNull, whose ToString gives "", so both fields are always
            // strings.
            list.Add(new { som_kod = reader["som_kod"]?.ToString() ?? "", som_isim = reader["som_isim"]?.ToString() ?? "" });
        }
        return list;
    }

    /// <summary>
    /// Returns active users (durum = 1) ordered by full name, with id and name only. eposta and
    /// telefon are selected but not put into the result.
    /// </summary>
    public async Task<object> GetTeknikServisUsersAsync()
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // Ensures CALDEVAN_kullanicilar exists before it is read, because this service may be the
        // first to use it.
        await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
        using var cmd = new SqlCommand("SELECT id, tamad, eposta, telefon FROM CALDEVAN_kullanicilar WHERE durum = 1 ORDER BY tamad", conn);
        var list = new List<object>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Every entry gets the same fixed avatar path and otherPerson = false; the resim
            // column added during schema setup is not read here.
            list.Add(new {
                id = reader["id"],
                name = reader["tamad"]?.ToString() ?? "",
                pPath = "https://cdn.example/assets/user-img/Diversity_Avatar_Boy_10.svg",
                otherPerson = false
            });
        }
        return list;
    }

    /// <summary>
    /// Wraps the result of RenderServisFormHtmlCoreAsync in a status object. On success it returns
    /// status "success" with the html; on failure it returns status "error" with the core's
    /// message.
    /// </summary>
    public async Task<object> RenderServisFormHtmlAsync(int servisId, string designKey, bool gelismisMi, string formTipi = "")
    {
        var (success, message, outHtml) = await RenderServisFormHtmlCoreAsync(servisId, gelismisMi, formTipi).ConfigureAwait(false);
        // On failure the html value from the core is not returned, only the message.
        if (!success)
            return new { status = "error", message };
        return new { status = "success", html = outHtml };
    }


}
