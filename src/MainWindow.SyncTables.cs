/*
 * Creates and repairs the sync tables in SQL Server, seeds the default table views from an
 * embedded script, builds connection strings from db_config.json, and caps the synced users to the
 * licensed count. Each Ensure method opens its own connection and runs idempotent DDL, so calling
 * them again on a set-up database changes nothing. UpsertMenuAsync and the migration step depend
 * on columns that the Ensure methods add, so those methods have to run first.
 * BuildLicensedUserList reads the _maxActiveUsers field at call time, and ReadMaxActiveUsers
 * returns a value of the kind that field holds. The JSON helpers at the end read loosely typed
 * payload values without throwing for the common kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using PuppeteerSharp;
using QRCoder;
using Serilog;
using System.Windows.Media.Animation;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        // ==== SENKRONİZASYON (LICENSE-HOST) — TABLO VARLIK/KURULUM ====

        /// <summary>
        /// [Sync] için gerekli tabloların/şemanın var olduğundan emin olur.
        ///   • CALDEVAN_menu            — senkron menü
        ///   • CALDEVAN_firma_yetkileri — firma/modül abonelik konfigürasyonu
        /// Tüm DDL idempotent ve asenkrondur (bloklamaz).
        /// </summary>
        private async Task EnsureMenuTableExistsAsync(string connStr)
        {
            // Exceptions from opening the connection or running the DDL are caught and dropped, so
            // the awaiting caller always sees a completed task and gets no signal about whether
            // the tables exist.
            try
            {
                using SqlConnection conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // One batch handles both tables. If CALDEVAN_menu is missing, it is created with a
                // unique menu_key. If it exists without a path column, only that column is added,
                // because UpsertMenuAsync writes path. CALDEVAN_firma_yetkileri is checked
                // separately, so one table existing does not stop the other from being created.
                string tableSql = @"
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_menu')
                    BEGIN
                        CREATE TABLE CALDEVAN_menu (
                            id INT IDENTITY(1,1) PRIMARY KEY,
                            menu_key NVARCHAR(255) UNIQUE,
                            menu_name NVARCHAR(255),
                            parent_key NVARCHAR(255),
                            order_no INT,
                            icon NVARCHAR(100),
                            path NVARCHAR(500),
                            is_active BIT DEFAULT 1
                        );
                    END
                    ELSE
                    BEGIN
                        IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_menu') AND name = 'path')
                            ALTER TABLE CALDEVAN_menu ADD path NVARCHAR(500);
                    END

                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_firma_yetkileri')
                    BEGIN
                        CREATE TABLE CALDEVAN_firma_yetkileri (
                            id INT IDENTITY(1,1) PRIMARY KEY,
                            config_json NVARCHAR(MAX),
                            updated_at DATETIME DEFAULT GETDATE()
                        );
                    END";

                // The whole script is sent as a single batch, and its statements run top to bottom
                // on this connection.
                using (SqlCommand cmd = new SqlCommand(tableSql, conn))
                    await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// CALDEVAN_kullanicilar tablosunda sifre_md5 kolonunun olup olmadığını döner.
        /// Kolon yoksa veya sorgu başarısız olursa false döner.
        /// </summary>
        private static bool SifreMd5KolonuVar(SqlConnection conn)
        {
            // COL_LENGTH gives NULL both when the column is missing and when the table itself is
            // missing, so either case reads as 0 here. The query runs synchronously on the
            // caller's connection, which must already be open; any exception, such as a closed
            // connection, turns into false.
            try
            {
                using SqlCommand chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('CALDEVAN_kullanicilar','sifre_md5') IS NULL THEN 0 ELSE 1 END", conn);
                // The CASE always yields 0 or 1. The ?? 0 only covers a null scalar, which also
                // maps to false.
                return Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Kullanıcı tablolarını (CALDEVAN_kullanicilar, CALDEVAN_tokens, CALDEVAN_yetkiler) yoksa oluşturur,
        /// eksik kolonları ekler ve eski user_id / yetki_json kolonlarındaki veriyi yeni
        /// kolonlara kopyalar. IF NOT EXISTS pattern ile idempotent; mevcut tabloya dokunmaz.
        /// </summary>
        private async Task EnsureUsersTableExistsAsync(string connStr)
        {
            // As in the menu setup, every failure is swallowed, including one in the migration
            // batch after the DDL has already succeeded.
            try
            {
                using SqlConnection conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // 1) Tüm tabloları kontrol + create
                string ddlSql = @"
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_kullanicilar')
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

                    -- Buluttan (MySQL) esitlenen MD5 sifre ozeti. 'sifre' kolonundan AYRI tutulur:
                    -- 'sifre' yerel PBKDF2 yukseltmesini tasiyabilir, bu kolon ise MySQL tarafindaki
                    -- guncel ozeti yansitir. Giris once 'sifre'yi, tutmazsa bunu dener.
                    IF COL_LENGTH('CALDEVAN_kullanicilar','sifre_md5') IS NULL
                        ALTER TABLE CALDEVAN_kullanicilar ADD sifre_md5 NVARCHAR(32) NULL;

                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_tokens')
                    BEGIN
                        CREATE TABLE CALDEVAN_tokens (
                            id INT IDENTITY(1,1) PRIMARY KEY,
                            user_id INT,
                            token NVARCHAR(100),
                            expires DATETIME,
                            platform NVARCHAR(50),
                            durum BIT DEFAULT 1,
                            created_at DATETIME DEFAULT GETDATE()
                        );
                    END
                    
                    -- CALDEVAN_yetkiler: kolon adlari BULUT (MySQL) semasiyla hizali -> kullanici_id / veri.
                    -- Eskiden yerelde user_id / yetki_json kullaniliyordu; esitleme buluttan
                    -- kullanici_id+veri gonderdigi icin veri uygulamanin OKUMADIGI kolonlara
                    -- dusuyordu. Tek isimlendirmeye gecildi.
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_yetkiler')
                    BEGIN
                        CREATE TABLE CALDEVAN_yetkiler (
                            id INT IDENTITY(1,1) PRIMARY KEY,
                            kullanici_id INT,
                            yetki_kodu NVARCHAR(255),
                            veri NVARCHAR(MAX),
                            durum BIT DEFAULT 1,
                            updated_at DATETIME DEFAULT GETDATE()
                        );
                    END
                    ELSE
                    BEGIN
                        -- Yeni kolonlari ekle
                        IF COL_LENGTH('CALDEVAN_yetkiler','kullanici_id') IS NULL
                            ALTER TABLE CALDEVAN_yetkiler ADD kullanici_id INT;
                        IF COL_LENGTH('CALDEVAN_yetkiler','veri') IS NULL
                            ALTER TABLE CALDEVAN_yetkiler ADD veri NVARCHAR(MAX);
                        IF COL_LENGTH('CALDEVAN_yetkiler','yetki_kodu') IS NULL
                            ALTER TABLE CALDEVAN_yetkiler ADD yetki_kodu NVARCHAR(255);
                    END";
                // The DDL must finish before the migration below runs, because those UPDATE
                // statements write kullanici_id and veri, and this batch guarantees both columns
                // exist. Adding sifre_md5 as nullable leaves existing user rows valid without a
                // default.
                using (SqlCommand ddlCmd = new SqlCommand(ddlSql, conn))
                    await ddlCmd.ExecuteNonQueryAsync();

                // 2) Eski kolonlardan (user_id / yetki_json) yeni kolonlara veri kopyala.
                // Eski kolonlar her kurulumda olmadığı için UPDATE'ler sp_executesql ile dinamik çalıştırılır.
                string migrateSql = @"
                    IF COL_LENGTH('CALDEVAN_yetkiler','user_id') IS NOT NULL
                        EXEC sp_executesql N'UPDATE CALDEVAN_yetkiler SET kullanici_id = user_id
                                             WHERE kullanici_id IS NULL AND user_id IS NOT NULL';

                    IF COL_LENGTH('CALDEVAN_yetkiler','yetki_json') IS NOT NULL
                        EXEC sp_executesql N'UPDATE CALDEVAN_yetkiler SET veri = yetki_json
                                             WHERE veri IS NULL AND yetki_json IS NOT NULL';";
                // Each UPDATE fills only rows where the new column is NULL and the old one is not,
                // so re-running never overwrites values written later. For example, a row with
                // user_id 5 and no kullanici_id gets 5, while a row that already has kullanici_id
                // 7 is left alone. The UPDATEs are wrapped in sp_executesql so the batch still
                // compiles on databases where user_id or yetki_json does not exist.
                using (SqlCommand cmd = new SqlCommand(migrateSql, conn))
                    await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// CALDEVAN_tablo_gorunumleri ve CALDEVAN_varsayilantablo tablolarını yoksa oluşturur; gömülü
        /// varsayilan_tablo_gorunumleri.sql kaynağındaki satırlardan eksik olanları
        /// CALDEVAN_varsayilantablo tablosuna ekler (mevcut id'lere dokunmaz).
        /// </summary>
        private async Task EnsureDefaultTableViewsExistAsync(string connStr)
        {
            // Unlike the other Ensure methods, a failure here is reported through AddLog with the
            // exception message.
            try
            {
                using SqlConnection conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // 1) Tablo garantisi
                using (SqlCommand tgCmd = new SqlCommand(@"
                    IF OBJECT_ID('CALDEVAN_tablo_gorunumleri','U') IS NULL
                    CREATE TABLE CALDEVAN_tablo_gorunumleri (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        kullanici_id INT,
                        prefix NVARCHAR(500),
                        adi NVARCHAR(255),
                        veri NVARCHAR(MAX),
                        varsayilan BIT DEFAULT 0
                    );", conn))
                    await tgCmd.ExecuteNonQueryAsync();

                // CALDEVAN_varsayilantablo has no IDENTITY column, because its ids come from the
                // bundled script and have to stay stable.
                using (SqlCommand tgCmd = new SqlCommand("IF OBJECT_ID('CALDEVAN_varsayilantablo', 'U') IS NOT NULL SELECT 1 ELSE SELECT 0", conn))
                {
                    // The SELECT returns a boxed int 1 or 0, which is cast to int? and compared
                    // with 1. The 'U' type argument restricts the OBJECT_ID lookup to user tables.
                    bool varsayilanVar = (int?)await tgCmd.ExecuteScalarAsync() == 1;
                    // The table is only created when it is missing. An existing
                    // CALDEVAN_varsayilantablo is never altered, so its columns are used as they
                    // are.
                    if (!varsayilanVar)
                    {
                        AddLog("[Sync] CALDEVAN_varsayilantablo eksik, kurulum başlatılıyor...");
                        using SqlCommand cmd = new SqlCommand(@"
                        CREATE TABLE CALDEVAN_varsayilantablo (
                            id INT PRIMARY KEY,
                            prefix NVARCHAR(500),
                            veri NVARCHAR(MAX)
                        )", conn);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // 2) Embedded varsayilan_tablo_gorunumleri.sql yükle ve tabloyu onar
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The manifest name is the namespace followed by the file name. If no resource is
                // embedded under exactly this name, the stream is null and only the warning in the
                // else branch is logged.
                string resourcePath = "alvatix.varsayilan_tablo_gorunumleri.sql";
                using (Stream? stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // The whole script is read into memory and scanned as text; it is
                            // never executed as SQL.
                            string sqlText = await reader.ReadToEndAsync();
                            // INSERT satırlarındaki (id, 'prefix', 'veri') üçlülerini yakala; veri içinde kaçışlı tırnaklar olabilir
                            string pattern = @"\((\d+),\s*'([^']+)',\s*'((?:''|[^']|\\.)+)'\)";
                            // Group 1 takes the digits of the id, group 2 a prefix that contains
                            // no quote, and group 3 the content, which may hold doubled quotes or
                            // backslash escapes. For example, (3, 'stok', 'a''b') gives id 3,
                            // prefix stok and raw content a''b. Any text with this shape is
                            // matched, whether or not it sits inside an INSERT statement.
                            MatchCollection matches = Regex.Matches(sqlText, pattern);
                            
                            // If nothing matches, no row is inserted and nothing is logged.
                            if (matches.Count > 0)
                            {
                                // Counts only the rows actually inserted, not the matches found.
                                int eklenen = 0;
                                foreach (Match match in matches)
                                {
                                    // Each match has its own try, so an id too large for int.Parse
                                    // or a failed insert skips that match and lets the rest
                                    // continue.
                                    try
                                    {
                                        int id = int.Parse(match.Groups[1].Value);
                                        string tablo = match.Groups[2].Value;
                                        // The Replace chain below turns \n, \r and \t into real
                                        // control characters, \" and \' into plain quotes, and \\
                                        // into a single backslash, then collapses SQL '' into '.
                                        // For example, it''s\tok becomes it's, a tab, then ok.
                                        string rawVeri = match.Groups[3].Value;
                                        
                                        // Kaçış dizilerini çöz ve SQL tırnak kaçışını temizle
                                        string cleanVeri = rawVeri.Replace("\\n", "\n")
                                                                  .Replace("\\r", "\r")
                                                                  .Replace("\\t", "\t")
                                                                  .Replace("\\\"", "\"")
                                                                  .Replace("\\'", "'")
                                                                  .Replace("\\\\", "\\")
                                                                  .Replace("''", "'");
                                        
                                        // The IF NOT EXISTS check leaves any row whose id is
                                        // already present exactly as it is, even if the script's
                                        // content for that id is different. Only missing ids are
                                        // added. The values are passed as parameters, so quotes
                                        // inside veri need no further escaping.
                                        string insertSql = @"
                                            IF NOT EXISTS (SELECT 1 FROM CALDEVAN_varsayilantablo WHERE id = @id)
                                                INSERT INTO CALDEVAN_varsayilantablo (id, prefix, veri) VALUES (@id, @px, @v)";
                                        using (SqlCommand cmd = new SqlCommand(insertSql, conn))
                                        {
                                            cmd.Parameters.AddWithValue("@id", id);
                                            cmd.Parameters.AddWithValue("@px", tablo);
                                            cmd.Parameters.AddWithValue("@v", cleanVeri);
                                            
                                            // The count is 1 when the INSERT runs. When the IF
                                            // skips it, the count is not positive, so rows that
                                            // already exist do not raise eklenen.
                                            int rows = await cmd.ExecuteNonQueryAsync();
                                            if (rows > 0) eklenen++;
                                        }
                                    }
                                    catch { }
                                }
                                // The log line appears only when something was added. For example,
                                // with 40 matches of which 3 were missing, it reports 3 added out
                                // of 40.
                                if (eklenen > 0)
                                {
                                    AddLog($"[Sync] CALDEVAN_varsayilantablo güncellendi ({eklenen} eksik/yeni kayıt eklendi, toplam kaynak {matches.Count}).");
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing resource is not an error; the tables created above stay in
                        // place, and CALDEVAN_varsayilantablo keeps whatever rows it already has.
                        AddLog("[Sync] Uyarı: Gömülü varsayilan_tablo_gorunumleri.sql kaynağı bulunamadı.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the method returns normally to its caller.
                AddLog("[Sync] Tablo kurulum hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// [Sync.Config] Lisansa bağlı eşzamanlı kullanıcı kapasitesini license-host yanıtından okur.
        ///   • maksimum_kullanici_sayisi / maxActiveUsers / maxUsers / lisans_kullanici_sayisi
        ///     — her anahtar için önce root seviyesine, bulunamazsa erpSettings altına bakar.
        ///   • -1: veri gelmedi.
        /// </summary>
        private static int ReadMaxActiveUsers(JsonElement root)
        {
            // The array order sets the priority, and each key is checked at the root before
            // erpSettings. So maksimum_kullanici_sayisi under erpSettings wins over maxUsers at
            // the root, because the loop returns on the first key found either way.
            string[] candidateKeys = { "maksimum_kullanici_sayisi", "maxActiveUsers", "maxUsers", "lisans_kullanici_sayisi" };
            foreach (string k in candidateKeys)
            {
                if (TryGetInt(root, k, out int v1)) return v1;
                if (root.TryGetProperty("erpSettings", out JsonElement e) && TryGetInt(e, k, out int v2)) return v2;
            }
            // -1 means none of the keys yielded a value. BuildLicensedUserList treats any value of
            // 0 or less as no limit.
            return -1;
        }

        /// <summary>
        /// [Sync.Users] Lisansa bağlı kapasite kurallarını uygular:
        ///   1) Kaynak: users[] dizisi; e-postası boş olanlar atlanır.
        ///   2) Sıralama: sunucuda `durum` aktif olanlar önde.
        ///   3) Kota: _maxActiveUsers &gt; 0 ise en fazla N aktif kullanıcı "EffectiveActive=true".
        ///   4) Kapasiteyi aşan kullanıcı LİSTEDE kalır ama EffectiveActive=false olur.
        /// </summary>
        private List<SyncUser> BuildLicensedUserList(JsonElement usersEl)
        {
            // Holds users in the order they appear in the payload, before sorting.
            List<SyncUser> parsed = new List<SyncUser>();
            foreach (JsonElement u in usersEl.EnumerateArray())
            {
                // A missing, null or empty eposta skips the user entirely, so users without an
                // e-mail never reach the result list.
                string eposta = u.TryGetProperty("eposta", out JsonElement ee) ? (ee.GetString() ?? "") : "";
                if (string.IsNullOrEmpty(eposta)) continue;
                // A user without a durum field counts as active on the server.
                bool serverActive = true;
                if (u.TryGetProperty("durum", out JsonElement dd))
                {
                    // The durum field may arrive as a number, a string or a bool. Other kinds
                    // read as inactive.
                    serverActive = dd.ValueKind == JsonValueKind.Number
                        ? dd.GetInt32() == 1
                        : dd.ValueKind == JsonValueKind.True || GetStringFlexible(dd) == "1";
                }
                // EffectiveActive keeps its default here and is set for every user in the quota
                // pass below.
                parsed.Add(new SyncUser
                {
                    TamAd = u.TryGetProperty("tamad", out JsonElement ta) ? (ta.GetString() ?? "") : "",
                    Eposta = eposta,
                    Sifre = u.TryGetProperty("sifre", out JsonElement sf) ? (sf.GetString() ?? "") : "",
                    Tel = u.TryGetProperty("tel", out JsonElement tl) ? (tl.GetString() ?? "") : "",
                    ServerActive = serverActive
                });
            }

            // Kararlı sıralama — aktif kullanıcılar (server'dan gelen durum=true) önce.
            List<SyncUser> ordered = parsed.OrderByDescending(x => x.ServerActive).ToList();
            // Any _maxActiveUsers of 0 or less, including -1 from ReadMaxActiveUsers, means no
            // cap. For example, a limit of 3 with five server-active users marks only the first
            // three as effective.
            int quota = _maxActiveUsers > 0 ? _maxActiveUsers : int.MaxValue;
            // Counts how many quota slots have been handed out so far.
            int used = 0;
            // OrderByDescending is a stable sort, so active users keep their payload order. For
            // example, input A(inactive), B, C, D(active) with quota 2 becomes B, C, D, A, and
            // only B and C end up effective.
            foreach (SyncUser su in ordered)
            {
                // Both conditions are required: a server-inactive user never takes a slot, even
                // when slots are left.
                if (su.ServerActive && used < quota)
                {
                    su.EffectiveActive = true;
                    used++;
                }
                else
                {
                    // Set explicitly so a reused SyncUser object cannot keep an earlier true
                    // value.
                    su.EffectiveActive = false;
                }
            }
            // Counted over parsed, which holds the same users as ordered, so the surplus in the
            // log matches the users left ineffective.
            int serverActiveCount = parsed.Count(x => x.ServerActive);
            // With 5 server-active users and a limit of 3, the log reports 3 synced and 2 closed
            // to mobile access. Nothing is logged when no cap is set.
            if (_maxActiveUsers > 0 && serverActiveCount > _maxActiveUsers)
            {
                AddLog($"[Sync] Lisans limiti: {_maxActiveUsers} aktif kullanıcı senkronlandı, {serverActiveCount - _maxActiveUsers} fazla kullanıcı mobil erişime kapatıldı.");
            }
            // The list comes back in sorted order, not payload order, and over-quota users remain
            // in it with EffectiveActive false.
            return ordered;
        }

        /// <summary>
        /// [Sync.Config] db_config.json'daki host ve kimlik bilgileriyle, verilen veritabanı
        /// için bağlantı dizesi oluşturur.
        /// </summary>
        private string CreateConnectionStringForSpecificDb(string dbName)
        {
            // Default host, used when the config is missing, unreadable, or has no Host.
            string host = "172.17.0.1";
            // If the user stays empty, the connection falls back to integrated security below.
            string mUser = "";
            string mPass = "";
            try
            {
                // A null result keeps all three defaults, and the database name always comes from
                // dbName.
                string? config = global::alvatix.Config.ConfigVault.ReadText("db_config.json");
                if (config != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(config);
                    // The ?? host keeps the default when Host is JSON null.
                    if (doc.RootElement.TryGetProperty("Host", out JsonElement resHost)) host = resHost.GetString() ?? host;
                    if (doc.RootElement.TryGetProperty("User", out JsonElement resUser)) mUser = resUser.GetString() ?? "";
                    // Pass is run through SecurityHelper.DecryptPassword before use. Any exception
                    // there is caught below, and the values read up to that point are kept.
                    if (doc.RootElement.TryGetProperty("Pass", out JsonElement resPass)) mPass = SecurityHelper.DecryptPassword(resPass.GetString() ?? "");
                }
            }
            catch (Exception ex) { Log.Warning(ex, "db_config.json okunamadı"); }

            // The dbName argument is used as given, with no Companies lookup, unlike the
            // companyCode overload. MultipleActiveResultSets lets one connection keep several
            // readers open at once.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = dbName,
                TrustServerCertificate = true,
                Encrypt = false,
                ApplicationName = "AlvaTix_Secure_Engine",
                MultipleActiveResultSets = true
            };

            // A blank user, or the word windows in any letter case, selects integrated security,
            // and the password is then ignored.
            if (!string.IsNullOrWhiteSpace(mUser) && !string.Equals(mUser, "windows", StringComparison.OrdinalIgnoreCase))
            {
                builder.UserID = mUser;
                builder.Password = mPass;
                builder.IntegratedSecurity = false;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// [Sync.Payload] CALDEVAN_menu tablosunda menu_key ile satır bulunursa UPDATE, yoksa INSERT.
        /// </summary>
        private async Task<bool> UpsertMenuAsync(SqlConnection conn, string key, string name, string parent, int order, string icon, string path)
        {
            // On any exception the error is logged along with the key, and false is returned
            // instead of throwing.
            try
            {
                // The menu row is matched on menu_key. The UPDATE and INSERT both write path, so
                // the column that EnsureMenuTableExistsAsync adds must already exist.
                const string sql = @"
                    IF EXISTS (SELECT 1 FROM CALDEVAN_menu WHERE menu_key = @key)
                        UPDATE CALDEVAN_menu SET menu_name=@name, parent_key=@parent, order_no=@order, icon=@icon, path=@path WHERE menu_key=@key
                    ELSE
                        INSERT INTO CALDEVAN_menu (menu_key, menu_name, parent_key, order_no, icon, path) VALUES (@key, @name, @parent, @order, @icon, @path)";

                // The connection belongs to the caller and must already be open; this method does
                // not open or dispose it.
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@parent", parent);
                cmd.Parameters.AddWithValue("@order", order);
                cmd.Parameters.AddWithValue("@icon", icon);
                cmd.Parameters.AddWithValue("@path", path);

                // Returns true whenever one row was updated or inserted. Updating an existing row
                // counts even when every value is unchanged.
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[Sync] Upsert hatası ({Key})", key);
                return false;
            }
        }

        // -------------------- CONNECTION STRING YARDIMCILARI --------------------

        /// <summary>
        /// [Sync.Config] Şirket koduna göre veritabanı adını çözerek bağlantı dizesi oluşturur:
        /// kod Companies listesinde birebir varsa o ad; yoksa Db adının sonuna "_kod" eklenmiş
        /// (Db "_01" ile bitiyorsa bu sonek değiştirilmiş) hali listede varsa o kullanılır.
        /// db_config.json okunamazsa varsayılan host ve DB kullanılır.
        /// </summary>
        private string CreateConnectionString(string companyCode = null)
        {
            // Defaults that apply when db_config.json is missing or lacks these fields.
            string host = "172.17.0.1";
            string dbName = "MikroDB_V16_DEFAULT";
            string mUser = "";
            string mPass = "";
            // Collects the database names listed under Companies. A company code is only honoured
            // if its resolved name appears in this list.
            var stringsList = new System.Collections.Generic.List<string>();

            try
            {
                // A null result leaves stringsList empty, so no company code can match and the
                // default dbName is used.
                string? config = global::alvatix.Config.ConfigVault.ReadText("db_config.json");
                if (config != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(config);
                    if (doc.RootElement.TryGetProperty("Host", out JsonElement resHost)) host = resHost.GetString() ?? host;
                    if (doc.RootElement.TryGetProperty("Db", out JsonElement resDb)) dbName = resDb.GetString() ?? dbName;
                    if (doc.RootElement.TryGetProperty("User", out JsonElement resUser)) mUser = resUser.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("Pass", out JsonElement resPass)) mPass = SecurityHelper.DecryptPassword(resPass.GetString() ?? "");
                    // Companies is read only when it is an array, and empty entries are skipped.
                    if (doc.RootElement.TryGetProperty("Companies", out JsonElement resCompanies) && resCompanies.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement el in resCompanies.EnumerateArray())
                        {
                            string? val = el.GetString();
                            if (val != null && val.Length > 0) stringsList.Add(val);
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warning(ex, "db_config.json okunamadı"); }

            // A null or blank companyCode keeps the Db value from the config unchanged.
            if (!string.IsNullOrWhiteSpace(companyCode))
            {
                // The match ignores letter case, and the companyCode as passed becomes the catalog
                // name. For example, code DB_A with Companies containing db_a connects to DB_A.
                bool exact = stringsList.Any(c => string.Equals(c, companyCode, StringComparison.OrdinalIgnoreCase));
                if (exact)
                {
                    dbName = companyCode;
                }
                else
                {
                    // For example, Db SIRKET_01 with code 02 gives SIRKET_02 by replacing the
                    // trailing _01, while Db SIRKET with code 02 gives SIRKET_02 by appending.
                    string candidate = dbName.EndsWith("_01")
                        ? dbName.Substring(0, dbName.Length - 3) + $"_{companyCode}"
                        : dbName + $"_{companyCode}";

                    // The candidate is used only if Companies lists it. Otherwise dbName stays at
                    // the config Db, so an unknown code connects to that database.
                    bool prefix = stringsList.Any(c => string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase));
                    if (prefix)
                    {
                        dbName = candidate;
                    }
                }
            }

            // Same connection options as CreateConnectionStringForSpecificDb, so both paths
            // produce matching settings apart from the catalog name.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = dbName,
                TrustServerCertificate = true,
                Encrypt = false,
                ApplicationName = "AlvaTix_Secure_Engine",
                MultipleActiveResultSets = true
            };

            // A blank user, or windows in any letter case, gives integrated security. Otherwise
            // SQL login is used with the decrypted password.
            if (!string.IsNullOrWhiteSpace(mUser) && !string.Equals(mUser, "windows", StringComparison.OrdinalIgnoreCase))
            {
                sb.UserID = mUser;
                sb.Password = mPass;
                sb.IntegratedSecurity = false;
            }
            else
            {
                sb.IntegratedSecurity = true;
            }
            return sb.ConnectionString;
        }

        /// <summary>
        /// [Sync.Config] Verilen host + db + kullanıcı + parola ile bağlantı dizesi kurar.
        /// Kullanıcı boş veya "windows" ise Windows kimlik doğrulaması kullanılır.
        /// </summary>
        private string CreateConnectionString(string host, string db, string user, string pass)
        {
            // Builds the string from the arguments alone and never reads db_config.json.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = db,
                TrustServerCertificate = true,
                Encrypt = false,
                ApplicationName = "AlvaTix_Secure_Engine",
                MultipleActiveResultSets = true
            };

            // Same rule as the other builders, written with the test inverted: a blank user or
            // windows in any letter case selects integrated security.
            if (string.IsNullOrWhiteSpace(user) || string.Equals(user, "windows", StringComparison.OrdinalIgnoreCase))
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.UserID = user;
                sb.Password = pass;
                sb.IntegratedSecurity = false;
            }

            return sb.ConnectionString;
        }

        // -------------------- JSON OKUMA YARDIMCILARI --------------------

        /// <summary>
        /// [Sync.Config] Esnek JSON sayı okuma: sayı VEYA metin tipinden int döndürür;
        /// okunamazsa def döner.
        /// </summary>
        private static int GetIntFlexible(JsonElement el, int def = 0)
        {
            // A number that does not fit an int, such as 2.5 or 3e10, fails TryGetInt32. Since its
            // kind is Number, the string branch is skipped as well, and def is returned.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int i)) return i;
            // int.TryParse here uses the current culture and accepts surrounding whitespace. For
            // example, "12" gives 12, while "12.0" returns def.
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int j)) return j;
            return def;
        }

        // JsonElement'i ValueKind'a göre string'e çevirir; metin olmayan değerlerde
        // GetString() istisnası yerine okunabilir bir değer döner.
        private static string GetStringFlexible(JsonElement el)
        {
            // Chooses by ValueKind so that non-string kinds never reach GetString, which only
            // accepts strings and null.
            switch (el.ValueKind)
            {
                case JsonValueKind.String:   return el.GetString() ?? "";
                // Whole numbers are written without decimals via long, while others keep their raw
                // JSON text. For example, 7 gives 7 and 1.50 gives 1.50.
                case JsonValueKind.Number:   return el.TryGetInt64(out long l)
                                                ? l.ToString()
                                                : el.GetRawText();
                case JsonValueKind.True:     return "true";
                case JsonValueKind.False:    return "false";
                case JsonValueKind.Null:
                case JsonValueKind.Undefined: return "";
                // Objects and arrays come back as their raw JSON text.
                default:                     return el.GetRawText();
            }
        }

        // Parent JSON nesnesinin belirli bir alanını esnek biçimde string olarak okur;
        // nesne değilse veya alan yoksa boş string döner.
        private static string GetStringFlexible(JsonElement parent, string prop)
        {
            // Checking the kind first avoids TryGetProperty, which only works on objects.
            if (parent.ValueKind != JsonValueKind.Object) return "";
            if (!parent.TryGetProperty(prop, out JsonElement el)) return "";
            return GetStringFlexible(el);
        }

        /// <summary>
        /// Number elements read directly. Strings are parsed with the invariant culture and
        /// NumberStyles.Any, so "1,234.5" gives 1234.5. Anything else returns def.
        /// </summary>
        private static double GetDoubleFlexible(JsonElement el, double def = 0)
        {
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double d)) return d;
            if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d2)) return d2;
            return def;
        }

        /// <summary>
        /// [Sync.Config] Belirtilen payload alanından esnek int okur; alan yoksa veya
        /// okunamazsa fallback döner.
        /// </summary>
        private static int CoerceInt(JsonElement payload, string prop, int fallback = 0)
        {
            // A missing property returns fallback. The same fallback is passed on, so an
            // unparsable value also returns it.
            if (!payload.TryGetProperty(prop, out JsonElement el)) return fallback;
            return GetIntFlexible(el, fallback);
        }

        /// <summary>
        /// Arama metnini payload alanından okur:
        ///   alan = "9999999"                        → string
        ///   alan = 9999999                          → sayı metni
        ///   alan = { sto_kod: "9999999", ... }      → ilk bulunan kod/isim alanı
        /// Bozuk/eksik gelirse boş string döner (filtre uygulanmaz).
        /// </summary>
        private static string CoerceAramaMetni(JsonElement payload, string prop)
        {
            // A missing property means no search text, so no filter is applied.
            if (!payload.TryGetProperty(prop, out JsonElement el)) return "";
            // Numbers use their JSON text, so 9999999 gives "9999999". Booleans, arrays and null
            // give an empty string.
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? "",
                JsonValueKind.Number => el.ToString(),
                JsonValueKind.Object => IlkMetinAlani(el),
                _ => ""
            };

            // The key order sets the priority. For example, {isim: "X", sto_kod: "A1"} gives A1,
            // and a key whose value is not a string is skipped in favour of the next one.
            static string IlkMetinAlani(JsonElement obj)
            {
                foreach (var k in new[] { "sto_kod", "stok_kod", "sto_isim", "stok_isim", "kodu", "isim" })
                    if (obj.TryGetProperty(k, out JsonElement s) && s.ValueKind == JsonValueKind.String)
                        return s.GetString() ?? "";
                return "";
            }
        }

        /// <summary>
        /// [Sync.Config] Nullable int seçenek (depo/kasa/cari/seri hedefi için):
        ///   • alan yok / null / undefined → null
        ///   • alan var ama parse edilemedi → null
        ///   • alan var, geçerli int (sayı veya metin) → değer
        ///</summary>
        private static int? CoerceIntNullable(JsonElement payload, string prop)
        {
            // A missing, null or undefined property all mean no target was chosen, which keeps
            // unset apart from zero.
            if (!payload.TryGetProperty(prop, out JsonElement el)) return null;
            if (el.ValueKind == JsonValueKind.Null || el.ValueKind == JsonValueKind.Undefined) return null;
            // Fractions such as 2.5 and values outside the int range return null rather than being
            // truncated.
            if (el.ValueKind == JsonValueKind.Number)
                return el.TryGetInt32(out int i) ? i : (int?)null;
            // Strings are parsed with the invariant culture and integer style, so " 7 " gives 7
            // and "7.0" gives null.
            if (el.ValueKind == JsonValueKind.String)
                return int.TryParse(el.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : (int?)null;
            return null;
        }

        /// <summary>
        /// Kullanıcı adı, zaman ve istek gövdesinden JSON log satırı oluşturur.
        /// İstek gövdesindeki gizli alanlar RedactSecrets ile maskelenir.
        /// </summary>
        private static string LogDetayJson(string kullanici, System.Text.Json.JsonElement payload)
        {
            // The outer try makes any failure return the literal {} so the caller always receives
            // JSON text.
            try
            {
                string istekJson;
                // If reading or redacting the payload throws, istek becomes the literal null, so
                // the line still parses as JSON.
                try { istekJson = RedactSecrets(payload.GetRawText()); }
                catch { istekJson = "null"; }

                var sb = new System.Text.StringBuilder();
                // Serialize adds the quotes and escaping around the user name, and a null name is
                // written as null.
                sb.Append("{\"kullanici\":").Append(System.Text.Json.JsonSerializer.Serialize(kullanici));
                // Local time in the yyyy-MM-dd HH:mm:ss format, serialized as a quoted JSON
                // string.
                sb.Append(",\"zaman\":").Append(System.Text.Json.JsonSerializer.Serialize(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                // The request text is appended as is, without serializing, so it nests as a JSON
                // value rather than a quoted string.
                sb.Append(",\"istek\":").Append(istekJson);
                sb.Append('}');
                return sb.ToString();
            }
            catch { return "{}"; }
        }
    }
}
