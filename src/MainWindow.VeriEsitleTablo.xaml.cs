/*
 * Writes synchronized rows, received as a JSON array, into a local SQL Server table, and also
 * handles a few window and mobile actions. VeriEsitleTabloYazAsync checks and maps the table name
 * and reads the column schema. It lets VeriEsitleEksikKolonlariEkleAsync add columns that appear
 * only in the incoming rows, empties the table on its first non-empty chunk, then inserts each row
 * with values converted by JsonDegerToSqlTipli. Callers share the temizlenen and eslenenTablolar
 * sets across chunks, so a table is emptied once per set and mapped names are collected. The other
 * members open dialogs, find databases, store permission JSON and answer session checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Serilog;
using System.Net.Http;
using System.Net.WebSockets;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPoint = System.Windows.Point;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVisibility = System.Windows.Visibility;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfSize = System.Windows.Size;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using QRCoder;
using System.Threading.Channels;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        /// <summary>Seçili tabloya satır/kolon yazar; yazılan satır sayısını döner.</summary>
        private async Task<int> VeriEsitleTabloYazAsync(SqlConnection conn, string table, JsonElement rowsEl, HashSet<string> temizlenen, HashSet<string> eslenenTablolar, CancellationToken token)
        {
            // The name must be a plain identifier because it is later concatenated into bracketed
            // SQL text; -1 means the table was refused, which callers can tell apart from 0 rows
            // written.
            if (!System.Text.RegularExpressions.Regex.IsMatch(table, @"^[A-Za-z_][A-Za-z0-9_]*$")) return -1;
            if (!VeriEsitleIzinliMi(table)) return -1;
            // CALDEVAN_musteri_v2 tablosu ayrı bir eşleme ile yazılır.
            if (string.Equals(table, "CALDEVAN_musteri_v2", StringComparison.OrdinalIgnoreCase))
                return await VeriEsitleMusteriEslemesiYazAsync(conn, rowsEl, temizlenen, token).ConfigureAwait(false);
            // hedefTablo keeps the incoming name, while every SQL statement after this uses the
            // local name from VeriEsitleYerelTablo; when the two differ the pair is recorded as
            // "incoming → local".
            string hedefTablo = table;
            table = VeriEsitleYerelTablo(table); // bilgisayarın kendi tablosu
            if (!string.Equals(hedefTablo, table, StringComparison.OrdinalIgnoreCase))
                eslenenTablolar.Add(hedefTablo + " → " + table);
            // All three lookups compare case-insensitively, so JSON property names match column
            // names whatever their case: the column names, each column's data type, and the NOT
            // NULL columns.
            var kolonlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var kolonTip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var zorunluKolon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This first read matches on table name alone; the re-read after adding columns also
            // filters on the dbo schema.
            using var colCmd = new SqlCommand("SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t", conn);
            colCmd.Parameters.AddWithValue("@t", table);
            using (var rd = await colCmd.ExecuteReaderAsync(token).ConfigureAwait(false))
                while (await rd.ReadAsync(token).ConfigureAwait(false))
                {
                    kolonlar.Add(rd.GetString(0));
                    // A null DATA_TYPE becomes "", which JsonDegerToSqlTipli treats as an unknown
                    // type and leaves the value as JsonDegerToSql produced it.
                    kolonTip[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    // IS_NULLABLE = 'NO' marks a column that must not get NULL; such columns are
                    // later left out of the INSERT instead of being sent NULL.
                    if (!rd.IsDBNull(2) && string.Equals(rd.GetString(2), "NO", StringComparison.OrdinalIgnoreCase))
                        zorunluKolon.Add(rd.GetString(0));
                }
            // No columns means the table is not visible on this connection, so nothing is written
            // and -1 is returned.
            if (kolonlar.Count == 0) return -1;
            // Gelen satırlarda olup bu bilgisayarda olmayan kolonları otomatik ekle.
            int ekKolon = await VeriEsitleEksikKolonlariEkleAsync(conn, table, rowsEl, kolonlar, token).ConfigureAwait(false);
            // The schema is read again only when columns were added, so the new columns are in
            // kolonlar and their values are inserted in this same call.
            if (ekKolon > 0)
            {
                // Kolon listesini tablo yapısı değiştiyse yeniden oku.
                kolonlar.Clear(); kolonTip.Clear(); zorunluKolon.Clear();
                using var colCmd2 = new SqlCommand("SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='dbo' AND TABLE_NAME=@t", conn);
                colCmd2.Parameters.AddWithValue("@t", table);
                using var rdx = await colCmd2.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await rdx.ReadAsync(token).ConfigureAwait(false))
                {
                    kolonlar.Add(rdx.GetString(0));
                    kolonTip[rdx.GetString(0)] = rdx.IsDBNull(1) ? "" : rdx.GetString(1);
                    if (!rdx.IsDBNull(2) && string.Equals(rdx.GetString(2), "NO", StringComparison.OrdinalIgnoreCase))
                        zorunluKolon.Add(rdx.GetString(0));
                }
                AddLog($"[Eşitle] '{table}' tablosuna {ekKolon} eksik kolon eklendi.");
            }
            // Tabloda IDENTITY kolon varsa gelen Id değerleri korunsun diye IDENTITY_INSERT ile yazılır.
            string? identityCol;
            // When the table has no identity column, ExecuteScalar yields null and the 'as string'
            // cast leaves identityCol null, which disables all IDENTITY_INSERT handling below.
            using (var cIdent = new SqlCommand("SELECT name FROM sys.identity_columns WHERE object_id = OBJECT_ID(@t)", conn))
            {
                cIdent.Parameters.AddWithValue("@t", table);
                identityCol = await cIdent.ExecuteScalarAsync(token).ConfigureAwait(false) as string;
            }

            // Emptiness is checked by starting one enumeration; an empty array never reaches the
            // delete, so an empty chunk cannot wipe the table.
            bool rowsHasAny = false;
            foreach (var _ in rowsEl.EnumerateArray()) { rowsHasAny = true; break; }

            // Gelen veri tablonun tam hali sayılır: tablo yalnızca ilk parçada boşaltılır,
            // sonraki parçalar aynı tabloya eklenir.
            if (rowsHasAny && temizlenen.Add(table))
            {
                // Only the users-table branch can set this to false, and then the DELETE below is
                // skipped.
                bool bosaltilabilir = true;
                if (string.Equals(table, "CALDEVAN_kullanicilar", StringComparison.OrdinalIgnoreCase))
                {
                    // Boşaltmadan önce şifreler CALDEVAN_kullanicilar_sifre_yedek tablosuna yedeklenir;
                    // yedek alınamazsa tablo boşaltılmaz, yalnızca eksikler eklenir.
                    try
                    {
                        // The batch drops and recreates the backup table, copies e-mail and
                        // password for rows with a non-empty e-mail, and fills sifre_md5 only when
                        // that column exists; running the UPDATE through sp_executesql keeps the
                        // batch compilable when the column is absent.
                        using var ySil = new SqlCommand(@"
                            IF OBJECT_ID('CALDEVAN_kullanicilar_sifre_yedek','U') IS NOT NULL
                                DROP TABLE CALDEVAN_kullanicilar_sifre_yedek;

                            CREATE TABLE CALDEVAN_kullanicilar_sifre_yedek (
                                eposta    NVARCHAR(255) NOT NULL,
                                sifre     NVARCHAR(255) NULL,
                                sifre_md5 NVARCHAR(32)  NULL);

                            INSERT INTO CALDEVAN_kullanicilar_sifre_yedek (eposta, sifre)
                            SELECT eposta, sifre FROM CALDEVAN_kullanicilar WHERE ISNULL(eposta,'') <> '';

                            IF COL_LENGTH('CALDEVAN_kullanicilar','sifre_md5') IS NOT NULL
                                EXEC sp_executesql N'UPDATE y SET y.sifre_md5 = k.sifre_md5
                                                     FROM CALDEVAN_kullanicilar_sifre_yedek y
                                                     JOIN CALDEVAN_kullanicilar k ON k.eposta = y.eposta';", conn);
                        // This batch uses the NetBadWindowSec timeout, while the DELETE below has
                        // a fixed 30 seconds.
                        ySil.CommandTimeout = NetBadWindowSec;
                        await ySil.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        AddLog("[Eşitle] Kullanıcı şifreleri yedeklendi (CALDEVAN_kullanicilar_sifre_yedek).");
                    }
                    catch (Exception exYedek)
                    {
                        // Yedek alınamadıysa SİLME işlemi de yapılmayacak.
                        bosaltilabilir = false;
                        AddLog("[Eşitle] Kullanıcı şifreleri yedeklenemedi (" + exYedek.Message + "); CALDEVAN_kullanicilar boşaltılmayacak, yalnızca eksikler eklenecek.");
                    }
                }
      
                try
                {
                    // Throwing here jumps straight to the empty OperationCanceledException
                    // handler, so a skipped delete leaves only the earlier backup-failure log
                    // line; a cancellation of token during the DELETE lands in the same handler.
                    if (!bosaltilabilir) throw new OperationCanceledException("bosaltma atlandi");
                    // Tabloyu DELETE ile boşalt; kısıt/FK hatası olursa yalnızca eksikler eklenir.
                    using var delCmd = new SqlCommand("DELETE FROM [" + table + "]", conn);
                    delCmd.CommandTimeout = 30;
                    var timer = Stopwatch.StartNew();
                    int silinen = await delCmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    timer.Stop();
                    // Logs only when rows were deleted or the delete took more than 2000 ms;
                    // deleting 0 rows in 50 ms logs nothing.
                    if (silinen > 0 || timer.ElapsedMilliseconds > 2000)
                        AddLog($"[Eşitle] '{table}': {silinen} eski satır silindi " +
                            $"({timer.ElapsedMilliseconds} ms, yeniden yazılacak).");
                }
                catch (OperationCanceledException) { }
                catch (SqlException exTrunc)
                {
                    // Only the first line of the SQL error is logged; the inserts still run, and
                    // rows already present fail with unique-key errors that are skipped, so only
                    // missing rows are added.
                    AddLog($"[Eşitle] '{table}' boşaltılamadı ({exTrunc.Message.Split('\n')[0]}); yalnızca eksikler eklenecek.");
                }
            }

            // eklenen counts successful inserts and is the return value; hataliSatir and ilkHata
            // summarize failures other than duplicates.
            int eklenen = 0, hataliSatir = 0;
            string? ilkHata = null;
            // Tracks whether IDENTITY_INSERT was switched on for this connection, so it is turned
            // on at most once and turned off once in finally.
            bool identityInsert = false;
            try
            {
                foreach (var row in rowsEl.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    var setCols = new List<string>();
                    var vals = new List<object?>();
                    bool hasIdentity = false;
                    foreach (var prop in row.EnumerateObject())
                    {
                        // Properties without a matching column are dropped; after the
                        // column-adding step these are mainly names that failed the identifier
                        // pattern.
                        if (!kolonlar.Contains(prop.Name)) continue;
                        if (identityCol != null && string.Equals(prop.Name, identityCol, StringComparison.OrdinalIgnoreCase))
                            hasIdentity = true;
                        string tip = kolonTip.TryGetValue(prop.Name, out var t) ? t : "";
                        // Conversion follows the column's data type; for example the string "1.5"
                        // for a decimal column becomes the double 1.5, and "abc" for an int column
                        // becomes null.
                        object? hedef = JsonDegerToSqlTipli(prop.Value, tip);
                        // NOT NULL kolona NULL gönderme; kolonu atla.
                        if (hedef == null && zorunluKolon.Contains(prop.Name)) continue;
                        setCols.Add(prop.Name); vals.Add(hedef);
                    }
                    // A row with no usable columns is skipped, so no INSERT with an empty column
                    // list is built.
                    if (setCols.Count == 0) continue;
                    // IDENTITY_INSERT is turned on only once a row actually supplies the identity
                    // column, so incoming Id values are kept instead of generated.
                    if (identityCol != null && hasIdentity && !identityInsert)
                    {
                        using var onCmd = new SqlCommand("SET IDENTITY_INSERT [" + table + "] ON", conn);
                        await onCmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        identityInsert = true;
                    }
                    // Column names are bracketed and the values are bound positionally as @p0..@pN
                    // in setCols order; setCols [Ad, Tutar] gives "([Ad],[Tutar]) VALUES
                    // (@p0,@p1)".
                    string cols = string.Join(",", setCols.Select(c => "[" + c + "]"));
                    string ph = string.Join(",", setCols.Select((_, i) => "@p" + i));
                    var insCmd = new SqlCommand($"INSERT INTO [{table}] ({cols}) VALUES ({ph})", conn);
                    using (insCmd)
                    {
                        // Null values are bound as DBNull.Value so the parameter sends SQL NULL.
                        for (int i = 0; i < vals.Count; i++) insCmd.Parameters.AddWithValue("@p" + i, vals[i] ?? DBNull.Value);
                        // SQL Server errors 2627 and 2601 are unique-constraint and unique-index
                        // violations, treated as the row already existing and counted nowhere;
                        // other SqlExceptions are counted with the first message kept, and non-SQL
                        // exceptions leave the method.
                        try { await insCmd.ExecuteNonQueryAsync(token).ConfigureAwait(false); eklenen++; }
                        catch (SqlException exIns) when (exIns.Number == 2627 || exIns.Number == 2601) { /* benzersiz → zaten var */ }
                        catch (SqlException exIns) { hataliSatir++; ilkHata ??= exIns.Message; }
                    }
                }
            }
            finally
            {
                // Runs even when the loop throws, so IDENTITY_INSERT does not stay on for this
                // connection; the OFF command takes no token so it still runs after cancellation,
                // and its errors are ignored.
                if (identityInsert)
                {
                    try { using var off = new SqlCommand("SET IDENTITY_INSERT [" + table + "] OFF", conn); await off.ExecuteNonQueryAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
            // Failures are reported once per call rather than once per row.
            if (hataliSatir > 0)
                AddLog($"[Eşitle] '{table}': {hataliSatir} satır yazılamadı, atlandı. İlk hata: {ilkHata}");
            return eklenen;
        }

        /// <summary>Gelen satırlardaki bu bilgisayar tablosunda olmayan kolonları otomatik ekler. Değerlere göre BIT/BIGINT/FLOAT, aksi halde NVARCHAR(MAX) kullanır.</summary>
        private static async Task<int> VeriEsitleEksikKolonlariEkleAsync(SqlConnection conn, string table, JsonElement rowsEl, HashSet<string> mevcutKolonlar, CancellationToken token)
        {
            // A non-array input adds nothing; the caller then keeps its current column list.
            if (rowsEl.ValueKind != JsonValueKind.Array) return 0;
            // Collects every value of each unknown column across all rows, so the SQL type is
            // inferred from the whole chunk.
            var yeniKolonlar = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rowsEl.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in row.EnumerateObject())
                {
                    if (mevcutKolonlar.Contains(prop.Name)) continue;
                    // Names that fail the identifier pattern are never added, because the name is
                    // placed directly into the ALTER TABLE text.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(prop.Name, @"^[A-Za-z_][A-Za-z0-9_]*$")) continue;
                    if (!yeniKolonlar.TryGetValue(prop.Name, out var items)) yeniKolonlar[prop.Name] = items = new List<JsonElement>();
                    // Clone gives each value its own copy so it stays usable for type inference
                    // independent of the source document.
                    items.Add(prop.Value.Clone());
                }
            }
            int eklenen = 0;
            foreach (var kv in yeniKolonlar)
            {
                // Nulls are ignored for inference; a column whose values are all null leaves this
                // list empty and falls through to NVARCHAR(MAX).
                var values = kv.Value.Where(v => v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined).ToList();
                bool hepsiBool = values.Count > 0 && values.All(v => v.ValueKind is JsonValueKind.True or JsonValueKind.False);
                bool hepsiInt = values.Count > 0 && values.All(v => v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out _));
                bool hepsiNumber = values.Count > 0 && values.All(v => v.ValueKind == JsonValueKind.Number);
                // Checked in order: all booleans gives BIT, all numbers fitting Int64 give BIGINT,
                // all numbers give FLOAT, anything else gives NVARCHAR(MAX); [1, 2.5] gives FLOAT,
                // [1, "x"] gives NVARCHAR(MAX), [true, null] gives BIT.
                string sqlTip = hepsiBool ? "BIT" : hepsiInt ? "BIGINT" : hepsiNumber ? "FLOAT" : "NVARCHAR(MAX)";
                // The COL_LENGTH check makes the statement a no-op when the column already exists,
                // and the column is nullable so existing rows get NULL.
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand($"IF COL_LENGTH(N'dbo.{table}', N'{kv.Key}') IS NULL ALTER TABLE [dbo].[{table}] ADD [{kv.Key}] {sqlTip} NULL", conn))
                {
                    await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    // Counts each executed statement, including ones where the column already
                    // existed, so a positive result triggers a schema re-read.
                    eklenen++;
                }
            }
            return eklenen;
        }

        // Metin olarak gelen değeri hedef kolonun tipine (tarih, sayı, bit) çevirir;
        // çevrilemeyen veya SQL aralığı dışındaki değerler için NULL döner.
        private static object? JsonDegerToSqlTipli(JsonElement v, string hedefTip)
        {
            // Only strings are converted further; numbers, booleans and null from JsonDegerToSql
            // pass through unchanged.
            object? baz = JsonDegerToSql(v);
            if (baz is not string s) return baz;
            // A null hedefTip is treated as an empty type and falls through to returning the
            // original string.
            string tip = (hedefTip ?? "").ToLowerInvariant();
            if (tip is "date" or "datetime" or "datetime2" or "smalldatetime" or "time" or "datetimeoffset")
            {
                string t = s.Trim();
                if (t.Length == 0) return null;
                if (t.StartsWith("0000-00-00", StringComparison.Ordinal)) return null;
                // A string made only of zeros and separators, such as "00:00:00", is treated as an
                // empty date and becomes null.
                if (t.TrimStart('0', '-', ':', ' ', 'T', '.', 'Z').Length == 0) return null;
                // Invariant culture is tried first, then the machine's current culture; text
                // neither can parse becomes null.
                if (!(DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) || DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))) return null;
                // Values outside the range checked here become null instead of causing an insert
                // error.
                if (dt < new DateTime(1753, 1, 1) || dt > new DateTime(9999, 12, 31)) return null;
                // smalldatetime has a narrower range, checked separately.
                if (tip == "smalldatetime" && (dt < new DateTime(1900, 1, 1) || dt > new DateTime(2079, 6, 6))) return null;
                return dt;
            }
            bool intTip = tip is "int" or "bigint" or "smallint" or "tinyint";
            bool numTip = tip is "decimal" or "numeric" or "float" or "real" or "money" or "smallmoney";
            if (intTip || numTip || tip == "bit")
            {
                string t = s.Trim();
                if (t.Length == 0) return null;
                if (tip == "bit")
                {
                    // Only these exact spellings are accepted, so "yes" or "tRue" become null.
                    if (t == "1" || t == "true" || t == "True" || t == "TRUE") return true;
                    if (t == "0" || t == "false" || t == "False" || t == "FALSE") return false;
                    return null;
                }
                var inv = CultureInfo.InvariantCulture;
                var tr = CultureInfo.GetCultureInfo("tr-TR");
                // These styles allow sign, decimal point, thousands separators and exponent, so
                // "1.5E3" parses to 1500.
                var styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
                if (intTip)
                {
                    // Whole numbers parse first; "42" gives 42, while "42.7" fails here, parses as
                    // the double 42.7 and the cast truncates it to 42.
                    if (long.TryParse(t, NumberStyles.Integer, inv, out var l)) return l;
                    if (double.TryParse(t, styles, inv, out var d) || double.TryParse(t, styles, tr, out d)) return (long)d;
                    return null;
                }
                // Every non-integer numeric type, decimal and money included, gets a double,
                // trying invariant culture before tr-TR.
                if (double.TryParse(t, styles, inv, out var dbl)) return dbl;
                if (double.TryParse(t, styles, tr, out dbl)) return dbl;
                return null;
            }
            // Text and other column types keep the original string.
            return baz;
        }

        /// <summary>
        /// Integers that fit Int64 become long, other numbers double, and objects or arrays their
        /// raw JSON text.
        /// </summary>
        private static object? JsonDegerToSql(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.String => v.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.TryGetDouble(out var d) ? (object)d : v.GetRawText(),
            _ => v.GetRawText()
        };

        private void BtnCompanySettings_Click(object sender, RoutedEventArgs e)
        {
            // Owner set to this window keeps the dialog centred over it and modal to it.
            var win = new CompanySettingsWindow { Owner = this };
            // The handler is attached before ShowDialog so sync requests raised while the dialog
            // is open reach RequestVeriEsitleFromUiAsync; the returned task is not awaited.
            win.VeriEsitleRequested += firma => RequestVeriEsitleFromUiAsync(firma);

            win.ShowDialog();
            // Panel visibility is re-applied after the dialog closes, without waiting for it to
            // finish.
            _ = ApplyPanelVisibilityAsync();
        }

        /// <summary>
        /// Opens the form designer as a dialog using the connection string CreateConnectionString
        /// builds with no arguments.
        /// </summary>
        private void BtnFormDesigner_Click(object sender, RoutedEventArgs e)
            => OpenFormDesigner(CreateConnectionString(), dialog: true);

        /// <summary>Kullanıcılar tablosunun var olduğu ve bu oturumun erişimi olan
        /// veritabanlarını keşfeder. HAS_DBACCESS = 0 olan veritabanları atlanır.</summary>
        private async Task<List<string>> DiscoverUserDatabasesAsync(string host, string user, string pass,
            IEnumerable<string> configDbs, List<string> dbg)
        {
            // seen removes duplicates case-insensitively across both discovered and configured
            // names.
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Connects to master because sys.databases is queried from there.
                var connStr = CreateConnectionString(host, "master", user, pass);
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // state = 0 keeps online databases, database_id > 4 skips the four system
                // databases, and HAS_DBACCESS plus OBJECT_ID keep only accessible databases that
                // contain the users table.
                using var cmd = new SqlCommand(
                    "SELECT name FROM sys.databases " +
                    "WHERE state = 0 AND database_id > 4 " +
                    "  AND HAS_DBACCESS(name) = 1 " +
                    "  AND OBJECT_ID(QUOTENAME(name) + '.dbo.CALDEVAN_kullanicilar') IS NOT NULL " +
                    "ORDER BY name", conn);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var name = reader.GetString(0);
                    if (seen.Add(name)) result.Add(name);
                }
            }
            catch (Exception ex) { dbg.Add($"DB keşfi atlandı ({host}): {ex.Message}"); }

            // Config'teki şirket DB'leri (HAS_DBACCESS olmasa bile listede kalsın).
            foreach (var d in configDbs)
                if (!string.IsNullOrWhiteSpace(d) && seen.Add(d)) result.Add(d);
            // Discovered names come first in name order, followed by configured names not already
            // present; if discovery failed, only the configured names remain, with the reason
            // added to dbg.
            return result;
        }

        /// <summary>Telefondan gelen kullanıcı yetki JSON'unu CALDEVAN_yetkiler tablosuna kaydeder.
        /// Veri 'data' alanında ya da doğrudan kökte olabilir: { user_id, permissions_json, ... }.</summary>
        private async Task HandleSaveUserDetailedPermissionsAsync(JsonElement root)
        {
            // Any failure, including a malformed user_id, is logged and not rethrown.
            try
            {
                // data alanı varsa onu kullan, yoksa root'un kendisi veri container'ıdır (düz obje)
                var data = root;
                if (root.TryGetProperty("data", out var dEl))
                    data = dEl;
                
                // user_id may be a JSON number or a numeric string; a missing property gives 0,
                // and a non-numeric string makes int.Parse throw into the catch below.
                int userId = data.TryGetProperty("user_id", out var idEl) ? (idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : int.Parse(idEl.GetString() ?? "0")) : 0;
                // GetRawText stores the value's JSON text unchanged, so an object is stored as
                // JSON and a string value keeps its quotes.
                string permissionsJson = data.TryGetProperty("permissions_json", out var pjEl) ? pjEl.GetRawText() : "{}";

                // Without a user id nothing is written.
                if (userId == 0) return;

                AddLog($"[Yönetim] Kullanıcı yetkileri güncelleniyor. ID: {userId}");
                
                string connStr = CreateConnectionString();
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // CALDEVAN_yetkiler tablosuna UPSERT
                string sql = @"
                        IF EXISTS (SELECT 1 FROM CALDEVAN_yetkiler WHERE kullanici_id = @uid)
                            UPDATE CALDEVAN_yetkiler SET veri = @json, updated_at = GETDATE() WHERE kullanici_id = @uid
                        ELSE
                            INSERT INTO CALDEVAN_yetkiler (kullanici_id, veri) VALUES (@uid, @json)";
                
                // Updates the existing row for this user or inserts one; updated_at is set only on
                // the update path.
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@json", permissionsJson);
                
                await cmd.ExecuteNonQueryAsync();
                AddLog($"[Yönetim] Kullanıcı ({userId}) yetkileri başarıyla kaydedildi.");
            }
            catch (Exception ex)
            {
                AddLog("[Yönetim HATA] Yetki Kaydı: " + ex.Message);
            }
        }

        /// <summary>Telefonun gönderdiği oturum token'ının geçerliliğini kontrol eder ve
        /// sonucu 'mobile_session_check_response' mesajıyla geri gönderir.</summary>
        private async Task HandleMobileSessionCheckAsync(JsonElement root)
        {
            // Missing fields become empty strings, and platform defaults to "app".
            string sessionToken = root.TryGetProperty("session_token", out var tokEl) ? tokEl.GetString() ?? "" : "";
            string mobileSocketId = root.TryGetProperty("mobile_socket_id", out var sockEl) ? sockEl.GetString() ?? "" : "";
            string platform = root.TryGetProperty("platform", out var platEl) ? platEl.GetString() ?? "app" : "app";
            // When lisansKey is JSON null, GetString returns null and that null is sent back in
            // the response.
            string licenseKey = root.TryGetProperty("lisansKey", out var licEl) ? licEl.GetString() : "";
            
            bool isValid = await IsSessionValidAsync(sessionToken, platform);
            
            // A response is sent for both outcomes, echoing mobile_socket_id as socket_id together
            // with the license key.
            await SendJsonAsync(new { 
                action = "mobile_session_check_response", 
                socket_id = mobileSocketId, 
                success = isValid, 
                message = isValid ? "Oturum geçerli." : "Oturum süresi dolmuş veya geçersiz.",
                lisansKey = licenseKey 
            });
            
            if (!isValid)
            {
                // Only the first eight characters of the token are logged; Math.Min keeps
                // Substring in range for shorter tokens.
                AddLog($"[Mob] Geçersiz session check: {sessionToken.Substring(0, Math.Min(sessionToken.Length, 8))}...");
            }
        }
    }
}
