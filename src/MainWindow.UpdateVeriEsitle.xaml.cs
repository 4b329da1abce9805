/*
 * Two features live here: self-update of the application and parts of the "Verilerimi Eşitle" data
 * sync. For updates, HandleUpdateCommandAsync compares versions and then takes one of two paths. A
 * forced update checks a marker file and goes straight to DownloadAndInstallAsync. An optional
 * update is stored in the _pendingUpdate* fields and then either only logged (service mode) or
 * offered in a message box. A sync request goes to the integration service over IPC when this
 * process does not own the core; otherwise it is sent directly over the socket, with its request
 * id recorded in _veriEsitleHedefleri. A single background consumer, guarded by
 * _veriEsitleTuketiciBasladi, drains the sync queue. Database helpers load a customer id→code
 * mapping into a temporary table, rewrite numeric customer ids and fill menu permission keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using alvatix.Config;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the marker written as "version|ticks" and returns true only when the version matches
    /// the target case-insensitively and the stored UTC time is under six hours old. For example,
    /// "2.1.0|&lt;ticks from 2h ago&gt;" gives true for target "2.1.0" and false for "2.2.0". Any
    /// missing file, read error or parse error gives false, so a broken marker never blocks an
    /// update.
    /// </summary>
    private static bool RecentlyAttemptedForcedUpdate(string targetVersion)
    {
        try
        {
            var path = UpdateAttemptFile;
            if (!System.IO.File.Exists(path)) return false;
            var text = System.IO.File.ReadAllText(path);
            var parts = text.Split('|');
            // Text without a '|' has one part and is rejected; parts beyond the second are
            // ignored.
            if (parts.Length < 2) return false;
            if (!string.Equals(parts[0], targetVersion, StringComparison.OrdinalIgnoreCase)) return false;
            if (!long.TryParse(parts[1], out var ticks)) return false;
            // Ticks outside the DateTime range throw here and end up as false in the catch. A
            // timestamp in the future gives a negative difference and so counts as recent.
            var at = new System.DateTime(ticks, System.DateTimeKind.Utc);
            return System.DateTime.UtcNow - at < System.TimeSpan.FromHours(6);
        }
        catch { return false; }
    }
    /// <summary>
    /// Overwrites the marker with a single entry, so only the most recently attempted version is
    /// remembered. Write failures are swallowed.
    /// </summary>
    private static void RecordForcedUpdateAttempt(string targetVersion)
    {
        try
        {
            var path = UpdateAttemptFile;
            System.IO.File.WriteAllText(path, $"{targetVersion}|{System.DateTime.UtcNow.Ticks}");
        }
        catch { /* marker yazma best-effort */ }
    }

    private async System.Threading.Tasks.Task HandleUpdateCommandAsync(string downloadUrl, string targetVersion,
        string? notes, bool force, CancellationToken token)
    {
        // Doğrudan versiyon karşılaştırması yapılır: hiç bir durumda aynı/eski sürümle zorunlu kurulum tetiklenmez.
        if (string.Equals(CurrentAppVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            UpdateUpdateStatus("Sürümünüz Güncel");
            return;
        }
        // Returns whenever IsVersionLess does not judge the installed version older than the
        // target, so only a strictly newer server version gets past this point.
        if (!IsVersionLess(CurrentAppVersion, targetVersion))
        {
            AddLog($"[Güncelleme] Sunucu sürümü {targetVersion}, yüklü {CurrentAppVersion} sürümünden yeni değil — atlanıyor.");
            UpdateUpdateStatus("Sürümünüz Güncel");
            return;
        }

        // A forced update skips the prompt entirely. The six-hour marker check is what stops a
        // restart loop when the installed version does not advance after installing.
        if (force)
        {
            // Sunucu "zorunlu" sürüm dediği için soru sormadan kurulur.
            // Attempt-flag 6 saat içinde AYNI hedef versiyonu için tekrar indirmeyi/kurmayı engeller.
            if (RecentlyAttemptedForcedUpdate(targetVersion))
            {
                AddLog($"[Güncelleme] {targetVersion} zorunlu kurulumu yakın zamanda denendi ama sürüm ilerlemedi — döngüyü önlemek için atlanıyor. Sunucudaki sürüm/URL ayarını denetleyin.");
                UpdateUpdateStatus($"Güncelleme atlandı (döngü koruması): {targetVersion}");
                return;
            }
            AddLog($"[Güncelleme] Zorunlu sürüm {targetVersion} — otomatik ve sessiz kurulacak.");
            await DownloadAndInstallAsync(downloadUrl, targetVersion, token);
            return;
        }

        // The pending fields are set before the service-mode branch, so they stay available after
        // an early return.
        _pendingUpdateVersion = targetVersion;
        _pendingUpdateNotes = notes;
        _pendingUpdateUrl = downloadUrl;
        UpdateUpdateStatus($"Güncelleme mevcut: {targetVersion}");

        // In service mode no dialog is shown from this process; the version is only logged and
        // stored.
        if (Program.IsServiceMode)
        {
            AddLog($"[Güncelleme] İsteğe bağlı sürüm {targetVersion} mevcut — pop-up masaüstü panelde gösterilecek.");
            return;
        }

        await PromptOptionalUpdateAsync(targetVersion, notes, downloadUrl);
    }

    private async System.Threading.Tasks.Task PromptOptionalUpdateAsync(string targetVersion, string? notes, string downloadUrl)
    {
        // Set before the URL check, so a version counts as prompted even when there is no URL and
        // no dialog appears.
        _lastPromptedUpdateVersion = targetVersion;
        if (string.IsNullOrEmpty(downloadUrl)) return;

        var message = $"Yeni bir güncelleme mevcut: sürüm {targetVersion}";
        if (!string.IsNullOrWhiteSpace(notes)) message += $"\n\nSürüm notları:\n{notes}";
        message += "\n\nŞimdi güncellemek ister misiniz?";

        // Any result other than Yes, including closing the box, counts as declining. The update
        // stays pending and the status keeps showing it.
        if (MessageBox.Show(message, "Güncelleme Mevcut", MessageBoxButton.YesNo, MessageBoxImage.Information)
            != MessageBoxResult.Yes)
        {
            AddLog($"[Güncelleme] Yeni sürüm {targetVersion} — kullanıcı şimdi güncellemedi.");
            UpdateUpdateStatus($"Güncelleme mevcut: {targetVersion}");
            return;
        }

        AddLog($"[Güncelleme] Kullanıcı onayladı — {targetVersion} kuruluyor.");
        // Uses the application-wide token, not the caller's token.
        await DownloadAndInstallAsync(downloadUrl, targetVersion, _appCts.Token);
    }

    private async System.Threading.Tasks.Task DownloadAndInstallAsync(string downloadUrl, string targetVersion, CancellationToken token)
    {
        UpdateWebSocketStatus($"Güncelleme İndiriliyor ({targetVersion})...", true);
        UpdateUpdateStatus("İndiriliyor...");

        try
        {
            // The file name depends only on the version, so repeated attempts for the same version
            // overwrite the same temp file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"alvatix_setup_{targetVersion}.exe");
            using var client = new HttpClient();
            // The whole installer is buffered in memory before writing, and the standard
            // HttpClient timeout applies to the download.
            var data = await client.GetByteArrayAsync(downloadUrl, token);
            await System.IO.File.WriteAllBytesAsync(tempPath, data, token);

            UpdateWebSocketStatus($"Güncelleme İndirildi", true);
            UpdateUpdateStatus("Kuruluyor...");

            AddLog($"[Güncelleme] Sessiz kurulum başlatılıyor.");
            // The installer runs with silent flags. The attempt marker is written only after
            // Process.Start returns, on both the forced and the optional path, so a user-approved
            // install also blocks a forced retry of that version for six hours.
            Process.Start(new ProcessStartInfo(tempPath)
            {
                UseShellExecute = true,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"
            });

            // Installer'ı başlattık — bu versiyon denendi sayılır.
            RecordForcedUpdateAttempt(targetVersion);

            // Shutdown is marshalled through the dispatcher, so it runs on the UI thread whatever
            // thread the download continued on.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (Exception dlEx)
        {
            // Download, write and start errors, including cancellation, end up here. In that case
            // no marker has been written, so a forced retry stays possible.
            AddLog($"[Güncelleme] Hata: {dlEx.Message}");
            UpdateWebSocketStatus($"Güncelleme Hatası: {dlEx.Message}", false);
            UpdateUpdateStatus("Güncelleme Başarısız");
        }
    }

    /// <summary>
    /// Without license info the dialog receives an empty product list and -1 for both user limits.
    /// </summary>
    private void BtnUserSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new UserSettingsWindow
        {
            Owner = this,
            PackageProducts = _licenseInfo?.Products ?? new List<string>(),
            RestrictedUserLimit = _licenseInfo?.RestrictedUsers ?? -1,
            LicensedUserLimit = _licenseInfo?.TotalUsers ?? -1,
        };
        win.ShowDialog();
    }

    private void BtnChangeAdminPassword_Click(object sender, RoutedEventArgs e)
    {
        var win = new AdminChangePasswordWindow { Owner = this };
        win.ShowDialog();
    }

    /// <summary>Portal'ın gönderdiği tablo adını bilinen yerel tablo adıyla eşler; listede olmayan tablo adı
    /// olduğu gibi döndürülür.</summary>
    private static string VeriEsitleYerelTablo(string gelen)
    {
        // Unknown names pass through unchanged, so the caller must still check the result against
        // the allow list.
        return _veriEsitleTabloEslemesi.TryGetValue(gelen, out var yerel) ? yerel : gelen;
    }
    /// <summary>Tam adla izinli olan veya izinli bir önekle başlayan tablo adlarına izin verir.</summary>
    private static bool VeriEsitleIzinliMi(string table)
    {
        // An exact name is checked first, then each prefix case-insensitively. With a prefix P,
        // any name beginning with P in any letter case is allowed.
        if (_veriEsitleIzinliTablolar.Contains(table)) return true;
        foreach (var p in _veriEsitleIzinliOnekler)
            if (table.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Yapılandırmadaki ilk firma kodunu (yoksa Db değerini) döndürür; okunamazsa boş döner.</summary>
    private static string GetPrimaryCompanyCode()
    {
        try
        {
            var json = ConfigVault.ReadText("db_config.json");
            // A missing config file yields an empty code.
            if (json == null) return "";
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("Companies", out var companies) && companies.ValueKind == JsonValueKind.Array)
            {
                // Returns the first non-empty string in Companies. A non-string element makes
                // GetString throw, and the catch then returns "" without trying Db.
                foreach (var c in companies.EnumerateArray())
                {
                    var code = c.GetString();
                    if (!string.IsNullOrEmpty(code)) return code;
                }
            }
            // Db is used only when Companies is absent, is not an array, or holds no non-empty
            // string.
            if (root.TryGetProperty("Db", out var db))
            {
                var dbv = db.GetString();
                if (!string.IsNullOrEmpty(dbv)) return dbv;
            }
        }
        catch { /* okunamazsa boş dön */ }
        return "";
    }

    private async System.Threading.Tasks.Task RequestVeriEsitleFromUiAsync(string firma)
    {
        try
        {
            // When this process does not own the core, the request is forwarded to the integration
            // service instead of being sent here.
            if (!OwnsCore)
            {
                // A null _remoteStatus counts as not connected.
                if (_remoteStatus?.Connected != true || !_remoteStatus.Authenticated)
                {
                    MessageBox.Show("Entegrasyon servisi socket bağlantısı hazır değil. Bağlandıktan sonra tekrar deneyin.", "Verilerimi Eşitle", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A null _ipcClient or a failed send both show the same warning. Success is
                // reported as soon as the command is handed over.
                if (_ipcClient?.SendCommand($"veriEsitle:{firma}") != true)
                {
                    MessageBox.Show("Entegrasyon servisine ulaşılamadı. Servis bağlantısını kontrol edip tekrar deneyin.", "Verilerimi Eşitle", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                AddLog("[Eşitle] Veri eşitleme isteği entegrasyon servisine iletildi.");
                UpdateWebSocketStatus("Veri eşitleme istendi…", true);
                return;
            }
            await SendVeriEsitleRequestAsync(firma);
        }
        catch (Exception ex)
        {
            AddLog($"[Eşitle] İstek gönderilemedi: {ex.Message}");
            MessageBox.Show($"Eşitleme isteği gönderilemedi: {ex.Message}", "Verilerimi Eşitle", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async System.Threading.Tasks.Task SendVeriEsitleRequestAsync(string? firma = null)
    {
        // This guard only logs, with no dialog. That matters when this method is reached without
        // going through the UI path.
        if (!OwnsCore || !IsConnected || !IsAuthenticated)
        {
            AddLog("[Eşitle] İstek gönderilemedi: socket bağlantısı veya kimlik doğrulaması hazır değil.");
            return;
        }
        // A blank firma falls back to the primary company code, which may itself be empty.
        firma = string.IsNullOrWhiteSpace(firma) ? GetPrimaryCompanyCode() : firma!;

        string vkn = "";
        try
        {
            // A VKN lookup failure is only logged; the request is still sent, with an empty vkn.
            using var firmaConn = new SqlConnection(CreateConnectionString(firma));
            await firmaConn.OpenAsync().ConfigureAwait(false);
            vkn = await MikroFirmaBilgisiStore.GetVknAsync(firmaConn).ConfigureAwait(false) ?? "";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Eşitle] Firma VKN okunamadı (db={Db})", firma);
        }

        var id = Guid.NewGuid().ToString("N");
        // Links this request id to the target database before sending, so the entry already exists
        // when anything keyed by the id is handled.
        _veriEsitleHedefleri[id] = firma;
        // The log shows the first 8 of the 32 hex characters of the id.
        AddLog($"[Eşitle] Veri eşitleme isteği gönderildi (DB: {firma}, VKN: {(string.IsNullOrEmpty(vkn) ? "bulunamadı" : vkn)}, istek: {id[..8]}).");
        UpdateWebSocketStatus("Veri eşitleme istendi…", true);
        // The database name goes out under three keys (firma, db, firmaKodu) and the VKN under two
        // (vkn, taxNumber).
        await SendJsonAsync(new { type = "veri-esitle", id, firma, db = firma, firmaKodu = firma, vkn, taxNumber = vkn, version = CurrentAppVersion })
            .ConfigureAwait(false);
    }

    /// <summary>Eşitleme kuyruğunun tüketicisini (henüz çalışmıyorsa) başlatır; paketler sırayla işlenir.</summary>
    private void VeriEsitleKuyrugunuBaslat()
    {
        // Exchange returns the previous value. Only the caller that flips 0 to 1 starts a
        // consumer, so at most one runs at a time.
        if (Interlocked.Exchange(ref _veriEsitleTuketiciBasladi, 1) == 1) return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // With CancellationToken.None the loop ends only when the channel writer
                // completes. Items are awaited one by one, in queue order.
                await foreach (var item in _veriEsitleKuyrugu.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    try
                    {
                        // A failure on one item is logged and the loop moves on to the next.
                        await VeriEsitleIstegiIsleAsync(item.Item1, item.Item2).ConfigureAwait(false);
                    }
                    catch (Exception itemEx)
                    {
                        Log.Warning(itemEx, "[Eşitle] kuyruk işleme hatası");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if reading the channel itself fails.
                Log.Error(ex, "[Eşitle] kuyruk tüketicisi durdu, yeniden başlatılabilir");
                AddLog("[Eşitle] UYARI: işleme kuyruğu durdu, sonraki pakette yeniden başlatılacak.");
            }
            finally
            {
                // Resetting the flag lets the next call to VeriEsitleKuyrugunuBaslat start a fresh
                // consumer.
                Interlocked.Exchange(ref _veriEsitleTuketiciBasladi, 0);
            }
        });
    }

    /// <summary>Müşteri id→kod eşleme satırlarını geçici eşleme tablosuna yazar; tablo bu eşitlemede ilk kez
    /// görülüyorsa yeniden oluşturulur. Yazılan satır sayısını döndürür.</summary>
    private async System.Threading.Tasks.Task<int> VeriEsitleMusteriEslemesiYazAsync(SqlConnection conn, JsonElement rowsEl,
        HashSet<string> temizlenen, CancellationToken token)
    {
        // A non-array payload writes nothing and leaves the table untouched.
        if (rowsEl.ValueKind != JsonValueKind.Array) return 0;
        // HashSet.Add is true only the first time within this set, so the table is dropped and
        // recreated once per sync. Later batches append to it.
        if (temizlenen.Add(MusteriEslemeTablosu))
        {
            using var haz = new SqlCommand(@"
                    IF OBJECT_ID('CALDEVAN_musteri_esleme_gecici','U') IS NOT NULL
                        DROP TABLE CALDEVAN_musteri_esleme_gecici;
                    CREATE TABLE CALDEVAN_musteri_esleme_gecici (
                        id  INT           NOT NULL PRIMARY KEY,
                        kod NVARCHAR(50)  NULL);", conn);
            haz.CommandTimeout = 60;
            await haz.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }

        var yazilan = 0;
        foreach (var satir in rowsEl.EnumerateArray())
        {
            // An id may be a JSON number or a numeric string. {"id":"42"} gives 42, while
            // {"id":4.5} fails TryGetInt32 and the row is skipped.
            if (satir.ValueKind != JsonValueKind.Object || !satir.TryGetProperty("id", out var idEl)) continue;
            int musteriId;
            if (idEl.ValueKind == JsonValueKind.Number)
            {
                if (!idEl.TryGetInt32(out musteriId)) continue;
            }
            else if (!int.TryParse(idEl.GetString(), out musteriId)) continue;

            // A missing, non-string or empty kod skips the row, so the table never holds empty
            // codes.
            var kod = satir.TryGetProperty("kod", out var kodEl) && kodEl.ValueKind == JsonValueKind.String
                ? kodEl.GetString() ?? ""
                : "";
            if (kod.Length == 0) continue;

            // Error numbers 2627 and 2601 are SQL Server primary key and unique index violations.
            // A repeated id keeps its first code and is not counted.
            try
            {
                using var ekle = new SqlCommand("INSERT INTO CALDEVAN_musteri_esleme_gecici (id, kod) VALUES (@i, @k)", conn);
                ekle.Parameters.AddWithValue("@i", musteriId);
                ekle.Parameters.AddWithValue("@k", kod);
                await ekle.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                yazilan++;
            }
            catch (SqlException sqlEx) when (sqlEx.Number == 2627 || sqlEx.Number == 2601)
            {
                // Aynı id zaten yazılmış — tekrar eden satır atlanır.
            }
        }
        // The count covers only rows actually inserted, not skipped or duplicate ones.
        return yazilan;
    }

    /// <summary>Geçici eşleme tablosu varsa <c>CALDEVAN_istak</c> ve <c>CALDEVAN_gorevler</c> tablolarındaki sayısal müşteri
    /// id'lerini müşteri koduna çevirir, ardından geçici eşleme tablosunu siler.</summary>
    private async System.Threading.Tasks.Task MusteriKodlariniCevirAsync(string firma, CancellationToken token)
    {
        try
        {
            using var conn = new SqlConnection(CreateConnectionString(firma));
            await conn.OpenAsync(token).ConfigureAwait(false);
            using var varMi = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('CALDEVAN_musteri_esleme_gecici','U') IS NULL THEN 0 ELSE 1 END", conn);
            var geldiMi = await varMi.ExecuteScalarAsync(token).ConfigureAwait(false);
            // When no mapping table exists, the method returns silently and nothing is changed or
            // logged.
            if (geldiMi == null || Convert.ToInt32(geldiMi) == 0) return; // Eşleme gelmedi
            var guncellendi = 0;
            foreach (var t in new[] { "CALDEVAN_istak", "CALDEVAN_gorevler" })
            {
                try
                {
                    // Only non-empty, all-digit musteri values are matched, compared as text
                    // against the mapping id. For example, '42' with mapping 42→'C01' becomes
                    // 'C01'. A value like 'C01' contains a letter and is left alone, so running
                    // this again is harmless. The table name comes only from the fixed array
                    // above.
                    using var upd = new SqlCommand($@"
                            IF OBJECT_ID('{t}','U') IS NOT NULL
                            UPDATE t SET t.musteri = e.kod
                            FROM {t} t
                            JOIN {MusteriEslemeTablosu} e
                              ON CAST(e.id AS NVARCHAR(50)) = CAST(t.musteri AS NVARCHAR(50))
                            WHERE ISNULL(CAST(t.musteri AS NVARCHAR(50)),'') <> ''
                              AND CAST(t.musteri AS NVARCHAR(50)) NOT LIKE '%[^0-9]%';", conn);
                    upd.CommandTimeout = NetBadWindowSec;
                    var say = await upd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    // A failure on one table is logged and the other table is still tried.
                    if (say > 0) { guncellendi += say; AddLog($"[Eşitle] '{t}': {say} satırda müşteri kodu cari_kod'a çevrildi."); }
                }
                catch (Exception up) { AddLog($"[Eşitle] '{t}' müşteri kodu çevrilemedi: {up.Message}"); }
            }
            // Geçici eşleme tablosu silinir.
            using var drop = new SqlCommand("IF OBJECT_ID('CALDEVAN_musteri_esleme_gecici','U') IS NOT NULL DROP TABLE CALDEVAN_musteri_esleme_gecici;", conn);
            // Drop runs even when both updates failed. An exception before this point leaves the
            // mapping table in place.
            await drop.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            AddLog($"[Eşitle] Müşteri kodu çevrimi tamam ({guncellendi} satır); geçici eşleme tablosu silindi.");
        }
        catch (Exception ex) { AddLog($"[Eşitle] Müşteri kodu çevrimi yapılamadı: {ex.Message}"); }
    }

    /// <summary>
    /// Fills missing menu_key values in CALDEVAN_menu_yetkileri from menu_id and derives aktif from
    /// goster. It does nothing unless both the table and its menu_id column exist. Every failure is
    /// logged rather than thrown.
    /// </summary>
    private async System.Threading.Tasks.Task MenuYetkileriniCevirAsync(string firma, CancellationToken token)
    {
        try
        {
            using var conn = new SqlConnection(CreateConnectionString(firma));
            await conn.OpenAsync(token).ConfigureAwait(false);

            using var kontrol = new SqlCommand(@"
                    SELECT CASE WHEN OBJECT_ID('CALDEVAN_menu_yetkileri','U') IS NOT NULL
                                 AND COL_LENGTH('CALDEVAN_menu_yetkileri','menu_id') IS NOT NULL
                                THEN 1 ELSE 0 END", conn);
            var geldiMi = await kontrol.ExecuteScalarAsync(token).ConfigureAwait(false);
            if (geldiMi == null || Convert.ToInt32(geldiMi) == 0) return;
            // 'goster' sütunu varsa 'aktif' değeri ondan türetilir.
            try
            {
                // The trimmed, lowercased text 'on', '1', 'true' or 'evet' sets aktif to 1, and
                // any other non-null goster sets 0. A null goster leaves aktif as it is. A failure
                // here does not stop the menu_key step.
                using var cevirGoster = new SqlCommand(@"
                        IF COL_LENGTH('CALDEVAN_menu_yetkileri','goster') IS NOT NULL
                        UPDATE CALDEVAN_menu_yetkileri
                           SET aktif = CASE WHEN LOWER(LTRIM(RTRIM(CAST(goster AS NVARCHAR(20)))))
                                                 IN ('on','1','true','evet') THEN 1 ELSE 0 END
                         WHERE goster IS NOT NULL;", conn);
                cevirGoster.CommandTimeout = NetBadWindowSec;
                await cevirGoster.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            catch (Exception yEx)
            {
                AddLog($"[Eşitle] menü yetkisi 'goster→aktif' çevrilemedi: {yEx.Message}");
            }

            var cevrilen = 0;
            // Only rows with a menu_id and an empty or null menu_key are filled, so existing keys
            // are never overwritten.
            using var c = new SqlCommand(@"
                    UPDATE CALDEVAN_menu_yetkileri
                       SET menu_key = CAST(menu_id AS NVARCHAR(100))
                     WHERE menu_id IS NOT NULL
                       AND ISNULL(menu_key,'') = '';", conn);
            c.CommandTimeout = NetBadWindowSec;
            cevrilen = await c.ExecuteNonQueryAsync(token).ConfigureAwait(false);

            int eslesmeyen = 0;
            // Counts rows that still have a menu_id but no menu_key after the update, to report
            // them as unmatched.
            using var esle = new SqlCommand(@"
                    SELECT COUNT(*) FROM CALDEVAN_menu_yetkileri
                    WHERE menu_id IS NOT NULL AND ISNULL(menu_key,'') = '';", conn);
            var say = await esle.ExecuteScalarAsync(token).ConfigureAwait(false);
            // A null or DBNull scalar is treated as zero.
            eslesmeyen = (say == null || say == DBNull.Value) ? 0 : Convert.ToInt32(say);

            AddLog($"[Eşitle] Menü yetkileri: {cevrilen} satırda menu_id → menu_key çevrildi" +
                (eslesmeyen > 0 ? $", {eslesmeyen} satır EŞLEŞMEDİ (bulut menu_id'leri yereldeki CALDEVAN_menu.id ile tutmuyor — sunucunun menu_key göndermesi gerekir)." : ", tamamı eşleşti."));
        }
        catch (Exception ex)
        {
            AddLog($"[Eşitle] Menü yetkisi çevrimi yapılamadı: {ex.Message}");
        }
    }
}
