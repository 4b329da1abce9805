/*
 * Sets up and serves the transfer module's SQL Server tables: one idempotent DDL batch creates
 * missing tables and a missing column and seeds default status and invoice-state rows, then the
 * methods below read and write statuses and list parameters. Every public method first awaits
 * EnsureTransferModuluTablesExistAsync and then opens its own short-lived connection, so no
 * connection or other state is shared between calls beyond the connection string. Write methods
 * take a JsonElement payload and return anonymous objects carrying status and message fields
 * instead of throwing on validation failures. Status deletion checks
 * CALDEVAN_transfer_kayitlari.durum for references before deleting.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Transfer Modülü: tablo ensure/seed + durum/parametre işlemleri.
/// - <see cref="EnsureTransferModuluTablesExistAsync"/>: önce TechnicalService tablolarını kurar,
///   ardından transfer modülüne ait tabloları (yoksa) oluşturur ve varsayılan satırları ekler.
/// - GetDurumlarAsync yerine GetServisDurumlariAsync id/name/bgButton/bgBadge/color/sira şeklini
///   ve id==='1' için sentetik "Tamamlandı" kaydını döner.
/// </summary>
public partial class TransferModuluService
{
    /// <summary>
    /// Set once in the constructor and used by every method, each of which opens and disposes its
    /// own SqlConnection from it.
    /// </summary>
    private readonly string _connectionString;

    public TransferModuluService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Order matters: TechnicalService tables are ensured first because the batch below alters
    /// CALDEVAN_kullanicilar, which that call is expected to create. Every statement is guarded by an
    /// existence check, so running this repeatedly adds no duplicate tables, columns or seed rows.
    /// </summary>
    public async Task EnsureTransferModuluTablesExistAsync()
    {
        // Servis tabloları TechnicalService tarafından kurulur.
        await new TechnicalService(_connectionString).EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);

        // This connection is opened only after the TechnicalService call has finished, so the
        // ALTER on CALDEVAN_kullanicilar in the batch below runs after that call's own setup.
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Tablolar CALDEVAN_ prefix ile adlandırılır.
        var sql = @"
                -- personel_kodu: CRM/Görevler/Fırsatlar modüllerinin (MikroV16Service) eklediği kolon.
                -- TechnicalService.EnsureTechnicalServiceTablesExistAsync bunu EKLEMİYOR — Transfer'in
                -- atananlar (şoför) çözümü personel_kodu'na bağımlı olduğundan burada defansif eklenir.
                IF COL_LENGTH('CALDEVAN_kullanicilar','personel_kodu') IS NULL
                    ALTER TABLE CALDEVAN_kullanicilar ADD personel_kodu NVARCHAR(50) NULL;

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_kayitlari' AND xtype='U')
                CREATE TABLE CALDEVAN_transfer_kayitlari (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    kayit_tarih DATETIME NULL,
                    islem_tarih DATETIME NULL,
                    tarih DATETIME NULL,
                    baslama_tarihi DATETIME NULL,
                    son_tarih DATETIME NULL,
                    talep_tarihi DATETIME NULL,
                    termin_tarihi DATETIME NULL,
                    musteri NVARCHAR(25) NULL,
                    yapilacak_is NVARCHAR(MAX) NULL,
                    guncel_durum NVARCHAR(MAX) NULL,
                    sonuc NVARCHAR(MAX) NULL,
                    sorumlusu INT NULL,
                    durum INT NOT NULL DEFAULT 1,
                    is_tipi INT NOT NULL DEFAULT 0,
                    is_turu INT NOT NULL DEFAULT 0,
                    cagri INT NOT NULL DEFAULT 0,
                    arayan NVARCHAR(255) NULL,
                    irtibat NVARCHAR(255) NULL,
                    arac INT NOT NULL DEFAULT 0,
                    km INT NOT NULL DEFAULT 0,
                    sormMerk NVARCHAR(50) NULL,
                    evrak_seri NVARCHAR(50) NOT NULL DEFAULT '',
                    evrak_sira NVARCHAR(50) NOT NULL DEFAULT '',
                    json_data NVARCHAR(MAX) NULL,
                    verilen_hizmet_kod NVARCHAR(100) NULL,
                    verilen_hizmet_tip NVARCHAR(10) NULL,
                    fatura_durumu TINYINT NOT NULL DEFAULT 1,
                    arac_plaka NVARCHAR(50) NULL,
                    km_baslangic INT NOT NULL DEFAULT 0,
                    km_bitis INT NOT NULL DEFAULT 0,
                    hizmet_gun_sayisi INT NOT NULL DEFAULT 0,
                    hizmet_doviz TINYINT NOT NULL DEFAULT 0,
                    hizmet_kur DECIMAL(18,6) NOT NULL DEFAULT 1,
                    tahsilat_doviz TINYINT NOT NULL DEFAULT 0,
                    tahsilat_kur DECIMAL(18,6) NOT NULL DEFAULT 1,
                    calisma_tipi TINYINT NOT NULL DEFAULT 0,
                    tedarikci_cari_kod NVARCHAR(50) NULL,
                    sofor_tahsilat_tutari DECIMAL(18,4) NOT NULL DEFAULT 0,
                    ucret DECIMAL(18,4) NOT NULL DEFAULT 0,
                    kdv_ucreti DECIMAL(18,4) NOT NULL DEFAULT 0,
                    toplam_ucret DECIMAL(18,4) NOT NULL DEFAULT 0,
                    toplam_ucret_try DECIMAL(18,4) NOT NULL DEFAULT 0,
                    maliyet DECIMAL(18,4) NOT NULL DEFAULT 0,
                    kar DECIMAL(18,4) NOT NULL DEFAULT 0,
                    satinalma_maliyet DECIMAL(18,4) NOT NULL DEFAULT 0,
                    birim_ucret DECIMAL(18,4) NOT NULL DEFAULT 0,
                    birim_satinalma DECIMAL(18,4) NOT NULL DEFAULT 0,
                    kasa_kod NVARCHAR(50) NULL,
                    ucretlendirme_verileri NVARCHAR(MAX) NULL,
                    alinacak_yer NVARCHAR(500) NULL,
                    create_date DATETIME NULL,
                    update_date DATETIME NULL,
                    created_by INT NULL,
                    updated_by INT NULL
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_durumlari' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_transfer_durumlari (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        durum_adi NVARCHAR(255) NULL,
                        renk NVARCHAR(20) NULL,
                        sira INT NOT NULL DEFAULT 0,
                        varsayilan BIT NOT NULL DEFAULT 0
                    );
                    -- Node _ensureTablolar seed'iyle BİREBİR (id sırası: IDENTITY tek batch VALUES sırasını izler —
                    -- aynı varsayım TechnicalService.EnsureTechnicalServiceTablesExistAsync'te de kullanılıyor).
                    INSERT INTO CALDEVAN_transfer_durumlari (durum_adi, renk, sira, varsayilan) VALUES
                    (N'Tamamlandı', '#00875a', 100, 0),
                    (N'Beklemede', '#0052cc', 1, 1),
                    (N'Devam Ediyor', '#ff991f', 2, 0);
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_kullanici' AND xtype='U')
                CREATE TABLE CALDEVAN_transfer_kullanici (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    is_id INT NOT NULL,
                    kullanici_id INT NOT NULL,
                    personel_kodu NVARCHAR(50) NULL
                );

                -- FAZ 3/8 (servis kartı CRUD) tarafından referans alınan 3 yardımcı tablo. Yazma ucu
                -- (yorumKaydet/isBitir-ERP) bu fazda TAŞINMADI (Faz 5/gelecek), ama getKayit'in
                -- comments/logs/baslaBitir dönüşü ve sil()'in ilişkili-satır temizliği bu tablolara
                -- SELECT/DELETE atıyor — tablolar yoksa 'Invalid object name' ile çöker (lazy tablo JOIN
                -- tuzağı). Node ile BİREBİR şema (transfer_yorum/transfer_log/transfer_erp_aktarimlari).
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_yorum' AND xtype='U')
                CREATE TABLE CALDEVAN_transfer_yorum (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    is_id INT NOT NULL,
                    kullanici_id INT NULL,
                    yorumlar NVARCHAR(MAX) NULL,
                    tarih DATETIME NULL
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_log' AND xtype='U')
                CREATE TABLE CALDEVAN_transfer_log (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    special_id INT NOT NULL,
                    page NVARCHAR(64) NOT NULL DEFAULT 'transfer-modulu',
                    user_id INT NULL,
                    log NVARCHAR(MAX) NULL,
                    create_date DATETIME NULL
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_erp_aktarimlari' AND xtype='U')
                CREATE TABLE CALDEVAN_transfer_erp_aktarimlari (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    kaynak_id INT NOT NULL,
                    aktarim_tipi NVARCHAR(30) NOT NULL,
                    erp_seri NVARCHAR(50) NULL,
                    erp_sira NVARCHAR(50) NULL,
                    ek NVARCHAR(100) NULL,
                    aktarim_tarihi DATETIME NULL,
                    aktaran_kullanici_id INT NULL
                );

                -- FAZ 5/8: isBitir'in 'faturasiz mi' kararı Node'da transfer_parametreler LEFT JOIN'i
                -- (tk.fatura_durumu = pfd.id → pfd.deger) ile veriliyor — card-details-panel.component.ts
                -- 'fatura_durumu' select'i DE bu tabloyu okuyor (parametreListele). Faz 6'nın TAM CRUD'u
                -- (kaydet/sil) BİLİNÇLİ OLARAK bu fazda taşınmadı; sadece isBitir'in doğru hesap yapabilmesi
                -- için ensure+seed (Node _ensureTablolar ile BİREBİR sıra/değer — 'Faturalı' id=1 önce insert
                -- edilir ki card-details ekranındaki hardcoded 'fatura_durumu: 1' varsayılan değeri de
                -- tutarlı kalsın) eklendi (lazy tablo JOIN tuzağı — tablo yoksa isBitir hep 'faturasız' sayardı,
                -- LEFT JOIN NULL → Number(null)!==1).
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_transfer_parametreler' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_transfer_parametreler (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        tip NVARCHAR(40) NOT NULL,
                        adi NVARCHAR(255) NOT NULL,
                        deger INT NULL,
                        sira INT NOT NULL DEFAULT 0,
                        aktif BIT NOT NULL DEFAULT 1,
                        create_date DATETIME NULL
                    );
                    INSERT INTO CALDEVAN_transfer_parametreler (tip, adi, deger, sira, aktif, create_date) VALUES
                    ('fatura_durumu', N'Faturalı', 1, 1, 1, GETDATE()),
                    ('fatura_durumu', N'Faturasız', 0, 2, 1, GETDATE());
                END

                -- FAZ 5/8: şoför kasası önerisi (soforKasasi) için — Node MySQL 'personel_kasa_baglantilari'nin
                -- EXE karşılığı. MikroV16Service.EnsurePersonelKasaTableAsync ile BİREBİR AYNI DDL (private,
                -- cross-class erişilemediği için kasıtlı tekrar — Personeller modülü hiç kullanılmamış taze
                -- firmada da soforKasasi çökmeden boş öneri dönsün).
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CALDEVAN_personel_kasa_baglantilari')
                BEGIN
                    CREATE TABLE CALDEVAN_personel_kasa_baglantilari (
                        id            INT IDENTITY(1,1) PRIMARY KEY,
                        personel_kodu NVARCHAR(50) NOT NULL,
                        kasa_kod      NVARCHAR(50) NULL,
                        kasa_kod_tl   NVARCHAR(50) NULL,
                        kasa_kod_usd  NVARCHAR(50) NULL,
                        kasa_kod_eur  NVARCHAR(50) NULL,
                        update_date   DATETIME NULL
                    );
                    CREATE UNIQUE INDEX IX_CALDEVAN_personel_kasa_baglantilari_kod ON CALDEVAN_personel_kasa_baglantilari(personel_kodu);
                END
            ";
        // The whole script runs as one command in one round trip; each CREATE, ALTER and seed
        // INSERT sits behind its own existence check, so tables that already exist keep their data
        // and are not seeded again.
        using var cmd = new SqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // -----------------------------------------------------------------
    // Durumlar (servis ekranı durum listesi)
    // -----------------------------------------------------------------

    /// <summary>
    /// CALDEVAN_transfer_durumlari satırlarını sira'ya göre okur ve
    /// `{ id, name, bgButton, bgBadge, color, sira }` şekline çevirir
    /// (`durum_adi→name`, `renk→bgButton+bgBadge`, `color:'#fff'`).
    /// id==='1' olan kayıt varsa sentetik "Tamamlandı" ile değiştirilir, yoksa eklenir.
    /// </summary>
    public async Task<object> GetServisDurumlariAsync()
    {
        // Each call re-runs the full ensure routine, the TechnicalService setup included, before
        // reading, so the first read against an empty database still finds a seeded table.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Dictionaries are used instead of anonymous objects so that a row can later be swapped
        // for the synthetic entry, which has a different set of keys.
        var data = new List<Dictionary<string, object?>>();
        const string sql = "SELECT id, durum_adi, renk, sira FROM CALDEVAN_transfer_durumlari ORDER BY sira ASC";
        using (var cmd = new SqlCommand(sql, conn))
        using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                // The table's renk column fills both bgButton and bgBadge, text color is always
                // "#fff", and a null durum_adi becomes an empty name while a null renk stays null.
                data.Add(new Dictionary<string, object?>
                {
                    ["id"] = Convert.ToInt32(rd["id"]),
                    ["name"] = rd["durum_adi"] == DBNull.Value ? "" : rd["durum_adi"].ToString(),
                    ["bgButton"] = rd["renk"] == DBNull.Value ? null : rd["renk"].ToString(),
                    ["bgBadge"] = rd["renk"] == DBNull.Value ? null : rd["renk"].ToString(),
                    ["color"] = "#fff",
                    ["sira"] = rd["sira"] == DBNull.Value ? null : (object)Convert.ToInt32(rd["sira"]),
                });
            }
        }

        // Sentetik Tamamlandı — id==='1' VARSA üzerine YAZ, YOKSA ekle.
        var tamamlandi = new Dictionary<string, object?>
        {
            ["id"] = "1",
            ["name"] = "Tamamlandı",
            ["bgButton"] = "#00875a",
            ["bgBadge"] = "#00875a",
            ["color"] = "#fff"
        };
        // Row ids are ints and the synthetic id is the string "1", so both sides are compared as
        // strings. With the seed, if the ids follow the VALUES order, Tamamlandı is id 1 with sira
        // 100 and sorts after Beklemede (sira 1) and Devam Ediyor (sira 2), so idx is 2.
        var idx = data.FindIndex(v => (v["id"]?.ToString() ?? "") == "1");
        // Replacing keeps the row's sira position in the list, while appending puts the synthetic
        // entry last; either way, exactly one entry has id "1" and it has no sira key.
        if (idx != -1) data[idx] = tamamlandi;
        else data.Add(tamamlandi);

        return data;
    }

    // -----------------------------------------------------------------
    // Durumlar
    // -----------------------------------------------------------------

    /// <summary>
    /// Varsayılan durumun id'sini döner; varsayılan yoksa sira/id sırasındaki ilk durum,
    /// hiç durum yoksa 1.
    /// </summary>
    public async Task<object> GetDefaultDurumAsync()
    {
        // The result is chosen in three steps: the lowest id marked varsayilan, else the first row
        // by sira then id, else the constant 1.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Zero means "no default found yet", because IDENTITY ids here start at 1.
        int defaultId = 0;
        const string qDefault = "SELECT TOP 1 id FROM CALDEVAN_transfer_durumlari WHERE varsayilan = 1 ORDER BY id";
        using (var cmd = new SqlCommand(qDefault, conn))
        {
            var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // ExecuteScalar gives null when no row matches, so an unmarked table leaves defaultId
            // at 0.
            if (v != null && v != DBNull.Value) defaultId = Convert.ToInt32(v);
        }

        if (defaultId == 0)
        {
            // Hiç varsayılan yok: ilk durumu fallback.
            const string qFallback = "SELECT TOP 1 id FROM CALDEVAN_transfer_durumlari ORDER BY sira ASC, id ASC";
            using var cmd = new SqlCommand(qFallback, conn);
            var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // On an empty table the scalar is null and 1 is returned. Example: rows (id 4, sira 0)
            // and (id 2, sira 0) with no default give 2, because the id breaks the tie.
            defaultId = v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
        }

        // The int is returned boxed as object to match the Task<object> signature.
        return defaultId;
    }

    /// <summary>
    /// Durumların ham listesi: `ORDER BY sira ASC, id ASC` ve alanlar
    /// (id, durum_adi, renk, sira, varsayilan).
    /// </summary>
    public async Task<object> DurumYonetimListeleAsync()
    {
        // Unlike GetServisDurumlariAsync, rows are passed through unchanged and no synthetic entry
        // is added; id is the tiebreak for equal sira values.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        var list = new List<object>();
        const string sql = "SELECT id, durum_adi, renk, sira, varsayilan FROM CALDEVAN_transfer_durumlari ORDER BY sira ASC, id ASC";
        using var cmd = new SqlCommand(sql, conn);
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            // The BIT column varsayilan is converted to 0 or 1, and null sira or varsayilan become
            // 0, so clients get numbers in every case.
            list.Add(new
            {
                id = Convert.ToInt32(rd["id"]),
                durum_adi = rd["durum_adi"] == DBNull.Value ? null : rd["durum_adi"].ToString(),
                renk = rd["renk"] == DBNull.Value ? null : rd["renk"].ToString(),
                sira = rd["sira"] == DBNull.Value ? 0 : Convert.ToInt32(rd["sira"]),
                varsayilan = rd["varsayilan"] == DBNull.Value ? 0 : Convert.ToInt32(rd["varsayilan"])
            });
        }
        return list;
    }

    /// <summary>
    /// Inserts or updates one status row and, when the saved row is marked default, clears the flag
    /// on every other row first. The fields may be wrapped in a "durum" object or sent flat, and a
    /// positive id selects the update path.
    /// </summary>
    public async Task<object> DurumKaydetAsync(JsonElement payload)
    {
        // Example: {"durum":{"durum_adi":"X"}} and {"durum_adi":"X"} read the same fields. A
        // "durum" property that is not an object is ignored, and the top level is used.
        var d = payload.TryGetProperty("durum", out var durumEl) && durumEl.ValueKind == JsonValueKind.Object
            ? durumEl
            : payload;

        // The name is validated before any database work, so a missing or empty durum_adi returns
        // the error without running the ensure routine.
        var durumAdi = GetStr(d, "durum_adi", "");
        if (string.IsNullOrEmpty(durumAdi))
            return new { status = "error", message = "Durum adı zorunlu." };

        var renk = GetStr(d, "renk", "");
        // An empty or missing color falls back to the same blue as the seeded Beklemede row.
        if (string.IsNullOrEmpty(renk)) renk = "#0052cc";
        var sira = GetInt(d, "sira", 0);
        // varsayilan is true only when the property exists and IsJsTruthyTs accepts its value; an
        // absent property counts as false.
        var varsayilan = d.TryGetProperty("varsayilan", out var vEl) && IsJsTruthyTs(vEl);

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // The reset runs before both the update and the insert, so a row saved as default ends up
        // the only one flagged at that moment. Saving with varsayilan false does not touch the
        // other rows.
        if (varsayilan)
        {
            const string qReset = "UPDATE CALDEVAN_transfer_durumlari SET varsayilan = 0";
            using var cmdReset = new SqlCommand(qReset, conn);
            await cmdReset.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // Any id of 0 or below, including a missing id, takes the insert path below.
        var id = GetInt(d, "id", 0);

        if (id > 0)
        {
            // All four editable columns are overwritten, so fields left out of the payload are
            // reset to the defaults read above: empty color becomes "#0052cc", and a missing sira
            // becomes 0.
            const string qSet = "UPDATE CALDEVAN_transfer_durumlari SET durum_adi=@adi, renk=@renk, sira=@sira, varsayilan=@vars WHERE id=@id";
            using var cmdSet = new SqlCommand(qSet, conn);
            cmdSet.Parameters.AddWithValue("@adi", durumAdi);
            cmdSet.Parameters.AddWithValue("@renk", renk);
            cmdSet.Parameters.AddWithValue("@sira", sira);
            cmdSet.Parameters.AddWithValue("@vars", varsayilan ? 1 : 0);
            cmdSet.Parameters.AddWithValue("@id", id);
            await cmdSet.ExecuteNonQueryAsync().ConfigureAwait(false);

            return new { status = "success", message = "Durum güncellendi.", id };
        }

        // OUTPUT goes into a table variable and is read back with SELECT, so ExecuteScalar
        // receives the new id; SQL Server rejects a bare OUTPUT clause on a table that has enabled
        // triggers, but OUTPUT INTO is allowed there.
        const string qIns = @"DECLARE @ins TABLE (id INT);
                    INSERT INTO CALDEVAN_transfer_durumlari (durum_adi, renk, sira, varsayilan)
                    OUTPUT INSERTED.id INTO @ins (id) VALUES (@adi, @renk, @sira, @vars);
                    SELECT id FROM @ins;";
        using var cmdIns = new SqlCommand(qIns, conn);
        cmdIns.Parameters.AddWithValue("@adi", durumAdi);
        cmdIns.Parameters.AddWithValue("@renk", renk);
        cmdIns.Parameters.AddWithValue("@sira", sira);
        cmdIns.Parameters.AddWithValue("@vars", varsayilan ? 1 : 0);
        var scope = await cmdIns.ExecuteScalarAsync().ConfigureAwait(false);
        // If no id comes back, 0 is reported while the status stays "success".
        var insertedId = scope == null || scope == DBNull.Value ? 0 : Convert.ToInt32(scope);

        return new { status = "success", message = "Durum eklendi.", id = insertedId };
    }

    /// <summary>
    /// Deletes a status only when no transfer record refers to it. The id may come as durum_id or
    /// id. Example: {"id":5} reads durum_id as 0, falls back to id, and uses 5.
    /// </summary>
    public async Task<object> DurumSilAsync(JsonElement payload)
    {
        var id = GetInt(payload, "durum_id", 0);
        if (id <= 0) id = GetInt(payload, "id", 0);
        // Both keys missing or non-positive returns an error before the ensure routine or any
        // connection.
        if (id <= 0) return new { status = "error", message = "id zorunlu." };

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // CALDEVAN_transfer_kayitlari.durum holds status ids (default 1), so any count above zero
        // blocks deletion. Example: three records with durum 5 return "Bu durum 3 transferde
        // kullanılıyor, silinemez."
        const string qKullanim = "SELECT COUNT(*) FROM CALDEVAN_transfer_kayitlari WHERE durum = @id";
        using var cmdK = new SqlCommand(qKullanim, conn);
        cmdK.Parameters.AddWithValue("@id", id);
        var kullanimVal = await cmdK.ExecuteScalarAsync().ConfigureAwait(false);
        var kullanim = kullanimVal == null || kullanimVal == DBNull.Value ? 0 : Convert.ToInt32(kullanimVal);
        if (kullanim > 0)
            return new { status = "error", message = $"Bu durum {kullanim} transferde kullanılıyor, silinemez." };

        // Nothing stops the current default row, or the id 1 row that GetServisDurumlariAsync
        // overrides, from being deleted once it has no references.
        const string qSil = "DELETE FROM CALDEVAN_transfer_durumlari WHERE id = @id";
        using var cmdS = new SqlCommand(qSil, conn);
        cmdS.Parameters.AddWithValue("@id", id);
        // Zero affected rows means no row had that id, and "Bulunamadı." is returned.
        var aff = await cmdS.ExecuteNonQueryAsync().ConfigureAwait(false);

        return aff > 0
            ? new { status = "success", message = "Durum silindi." }
            : new { status = "error", message = "Bulunamadı." };
    }

    // -----------------------------------------------------------------
    // Parametre (fatura durumu vb.)
    // -----------------------------------------------------------------

    public async Task<object> ParametreListeleAsync(JsonElement payload)
    {
        // An empty or missing tip means no type filter, and all active parameters of every type
        // are returned.
        var tip = GetStr(payload, "tip", "");

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Inactive rows (aktif = 0) are always excluded. The tip clause and its parameter are
        // added under the same condition, so the SQL and the parameter list stay matched.
        var sql = "SELECT id, tip, adi, deger, sira, aktif, create_date FROM CALDEVAN_transfer_parametreler WHERE aktif = 1";
        if (!string.IsNullOrEmpty(tip)) sql += " AND tip = @tip";
        sql += " ORDER BY sira ASC, id ASC";

        var list = new List<object>();
        using var cmd = new SqlCommand(sql, conn);
        if (!string.IsNullOrEmpty(tip)) cmd.Parameters.AddWithValue("@tip", tip);
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            // deger and create_date stay null when the column is null, while sira and aktif fall
            // back to 0. For the seeded invoice states, deger is 1 for Faturalı and 0 for
            // Faturasız.
            list.Add(new
            {
                id = Convert.ToInt32(rd["id"]),
                tip = rd["tip"] == DBNull.Value ? null : rd["tip"].ToString(),
                adi = rd["adi"] == DBNull.Value ? null : rd["adi"].ToString(),
                deger = rd["deger"] == DBNull.Value ? (object?)null : Convert.ToInt32(rd["deger"]),
                sira = rd["sira"] == DBNull.Value ? 0 : Convert.ToInt32(rd["sira"]),
                aktif = rd["aktif"] == DBNull.Value ? 0 : Convert.ToInt32(rd["aktif"]),
                create_date = rd["create_date"] == DBNull.Value ? (object?)null : Convert.ToDateTime(rd["create_date"])
            });
        }
        return list;
    }
}
