/*
 * Runs the first-time setup. It reads the license key and ERP database fields, then opens the main
 * database and each company database to prove they are reachable. Next it has each agreement
 * accepted in turn. Only after all of that does it write the database settings and license key to
 * the encrypted vault, hand the key to the main window and record the approvals. Both buttons use
 * GirdiOku for validation and Mesgul to block repeated clicks, and every outcome is reported
 * through the single status label set by Durum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using alvatix.Config;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// İlk kurulum penceresi (kasada license.key ya da db_config.json yokken açılır).
/// Lisans anahtarını ve ERP veritabanı bağlantısını sorar, bağlantıyı sınar, sözleşmeleri
/// onaylatır, ayarları şifreli kasaya yazar ve onayları kaydedip sunucuya gönderir.
/// Lisans anahtarı burada denetlenmez: girileni saklar, doğrulamayı bulut sunucusu yapar.
/// </summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Holds the trimmed form values. Companies always has at least one entry, because GirdiOku
    /// falls back to Db.
    /// </summary>
    private sealed record Ayar(string Lisans, string Host, string Db, string User, string Pass, List<string> Companies);

    /// <summary>
    /// Requester name passed to each vault write, built from the setup label and the current
    /// operating system user name.
    /// </summary>
    private static string Isteyen => "kurulum (" + Environment.UserName + ")";

    public SetupWindow()
    {
        InitializeComponent();
        Loaded += (_, __) => TxtLisans.Focus();
    }

    private async void BtnTest_Click(object sender, RoutedEventArgs e)
    {
        var ayar = GirdiOku();
        if (ayar is null) return;
        Mesgul(true);
        try
        {
            var hata = await BaglantiSinaAsync(ayar);
            Durum(hata is null ? "Bağlantı başarılı." : "Bağlantı kurulamadı: " + hata, hata is null);
        }
        finally { Mesgul(false); }
    }

    private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
    {
        var ayar = GirdiOku();
        if (ayar is null) return;
        Mesgul(true);
        try
        {
            var hata = await BaglantiSinaAsync(ayar);
            if (hata is not null)
            {
                Durum("Bağlantı kurulamadı: " + hata, false);
                return;
            }

            // Sözleşmeler onaylanmadan hiçbir şey yazılmaz; kurulum bir sonraki açılışta yeniden sorulur.
            var onaylar = SozlesmeleriOnaylat();
            if (onaylar is null)
            {
                Durum("Kurulumu tamamlamak için sözleşmelerin onaylanması gerekir.", false);
                return;
            }

            var dbJson = DbConfigJson(ayar);
            // Runs the blocking vault writes off the UI thread. Because of &&, the license is
            // written only after the database settings were written, so a failed first write
            // leaves the license unsaved.
            bool yazildi = await Task.Run(() =>
                ConfigVault.WriteText(ConfigVault.DbConfig, dbJson, Isteyen)
                && ConfigVault.WriteText(ConfigVault.License, ayar.Lisans, Isteyen));
            if (!yazildi)
            {
                Durum("Ayarlar şifreli kasaya yazılamadı — entegrasyon servisine ulaşılamıyor.", false);
                return;
            }
            Log.Information("[Kurulum] Lisans ve veritabanı ayarları kaydedildi ({Host}/{Db})", ayar.Host, ayar.Db);

            // Ana pencere yeni anahtarla oturum açar. Bağlantı henüz yoksa kayıt diskte bekler;
            // ana pencere oturum açınca gönderilir.
            var anaPencere = Application.Current?.MainWindow as MainWindow;
            // Database maintenance starts only when the main window owns the core. Neither the
            // maintenance nor the sign-in is awaited.
            if (anaPencere?.OwnsCore == true) _ = anaPencere.MaintainAllDatabasesAsync();
            _ = anaPencere?.ForceAuthAsync(ayar.Lisans);
            // Awaited so that the approvals are handled before the window closes; an exception
            // here goes to the status label instead.
            await Sozlesmeler.KaydetVeGonderAsync(anaPencere, ayar.Lisans, onaylar);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Kurulum] Kurulum tamamlanamadı");
            Durum("Kurulum tamamlanamadı: " + ex.Message, false);
        }
        finally { Mesgul(false); }
    }

    private Ayar? GirdiOku()
    {
        var lisans = TxtLisans.Text.Trim();
        var host = TxtHost.Text.Trim();
        var db = TxtDb.Text.Trim();
        if (lisans.Length == 0) { Durum("Lisans anahtarını girin.", false); return null; }
        if (host.Length == 0 || db.Length == 0) { Durum("Sunucu ve veritabanı adını girin.", false); return null; }

        var user = TxtUser.Text.Trim();
        // An empty user name becomes windows, which selects integrated security and discards any
        // typed password.
        if (user.Length == 0) user = "windows";
        var pass = Entegre(user) ? "" : TxtPass.Password;

        // Company names may be separated by commas, semicolons or line breaks. For example, A; b
        // followed by a newline and A gives A and b, since entries are trimmed and repeats are
        // dropped ignoring case.
        var companies = TxtCompanies.Text
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (companies.Count == 0) companies.Add(db);

        return new Ayar(lisans, host, db, user, pass, companies);
    }

    private static bool Entegre(string user) =>
        string.IsNullOrWhiteSpace(user) || string.Equals(user, "windows", StringComparison.OrdinalIgnoreCase);

    /// <summary>db_config.json'u okuyanların beklediği biçim: Host, Db, User, Pass (şifreli), Companies.</summary>
    private static string DbConfigJson(Ayar ayar) => JsonSerializer.Serialize(new
    {
        ayar.Host,
        ayar.Db,
        ayar.User,
        Pass = SecurityHelper.EncryptPassword(ayar.Pass),
        ayar.Companies,
    }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Builds the connection string for one database name. The 5-second connect timeout keeps a
    /// failed test from holding the window long, and credentials are set only for a SQL login.
    /// </summary>
    private static string BaglantiDizesi(Ayar ayar, string db)
    {
        var sb = new SqlConnectionStringBuilder
        {
            DataSource = ayar.Host,
            InitialCatalog = db,
            TrustServerCertificate = true,
            Encrypt = false,
            ApplicationName = "AlvaTix_Secure_Engine",
            ConnectTimeout = 5,
        };
        if (Entegre(ayar.User))
        {
            sb.IntegratedSecurity = true;
        }
        else
        {
            sb.UserID = ayar.User;
            sb.Password = ayar.Pass;
            sb.IntegratedSecurity = false;
        }
        return sb.ConnectionString;
    }

    /// <summary>Veritabanını ve her firma veritabanını açıp SELECT 1 çalıştırır; hata metni ya da null döner.</summary>
    private static async Task<string?> BaglantiSinaAsync(Ayar ayar)
    {
        // Tries the main database first, then each company once: with Db ERP and Companies erp and
        // F1 it tries ERP and F1. The first failure stops the loop and returns the database name
        // with the error message.
        foreach (var db in ayar.Companies.Prepend(ayar.Db).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                await using var conn = new SqlConnection(BaglantiDizesi(ayar, db));
                await conn.OpenAsync();
                await using var cmd = new SqlCommand("SELECT 1", conn);
                await cmd.ExecuteScalarAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Kurulum] Veritabanı bağlantısı sınanamadı: {Host}/{Db}", ayar.Host, db);
                return db + ": " + ex.Message;
            }
        }
        return null;
    }

    /// <summary>Sözleşmeleri sırayla gösterir; biri onaylanmazsa null döner.</summary>
    private List<SozlesmeOnayi>? SozlesmeleriOnaylat()
    {
        var onaylar = new List<SozlesmeOnayi>();
        foreach (var tanim in Sozlesmeler.Tumu)
        {
            var metin = Sozlesmeler.MetniOku(tanim);
            // Missing agreement text also aborts, and approvals already collected are discarded.
            if (metin is null) return null;
            var pencere = new SozlesmeOnayWindow(tanim, metin) { Owner = this };
            if (pencere.ShowDialog() != true || pencere.Onay is null) return null;
            onaylar.Add(pencere.Onay);
        }
        return onaylar;
    }

    private void Durum(string mesaj, bool basarili)
    {
        LblDurum.Text = mesaj;
        // Falls back to black when the brush resource cannot be found.
        LblDurum.Foreground = TryFindResource(basarili ? "SuccessBrush" : "DangerBrush") as Brush ?? Brushes.Black;
        LblDurum.Visibility = Visibility.Visible;
    }

    private void Mesgul(bool mesgul)
    {
        // Both buttons stay disabled during the awaits, so a second click cannot start another
        // test or save. Setting Cursor to null restores the default.
        BtnTest.IsEnabled = !mesgul;
        BtnKaydet.IsEnabled = !mesgul;
        Cursor = mesgul ? Cursors.Wait : null;
    }
}
