/*
 * Runs the dashboard side of the main window. ProbeDatabaseAsync and EnsureLicenseUsersAsync talk
 * to SQL Server: the probe stores reachability and user counts in shared fields, and
 * EnsureLicenseUsersAsync inserts numbered users into each configured company database until the
 * licensed count is met. The Render methods turn those fields and _licenseInfo into card text on
 * the UI thread; a negative count means unknown and shows as "—". UpdateClock re-renders the
 * greeting, health and user card on every call, so values set by background probes appear on the
 * next call. The rest switches between the dashboard and two log views and groups user log rows
 * per user, each group with its own row limit.
 */
using System;
using System.Collections.Generic;
using alvatix.Config;
using alvatix.Audit;
using Microsoft.Data.SqlClient;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace alvatix;
public partial class MainWindow : Window
{
    /// <summary>
    /// Veritabanı erişilebilirliğini yoklar ve aktif/pasif/kısıtlı kullanıcı
    /// sayılarını okur. Bağlantı kısa zaman aşımıyla denenir. Config yoksa
    /// erişim durumu bilinmiyor olarak kalır; bağlantı kurulamazsa
    /// erişilemez olarak işaretlenir.
    /// </summary>
    async System.Threading.Tasks.Task ProbeDatabaseAsync()
    {
        // Failures in reading the config, opening the connection or running SELECT 1 land in the
        // outer catch and mark the database unreachable. User-count failures are caught inside, so
        // they never change reachability.
        try
        {
            if (!ConfigVault.Exists("db_config.json"))
            {
                // Config yok: durum bilinmiyor.
                _dbReachable = null;
                return;
            }
            // ConnectTimeout is 5 seconds, so an unreachable server fails OpenAsync quickly and
            // the probe reports false without a long wait.
            var csb = new SqlConnectionStringBuilder(CreateConnectionString()) { ConnectTimeout = 5 };
            using var conn = new SqlConnection(csb.ConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            // A trivial query proves the server executes commands, not just that it accepts a
            // connection. Only after it succeeds is _dbReachable set to true.
            using var cmd = new SqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            _dbReachable = true;

            // Aktif/pasif + kisitli ayrimi.
            // Eski sema (kisitli kolonu yok): guvenli fallback — aktif/pasif
            // sayimi korunur, kisitli alan "yok" birakilir.
            try
            {
                // Each SUM counts one bucket: active and not restricted, passive and not
                // restricted, active and restricted. ISNULL treats a null kisitli as 0. Passive
                // restricted rows fall in no bucket. Example: rows (durum 1, kisitli 0), (1, 1)
                // and (0, null) give 1, 1, 1.
                using var uCmd = new SqlCommand(
                    @"SELECT
                            SUM(CASE WHEN durum = 1 AND ISNULL(kisitli,0) = 0 THEN 1 ELSE 0 END),
                            SUM(CASE WHEN durum = 0 AND ISNULL(kisitli,0) = 0 THEN 1 ELSE 0 END),
                            SUM(CASE WHEN durum = 1 AND ISNULL(kisitli,0) = 1 THEN 1 ELSE 0 END)
                        FROM CALDEVAN_kullanicilar", conn);
                using var reader = await uCmd.ExecuteReaderAsync().ConfigureAwait(false);
                // SUM over an empty table still returns one row, but its values are NULL. The
                // IsDBNull checks turn those into 0.
                if (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // Convert.ToInt32 on GetValue accepts whatever numeric type the server returns
                    // for the SUM.
                    _dbActiveUsers = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    _dbPassiveUsers = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    _dbRestrictedActive = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                }
            }
            catch (Exception kisitliEx)
            {
                // Reached when the three-bucket query throws, for example on a schema without
                // kisitli. The same open connection is reused for the fallback.
                Log.Debug(kisitliEx, "[Dashboard] Kısıtlı ayrımlı sayım başarısız (kisitli kolonu yok?), eski sayıma düşülüyor");
                try
                {
                    // The fallback has no restricted split, so restricted users are counted inside
                    // the active and passive numbers.
                    using var uCmd = new SqlCommand(
                        @"SELECT
                                SUM(CASE WHEN durum = 1 THEN 1 ELSE 0 END),
                                SUM(CASE WHEN durum = 0 THEN 1 ELSE 0 END)
                            FROM CALDEVAN_kullanicilar", conn);
                    using var reader = await uCmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        _dbActiveUsers = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        _dbPassiveUsers = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    }
                    _dbRestrictedActive = -1; // bilinmiyor ("—" gözüksün)
                }
                catch (Exception ex) { Log.Debug(ex, "[Dashboard] Kullanıcı sayıları okunamadı"); }
            }
        }
        catch (Exception ex)
        {
            _dbReachable = false;
            Log.Debug(ex, "[Dashboard] Veritabanı yoklaması başarısız");
        }
    }

    /// <summary>
    /// Lisanstaki kullanıcı adedi kadar kullanıcı olduğundan emin olur.
    /// Mevcut kullanıcılar silinmez; her firmada eksik adet kadar
    /// oto-kullanıcı eklenir. Hatalar yalnızca log'a yazılır.
    /// </summary>
    async System.Threading.Tasks.Task EnsureLicenseUsersAsync()
    {
        // Reassigned for each company before it is read, so no value carries over between
        // databases.
        int mevcut = 0;
        // TotalUsers is preferred, and -1 stands in when there is no license info. Example:
        // TotalUsers 0, DefaultUsers 5, ExtraUsers 3 gives count 8. A negative part clamps to 0.
        int count = _licenseInfo?.TotalUsers ?? -1;
        // Toplam bilinmiyorsa paket + ek kullanıcı adedinden hesapla.
        if (count <= 0)
            count = Math.Max(0, _licenseInfo?.DefaultUsers ?? 0) + Math.Max(0, _licenseInfo?.ExtraUsers ?? 0);
        if (count <= 0) return;
        // The cap bounds the insert loop below at 1000 attempts per company.
        if (count > 1000) count = 1000; // güvenlik tavanı

        // host stays "localhost" when Host is missing or null. A missing User becomes an empty
        // string.
        string host = "localhost", user = "", pass = "";
        var companies = new List<string>();
        try
        {
            var raw = ConfigVault.ReadText("db_config.json");
            if (raw == null) return;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("Host", out var h)) host = h.GetString() ?? host;
            if (root.TryGetProperty("User", out var u)) user = u.GetString() ?? "";
            // The stored password is decrypted once here and reused for every company connection.
            if (root.TryGetProperty("Pass", out var pe)) pass = SecurityHelper.DecryptPassword(pe.GetString() ?? "");
            // A null entry in Companies is replaced by the top-level Db value, so several null
            // entries add it more than once. A non-string entry makes GetString throw, which ends
            // in the catch below.
            if (root.TryGetProperty("Companies", out var cos) && cos.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in cos.EnumerateArray())
                {
                    var db = c.GetString();
                    if (db is { Length: > 0 }) companies.Add(db);
                    else if (root.TryGetProperty("Db", out var d) && d.GetString() is { Length: > 0 } single) companies.Add(single);
                }
            }
            // The single Db value is used only when Companies yielded nothing. If neither gives a
            // name, the method returns below.
            if (companies.Count == 0 && root.TryGetProperty("Db", out var dbEl) && dbEl.GetString() is { Length: > 0 } singleDb)
                companies.Add(singleDb);
        }
        catch (Exception ex) { AddLog("[Lisans] Oto-kullanıcı: config okunamadı: " + ex.Message); return; }
        if (companies.Count == 0) return;

        // Oto-kullanıcılar boş şifreyle oluşturulur.
        var emptyHash = SecurityHelper.HashUserPassword("");

        // Each company is handled on its own connection. An error there is logged with the
        // database name, and the loop moves on to the next company.
        foreach (var db in companies)
        {
            try
            {
                using var conn = new SqlConnection(CreateConnectionString(host, db, user, pass));
                await conn.OpenAsync().ConfigureAwait(false);
                // Kısıtlı kullanıcılar lisans adedine sayılmaz; kisitli kolonu
                // olmayan eski şemada tüm kayıtlar sayılır.
                try
                {
                    using var cc1 = new SqlCommand(
                        "SELECT COUNT(*) FROM CALDEVAN_kullanicilar WHERE ISNULL(kisitli,0)=0", conn);
                    mevcut = Convert.ToInt32(await cc1.ExecuteScalarAsync().ConfigureAwait(false));
                }
                catch
                {
                    // Same count without the kisitli filter, used when the filtered query throws.
                    using var cc1 = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_kullanicilar", conn);
                    mevcut = Convert.ToInt32(await cc1.ExecuteScalarAsync().ConfigureAwait(false));
                }
                // Example: count 8 and mevcut 5 give a deficit of 3.
                int deficit = count - mevcut; // fazlalık varsa silinmez
                if (deficit <= 0) continue;
                int created = 0;
                // Candidate k runs from 1 to count, and the loop stops once the deficit is filled.
                // If kullanici1 to kullanici3 already exist and the deficit is 3, k = 1..3 insert
                // nothing and k = 4..6 create the users. When too many candidate addresses are
                // taken, fewer than the deficit may be created.
                for (int k = 1; k <= count && created < deficit; k++)
                {
                    using var cc = new SqlCommand(
                        "IF NOT EXISTS (SELECT 1 FROM CALDEVAN_kullanicilar WHERE eposta = @e)\n" +
                        "                 INSERT INTO CALDEVAN_kullanicilar (tamad, eposta, sifre, durum) VALUES (@t, @e, @s, 1)"
                        , conn);
                    // The address and name derive from k, so a later run hits the same addresses
                    // and IF NOT EXISTS skips them instead of inserting duplicates.
                    cc.Parameters.AddWithValue("@e", $"kullanici{k}@alvatix.example");
                    cc.Parameters.AddWithValue("@t", $"Kullanıcı {k}");
                    cc.Parameters.AddWithValue("@s", emptyHash);
                    // r is 1 when the INSERT ran. When it was skipped, r is not positive, so only
                    // positive results are added to created.
                    int r = await cc.ExecuteNonQueryAsync().ConfigureAwait(false);
                    if (r > 0) created += r;
                }
                if (created > 0) AddLog($"[Lisans] {created} otomatik kullanıcı oluşturuldu ({db}).");
            }
            catch (Exception ex) { AddLog($"[Lisans] Oto-kullanıcı hatası ({db}): " + ex.Message); }
        }
    }

    /// <summary>
    /// Stops the clock and probe timers, disposes the network-quality timer and both IPC endpoints,
    /// then stops the audit log. The null-conditional calls let this run even if some parts were
    /// never created.
    /// </summary>
    void ShutdownDashboard()
    {
        _clockTimer?.Stop();
        _dbProbeTimer?.Stop();
        _netQualityTimer?.Dispose();
        _ipcServer?.Dispose();
        _ipcClient?.Dispose();
        alvatix.Audit.AuditLog.Stop();
    }

    // --- Saat -------------------

    void UpdateClock()
    {
        // DateTime.Now is read once, so the time, date and weekday all describe the same instant.
        // All three are formatted with Tr.
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm:ss", Tr);
        DateText.Text = now.ToString("d MMMM yyyy", Tr);
        WeekdayText.Text = now.ToString("dddd", Tr);
        // Fields updated by background work are picked up here, since each call re-renders these
        // parts.
        UpdateGreeting();
        RenderHealth();
        RenderUserCard();
    }

    void UpdateGreeting()
    {
        var hour = DateTime.Now.Hour;
        // Hour buckets: 5 to 11, 12 to 17, 18 to 22, and everything else (23 to 4). Example: 22:59
        // gives "İyi akşamlar", and 23:00 gives "İyi geceler".
        var salutation =
            hour is >= 5 and < 12 ? "Günaydın" :
            hour is >= 12 and < 18 ? "İyi günler" :
            hour is >= 18 and < 23 ? "İyi akşamlar" :
            "İyi geceler";
        GreetingText.Text = string.IsNullOrWhiteSpace(_welcomeUser)
            ? salutation + ", hoş geldiniz"
            : salutation + ", " + _welcomeUser;
    }

    /// <summary>Oturum kullanıcısını kaydeder ve karşılama satırını yeniler.</summary>
    void SetWelcomeUser(string user)
    {
        // A blank name is ignored, so an existing welcome user is never cleared. Dispatcher.Invoke
        // runs the update synchronously on the UI thread, which makes this callable from
        // background threads.
        if (string.IsNullOrWhiteSpace(user)) return;
        Dispatcher.Invoke(() =>
        {
            _welcomeUser = user;
            UpdateGreeting();
        });
    }

    // --- Lisans / kullanıcı / paket kartları ----------

    void RenderUserCard()
    {
        // Nothing renders in service mode, or while the named elements do not exist yet.
        if (Program.IsServiceMode || UserCountText == null) return;

        var lisans = _licenseInfo;
        // A database total exists only when both counts are known. Otherwise the text falls back
        // to license CurrentUsers, then _routedUserCount, then "—". Example: 4 active, 2 passive
        // and TotalUsers 10 give "6 / 10".
        int veritabani = (_dbActiveUsers >= 0 && _dbPassiveUsers >= 0) ? _dbActiveUsers + _dbPassiveUsers : -1;
        string count = veritabani >= 0
            ? veritabani.ToString(Tr)
            : lisans?.CurrentUsers >= 0 ? lisans.CurrentUsers.ToString(Tr) :
              _routedUserCount >= 0 ? _routedUserCount.ToString(Tr) : "—";
        // A lifted comparison against a null lisans is false, so the dereference after "?" only
        // runs when lisans is non-null.
        string limit = lisans?.TotalUsers >= 0 ? lisans.TotalUsers.ToString(Tr) : "—";

        UserCountText.Text = count + " / " + limit;
        UserActiveDetail.Text = _dbActiveUsers >= 0 ? _dbActiveUsers.ToString(Tr) : "—";
        UserPassiveDetail.Text = _dbPassiveUsers >= 0 ? _dbPassiveUsers.ToString(Tr) : "—";
        if (UserRestrictedDetail != null)
        {
            // A negative value comes from the fallback count path and means the restricted split
            // is unknown.
            if (_dbRestrictedActive >= 0)
            {
                // Lisanstaki kısıtlı kapasitesi (RestrictedUsers) varsa paydaya yaz: "2 / 8".
                int limitK = lisans?.RestrictedUsers ?? -1;
                UserRestrictedDetail.Text = limitK >= 0
                    ? _dbRestrictedActive.ToString(Tr) + " / " + limitK.ToString(Tr)
                    : _dbRestrictedActive.ToString(Tr);
            }
            else
                UserRestrictedDetail.Text = "—"; // eski sema: kisitli alani yok
        }
        UserSessionDetail.Text = string.IsNullOrWhiteSpace(_welcomeUser) ? "—" : _welcomeUser;
    }

    void RenderPackageCard()
    {
        // ProductChips stands in as a check that the package card's elements are loaded.
        if (Program.IsServiceMode || ProductChips == null) return;

        var products = _licenseInfo?.Products ?? new List<string>();
        var modules = _licenseInfo?.Modules ?? new List<string>();

        // "+" binds tighter than "==", so the placeholder shows only when both lists are empty.
        // Example: 3 products and 5 modules give "3 ürün · 5 modül".
        PackageSummaryText.Text = products.Count + modules.Count == 0
            ? "Bilgi bekleniyor"
            : $"{products.Count} ürün · {modules.Count} modül";
        if (ProductSectionLabel != null) ProductSectionLabel.Text = $"Ürünler · {products.Count}";
        if (ModuleSectionLabel != null) ModuleSectionLabel.Text = $"Modüller · {modules.Count}";

        FillChips(ProductChips, products, "PrimaryBrush");
        FillChips(ModuleChips, modules, "InfoBrush");
    }

    void FillChips(WrapPanel panel, List<string> items, string dotBrushKey)
    {
        // The panel is rebuilt from scratch, so repeated renders never accumulate chips.
        panel.Children.Clear();

        if (items.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "—",
                Foreground = ThemeBrush("SecondaryTextBrush"),
                FontSize = 12
            });
            return;
        }

        // TryFindResource returns null for a missing key, so a missing style leaves the chip
        // unstyled instead of throwing.
        var chipStyle = TryFindResource("Chip") as Style;
        var chipTextStyle = TryFindResource("ChipText") as Style;
        var chipDotStyle = TryFindResource("ChipDot") as Style;
        var dotBrush = ThemeBrush(dotBrushKey);

        // Sorting uses a case-insensitive comparer built from Tr and leaves the license's own list
        // unchanged. The text is trimmed only for display.
        foreach (var item in items.OrderBy(x => x, StringComparer.Create(Tr, ignoreCase: true)))
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new System.Windows.Shapes.Ellipse { Style = chipDotStyle, Fill = dotBrush });
            inner.Children.Add(new TextBlock { Text = item.Trim(), Style = chipTextStyle });

            panel.Children.Add(new Border { Style = chipStyle, Child = inner });
        }
    }

    /// <summary>JSON'daki lisans başlangıç/bitiş tarihlerini saklar ve lisans kartını yeniler.</summary>
    void TryReadLicenseDates(JsonElement root)
    {
        // Each date is looked up under three alternative key names.
        _licenseStart = GetDateProperty(root, new[] { "lisansBaslangic", "licenseStart", "lisans_baslangic" });
        _licenseEnd = GetDateProperty(root, new[] { "lisansBitis", "licenseEnd", "lisans_bitis" });
        // Rendering is marshalled to the UI thread, since this may be called from parsing code on
        // another thread.
        Dispatcher.Invoke(RenderLicenseCard);
    }

    void RenderLicenseCard()
    {
        if (Program.IsServiceMode || LicenseRemainText == null) return;

        var info = _licenseInfo;
        LicensePackageText.Text = string.IsNullOrWhiteSpace(info?.PackageName) ? "—" : info.PackageName;
        LicenseStatusDetail.Text = _licenseActive ? "Aktif" : "Doğrulanmadı";
        LicenseStatusDetail.Foreground = ThemeBrush(_licenseActive ? "SuccessBrush" : "WarningBrush");

        // An EndDate from the license info overrides the date read from JSON.
        var end = info?.EndDate ?? _licenseEnd;
        LicenseEndDetail.Text = end?.ToString("dd.MM.yyyy", Tr) ?? "—";

        // RemainingDays is used when it is not negative. Otherwise days are counted from the end
        // date against today, or left null when there is no date. Example: an end date 10 days
        // ahead shows "10 gün kaldı" with the warning brush, because 10 ≤ 30. Yesterday gives -1,
        // which shows "Süresi doldu" with the danger brush.
        var days = info is { RemainingDays: >= 0 } ? info.RemainingDays
                 : end is { } e ? (e.Date - DateTime.Today).Days : (int?)null;

        if (days is { } d)
        {
            LicenseRemainText.Text = d < 0 ? "Süresi doldu" : d == 0 ? "Bugün bitiyor" : $"{d} gün kaldı";
            LicenseRemainText.Foreground = ThemeBrush(d < 0 ? "DangerBrush" : d <= 30 ? "WarningBrush" : "PrimaryTextBrush");
            SetLicenseIcon(d < 0 ? "IconAlertCircle" : "IconCheckCircle",
                           d < 0 ? "DangerBrush" : d <= 30 ? "WarningBrush" : "SuccessBrush");
        }
        else
        {
            // With no date information, the card shows only whether the license was verified.
            LicenseRemainText.Text = _licenseActive ? "Aktif" : "Doğrulanmadı";
            LicenseRemainText.Foreground = ThemeBrush(_licenseActive ? "PrimaryTextBrush" : "WarningBrush");
            SetLicenseIcon(_licenseActive ? "IconCheckCircle" : "IconAlertCircle",
                           _licenseActive ? "SuccessBrush" : "WarningBrush");
        }
    }

    void SetLicenseIcon(string iconKey, string brushKey)
    {
        if (LicenseStateIcon == null) return;
        // The geometry changes only when the resource exists, but the stroke brush is always
        // applied.
        if (TryFindResource(iconKey) is Geometry geometry) LicenseStateIcon.Data = geometry;
        LicenseStateIcon.Stroke = ThemeBrush(brushKey);
    }

    // --- Ana sayfa geçişi ------------------

    private void MainViewNav_Checked(object sender, RoutedEventArgs e)
    {
        // Any nav button other than Home opens the log view. It shows system logs only when the
        // sender is NavSystemLogs.
        if (sender == NavHome)
            ShowMainView(dashboard: true);
        else
        {
            ShowMainView(dashboard: false);
            ShowLogView(systemLogs: sender == NavSystemLogs);
        }
    }

    void ShowMainView(bool dashboard)
    {
        // Checked handlers can fire while the XAML is still loading, before these named elements
        // are assigned.
        if (DashboardView == null || LogView == null) return;
        DashboardView.Visibility = dashboard ? Visibility.Visible : Visibility.Collapsed;
        LogView.Visibility       = dashboard ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LogTab_Checked(object sender, RoutedEventArgs e) =>
        ShowLogView(systemLogs: sender == TabSystemLogs);

    void ShowLogView(bool systemLogs)
    {
        // Setting IsChecked below raises LogTab_Checked, which calls back into this method. The
        // flag makes that nested call return, so it cannot recurse.
        if (_syncingLogView) return;
        if (SystemLogScroll == null || UserLogScroll == null) return;
        _syncingLogView = true;
        try
        {
            SystemLogScroll.Visibility = systemLogs ? Visibility.Visible : Visibility.Collapsed;
            UserLogScroll.Visibility   = systemLogs ? Visibility.Collapsed : Visibility.Visible;
            if (TabSystemLogs != null) TabSystemLogs.IsChecked = systemLogs;
            if (TabUserLogs != null) TabUserLogs.IsChecked = !systemLogs;
        }
        finally { _syncingLogView = false; }
        // Runs after the visibility change because UpdateLogCount picks the panel by which scroll
        // viewer is visible.
        UpdateLogCount();
    }

    ItemsControl ActiveLogPanel =>
        SystemLogScroll != null && SystemLogScroll.Visibility == Visibility.Visible
            ? SystemLogPanel : UserLogPanel;

    /// <summary>Satırın kullanıcı sekmesinde ait olduğu kullanıcı: önce e-posta,
    /// yoksa mesajdaki kullanıcı etiketi. Hiçbiri yoksa "Genel".</summary>
    static string ExtractLogUser(string msg)
    {
        // An email match wins over the tag. For a tag, only its first group is returned, trimmed.
        var email = _userEmailRx.Match(msg);
        if (email.Success) return email.Value;
        var tag = _userTagRx.Match(msg);
        if (tag.Success) return tag.Groups[1].Value.Trim();
        return "Genel";
    }

    /// <summary>JSON metnindeki şifre/anahtar değerlerini maskeler — alan adı/yapı
    /// korunur, yalnızca değeri "***" olur.</summary>
    static string RedactSecrets(string json)
        => string.IsNullOrEmpty(json) ? json : _secretRedactRx.Replace(json, "$1\"***\"");

    /// <summary>İkincil kayıtlar için katlanabilir kullanıcı grubu:
    /// [▾ kullanıcı adı ····· satır sayısı] + içinde o kullanıcının log satırları.</summary>
    private (System.Windows.Controls.Expander Expander, ItemsControl Items, TextBlock Count) CreateUserLogGroup(string user)
    {
        // Returns the expander for the panel, together with its items control and count label, so
        // callers can update them directly.
        var items = new ItemsControl { Margin = new Thickness(4, 2, 2, 4) };

        var count = new TextBlock
        {
            Text = "0",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8892A4")),
            VerticalAlignment = VerticalAlignment.Center
        };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new TextBlock
        {
            Text = user,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")),
            VerticalAlignment = VerticalAlignment.Center
        });

        var countBadge = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#252836")),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(8, 0, 6, 0),
            Child = count
        };
        // The badge sits in the auto-width column, so the user name takes the remaining width and
        // the badge stays on the right.
        Grid.SetColumn(countBadge, 1);
        header.Children.Add(countBadge);

        var expander = new System.Windows.Controls.Expander
        {
            Header = header,
            Content = items,
            IsExpanded = true, // varsayılan açık — log okuyan istediği grubu kapatır
            Margin = new Thickness(0, 3, 0, 3),
            Style = (Style)FindResource("DarkExpander")
        };

        return (expander, items, count);
    }

    private void AppendUserLogRow(string msg)
    {
        // The user is taken from the message text and stamped with the current time.
        AppendUserLogRow(msg, ExtractLogUser(msg), DateTime.Now);
    }

    /// <summary>Kaydı kullanıcısının grubuna, verilen zamanla ekler.</summary>
    private void AppendUserLogRow(string msg, string user, DateTime when)
    {
        // A blank user goes into "Genel", the same default ExtractLogUser uses.
        if (string.IsNullOrWhiteSpace(user)) user = "Genel";

        // A user's first row creates their group and appends it to the panel, so groups appear in
        // order of first arrival.
        if (!_userLogGroups.TryGetValue(user, out var g))
        {
            g = CreateUserLogGroup(user);
            _userLogGroups[user] = g;
            UserLogPanel?.Items.Add(g.Expander);
        }

        g.Items.Items.Add(CreateLogRow(msg, when));

        // Each group is capped at MaxLogRows separately, dropping its oldest rows first. With
        // three users, the total can reach three times MaxLogRows.
        while (g.Items.Items.Count > MaxLogRows)
            g.Items.Items.RemoveAt(0);

        // Shows the group size after trimming.
        g.Count.Text = g.Items.Items.Count.ToString();

        // Auto-scrolls only while the user view is on screen.
        if (UserLogScroll != null && UserLogScroll.Visibility == Visibility.Visible)
            UserLogScroll.ScrollToEnd();

        UpdateLogCount();
    }

    void UpdateLogCount()
    {
        if (LogCountText == null) return;
        int count;
        // The user view counts rows across all groups. The system view counts its panel's items.
        if (UserLogScroll is { Visibility: Visibility.Visible })
            count = _userLogGroups.Values.Sum(g => g.Items.Items.Count); // toplam ikincil
        else count = SystemLogPanel?.Items.Count ?? 0;

        LogCountText.Text = _logPaused
            ? $"{count} / {MaxLogRows} kayıt · duraklatıldı"
            : $"{count} / {MaxLogRows} kayıt";
    }


    async System.Threading.Tasks.Task ApplyPanelVisibilityAsync()
    {
        // Stays false if fetching or parsing fails, so user logs remain visible on any error.
        bool hide = false;
        try
        {
            var json = await GetCompanyConfigJsonAsync();
            if (!string.IsNullOrWhiteSpace(json))
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("PanelGorunurluk", out var v) &&
                    v.TryGetProperty("kullaniciLoglariGizle", out var g))
                {
                    // Accepts a JSON true or the string "true" in any case. Every other value
                    // leaves logs shown.
                    hide = g.ValueKind == JsonValueKind.True ||
                           (g.ValueKind == JsonValueKind.String &&
                            string.Equals(g.GetString(), "true", StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        catch { }

        // Apply touches UI elements, so it runs directly on the UI thread or is invoked onto it.
        if (Dispatcher.CheckAccess())
            Apply();
        else
            Dispatcher.Invoke(Apply);

        void Apply()
        {
            // Nav button and tab are hidden together. When user logs were selected, selection
            // moves to system logs, and the view is forced there.
            NavUserLogs.Visibility = TabUserLogs.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
            if (!hide) return;
            if (NavUserLogs.IsChecked == true) NavSystemLogs.IsChecked = true;
            ShowLogView(systemLogs: true);
        }
    }

    private void BtnLogPause_Click(object sender, RoutedEventArgs e)
    {
        // The icon shows the action the next click performs: play while paused. Here the flag only
        // changes the icon, tooltip and count text.
        _logPaused = !_logPaused;
        var newIcon = TryFindResource(_logPaused ? "IconPlay" : "IconPause") as Geometry;
        if (newIcon != null)
            BtnLogPause.Tag = newIcon;
        BtnLogPause.ToolTip = _logPaused ? "Akışı sürdür" : "Akışı duraklat";
        UpdateLogCount();
    }

    private void BtnLogClear_Click(object sender, RoutedEventArgs e)
    {
        // Only the visible view is cleared. Clearing the user view also drops the group map, so
        // the next row for any user creates a fresh group.
        if (UserLogScroll != null && UserLogScroll.Visibility == Visibility.Visible)
        {
            UserLogPanel?.Items.Clear();
            _userLogGroups.Clear();
        }
        else
        {
            SystemLogPanel?.Items.Clear();
        }

        UpdateLogCount();
    }
}
