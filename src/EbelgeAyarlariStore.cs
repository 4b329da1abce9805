/*
 * Stores one e-invoice settings record in a SQL Server table and reads it back as credentials. The
 * table is built on demand: EnsureTableAsync runs its DDL until one run completes per process,
 * creating the table with only an identity id and then adding each missing entry of Columns.
 * GetCredentialsAsync and SaveAsync both call it first. Reads take the newest active row, fill
 * blanks from the class constants, decrypt the stored password and choose the tax number. Saves
 * update the newest row whatever its status, or insert one, encrypting a new password and keeping
 * the old one when none is given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

// CALDEVAN_ebelge_ayarlari tablosu — eFatura entegrator credentials.

public sealed class EbelgeSaveModel
{
    public bool Aktif = true;
    public string Entegrator = "mikro";
    public bool DemoMu = true;
    public string DemoWsdlUrl = "";
    public string CanliWsdlUrl = "";
    /// <summary>
    /// Whatever the caller puts here is replaced in SaveAsync by the GetVknAsync result before the
    /// write.
    /// </summary>
    public string VknTckn = "";
    public string SubeKodu = "";
    public string SanalSubeKodu = "";
    public string UygulamaAnahtari = "";
    public string? YeniSifrePlain;   // null = mevcut şifreyi koru (password field empty bıraktıysa update atlanır)
    public string Version = "";
    public bool IsOnlySelf = false;
    public bool GonderimAktif = false;
    public string LoginKullaniciAdi = "";

    // CompanySettingsWindow Kart 2 editable input'lardan gelen firma bilgileri.
    public string GfUnvan = "";
    public string GfAdres = "";
    public string GfIl = "";
    public string GfIlce = "";
    public string GfPostaKodu = "";
    public string GfUlke = "";
    public string GfVergiDairesi = "";
    /// <summary>
    /// When non-blank in the stored row, GetCredentialsAsync uses this ahead of the looked-up VKN
    /// as the credentials' VknTckn.
    /// </summary>
    public string GfVergiNo = "";
    public string GfTicaretSicilNo = "";
    public string GfMersisNo = "";
    public string GfWebSitesi = "";
    public string GfTel = "";
    public string GfFax = "";
    public string GfMail = "";
}

public static class EbelgeAyarlariStore
{
    /// <summary>
    /// These constants are the fallbacks GetCredentialsAsync uses when the stored URL, application
    /// key or version is blank.
    /// </summary>
    public const string SabitWsdlUrl = "https://firma.myefatura.com.tr/EFatura/Firmbox/Firmbox.asmx?WSDL";
    public const string SabitUygulamaAnahtari = "YOUR_APPLICATION_KEY";
    public const string SabitVersion = "v1";
    // Bilinen demo adresi — sadece demo moddayken zorla yazılır.
    public const string SabitDemoWsdlUrl = "https://efaturademo.mikro.com.tr/firmbox.asmx";

    // Demo modunda DemoWsdlUrl her zaman sabit demo adresine yazılır; canlı modda dokunulmaz.
    public static void ApplyEnvironmentDefaults(EbelgeCredentials c)
    {
        // A null argument or live mode leaves the object untouched; in demo mode even a non-blank
        // demo URL read from the table is replaced.
        if (c == null || !c.DemoMu)
            return;
        c.DemoWsdlUrl = SabitDemoWsdlUrl;
    }

    // Tablo başarıyla hazırlandığında bayrak kalkar; sonraki çağrılar anında döner.
    // Semafor 20 sn içinde alınamazsa ya da DDL 15 sn içinde bitmezse bu turda atlanır.
    private static readonly System.Threading.SemaphoreSlim _ensureGate = new(1, 1);
    /// <summary>
    /// Volatile so that a true written under the semaphore is seen by the unlocked check in other
    /// threads; it is set only after the DDL finished within the limit.
    /// </summary>
    private static volatile bool _ensured;

    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        // Fast path that skips the semaphore once an earlier call has completed the DDL.
        if (_ensured)
            return;
        // The wait is bounded and observes ct; a cancelled ct makes WaitAsync throw
        // OperationCanceledException rather than return false.
        if (!await _ensureGate.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
        {
            Serilog.Log.Warning("EnsureTableAsync: semafor 20s içinde alınamadı — DDL atlandı, tablo zaten var sayılıp devam ediliyor. [{Kaynak}]", "EbelgeAyarlariStore");
            // Returning here leaves _ensured false, so the next call tries again, while this
            // caller goes on to query a table that may not exist yet.
            return;
        }
        try
        {
            // Re-checked under the semaphore because another caller may have finished the DDL
            // while this one was waiting.
            if (_ensured)
                return;
            // The linked source cancels on either the caller's token or the 15 second timer, which
            // lets the filter below tell the two apart.
            using var ddlCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ddlCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                // Only the timer case is swallowed; caller cancellation, and any other exception
                // while the timer has not fired, propagate with _ensured still false.
                await EnsureTableCoreAsync(conn, ddlCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is SqlException) && ddlCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                Serilog.Log.Warning("EnsureTableAsync: DDL 15s içinde tamamlanamadı — bu turda atlanıyor, tablo zaten var sayılıyor. [{Kaynak}]", "EbelgeAyarlariStore");
                return;
            }
            // Reached only when every DDL statement ran, so later calls return at the fast path.
            _ensured = true;
        }
        finally
        {
            // Released on every path after the semaphore was acquired, including the early returns
            // and propagated exceptions.
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Each name and type is pasted verbatim into ALTER TABLE text, so entries must be literal SQL
    /// fragments. A new setting needs an entry here plus matching changes to the SELECT, UPDATE and
    /// INSERT. When a NOT NULL column with a DEFAULT is added, SQL Server fills the existing rows
    /// with that default.
    /// </summary>
    private static readonly (string Col, string Type)[] Columns =
    {
        ("aktif", "BIT NOT NULL DEFAULT 1"),
        ("entegrator", "NVARCHAR(50) NOT NULL DEFAULT 'mikro'"),
        ("demo_mu", "BIT NOT NULL DEFAULT 1"),
        ("demo_wsdl_url", "NVARCHAR(500) NULL"),
        ("canli_wsdl_url", "NVARCHAR(500) NULL"),
        ("vkn_tckn", "NVARCHAR(11) NULL"),
        ("sube_kodu", "NVARCHAR(50) NULL"),
        ("sanal_sube_kodu", "NVARCHAR(50) NULL"),
        ("uygulama_anahtari", "NVARCHAR(200) NULL"),
        ("sifre", "NVARCHAR(500) NULL"),
        ("version", "NVARCHAR(20) NULL"),
        ("is_only_self", "BIT NOT NULL DEFAULT 0"),
        ("gonderim_aktif", "BIT NOT NULL DEFAULT 0"),
        ("login_kullanici_adi", "NVARCHAR(200) NULL"),
        ("gf_unvan", "NVARCHAR(250) NULL"),
        ("gf_adres", "NVARCHAR(500) NULL"),
        ("gf_il", "NVARCHAR(100) NULL"),
        ("gf_ilce", "NVARCHAR(100) NULL"),
        ("gf_posta_kodu", "NVARCHAR(20) NULL"),
        ("gf_ulke", "NVARCHAR(100) NULL"),
        ("gf_vergi_dairesi", "NVARCHAR(150) NULL"),
        ("gf_vergi_no", "NVARCHAR(11) NULL"),
        ("gf_ticaretsicilno", "NVARCHAR(50) NULL"),
        ("gf_mersisno", "NVARCHAR(50) NULL"),
        ("gf_web_sitesi", "NVARCHAR(250) NULL"),
        ("gf_tel", "NVARCHAR(50) NULL"),
        ("gf_fax", "NVARCHAR(50) NULL"),
        ("gf_mail", "NVARCHAR(150) NULL"),
        ("updated_at", "DATETIME NOT NULL DEFAULT GETDATE()")
    };

    /// <summary>
    /// Needs an open connection. Because the table starts with only an identity id, a fresh
    /// database and an older table reach the same schema through the Columns loop.
    /// </summary>
    private static async Task EnsureTableCoreAsync(SqlConnection conn, CancellationToken ct)
    {
        const string sqlMain = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_ebelge_ayarlari')
                BEGIN
                    CREATE TABLE CALDEVAN_ebelge_ayarlari (
                        id INT IDENTITY(1,1) PRIMARY KEY
                    );
                END";
        await using (var cmd = new SqlCommand(sqlMain, conn))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Eksik kolonlar tek tek eklenir; var olan kolona dokunulmaz.
        foreach (var (col, type) in Columns)
        {
            // One statement per column, each guarded by a sys.columns check, so a rerun after a
            // timeout or failure only adds the columns still missing.
            string sqlCol = $@"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_ebelge_ayarlari') AND name = '{col}')
                    BEGIN
                        ALTER TABLE CALDEVAN_ebelge_ayarlari ADD [{col}] {type};
                    END";
            await using var cmdCol = new SqlCommand(sqlCol, conn);
            await cmdCol.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null when no row has aktif = 1, so a record saved with Aktif false disappears from
    /// here even though SaveAsync keeps updating that row.
    /// </summary>
    public static async Task<EbelgeCredentials?> GetCredentialsAsync(SqlConnection conn, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        const string sql = @"SELECT TOP 1
                    id, aktif, entegrator, demo_mu, demo_wsdl_url, canli_wsdl_url,
                    vkn_tckn, sube_kodu, sanal_sube_kodu, uygulama_anahtari, sifre, version, is_only_self, gonderim_aktif,
                    login_kullanici_adi,
                    gf_unvan, gf_adres, gf_il, gf_ilce, gf_posta_kodu, gf_ulke, gf_vergi_dairesi,
                    gf_vergi_no, gf_ticaretsicilno, gf_mersisno, gf_web_sitesi, gf_tel, gf_fax, gf_mail
                FROM CALDEVAN_ebelge_ayarlari
                WHERE aktif = 1
                ORDER BY id DESC";
        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return null;

        string? sifreCipher = ReadString(reader, "sifre");
        string gfVno = ReadString(reader, "gf_vergi_no");

        // A null lookup becomes empty so the blank check below falls through to the stored
        // vkn_tckn. With gf_vergi_no blank and a lookup of "1234567890", that value wins; with
        // both blank, vkn_tckn is used.
        string vkn = await MikroFirmaBilgisiStore.GetVknAsync(conn, ct).ConfigureAwait(false) ?? "";
        // Öncelik: gf_vergi_no, sonra Mikro VKN, en son kayıtlı vkn_tckn.
        string vergiNo = !string.IsNullOrWhiteSpace(gfVno) ? gfVno
            : !string.IsNullOrWhiteSpace(vkn) ? vkn
            : ReadString(reader, "vkn_tckn");

        string rawDemoUrl = ReadString(reader, "demo_wsdl_url");
        string rawCanliUrl = ReadString(reader, "canli_wsdl_url");
        // Blank demo and live URLs both fall back to SabitWsdlUrl. ApplyEnvironmentDefaults later
        // overwrites the demo URL whenever demo_mu is set, so that fallback only survives in live
        // mode.
        string effectiveUrl = string.IsNullOrWhiteSpace(rawDemoUrl) ? SabitWsdlUrl : rawDemoUrl;
        string effectiveCanliUrl = string.IsNullOrWhiteSpace(rawCanliUrl) ? SabitWsdlUrl : rawCanliUrl;
        string rawAnahtar = ReadString(reader, "uygulama_anahtari");
        string effectiveAnahtar = string.IsNullOrWhiteSpace(rawAnahtar) ? SabitUygulamaAnahtari : rawAnahtar;
        string rawVersion = ReadString(reader, "version");
        string effectiveVersion = string.IsNullOrWhiteSpace(rawVersion) ? SabitVersion : rawVersion;

        // ReadString turns a NULL entegrator into an empty string, and ReadBool turns NULL flags
        // into false.
        var createModel = new EbelgeCredentials
        {
            Id = Convert.ToInt32(reader["id"]),
            Aktif = ReadBool(reader, "aktif"),
            Entegrator = ReadString(reader, "entegrator"),
            DemoMu = ReadBool(reader, "demo_mu")
        };
        createModel.DemoWsdlUrl = effectiveUrl;
        createModel.CanliWsdlUrl = effectiveCanliUrl;
        createModel.VknTckn = vergiNo;
        createModel.SubeKodu = ReadString(reader, "sube_kodu");
        createModel.SanalSubeKodu = ReadString(reader, "sanal_sube_kodu");
        createModel.UygulamaAnahtari = effectiveAnahtar;
        // An empty or NULL sifre gives an empty password without calling Decrypt; anything else
        // goes through the counterpart of the Encrypt call in SaveAsync.
        createModel.Sifre = string.IsNullOrEmpty(sifreCipher) ? "" : CaldevanCrypt.Decrypt(sifreCipher);
        createModel.Version = effectiveVersion;
        createModel.IsOnlySelf = ReadBool(reader, "is_only_self");
        createModel.GonderimAktif = ReadBool(reader, "gonderim_aktif");
        createModel.LoginKullaniciAdi = ReadString(reader, "login_kullanici_adi");
        createModel.GfUnvan = ReadString(reader, "gf_unvan");
        createModel.GfAdres = ReadString(reader, "gf_adres");
        createModel.GfIl = ReadString(reader, "gf_il");
        createModel.GfIlce = ReadString(reader, "gf_ilce");
        createModel.GfPostaKodu = ReadString(reader, "gf_posta_kodu");
        createModel.GfUlke = ReadString(reader, "gf_ulke");
        createModel.GfVergiDairesi = ReadString(reader, "gf_vergi_dairesi");
        // Keeps the raw column, while VknTckn above holds the tax number chosen by the priority
        // rule.
        createModel.GfVergiNo = ReadString(reader, "gf_vergi_no");
        createModel.GfTicaretSicilNo = ReadString(reader, "gf_ticaretsicilno");
        createModel.GfMersisNo = ReadString(reader, "gf_mersisno");
        createModel.GfWebSitesi = ReadString(reader, "gf_web_sitesi");
        createModel.GfTel = ReadString(reader, "gf_tel");
        createModel.GfFax = ReadString(reader, "gf_fax");
        createModel.GfMail = ReadString(reader, "gf_mail");
        // Called last so the demo URL override wins over both the stored value and the fallback.
        ApplyEnvironmentDefaults(createModel);
        return createModel;
    }

    /// <summary>
    /// NULL becomes an empty string, so callers never receive null; Convert.ToString also formats
    /// columns that are not strings.
    /// </summary>
    private static string ReadString(SqlDataReader reader, string col)
    {
        if (reader[col] is DBNull)
            return "";
        return Convert.ToString(reader[col]) ?? "";
    }

    private static bool ReadBool(SqlDataReader reader, string col)
    {
        // NULL reads as false; the short circuit keeps DBNull away from Convert.ToBoolean, which
        // would throw on it.
        return !(reader[col] is DBNull) && Convert.ToBoolean(reader[col]);
    }

    /// <summary>
    /// Writes the single settings record by updating the highest id row whatever its aktif flag, or
    /// inserting when the table is empty; as a side effect it overwrites model.VknTckn.
    /// </summary>
    public static async Task SaveAsync(SqlConnection conn, EbelgeSaveModel model, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        // Var olan kaydı bul
        const string sqlSel = "SELECT TOP 1 id FROM CALDEVAN_ebelge_ayarlari ORDER BY id DESC";
        int? existingId = null;
        await using (var cmdSel = new SqlCommand(sqlSel, conn))
        {
            object? id = await cmdSel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // An empty table makes ExecuteScalarAsync return null, so existingId stays null and
            // the INSERT branch is taken.
            if (id != null && id != DBNull.Value)
                existingId = Convert.ToInt32(id);
        }

        // An empty string counts as no new password, so a cleared password box never overwrites
        // the stored secret.
        string? sifreCipher = string.IsNullOrEmpty(model.YeniSifrePlain)
            ? null
            : CaldevanCrypt.Encrypt(model.YeniSifrePlain!);

        string? mikroVkn = await MikroFirmaBilgisiStore.GetVknAsync(conn, ct).ConfigureAwait(false);
        // Replaces the caller's value. When no VKN is found the parameter is empty: the UPDATE's
        // NULLIF then keeps the old vkn_tckn, and the INSERT stores an empty string.
        model.VknTckn = mikroVkn ?? "";

        string sql;
        if (existingId.HasValue)
        {
            // On update, sifre and vkn_tckn change only under their conditions; every other listed
            // column takes the model's value, blanks included.
            sql = @"UPDATE CALDEVAN_ebelge_ayarlari SET
                        aktif=@aktif, entegrator=@entegrator, demo_mu=@demoMu,
                        demo_wsdl_url=@demoUrl, canli_wsdl_url=@canliUrl,
                        vkn_tckn = COALESCE(NULLIF(@vkn, N''), vkn_tckn),
                        sube_kodu=@sube, sanal_sube_kodu=@sanalSube, uygulama_anahtari=@uygAnahtar,
                        sifre = COALESCE(@sifre, sifre),
                        version=@version, is_only_self=@isOnlySelf, gonderim_aktif=@gonderimAktif,
                        login_kullanici_adi=@loginKul,
                        -- gf_* alanları CompanySettingsWindow Kart 2'deki editable inputlardan gelir
                        -- (kullanıcı talebiyle web'in Firma Genel/Detay Bilgileri EXE'ye taşındı); formdaki
                        -- değer neyse birebir yazılır (form Mikro'dan ön-doldurulduğu için boş kalmaz).
                        gf_unvan=@gfUnvan, gf_adres=@gfAdres, gf_il=@gfIl, gf_ilce=@gfIlce,
                        gf_posta_kodu=@gfPosta, gf_ulke=@gfUlke, gf_vergi_dairesi=@gfVd, gf_vergi_no=@gfVno,
                        gf_ticaretsicilno=@gfTsn, gf_mersisno=@gfMersis, gf_web_sitesi=@gfWeb,
                        gf_tel=@gfTel, gf_fax=@gfFax, gf_mail=@gfMail,
                        updated_at=GETDATE()
                    WHERE id=@id";
        }
        else
        {
            // On insert, a missing password is stored as NULL, which GetCredentialsAsync reads
            // back as an empty password.
            sql = @"INSERT INTO CALDEVAN_ebelge_ayarlari
                        (aktif, entegrator, demo_mu, demo_wsdl_url, canli_wsdl_url, vkn_tckn, sube_kodu,
                         sanal_sube_kodu, uygulama_anahtari, sifre, version, is_only_self, gonderim_aktif,
                         login_kullanici_adi,
                         gf_unvan, gf_adres, gf_il, gf_ilce, gf_posta_kodu, gf_ulke, gf_vergi_dairesi, gf_vergi_no,
                         gf_ticaretsicilno, gf_mersisno, gf_web_sitesi, gf_tel, gf_fax, gf_mail, updated_at)
                    VALUES
                        (@aktif, @entegrator, @demoMu, @demoUrl, @canliUrl, @vkn, @sube, @sanalSube, @uygAnahtar,
                         @sifre, @version, @isOnlySelf, @gonderimAktif,
                         @loginKul,
                         @gfUnvan, @gfAdres, @gfIl, @gfIlce, @gfPosta, @gfUlke, @gfVd, @gfVno, @gfTsn, @gfMersis,
                         @gfWeb, @gfTel, @gfFax, @gfMail, GETDATE())";
        }

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aktif", model.Aktif);
        // Null fields become empty strings, or the model's default integrator name for entegrator,
        // so no NULL reaches the NOT NULL entegrator column.
        cmd.Parameters.AddWithValue("@entegrator", model.Entegrator ?? "mikro");
        cmd.Parameters.AddWithValue("@demoMu", model.DemoMu);
        cmd.Parameters.AddWithValue("@demoUrl", model.DemoWsdlUrl ?? "");
        cmd.Parameters.AddWithValue("@canliUrl", model.CanliWsdlUrl ?? "");
        cmd.Parameters.AddWithValue("@vkn", model.VknTckn ?? "");
        cmd.Parameters.AddWithValue("@sube", model.SubeKodu ?? "");
        cmd.Parameters.AddWithValue("@sanalSube", model.SanalSubeKodu ?? "");
        cmd.Parameters.AddWithValue("@uygAnahtar", model.UygulamaAnahtari ?? "");
        // NULL ise (yeni şifre girilmedi) parametre NULL gönder — UPDATE'te COALESCE korur
        cmd.Parameters.AddWithValue("@sifre", (object?)sifreCipher ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@version", model.Version ?? "");
        cmd.Parameters.AddWithValue("@isOnlySelf", model.IsOnlySelf);
        cmd.Parameters.AddWithValue("@gonderimAktif", model.GonderimAktif);
        cmd.Parameters.AddWithValue("@loginKul", model.LoginKullaniciAdi ?? "");
        cmd.Parameters.AddWithValue("@gfUnvan", model.GfUnvan ?? "");
        cmd.Parameters.AddWithValue("@gfAdres", model.GfAdres ?? "");
        cmd.Parameters.AddWithValue("@gfIl", model.GfIl ?? "");
        cmd.Parameters.AddWithValue("@gfIlce", model.GfIlce ?? "");
        cmd.Parameters.AddWithValue("@gfPosta", model.GfPostaKodu ?? "");
        cmd.Parameters.AddWithValue("@gfUlke", model.GfUlke ?? "");
        cmd.Parameters.AddWithValue("@gfVd", model.GfVergiDairesi ?? "");
        cmd.Parameters.AddWithValue("@gfVno", model.GfVergiNo ?? "");
        cmd.Parameters.AddWithValue("@gfTsn", model.GfTicaretSicilNo ?? "");
        cmd.Parameters.AddWithValue("@gfMersis", model.GfMersisNo ?? "");
        cmd.Parameters.AddWithValue("@gfWeb", model.GfWebSitesi ?? "");
        cmd.Parameters.AddWithValue("@gfTel", model.GfTel ?? "");
        cmd.Parameters.AddWithValue("@gfFax", model.GfFax ?? "");
        cmd.Parameters.AddWithValue("@gfMail", model.GfMail ?? "");
        // @id is added only for the UPDATE text, the only statement that references it.
        if (existingId.HasValue)
            cmd.Parameters.AddWithValue("@id", existingId.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
