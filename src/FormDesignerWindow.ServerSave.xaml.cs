/*
 * Saves the designed template to the database as a new versioned row and opens a live preview fed
 * by one of three data sources. On save, the next version number for the template name is read,
 * and the schema from BuildSchema is serialized, encrypted and inserted. That number is then
 * stored in _version, which the preview passes to BuildSchema. The preview has three paths. If a
 * data provider exists for the selected document type, it asks for a document series and number
 * and fetches header values and rows. Otherwise, if the design has header SQL or a table element
 * with a data source, it runs those queries with the dialog's parameters, and failing both it uses
 * sample data.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using File = System.IO.File;
using WpfMessageBox = System.Windows.MessageBox;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        // ════════════════════════════════════════════════════════════════
        //  Sunucu — merkezi kayıt (CALDEVAN_form_sablonlari)
        // ════════════════════════════════════════════════════════════════

        /// Şablonu SUNUCUYA kaydeder: ad + evrak tipi (Özel Rapor) + sonraki
        /// versiyon + json. Böylece bilgisayar bağımsız olur.
        private async void Kaydet_Click(object sender, RoutedEventArgs e)
        {
            // Save stops here before any query when no connection string is set, so nothing is
            // written.
            if (string.IsNullOrEmpty(_connectionString))
            { WpfMessageBox.Show("Veritabanı bağlantısı yok."); return; }
            string ad = TxtTemplateName.Text.Trim();
            if (string.IsNullOrEmpty(ad))
            { WpfMessageBox.Show("Şablon adı boş olamaz."); return; }
            // The document type comes from the selected ComboBoxItem's Tag; with no selection or a
            // null Tag it falls back to "genel", and the preview uses the same rule.
            string evrak = (CmbEvrakTipi.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                           ?? "genel";
            try
            {
                using var c = new SqlConnection(_connectionString);
                await c.OpenAsync();
                // This runs before the version query because both statements below read or write
                // that table on the same open connection.
                await EnsureFormStoreAsync(c);   // tablo yoksa oluştur
                // Bir sonraki versiyon
                int ver;
                // Versions are counted per template name: if rows v1 and v2 exist, MAX gives 2 and
                // the new row gets 3, while a name with no rows gives ISNULL(NULL,0)+1 = 1. Each
                // save inserts a new row, so earlier versions stay in the table.
                using (var vc = new SqlCommand(
                    "SELECT ISNULL(MAX(versiyon),0)+1 FROM CALDEVAN_form_sablonlari WHERE ad=@ad", c))
                {
                    vc.Parameters.AddWithValue("@ad", ad);
                    ver = Convert.ToInt32(await vc.ExecuteScalarAsync());
                }
                // The schema is built with the new version number, serialized to JSON and
                // encrypted, so whatever reads the json column has to decrypt it before
                // deserializing.
                string js = CaldevanCrypt.Encrypt(JsonSerializer.Serialize(BuildSchema(ad, evrak, ver)));
                using (var cmd = new SqlCommand(
                    @"INSERT INTO CALDEVAN_form_sablonlari (ad, evrak, versiyon, json, olusturma, guncelleme)
                      VALUES (@ad,@ev,@v,@j,GETDATE(),GETDATE())", c))
                {
                    cmd.Parameters.AddWithValue("@ad", ad);
                    cmd.Parameters.AddWithValue("@ev", evrak);
                    cmd.Parameters.AddWithValue("@v", ver);
                    cmd.Parameters.AddWithValue("@j", js);
                    await cmd.ExecuteNonQueryAsync();
                }
                // Render_Click passes _version to BuildSchema, so a preview after a save carries
                // the saved number.
                _version = ver;   // sonraki kayıtta üzerine yazmasın

                WpfMessageBox.Show(
                    $"✅ Sunucuya kaydedildi: {ad}  (v{ver})",
                    "Merkezi Depo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { WpfMessageBox.Show("Sunucuya kayıt hatası: " + ex.Message); }
        }

        private async void Render_Click(object sender, RoutedEventArgs e)
        {
            // ═══════════════════════════════════════════════════════
            //  ÖNİZLE — VERİ SAĞLAYICI varsa CANLI veri (evrak tipine
            //  göre, kullanıcının seçtiği belge), yoksa örnek veri.
            // ═══════════════════════════════════════════════════════
            string evrakTipi = (CmbEvrakTipi.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "genel";
            // A provider for the type takes precedence: when one exists, the design's header SQL
            // and table data source are not run at all.
            bool hasProvider = EvrakVeriSaglayici.HasProvider(evrakTipi);
            string headerQuery = _headerQuery ?? "";

            // Only the first table element with a data source is used as the detail source (the same
            // rule as FormTemplateStore.LoadDataAsync).
            FormElement control = _elements.FirstOrDefault(x =>
                x.FieldType == "table" && !string.IsNullOrWhiteSpace(x.DataSource));

            // Tasarımda başlık SQL'i veya detay tablosu varsa canlı veri
            bool canliVeri = !string.IsNullOrWhiteSpace(headerQuery) || control != null;

            IReadOnlyDictionary<string, object?> previewVars;
            List<Dictionary<string, object?>> previewDetails;

            if (hasProvider)
            {
                if (string.IsNullOrEmpty(_connectionString))
                { WpfMessageBox.Show("Veritabanı bağlantısı yok."); return; }

                // Belge sorgulama bilgisi: kullanıcıdan iste (evrak_seri/evrak_sira)
                List<FormParam> src;
                // When the design defines no parameters, the dialog asks for the two fields the
                // provider lookup needs. Otherwise the design's own parameters are shown, and
                // preview continues only if they yield a positive evrak_sira.
                if (_parameters.Count <= 0)
                {
                    src = new List<FormParam>
                    {
                        new FormParam { Name = "evrak_seri", Type = "text" },
                        new FormParam { Name = "evrak_sira", Type = "number" }
                    };
                }
                else
                {
                    src = _parameters;
                }

                var dlg = new FormParamDialog(src) { Owner = this };
                // Cancelling or closing the dialog ends the preview with no message.
                if (dlg.ShowDialog() != true) return;

                // Parametreleri sağlayıcıya yolla
                var userParams = new Dictionary<string, object?>(
                    System.StringComparer.OrdinalIgnoreCase);
                foreach (var kv in dlg.Values)
                    userParams[kv.Key] = kv.Value;

                // Lookups are case-insensitive, so a key such as "Evrak_Seri" also matches; a
                // missing or null series becomes "".
                string seri = userParams.TryGetValue("evrak_seri", out object? ss)
                    ? ss?.ToString() ?? "" : "";
                int sira = 0;
                // A missing, non-numeric or zero value leaves sira at 0 and triggers the check
                // below; for example "12a" fails TryParse, gives 0 and shows the message.
                if (userParams.TryGetValue("evrak_sira", out object? sr) && sr != null)
                    int.TryParse(sr.ToString(), out sira);
                if (sira <= 0)
                {
                    WpfMessageBox.Show("Önizleme için evrak_sira gerekli (evrak_seri boş olabilir).");
                    return;
                }

                try
                {
                    using var conn = new SqlConnection(_connectionString);
                    await conn.OpenAsync();
                    var result = await EvrakVeriSaglayici
                        .GetDataAsync(conn, evrakTipi, seri, sira);
                    // A null result means the provider found no document for that series and
                    // number, and the message shows them joined as series-number.
                    if (result == null)
                    {
                        WpfMessageBox.Show($"{seri}-{sira} nolu belge bulunamadı.");
                        return;
                    }
                    // Sağlayıcı sonuçlarını parametrelerlerle birleştir
                    var merged = new Dictionary<string, object?>(result.Value.baslik,
                        System.StringComparer.OrdinalIgnoreCase);
                    // Provider header values win here: a typed parameter is only added when the
                    // provider returned no key with that name, compared case-insensitively.
                    foreach (var kv in userParams)
                        if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;

                    previewVars = merged;
                    previewDetails = result.Value.satirlar;
                }
                catch (Exception ex)
                { WpfMessageBox.Show("Sağlayıcı hatası: " + ex.Message); return; }
            }
            else if (canliVeri)
            {
                if (string.IsNullOrEmpty(_connectionString))
                { WpfMessageBox.Show("Veritabanı bağlantısı yok."); return; }

                // These values feed both the header and the detail query through AddParams, and
                // they become preview variables when no SQL column has the same name.
                var testParams = new Dictionary<string, object?>(System.StringComparer.OrdinalIgnoreCase);

                // Parametre diyalogu — tasarımdaki parametreleri sor
                if (_parameters.Count > 0)
                {
                    var dlg = new FormParamDialog(_parameters) { Owner = this };
                    if (dlg.ShowDialog() != true) return;

                    foreach (var kv in dlg.Values) testParams[kv.Key] = kv.Value;
                }

                var testVars = new Dictionary<string, object?>(System.StringComparer.OrdinalIgnoreCase);
                var testDetails = new List<Dictionary<string, object?>>();

                try
                {
                    using var conn = new SqlConnection(_connectionString);
                    await conn.OpenAsync();

                    // 1) SQL header varsa başlık değerlerini çek
                    if (!string.IsNullOrWhiteSpace(headerQuery))
                    {
                        using var cmd = new SqlCommand(headerQuery, conn);
                        // The header query gets 30 seconds and the detail query 60.
                        cmd.CommandTimeout = 30;
                        // SQL'deki @param'lar varsa ekle, yoksa sessiz geç
                        AddParams(cmd, testParams);
                        using var rdr = await cmd.ExecuteReaderAsync();
                        // Only the first header row is read. Its column names become variable
                        // names and DBNull becomes null, while an empty result leaves testVars
                        // empty so that only parameters fill the variables.
                        if (await rdr.ReadAsync())
                        {
                            for (int i = 0; i < rdr.FieldCount; i++)
                                testVars[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                        }
                    }

                    // 2) Detay tablosu SQL'i varsa çalıştır
                    if (control != null)
                    {
                        // Text that does not start with SELECT, WITH or DECLARE (leading
                        // whitespace ignored) is treated as a table or view name, so
                        // "stok_hareket" becomes "SELECT * FROM stok_hareket".
                        string det = control.DataSource.TrimStart();
                        if (!det.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
                            !det.StartsWith("WITH", StringComparison.OrdinalIgnoreCase) &&
                            !det.StartsWith("DECLARE", StringComparison.OrdinalIgnoreCase))
                            det = "SELECT * FROM " + control.DataSource;
                        using var cmd = new SqlCommand(det, conn);
                        cmd.CommandTimeout = 60;
                        AddParams(cmd, testParams);
                        using var rdr = await cmd.ExecuteReaderAsync();
                        while (await rdr.ReadAsync())
                        {
                            // Each row gets its own case-insensitive dictionary, so a column can
                            // be looked up whatever casing it is written in.
                            var row = new Dictionary<string, object?>(System.StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < rdr.FieldCount; i++)
                                row[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                            testDetails.Add(row);
                        }
                    }
                }
                catch (Exception ex)
                { WpfMessageBox.Show("Canlı veri hatası: " + ex.Message); return; }

                // Param'ları yalnızca eksikse ekle (SQL değerlerinin üstüne yazılmasın)
                var prevVars = new Dictionary<string, object?>(testVars, System.StringComparer.OrdinalIgnoreCase);
                // This follows the same precedence as the provider path: a value from the header
                // SQL is kept over a parameter with the same name.
                foreach (var kv in testParams)
                    if (!prevVars.ContainsKey(kv.Key))
                        prevVars[kv.Key] = kv.Value;
                previewVars = prevVars;
                previewDetails = testDetails;
            }
            else
            {
                // This path opens no connection and asks for no input.
                previewVars = FormOutputRenderer.SampleVars;
                previewDetails = BuildSampleDetails();
            }

            try
            {
                // The schema is rebuilt from the designer's current state with the existing
                // _version, so previewing never reads or advances the stored version.
                var schema = BuildSchema(
                    TxtTemplateName.Text.Trim(),
                    (CmbEvrakTipi.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "genel",
                    _version);
                var doc = FormRenderEngine.Build(schema, previewVars, previewDetails);
                // Show is used instead of ShowDialog, so the designer stays usable while the
                // preview is open, and Owner keeps the preview tied to the designer window.
                var win = new FormLivePreviewWindow(doc) { Owner = this };
                win.Show();
            }
            catch (Exception ex)
            { WpfMessageBox.Show("Render hatası: " + ex.Message); }
        }
    }
}
