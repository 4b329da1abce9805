/*
 * Creates the SQL Server tables for users, menu permissions, settings, tasks and logs, builds the
 * connection string from the stored database config, and fills the user and permission views of
 * the settings window. The query methods here call GetConnectionString and do nothing, or return
 * -1, when it gives an empty string; the schema method takes its connection string from the
 * caller. Loading users first deletes rows with duplicate emails, then stores the full list, and
 * ApplyUserFilter narrows it each time the search text or the passive-user checkbox changes. The
 * license refresh sends a socket command through MainWindow.Instance, polls the CALDEVAN_menu row
 * count until it changes, then reloads the menus, the selected user's permissions and the user
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Text;
using alvatix.Config;

namespace alvatix;

public partial class UserSettingsWindow : Window
{
    /// <summary>
    /// Sends the whole schema script as one command on its own connection, which is disposed when
    /// the method ends. There is no catch, so a failed connection or statement reaches the caller
    /// as an exception. The department rows are inserted only in the same step that creates their
    /// table, so departments that were deleted later do not come back.
    /// </summary>
    private async Task EnsureApplicationTablesExistAsync(string connStr)
    {
        using (var conn = new SqlConnection(connStr))
        {
            await conn.OpenAsync();
            // One batch that is safe to run again: every CREATE is guarded by an existence check,
            // and older tables only gain columns through ADD. Nothing is dropped here except by
            // renaming CALDEVAN_logs. Inline references to columns that may be missing would fail the
            // whole batch at compile time, which is why the task-status seed goes through
            // sp_executesql.
            string sql = @"
                -- 1. Kullanıcılar
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_kullanicilar' AND xtype='U')
                CREATE TABLE CALDEVAN_kullanicilar (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    tamad NVARCHAR(255),
                    eposta NVARCHAR(255) UNIQUE,
                    sifre NVARCHAR(255),
                    telefon NVARCHAR(50),
                    durum BIT DEFAULT 1,
                    created_at DATETIME DEFAULT GETDATE(),
                    eposta_sifre NVARCHAR(255) NULL,
                    program_id NVARCHAR(50) NULL,
                    departman NVARCHAR(255) NULL,
                    personel_kodu NVARCHAR(50) NULL,
                    tema NVARCHAR(50) NULL,
                    resim NVARCHAR(MAX) NULL
                );
                -- Web ground-truth (MySQL 'user' tablosu) ile parite: kullanici-ekle.php/kullanici-guncelle.php'nin
                -- yazdığı kolonlar. Eski kurulumlarda tablo zaten varsa kolonlar burada eklenir (ADD-only, DROP yok).
                IF COL_LENGTH('CALDEVAN_kullanicilar','eposta_sifre') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD eposta_sifre NVARCHAR(255) NULL;
                IF COL_LENGTH('CALDEVAN_kullanicilar','program_id') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD program_id NVARCHAR(50) NULL;
                IF COL_LENGTH('CALDEVAN_kullanicilar','departman') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD departman NVARCHAR(255) NULL;
                IF COL_LENGTH('CALDEVAN_kullanicilar','personel_kodu') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD personel_kodu NVARCHAR(50) NULL;
                IF COL_LENGTH('CALDEVAN_kullanicilar','tema') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD tema NVARCHAR(50) NULL;
                IF COL_LENGTH('CALDEVAN_kullanicilar','resim') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD resim NVARCHAR(MAX) NULL;
                -- Kısıtlı kullanıcı: işaretliyse Modül Erişimi'nde yalnızca ana paket (ürün) menüleri atanabilir;
                -- lisans 'moduller' listesindeki ek modül menüleri gizlenir. Mobil GetMenuAsync zaten
                -- CALDEVAN_menu_yetkileri ile INNER JOIN yaptığından çalışma zamanı otomatik kısıtlanır.
                IF COL_LENGTH('CALDEVAN_kullanicilar','kisitli') IS NULL ALTER TABLE CALDEVAN_kullanicilar ADD kisitli BIT NOT NULL DEFAULT 0;

                -- 2. Menü Tanımları
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_menu' AND xtype='U')
                CREATE TABLE CALDEVAN_menu (
                    menu_key NVARCHAR(100) PRIMARY KEY,
                    menu_name NVARCHAR(255),
                    parent_key NVARCHAR(100),
                    order_no INT DEFAULT 0,
                    icon NVARCHAR(100)
                );

                -- 3. Yetkiler
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_menu_yetkileri' AND xtype='U')
                CREATE TABLE CALDEVAN_menu_yetkileri (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    kullanici_id INT,
                    menu_key NVARCHAR(100),
                    aktif BIT DEFAULT 1
                );

                -- Yetki JSON'u (kolonlar MainWindow.EnsureUsersTableExistsAsync ile aynı)
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_yetkiler' AND xtype='U')
                CREATE TABLE CALDEVAN_yetkiler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    kullanici_id INT,
                    yetki_kodu NVARCHAR(255),
                    veri NVARCHAR(MAX),
                    durum BIT DEFAULT 1,
                    updated_at DATETIME DEFAULT GETDATE()
                );

                -- 4. Şirket Yetkileri (Global)
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_firma_yetkileri' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_firma_yetkileri (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        config_json NVARCHAR(MAX),
                        updated_at DATETIME DEFAULT GETDATE()
                    );
                END
                ELSE
                BEGIN
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_firma_yetkileri') AND name = 'config_json')
                    BEGIN
                        ALTER TABLE CALDEVAN_firma_yetkileri ADD config_json NVARCHAR(MAX);
                    END
                END

                -- 5. Parametreler
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_parametreler' AND xtype='U')
                CREATE TABLE CALDEVAN_parametreler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    user_id INT,
                    param_key NVARCHAR(100),
                    param_value NVARCHAR(MAX)
                );

                -- 6. Görev Yönetimi (CRM)
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    gorev_adi NVARCHAR(500),
                    notlar NVARCHAR(MAX),
                    musteri INT DEFAULT 0,
                    proje INT DEFAULT 0,
                    olusturan INT,
                    ilerleme_durumu INT DEFAULT 1,
                    oncelik INT DEFAULT 1,
                    zamanlama INT DEFAULT 0,
                    zamanlama_tarih DATETIME,
                    ilk_tarih DATETIME DEFAULT GETDATE(),
                    son_tarih DATETIME,
                    talep_tarihi DATETIME DEFAULT GETDATE(),
                    termin_tarihi DATETIME,
                    tamamlanma_tarihi DATETIME,
                    olusturulma_tarihi DATETIME DEFAULT GETDATE(),
                    guncelleme_tarihi DATETIME DEFAULT GETDATE(),
                    departman NVARCHAR(500),
                    label1 INT DEFAULT 0,
                    label2 INT DEFAULT 0,
                    label3 INT DEFAULT 0,
                    label4 INT DEFAULT 0
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorev_durumlari' AND xtype='U')
                BEGIN
                    -- KANONİK şema+seed = MikroV16Service.EnsureGorevlerTablesAsync (Gorevler modülü).
                    -- Eski dar şema (durum_adi/order_no/bg_badge) burada oluşturulursa gorevler/olustur
                    -- 'Invalid column name bgBadge...' ile patlıyordu — iki oluşturucu hizalı tutulmalı.
                    CREATE TABLE CALDEVAN_gorev_durumlari (
                        id          INT IDENTITY(1,1) PRIMARY KEY,
                        durum_adi   NVARCHAR(200) NULL,
                        bgBadge     NVARCHAR(50) NULL,
                        textColor   NVARCHAR(50) NULL,
                        bgButton    NVARCHAR(50) NULL,
                        varsayilan  BIT NOT NULL DEFAULT 0,
                        color       NVARCHAR(50) NULL,
                        sira        INT NOT NULL DEFAULT 0
                    );
                END
                -- Seed DİNAMİK SQL'de: tablo eski dar şemayla varsa zengin kolonlara inline referans
                -- bu KOCA batch'i daha DERLEMEDE patlatır (IF atlanacak olsa bile) — tüm ensure ölür.
                -- Satır-varlık guard'ı sayesinde dolu (eski) tablolara seed basılmaz.
                IF NOT EXISTS (SELECT 1 FROM CALDEVAN_gorev_durumlari)
                    EXEC sp_executesql N'INSERT INTO CALDEVAN_gorev_durumlari (durum_adi, bgBadge, textColor, bgButton, varsayilan, color, sira) VALUES
                    (N''Tamamlandı'', ''#28a745'', ''#fff'', ''#28a745'', 0, ''#fff'', 3),
                    (N''Yapılacak'', ''#ffc107'', ''#000'', ''#ffc107'', 1, ''#000'', 1),
                    (N''Devam Ediyor'', ''#17a2b8'', ''#fff'', ''#17a2b8'', 0, ''#fff'', 2);';

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_calisan' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_calisan (
                    gorev_id INT,
                    k_id INT,
                    PRIMARY KEY (gorev_id, k_id)
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_yorum' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_yorum (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    gorev_id INT,
                    kullanici_id INT,
                    yorumlar NVARCHAR(MAX),
                    tarih DATETIME DEFAULT GETDATE()
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_departmanlar' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_departmanlar (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        departman_adi NVARCHAR(255)
                    );
                    INSERT INTO CALDEVAN_departmanlar (departman_adi) VALUES ('YAZILIM'), ('DESTEK'), ('SATIŞ'), ('MUHASEBE');
                END

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label1' AND xtype='U') CREATE TABLE CALDEVAN_gorevler_label1 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(255));
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label2' AND xtype='U') CREATE TABLE CALDEVAN_gorevler_label2 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(255));
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label3' AND xtype='U') CREATE TABLE CALDEVAN_gorevler_label3 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(255));
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label4' AND xtype='U') CREATE TABLE CALDEVAN_gorevler_label4 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(255));
                IF EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_logs' AND xtype='U')
                   AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CALDEVAN_logs' AND COLUMN_NAME = 'special_id')
                   AND NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_logs_eski_uyumsuz' AND xtype='U')
                    EXEC sp_rename 'CALDEVAN_logs', 'CALDEVAN_logs_eski_uyumsuz';
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_logs' AND xtype='U')
                CREATE TABLE CALDEVAN_logs (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    page NVARCHAR(100),
                    special_id INT,
                    user_id INT,
                    log NVARCHAR(MAX),
                    create_date DATETIME DEFAULT GETDATE()
                );
";
            // ExecuteNonQueryAsync runs the whole batch on the server at once, so if any statement
            // fails, the exception is thrown here.
            using (var cmd = new SqlCommand(sql, conn)) await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Only asks MainWindow to refresh the menus; this handler reloads no list itself, which is why
    /// the message tells the user to reopen the window. If MainWindow.Instance is null, nothing
    /// happens and no message appears.
    /// </summary>
    private async void BtnRefreshMenus_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MainWindow.Instance != null)
            {
                await MainWindow.Instance.TriggerMenuRefreshAsync();
                System.Windows.MessageBox.Show("Menü güncelleme isteği sunucuya gönderildi.\nLütfen sunucudan cevap gelene kadar bekleyin (birkaç saniye) ve ardından bu pencereyi kapatıp tekrar açın.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the refresh request is shown to the user and does not leave the
            // handler.
            System.Windows.MessageBox.Show("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls for the effect of a license refresh instead of waiting for a reply: it reads the menu
    /// count, sends the command, then reads the count every 500 ms. Every outcome reloads the menu
    /// checkboxes, the selected user's permissions and the user list, then reports the old and new
    /// counts.
    /// </summary>
    private async void BtnRefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as Button;
        try
        {
            // Stops early when there is no socket connection. The finally block still runs, but
            // the button was never disabled at that point.
            if (MainWindow.Instance == null || !MainWindow.Instance.IsConnected)
            {
                System.Windows.MessageBox.Show("Sunucu bağlantısı yok. Lisans güncellemesi için soket bağlantısının kurulu olması gerekir.", "Bağlantı Yok", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Keeps the button disabled for the whole wait so that a second click cannot start
            // another poll. The finally block enables it again after success, failure or an
            // exception.
            if (btn != null) btn.IsEnabled = false;
            ShowLicenseInfo("Lisans sunucudan isteniyor...");

            // Önce mevcut menü sayısını oku (değişimi üstte göstermek için)
            int oncekiMenuSayisi = await GetMenuRowCountAsync();

            // Sunucuya istek gönder (sunucu cevabını beklemiyoruz - fire & forget).
            await MainWindow.Instance.SendJsonAsync(new { cmd = "refresh_license" });

            // DB'deki menü sayısı her değiştiğinde kontrol ederek en fazla ~30 sn bekle.
            int sonMenuSayisi = oncekiMenuSayisi;
            // Example: a count of 12 before and 15 after sets this flag and shows "12 → 15". A
            // first count of -1 followed by 5 also counts as a change, but a later -1 never does.
            bool degisti = false;
            // Makes at most 60 tries of 500 ms each. The progress text is written on every fourth
            // try: for i = 0, 4 and 8 it shows 1, 3 and 5 seconds, while the real elapsed times
            // are 0.5, 2.5 and 4.5 seconds.
            for (int i = 0; i < 60; i++) // 30 sn (60 * 500 ms)
            {
                await Task.Delay(500);
                sonMenuSayisi = await GetMenuRowCountAsync();
                // A result of -1 means there is no connection string, no CALDEVAN_menu table or a query
                // failure, and it is never treated as a change. Any change in the count ends the
                // wait, so a drop in the count counts too. If the server rewrites menus and the
                // count stays the same, it looks like "no change".
                if (sonMenuSayisi >= 0 && sonMenuSayisi != oncekiMenuSayisi)
                {
                    degisti = true;
                    break;
                }
                // Her 2 sn'de bir hâlâ bekliyoruz göstergesi
                if (i % 4 == 0) ShowLicenseInfo($"Bekleniyor... ({(i + 1) / 2 + 1} sn)");
            }

            // Ekrandaki menü listesini yenile (hem yetki ekranındaki hem UI)
            await PopulateMenuPermissionsAsync();
            // Reloads the permissions only when a user is selected, so the checkboxes that
            // PopulateMenuPermissionsAsync rebuilt show that user's saved state again.
            if (_selectedUserId.HasValue)
                await LoadingPermissionsForUser(_selectedUserId.Value);
            // The user list is reloaded as well, so the duplicate-email cleanup in LoadUsersAsync
            // runs again here.
            await LoadUsersAsync();

            if (degisti)
            {
                ShowLicenseInfo($"Güncellendi: {sonMenuSayisi} menü (önce {oncekiMenuSayisi}).");
                System.Windows.MessageBox.Show($"Lisans güncellendi.\n\nMenü sayısı: {oncekiMenuSayisi} → {sonMenuSayisi}", "Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ShowLicenseInfo($"Değişiklik yok ({sonMenuSayisi} menü).");
                // A value of 0 or less covers both an empty menu table and -1, the "unknown"
                // result, so both get the "no menus came from the server" message.
                if (sonMenuSayisi <= 0)
                {
                    System.Windows.MessageBox.Show("Sunucudan menü gelmedi.\n\nLisansın (firma paketi) sunucuda tanımlı olduğundan emin olun; tanımlıysa birkaç saniye sonra tekrar deneyin.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show($"Lisans yeniden okundu, menülerde değişiklik yok ({sonMenuSayisi} menü).", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        catch (Exception ex)
        {
            ShowLicenseInfo("Hata: " + ex.Message);
            System.Windows.MessageBox.Show("Lisans güncellenemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (btn != null) btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Writes a status line under the license button. An empty or null message hides the line
    /// instead of leaving a blank gap.
    /// </summary>
    private void ShowLicenseInfo(string mesaj)
    {
        // Returns without doing anything when the TxtLicenseRefreshInfo control is null.
        if (TxtLicenseRefreshInfo == null) return;
        TxtLicenseRefreshInfo.Text = mesaj;
        TxtLicenseRefreshInfo.Visibility = string.IsNullOrEmpty(mesaj)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Returns the number of rows in CALDEVAN_menu. It returns -1 when there is no connection string,
    /// the table does not exist, or any error happens, so callers must treat negative values as
    /// "unknown".
    /// </summary>
    private async Task<int> GetMenuRowCountAsync()
    {
        try
        {
            // An empty connection string becomes -1, so the polling loop does not count it as a
            // change.
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return -1;
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync();
                // The existence check is done on the server, so a missing table gives -1 from SQL
                // and does not throw.
                using (var cmd = new SqlCommand("IF OBJECT_ID('CALDEVAN_menu','U') IS NULL SELECT -1 ELSE SELECT COUNT(*) FROM CALDEVAN_menu", conn))
                {
                    var res = await cmd.ExecuteScalarAsync();
                    // A null or DBNull scalar also gives -1. Otherwise the count is converted to
                    // int, and a conversion failure is caught below and gives -1 too.
                    return (res == null || res == DBNull.Value) ? -1 : Convert.ToInt32(res);
                }
            }
        }
        catch { return -1; }
    }

    /// <summary>
    /// Builds the connection string from db_config.json read through ConfigVault and from the
    /// database picked in CmbDatabases. It returns an empty string when there is no config, no
    /// database name can be found, or any step throws, and every caller treats an empty result as
    /// "skip".
    /// </summary>
    private string GetConnectionString()
    {
        try
        {
            string? json = ConfigVault.ReadText("db_config.json");
            if (json == null) return "";
            using var doc = JsonDocument.Parse(json);
            // A config with no Host key falls back to localhost. A Host key whose value is null
            // becomes an empty data source instead.
            string host = doc.RootElement.TryGetProperty("Host", out var h) ? h.GetString() ?? "" : "localhost";
            // The database picked in the combo box wins. If none is picked, the "Db" key is used,
            // and if that is missing too, the first entry of a non-empty "Companies" array is
            // used.
            string selectedDb = CmbDatabases.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedDb))
            {
                if (doc.RootElement.TryGetProperty("Db", out var db)) selectedDb = db.GetString() ?? "";
                else if (doc.RootElement.TryGetProperty("Companies", out var comp) && comp.ValueKind == JsonValueKind.Array && comp.GetArrayLength() > 0)
                    selectedDb = comp[0].GetString() ?? "";
            }

            if (string.IsNullOrEmpty(selectedDb)) return "";

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = selectedDb,
                TrustServerCertificate = true,
                Encrypt = false,
                ApplicationName = "AlvaTix_Secure_Engine"
            };

            // The password is decrypted whenever a Pass key exists, but it is only used when SQL
            // login is chosen below.
            string user = doc.RootElement.TryGetProperty("User", out var u) ? u.GetString() ?? "" : "";
            string pass = doc.RootElement.TryGetProperty("Pass", out var p) ? SecurityHelper.DecryptPassword(p.GetString() ?? "") : "";

            // An empty user name or "windows" in any letter case selects Windows authentication,
            // and the stored password is ignored.
            if (string.IsNullOrEmpty(user) || string.Equals(user, "windows", StringComparison.OrdinalIgnoreCase))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = user;
                builder.Password = pass;
                builder.IntegratedSecurity = false;
            }

            return builder.ConnectionString;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Reads every user into a new list and swaps it into _allUsers only after the whole read has
    /// worked. On an error the old list stays and a message box shows the error.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;

            // Filling a separate list and replacing _allUsers at the end means a failure halfway
            // through never leaves a partly filled list behind.
            var yeniListe = new List<UserItem>();
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync();

                // Aynı e-postaya sahip mükerrer kayıtları temizle; her e-posta için en büyük id'li satır kalır.
                string cleanupSql = @"
                        DELETE FROM CALDEVAN_kullanicilar 
                        WHERE id NOT IN (
                            SELECT MAX(id) 
                            FROM CALDEVAN_kullanicilar 
                            GROUP BY eposta
                        )";
                // The delete runs on every load and is permanent. Example: rows 3 and 7 with the
                // same email leave only row 7. All rows with a NULL email form one group, and only
                // the one with the highest id is kept.
                using (var cleanCmd = new SqlCommand(cleanupSql, conn)) { await cleanCmd.ExecuteNonQueryAsync(); }

                // The query names columns such as kisitli, resim and tema, which the schema method
                // adds. On a database where that method has not run yet, the query fails and the
                // catch below reports it.
                string sql = @"SELECT id, tamad, eposta, sifre, telefon, durum,
                                          eposta_sifre, program_id, departman, personel_kodu, tema, resim, kisitli
                                   FROM CALDEVAN_kullanicilar ORDER BY tamad";
                using (var cleanCmd = new SqlCommand(sql, conn))
                using (var reader = await cleanCmd.ExecuteReaderAsync())
                    while (await reader.ReadAsync())
                    {
                        // A NULL durum is read as active, but a NULL kisitli is read as not
                        // restricted. When a column is not a bool, "1" or "true" in any letter
                        // case counts as true.
                        yeniListe.Add(new UserItem
                        {
                            id = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
                            tamad = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString(),
                            eposta = reader.IsDBNull(2) ? "" : reader.GetValue(2).ToString(),
                            sifre = reader.IsDBNull(3) ? "" : reader.GetValue(3).ToString(),
                            telefon = reader.IsDBNull(4) ? "" : reader.GetValue(4).ToString(),
                            durum = reader.IsDBNull(5) || (reader.GetFieldType(5) == typeof(bool) ? reader.GetBoolean(5) : (reader.GetValue(5).ToString() == "1" || reader.GetValue(5).ToString().ToLower() == "true")),
                            eposta_sifre = reader.IsDBNull(6) ? "" : reader.GetValue(6).ToString(),
                            program_id = reader.IsDBNull(7) ? "" : reader.GetValue(7).ToString(),
                            departman = reader.IsDBNull(8) ? "" : reader.GetValue(8).ToString(),
                            personel_kodu = reader.IsDBNull(9) ? "" : reader.GetValue(9).ToString(),
                            tema = reader.IsDBNull(10) ? "" : reader.GetValue(10).ToString(),
                            resim = reader.IsDBNull(11) ? "" : reader.GetValue(11).ToString(),
                            kisitli = !reader.IsDBNull(12) && (reader.GetFieldType(12) == typeof(bool) ? reader.GetBoolean(12) : (reader.GetValue(12).ToString() == "1" || reader.GetValue(12).ToString().ToLower() == "true"))
                        });
                    }
            }

            _allUsers = yeniListe;
            // Applies the current search text and passive checkbox right away, so the reloaded
            // list appears filtered the same way as before.
            ApplyUserFilter();
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Kullanıcılar yüklenemedi (MSSQL): " + ex.Message); }
    }

    /// <summary>
    /// Shows a user when the search text is empty or found in the lowercased name or email, and the
    /// user is active or passive users are being shown. Example: "ay" matches the name "Ayşe" and
    /// the email "ay@x"; an inactive match stays hidden unless ChkShowPassive is checked.
    /// </summary>
    private void ApplyUserFilter()
    {
        // Before the first successful load, _allUsers is null and the list box is left as it is.
        if (_allUsers == null) return;
        string searchTerm = TxtSearchUser.Text?.ToLower() ?? "";
        bool showPassive = ChkShowPassive.IsChecked ?? false;

        var filtered = _allUsers.Where(u => 
            (string.IsNullOrEmpty(searchTerm) || (u.tamad?.ToLower().Contains(searchTerm) ?? false) || (u.eposta?.ToLower().Contains(searchTerm) ?? false)) &&
            (u.durum || showPassive)).ToList();

        // Assigns a new list each time, so the list box shows the new filter result.
        LstUsers.ItemsSource = filtered;
    }

    /// <summary>
    /// Both filter inputs share the same handler, so typing and toggling the checkbox filter the
    /// same way.
    /// </summary>
    private void TxtSearchUser_TextChanged(object sender, TextChangedEventArgs e) => ApplyUserFilter();
    private void ChkShowPassive_Changed(object sender, RoutedEventArgs e) => ApplyUserFilter();

    /// <summary>
    /// Clears every tracked menu checkbox, then checks the ones whose Tag matches an active
    /// menu_key row for this user. A key with no matching checkbox is ignored, and duplicate rows
    /// just check the same box again.
    /// </summary>
    private async Task LoadingPermissionsForUser(int userId)
    {
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;

            var allCheckBoxes = _menuCheckBoxes; // programmatic tracked list
            // _suppressMenuCascade stays true while the boxes are cleared and checked again, and
            // the finally block sets it back to false even when the query fails.
            _suppressMenuCascade = true;
            // Temizle
            if (ChkMenuSelectAll != null) ChkMenuSelectAll.IsChecked = false;
            // The boxes are cleared before the query runs, so after a failed query, which is
            // silently swallowed, every checkbox stays unchecked.
            foreach (var chk in allCheckBoxes) chk.IsChecked = false;

            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync();
                string sql = "SELECT menu_key FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid AND aktif = 1";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    using (var reader = await cmd.ExecuteReaderAsync())
                        while (await reader.ReadAsync())
                        {
                            string key = reader.GetString(0);
                            // Keys are matched against the Tag's string form with an exact,
                            // case-sensitive comparison.
                            var chk = allCheckBoxes.FirstOrDefault(c => c.Tag?.ToString() == key);
                            if (chk != null) chk.IsChecked = true;
                        }
                }
            }
        }
        catch { }
        finally { _suppressMenuCascade = false; }
        // ApplyKisitliFilter runs after the permissions have loaded and also after a failed load,
        // since the catch above swallows the error.
        ApplyKisitliFilter();
    }
}
