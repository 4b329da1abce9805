/*
 * Lets an administrator pick a company database and load that company's stored permission
 * settings. The constructor calls LoadDatabases, which fills CmbDatabases from db_config.json or
 * from the SQL Server's database list and selects the first entry. Changing the selection resets
 * per-company section state and calls LoadCompanySettingsAsync. That method creates or repairs the
 * CALDEVAN_firma_yetkileri table, reads its newest config_json row into _companySettingsDict
 * (through DeserializeToPlainDict and FlattenJsonElement), and then refreshes the UI. When the
 * table is empty, it first writes the default JSON as a new row.
 */
using System;
using System.Windows;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using alvatix.Config;
using System.Windows.Controls;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using QRCoder;

namespace alvatix
{
    /// <summary>
    /// Firma ve Veritabanı yetkilerini belirlemek için kullanılan yönetici pencere
    /// </summary>
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// References to controls of the individual settings sections. Each stays null until
        /// something assigns it, so code that uses one must check for null first.
        /// </summary>
        private TextBlock? _mikroApiTestSonuc;
        private Button? _mikroApiTestBtn;
        private StackPanel? _departmanListPanel;
        private TextBox? _txtYeniDepartman;
        private StackPanel? _gorevDurumListPanel;
        private TextBox? _txtYeniDurumAd;
        private TextBox? _txtYeniDurumRenk;
        private ComboBox? _cmbYeniDurumYazi;
        private StackPanel? _servisDurumListPanel;
        private TextBox? _txtYeniServisDurumAd;
        private TextBox? _txtYeniServisDurumRenk;
        private StackPanel? _servisTanimListPanel;
        private TextBox? _txtYeniServisTanim;
        private ComboBox? _cmbServisTanimTuru;
        private StackPanel? _projeTanimListPanel;
        private TextBox? _txtYeniProjeTanimAd;
        private TextBox? _txtYeniProjeTanimRenk;
        private ComboBox? _cmbYeniProjeTanimTip;
        private ComboBox? _cmbProjeTanimTuru;
        private StackPanel? _vergiListPanel;
        private ComboBox? _cmbVergiTuru;
        private Guid? _vergiDuzenlenenGuid;
        private StackPanel? _vergiFormPanel;
        private TextBlock? _vergiFormBaslik;
        private StackPanel? _smtpListPanel;
        private ComboBox? _cmbSmtpPrefix;
        private TextBox? _txtSmtpHost;
        private TextBox? _txtSmtpMail;
        private PasswordBox? _txtSmtpPass;
        private TextBox? _txtSmtpPort;
        private ComboBox? _cmbSmtpSecure;
        private ComboBox? _cmbSmtpAuth;
        private ComboBox? _cmbKargoFirma;
        private CheckBox? _chkKargoAktif;
        private TextBox? _txtKargoKullanici;
        private PasswordBox? _txtKargoSifre;
        private CheckBox? _chkKargoTest;
        private TextBox? _txtKargoMusteriKodu;
        private TextBox? _txtKargoSenderAddress;
        private TextBox? _txtKargoXdock;
        private TextBox? _txtKargoGondericiUnvan;
        private TextBox? _txtKargoGondericiAdres;
        private TextBox? _txtKargoGondericiIl;
        private TextBox? _txtKargoGondericiIlce;
        private StackPanel? _kargoHepsijetPanel;
        private StackPanel? _kargoListPanel;
        private TextBlock? _ebelgeTestResultText;
        private TextBlock? _ebelgeVknText;
        private TextBlock? _ebelgeGfStatusText;

        // e-Belge (Mikro) bölümünün kodla kurulan kontrolleri (AddEbelgeAyarlariSection)
        private Button btnDizaynSenkron = null!;
        private Button btnSeriSenkron = null!;
        private Button btnKriterYeni = null!;
        private Button btnKriterSablon = null!;
        private Button btnKriterKaydet = null!;
        private Button btnKriterSil = null!;
        private TextBlock txtDizaynSenkronSonuc = null!;
        private TextBlock txtSeriSenkronSonuc = null!;
        private TextBlock txtDizaynSonuc = null!;
        private TextBlock txtDizaynSonucArsiv = null!;
        private TextBlock txtDizaynSonucIrsaliye = null!;
        private TextBlock txtOnEkSonuc = null!;
        private TextBlock txtOnEkSonucArsiv = null!;
        private TextBlock txtOnEkSonucIrsaliye = null!;
        private TextBlock txtKriterSonuc = null!;
        private TextBox txtOnEk = null!;
        private TextBox txtOnEkArsiv = null!;
        private TextBox txtOnEkIrsaliye = null!;
        private TextBox txtKriterDeger = null!;
        private TextBox txtKriterSorgu = null!;
        private StackPanel dizaynListPanel = null!;
        private StackPanel seriListPanel = null!;
        private ComboBox cmbKriterTip = null!;
        private ComboBox cmbKriterYol = null!;
        private ListBox lstKriter = null!;
        private CheckBox chkKriterPasif = null!;

        // e-İşlem kriterleri: anahtar → satır, seçili satır, liste yeniden dolarken true
        private Dictionary<int, EislemKriterRow> kriterMap = new();
        private EislemKriterRow? kriterSecili;
        private bool kriterYukleniyor;
        private const int KriterTipEIrsaliye = 3;

        // Kodla kurulan e-Belge/CRM parçalarının renkleri
        private readonly System.Windows.Media.Brush lightFg = Hex("#E2E8F0");
        private readonly System.Windows.Media.Brush mutedFg = Hex("#8892A4");
        private const string grayFg = "#64748B";
        private const string sidebarBg = "#1E2230";
        private const string inputBg = "#252836";
        private const string borderColor = "#2A2D3E";

        /// <summary>
        /// Replaced as a whole on every company load. Its values are the plain objects produced by
        /// FlattenJsonElement: nested dictionaries, lists, bool, int, double, string or null.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> _companySettingsDict = new();

        /// <summary>
        /// Cleared in CmbDatabases_SelectionChanged whenever another database is chosen, together
        /// with _ebelgeGfControls.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.Control> _ebelgeControls = new();
        /// <summary>
        /// Fixed at four slots; index 0 to 3 is the only valid range.
        /// </summary>
        private readonly System.Windows.Controls.TextBox[] _gorevEtiketTbs = new System.Windows.Controls.TextBox[4];
        private readonly System.Collections.Generic.List<CrmTanimKarti> _crmTanimKartlari = new();
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBox> _vergiFormKutulari = new();
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBox> _ebelgeGfControls = new();
        private string _ebelgeLiveVkn = "";

        /// <summary>
        /// Starts on the same page key as _onaySureciSecilenSayfa, so the model and the selected
        /// page agree before anything is loaded.
        /// </summary>
        private OnaySureciSayfaModel _onaySureciModel = new OnaySureciSayfaModel { gecerliEvrak = "satis-teklifi" };
        private bool _onaySureciYuklemeHatali;
        private string _onaySureciSecilenSayfa = "satis-teklifi";
        private System.Collections.Generic.List<OnayKullaniciSatiri> _onaySureciKullanicilar = new();
        /// <summary>
        /// Reset to false on every database change, so the approval section counts as unopened for
        /// the newly selected company.
        /// </summary>
        private bool _onaySureciSectionOpened;
        private StackPanel? _onaySureciDynamicHost;
        private TextBlock? _onaySureciStatusText;
        private ComboBox? _onaySureciSayfaCombo;
        private Button? _onaySureciKaydetBtn;

        public event System.Action<string>? VeriEsitleRequested;

        /// <summary>
        /// InitializeComponent must run first because LoadDatabases uses CmbDatabases.
        /// LoadDatabases is async void, so the constructor returns before any server query
        /// finishes, and its errors are reported inside it as message boxes.
        /// </summary>
        public CompanySettingsWindow()
        {
            InitializeComponent();
            LoadDatabases();
        }

        /// <summary>
        /// Fills CmbDatabases using fallbacks in order: the Companies array of the config, then the
        /// user databases on the configured server, then the single Db entry. Each later source is
        /// tried only if the list is still empty at that point.
        /// </summary>
        private async void LoadDatabases()
        {
            try
            {
                var dbJson = ConfigVault.ReadText("db_config.json");
                var dbList = new System.Collections.Generic.List<string>();
                string host = "";
                string user = "";
                string pass = "";
                string? defDb = null;

                // A missing config file leaves host, user and pass empty. Then no server query
                // runs, and only the final message can appear.
                if (dbJson != null)
                {
                    using var doc = JsonDocument.Parse(dbJson);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("Companies", out var compProp) && compProp.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in compProp.EnumerateArray())
                        {
                            // Non-string array items would make GetString throw; null or empty
                            // names are skipped.
                            var val = item.GetString();
                            if (!string.IsNullOrEmpty(val)) dbList.Add(val);
                        }
                    }
                    if (root.TryGetProperty("Db", out var dbProp)) defDb = dbProp.GetString();
                    if (root.TryGetProperty("Host", out var hostProp)) host = hostProp.GetString() ?? "";
                    if (root.TryGetProperty("User", out var userProp)) user = userProp.GetString() ?? "";
                    if (root.TryGetProperty("Pass", out var passProp))
                    {
                        // The stored password is decrypted here and kept in memory only as a local
                        // for the connection string below.
                        pass = SecurityHelper.DecryptPassword(passProp.GetString() ?? "");
                    }
                }

                // Clearing first means a repeated call never duplicates entries.
                CmbDatabases.Items.Clear();
                foreach (var db in dbList)
                {
                    CmbDatabases.Items.Add(db);
                }

                // The server is asked only when the config listed no companies and names a host.
                if (CmbDatabases.Items.Count == 0 && !string.IsNullOrEmpty(host))
                {
                    try
                    {
                        // Connects to master because the query below reads sys.databases, which is
                        // available from there for the whole server.
                        var builder = new SqlConnectionStringBuilder
                        {
                            DataSource = host,
                            InitialCatalog = "master",
                            TrustServerCertificate = true,
                            Encrypt = SqlConnectionEncryptOption.Optional,
                            ApplicationName = "AlvaTix_Secure_Engine"
                        };

                        // An empty user name, or the word "windows" in any letter case, selects
                        // Windows authentication. Any other name uses SQL login with the decrypted
                        // password.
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

                        using var conn = new SqlConnection(builder.ConnectionString);
                        await conn.OpenAsync();
                        // database_id > 4 skips SQL Server's four built-in system databases
                        // (master, tempdb, model, msdb), so only user databases are listed, sorted
                        // by name.
                        using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", conn);
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            CmbDatabases.Items.Add(reader.GetString(0));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed server query only warns. Execution continues, so the Db
                        // fallback below can still fill the list.
                        MessageBox.Show("Veritabanı listesi sunucudan alınamadı:\n" + ex.Message, "Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Used only when both earlier sources gave nothing. For example, an empty
                // Companies array plus an unreachable server still yields one entry if Db is set.
                if (CmbDatabases.Items.Count == 0 && !string.IsNullOrEmpty(defDb))
                {
                    CmbDatabases.Items.Add(defDb);
                }

                // Nothing could be found, so the method stops here with no selection, and the
                // details panel stays in whatever state the window started with.
                if (CmbDatabases.Items.Count == 0)
                {
                    MessageBox.Show("Hiç veritabanı bulunamadı. Sunucu, firma ve veritabanı ayarlarını kurulum sihirbazından yeniden yapılandırın.", "Veritabanı Yok", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Selecting the first entry changes the selection. That change is what drives
                // CmbDatabases_SelectionChanged to load the company settings without a user click.
                if (CmbDatabases.SelectedIndex < 0)
                {
                    CmbDatabases.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Veritabanı yükleme hatası:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void CmbDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null while the list is cleared or empty; loading then has no
            // database to target.
            if (CmbDatabases.SelectedItem == null) return;

            // The previous database's e-document and approval pages are not saved into this one.
            _ebelgeControls.Clear();
            _ebelgeGfControls.Clear();
            _onaySureciSectionOpened = false;

            // The details panel is enabled only once a database is actually selected.
            PnlDetails.IsEnabled = true;
            TxtSelectedDb.Text = "Seçili Şirket: " + CmbDatabases.SelectedItem.ToString();

            await LoadCompanySettingsAsync();
        }

        /// <summary>
        /// Builds the connection string for the currently selected database from the same config
        /// fields LoadDatabases uses. It returns an empty string when the config is missing,
        /// nothing is selected, or any step throws, and callers treat an empty result as a failure.
        /// </summary>
        private string GetConnectionString()
        {
            try
            {
                var dbJson = ConfigVault.ReadText("db_config.json");
                if (dbJson == null) return "";

                using var doc = JsonDocument.Parse(dbJson);
                var root = doc.RootElement;

                // A missing Host property falls back to "localhost", while a Host present with a
                // null value becomes an empty string. LoadDatabases, by contrast, uses an empty
                // host when the property is missing.
                string host = root.TryGetProperty("Host", out var hostProp) ? hostProp.GetString() ?? "" : "localhost";
                string? db = CmbDatabases.SelectedItem?.ToString();
                if (string.IsNullOrEmpty(db)) return "";

                string user = root.TryGetProperty("User", out var userProp) ? userProp.GetString() ?? "" : "";
                string pass = root.TryGetProperty("Pass", out var passProp) ? SecurityHelper.DecryptPassword(passProp.GetString() ?? "") : "";

                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = host,
                    InitialCatalog = db,
                    TrustServerCertificate = true,
                    Encrypt = SqlConnectionEncryptOption.Optional,
                    ApplicationName = "AlvaTix_Secure_Engine"
                };

                // Same authentication rule as in LoadDatabases: an empty user name or "windows"
                // means Windows authentication.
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
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the selected company's settings into _companySettingsDict and then calls
        /// RefreshCompanySettingsUI. On a missing connection string or a failed connection, it
        /// returns early, leaving the previous dictionary and UI unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCompanySettingsAsync()
        {
            try
            {
                var connString = GetConnectionString();
                if (string.IsNullOrEmpty(connString))
                {
                    MessageBox.Show("Veritabanı bağlantı dizgesi oluşturulamadı. Veritabanı ayarlarını kurulum sihirbazından yeniden yapılandırın.", "Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using var conn = new SqlConnection(connString);
                try
                {
                    await conn.OpenAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Veritabanına bağlanılamadı:\n" + ex.Message, "Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Create table if it does not exist and ensure schema has config_json
                const string createTableSql = @"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_firma_yetkileri')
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
                        END";

                // Runs before the SELECT, so reading never fails on a new database that lacks the
                // table or the config_json column.
                using (var cmdSchema = new SqlCommand(createTableSql, conn))
                {
                    await cmdSchema.ExecuteNonQueryAsync();
                }

                // Read the latest row's config_json
                const string selectLastRowSql = "SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC";
                // Only the row with the highest id is read. Older rows stay in the table and are
                // ignored here.
                using (var cmd = new SqlCommand(selectLastRowSql, conn))
                {
                    object? res = await cmd.ExecuteScalarAsync();

                    if (res != null && res != DBNull.Value)
                    {
                        string json = res.ToString() ?? "";
                        // Unparseable stored JSON falls back to the defaults in memory only. The
                        // bad row is not overwritten, so the same fallback happens on every load.
                        try
                        {
                            _companySettingsDict = DeserializeToPlainDict(json);
                        }
                        catch
                        {
                            _companySettingsDict = DeserializeToPlainDict(DefaultFirmaYetkileriJson);
                        }
                    }
                    else
                    {
                        // Table is empty -> Insert default JSON row!
                        _companySettingsDict = DeserializeToPlainDict(DefaultFirmaYetkileriJson);

                        const string insertSql = @"INSERT INTO CALDEVAN_firma_yetkileri (config_json) VALUES (@json)";
                        using (var insCmd = new SqlCommand(insertSql, conn))
                        {
                            // Strips CR and LF and collapses pairs of spaces before storing.
                            // Replace works left to right on non-overlapping pairs, so four spaces
                            // become two, not one.
                            string normalizedJson = DefaultFirmaYetkileriJson
                                .Replace("\r", "")
                                .Replace("\n", "")
                                .Replace("  ", " ");
                            insCmd.Parameters.AddWithValue("@json", normalizedJson);
                            await insCmd.ExecuteNonQueryAsync();
                        }
                    }
                }

                // Reached after any of the three paths (stored JSON, defaults after a parse
                // failure, freshly inserted defaults), so the UI always reflects the dictionary
                // just set.
                RefreshCompanySettingsUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ayarlar yüklenirken hata oluştu:\n" + ex.Message, "Yükleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The root must be a JSON object. Otherwise EnumerateObject throws, which
        /// LoadCompanySettingsAsync catches and answers with the defaults. Duplicate property names
        /// keep the last value because the indexer overwrites. The null-forgiving operator lets a
        /// JSON null be stored as a null value.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> DeserializeToPlainDict(string json)
        {
            var result = new System.Collections.Generic.Dictionary<string, object>();
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = FlattenJsonElement(prop.Value)!;
            }
            return result;
        }

        /// <summary>
        /// Recursively turns a JsonElement into plain objects, so the dictionary no longer depends
        /// on the disposed JsonDocument. Objects become Dictionary&lt;string, object?&gt;, arrays
        /// become List&lt;object?&gt;, true/false become bool, and null stays null.
        /// </summary>
        private static object? FlattenJsonElement(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        var dict = new System.Collections.Generic.Dictionary<string, object?>();
                        foreach (var prop in el.EnumerateObject())
                        {
                            dict[prop.Name] = FlattenJsonElement(prop.Value);
                        }
                        return dict;
                    }
                case JsonValueKind.Array:
                    {
                        var list = new System.Collections.Generic.List<object?>();
                        foreach (var item in el.EnumerateArray())
                        {
                            list.Add(FlattenJsonElement(item));
                        }
                        return list;
                    }
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: return null;
                case JsonValueKind.Number:
                    // Whole numbers that fit in Int32 come back as int, so 5 becomes 5 as int.
                    // 3000000000 is too large for Int32 and becomes a double, as does 1.5.
                    if (el.TryGetInt32(out int i)) return i;
                    if (el.TryGetDouble(out double d)) return d;
                    // A number that cannot be read as a double is kept as its raw JSON text, so
                    // the value is a string rather than a number.
                    return el.GetRawText();
                // Handles string values. GetString can return null only for JSON null, which is
                // handled above, so the empty-string fallback only satisfies the compiler.
                default: return el.GetString() ?? "";
            }
        }

        /// <summary>
        /// Every category change rebuilds the UI from the already loaded _companySettingsDict
        /// without going back to the database.
        /// </summary>
        private void LstCompanyCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshCompanySettingsUI();
        }
    }
}
