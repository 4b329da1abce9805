/*
 * Stores printable form templates and the per-document default choice in two SQL Server tables,
 * seeds them once per database from the "*.caldevan" files in the rapor-sablonlari folder, and
 * loads a chosen template's data. Every public lookup first calls EnsureTables and then
 * SeedDefaultTemplatesAsync, so callers need no setup order. Template rows keep the file text as
 * read, and readers pass it through CaldevanCrypt.Decrypt before deserializing a FormSchema.
 * ResolveSchemaAsync picks a template in three steps: by name, then the stored default, then the
 * highest version. LoadDataAsync then runs the schema's header query and its first table query
 * with the caller's parameters.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace alvatix;

/// <summary>
/// ERP sekmesindeki tasarlanmis ciktilarin oldugu CALDEVAN_form_sablonlari / CALDEVAN_form_varsayilan tablolari
/// ve icerigini cozumleyen yardimcilar.
/// </summary>
internal static class FormTemplateStore
{
    /// <summary>
    /// Creates each table only when OBJECT_ID finds none; an existing table is never altered. It is
    /// safe to call before every operation. In the default table, evrak is the primary key, so each
    /// document type has at most one default.
    /// </summary>
    public static void EnsureTables(SqlConnection conn)
    {
        using (var c = new SqlCommand(@"
IF OBJECT_ID('dbo.CALDEVAN_form_sablonlari','U') IS NULL
CREATE TABLE dbo.CALDEVAN_form_sablonlari (
  id INT IDENTITY(1,1) PRIMARY KEY, ad NVARCHAR(200) NOT NULL, evrak NVARCHAR(50) NULL,
  versiyon INT NOT NULL CONSTRAINT DF_iybfs_ver DEFAULT 1, json NVARCHAR(MAX) NOT NULL,
  olusturma DATETIME NOT NULL CONSTRAINT DF_iybfs_ol DEFAULT GETDATE(),
  guncelleme DATETIME NOT NULL CONSTRAINT DF_iybfs_gu DEFAULT GETDATE());
IF OBJECT_ID('dbo.CALDEVAN_form_varsayilan','U') IS NULL
CREATE TABLE dbo.CALDEVAN_form_varsayilan (
  evrak NVARCHAR(50) NOT NULL PRIMARY KEY, ad NVARCHAR(200) NOT NULL,
  versiyon INT NOT NULL, guncelleme DATETIME NOT NULL CONSTRAINT DF_iybfv_gu DEFAULT GETDATE());", conn))
            c.ExecuteNonQuery();
    }

    // Hazir sablonlar rapor-sablonlari/*.caldevan ile gelir; ilk cozumlemede tabloda yoksa eklenir.
    static readonly HashSet<string> _seededDbs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets one seeding pass run at a time. The HashSet lock only guards the set itself.
    /// </summary>
    static readonly SemaphoreSlim _seedGate = new(1, 1);

    public static async System.Threading.Tasks.Task SeedDefaultTemplatesAsync(SqlConnection conn)
    {
        // The key is the database plus the server, compared case-insensitively, so each database
        // on each server is seeded at most once per process.
        var key = conn.Database + "|" + conn.DataSource;
        // This fast path skips the semaphore once this database has been seeded.
        lock (_seededDbs) { if (_seededDbs.Contains(key)) return; }
        await _seedGate.WaitAsync().ConfigureAwait(false);
        try
        {
        // A second check is needed because another caller may have finished seeding while this one
        // waited on the semaphore. The return still runs the finally block, which releases the
        // gate.
        lock (_seededDbs) { if (_seededDbs.Contains(key)) return; }
        // A failure here or in the folder scan jumps to the outer catch before the key is added,
        // so the next call tries seeding again.
        EnsureTables(conn);
        var dir = Path.Combine(AppContext.BaseDirectory, "rapor-sablonlari");
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir, "*.caldevan"))
            {
                try
                {
                    // enc is what gets stored; plain is only parsed here for the name, document
                    // type and version.
                    string enc = File.ReadAllText(f), plain = CaldevanCrypt.Decrypt(enc);
                    using var doc = JsonDocument.Parse(plain);
                    var root = doc.RootElement;
                    // A missing or non-string Name falls back to the file name without extension,
                    // so "fatura.caldevan" seeds as "fatura".
                    string ad = root.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String
                        ? (n.GetString() ?? "") : Path.GetFileNameWithoutExtension(f);
                    // A file without a string Evrak gets an empty ev and is skipped below.
                    string ev = root.TryGetProperty("Evrak", out var e) && e.ValueKind == JsonValueKind.String
                        ? (e.GetString() ?? "") : "";
                    // Version falls back to 1 when it is missing, not a number, or does not fit in
                    // an Int32.
                    int ver = root.TryGetProperty("Version", out var v) && v.ValueKind == JsonValueKind.Number
                              && v.TryGetInt32(out var vi) ? vi : 1;
                    // Both document type and name are required, because lookups and the default
                    // join key on them.
                    if (string.IsNullOrWhiteSpace(ev) || string.IsNullOrWhiteSpace(ad)) continue;
                    // Only the type and name are checked, not the version. A file that carries a
                    // higher Version for a name already in the table is not inserted.
                    using (var chk = new SqlCommand("SELECT COUNT(1) FROM CALDEVAN_form_sablonlari WHERE evrak=@e AND ad=@a", conn))
                    {
                        chk.Parameters.AddWithValue("@e", ev); chk.Parameters.AddWithValue("@a", ad);
                        if (Convert.ToInt32(await chk.ExecuteScalarAsync().ConfigureAwait(false)) > 0) continue;
                    }
                    using var ins = new SqlCommand(
                        "INSERT INTO CALDEVAN_form_sablonlari (ad, evrak, versiyon, json, olusturma, guncelleme) VALUES (@a,@e,@v,@j,GETDATE(),GETDATE())", conn);
                    ins.Parameters.AddWithValue("@a", ad); ins.Parameters.AddWithValue("@e", ev);
                    ins.Parameters.AddWithValue("@v", ver); ins.Parameters.AddWithValue("@j", enc);
                    await ins.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                catch { }
            }
        // The database is marked seeded only after the whole folder pass. A file that fails inside
        // the inner try is skipped for good in this process.
        lock (_seededDbs) _seededDbs.Add(key);
        }
        catch { /* sessizce yut */ }
        finally { _seedGate.Release(); }
    }

    /// <summary>EvrakKod için varsayılan şablonu verilen ad ve versiyon olarak ayarlar.</summary>
    public static void SetDefault(SqlConnection conn, string evrak, string ad, int versiyon)
    {
        // This is an upsert keyed on evrak. It does not check that a matching (ad, versiyon)
        // template exists. GetDefaultSchemaAsync then returns null, and ResolveSchemaAsync falls
        // through to its last step.
        EnsureTables(conn);
        using var cmd = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM CALDEVAN_form_varsayilan WHERE evrak=@e)
  UPDATE CALDEVAN_form_varsayilan SET ad=@a, versiyon=@v, guncelleme=GETDATE() WHERE evrak=@e;
ELSE
  INSERT INTO CALDEVAN_form_varsayilan(evrak, ad, versiyon, guncelleme) VALUES(@e,@a,@v,GETDATE());", conn);
        cmd.Parameters.AddWithValue("@e", evrak);
        cmd.Parameters.AddWithValue("@a", ad);
        cmd.Parameters.AddWithValue("@v", versiyon);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the template that the default row names. The join must match evrak, ad and versiyon
    /// exactly, so a default that points to a missing version gives null, not some other version.
    /// </summary>
    public static async Task<FormSchema?> GetDefaultSchemaAsync(SqlConnection conn, string evrak)
    {
        EnsureTables(conn);
        await SeedDefaultTemplatesAsync(conn).ConfigureAwait(false);
        const string q = @"SELECT TOP 1 s.json FROM CALDEVAN_form_varsayilan v
                           JOIN CALDEVAN_form_sablonlari s ON s.ad=v.ad AND s.versiyon=v.versiyon AND s.evrak=v.evrak WHERE v.evrak=@e";
        string? json;
        using (var cmd = new SqlCommand(q, conn))
        {
            cmd.Parameters.AddWithValue("@e", evrak);
            json = await cmd.ExecuteScalarAsync().ConfigureAwait(false) as string;
        }
        // Deger sifrelidir; bulunamaz veya cozulemezse null doner.
        if (string.IsNullOrEmpty(json)) return null;
        // A decrypt or JSON failure returns null, the same as a missing row. Property names match
        // regardless of case.
        try { return JsonSerializer.Deserialize<FormSchema>(CaldevanCrypt.Decrypt(json),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>Tüm şablonları ada göre (son versiyon) listeler; evrakta olmayanda boş döner.</summary>
    public static async Task<List<object>> ListTemplatesAsync(SqlConnection conn, string evrak)
    {
        // Returns one entry per template name, ordered by name. Each entry has the highest version
        // and the latest update time. Both are separate aggregates, so they may come from
        // different rows.
        EnsureTables(conn);
        await SeedDefaultTemplatesAsync(conn).ConfigureAwait(false);
        var list = new List<object>();
        string defAd = "";
        using (var dc = new SqlCommand(@"SELECT TOP 1 ad FROM CALDEVAN_form_varsayilan WHERE evrak=@e", conn))
        {
            dc.Parameters.AddWithValue("@e", evrak);
            var d = await dc.ExecuteScalarAsync().ConfigureAwait(false);
            // A missing default or a NULL value leaves defAd empty. No stored name is empty,
            // because seeding skips blank names, so no row is then flagged.
            defAd = d is string s ? s : "";
        }
        using var cmd = new SqlCommand(@"SELECT ad, MAX(versiyon) AS versiyon, MAX(guncelleme) AS guncelleme
                                          FROM CALDEVAN_form_sablonlari WHERE evrak=@e GROUP BY ad ORDER BY ad", conn);
        cmd.Parameters.AddWithValue("@e", evrak);
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            var ad = rd["ad"]?.ToString() ?? "";
            // varsayilan compares names only, case-insensitively, so the entry is flagged even
            // when the default points to an older version.
            list.Add(new
            {
                ad,
                versiyon = Convert.ToInt32(rd["versiyon"]),
                guncelleme = rd["guncelleme"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["guncelleme"]),
                varsayilan = string.Equals(ad, defAd, StringComparison.OrdinalIgnoreCase)
            });
        }
        return list;
    }

    /// <summary>Belirtilen (evrak, ad, versiyon) deki şablonu döndürür; versiyon 0 ise son'u.</summary>
    public static async Task<FormSchema?> GetSchemaByNameAsync(SqlConnection conn, string evrak, string ad, int versiyon = 0)
    {
        // versiyon 0 means any version, with the highest winning. If versions 1 and 3 exist, 0
        // gives 3, 3 gives 3, and 2 gives null.
        EnsureTables(conn);
        await SeedDefaultTemplatesAsync(conn).ConfigureAwait(false);
        const string q = @"SELECT TOP 1 json FROM CALDEVAN_form_sablonlari
                            WHERE evrak=@e AND ad=@a AND (@v=0 OR versiyon=@v) ORDER BY versiyon DESC";
        string? json;
        using (var cmd = new SqlCommand(q, conn))
        {
            cmd.Parameters.AddWithValue("@e", evrak);
            cmd.Parameters.AddWithValue("@a", ad);
            cmd.Parameters.AddWithValue("@v", versiyon);
            json = await cmd.ExecuteScalarAsync().ConfigureAwait(false) as string;
        }
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<FormSchema>(CaldevanCrypt.Decrypt(json),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>Şablon seçimi:
    ///  - ad dolu     -> GetSchemaByNameAsync(evrak, ad, versiyon)
    ///  - aksi halde  -> GetDefaultSchemaAsync(evrak), o da yoksa son şablon</summary>
    public static async Task<FormSchema?> ResolveSchemaAsync(SqlConnection conn, string evrak, string? ad = null, int versiyon = 0)
    {
        // An explicit name never falls back. If that name or version is missing, the result is
        // null.
        if (!string.IsNullOrWhiteSpace(ad))
            return await GetSchemaByNameAsync(conn, evrak, ad!, versiyon).ConfigureAwait(false);
        var def = await GetDefaultSchemaAsync(conn, evrak).ConfigureAwait(false);
        if (def != null) return def;
        // Varsayılan atanmamışsa: son eklenen/güncellenen şablonu fallback olarak kullan
        EnsureTables(conn);
        // The last step takes the highest version across all names of this type. If two rows share
        // that version, the one updated later wins.
        const string q = @"SELECT TOP 1 json FROM CALDEVAN_form_sablonlari
                            WHERE evrak=@e ORDER BY versiyon DESC, guncelleme DESC";
        string? json;
        using (var cmd = new SqlCommand(q, conn))
        {
            cmd.Parameters.AddWithValue("@e", evrak);
            json = await cmd.ExecuteScalarAsync().ConfigureAwait(false) as string;
        }
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<FormSchema>(CaldevanCrypt.Decrypt(json),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    public static async Task<(Dictionary<string, object?> header, List<Dictionary<string, object?>> details)>
        LoadDataAsync(SqlConnection conn, FormSchema schema, Dictionary<string, object> prms)
    {
        // Column names are case-insensitive keys. A later column with the same name overwrites an
        // earlier one.
        var header = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var details = new List<Dictionary<string, object?>>();

        if (!string.IsNullOrWhiteSpace(schema.HeaderQuery))
        {
            using var hcmd = new SqlCommand(schema.HeaderQuery, conn) { CommandTimeout = 30 };
            AddParams(hcmd, prms);
            using var hrd = await hcmd.ExecuteReaderAsync().ConfigureAwait(false);
            // Only the first row of the header query is read; any other rows are ignored. An empty
            // result leaves the header empty.
            if (await hrd.ReadAsync().ConfigureAwait(false))
                for (int i = 0; i < hrd.FieldCount; i++)
                    header[hrd.GetName(i)] = hrd.IsDBNull(i) ? null : hrd.GetValue(i);
        }

        // Only the first table element that has a data source is loaded. Further table elements
        // get no rows.
        var tableEl = schema.Elements?.FirstOrDefault(x => x.FieldType == "table" && !string.IsNullOrWhiteSpace(x.DataSource));
        if (tableEl != null)
        {
            var sql = tableEl.DataSource!.TrimStart();
            // A value that does not start with SELECT, WITH or DECLARE is treated as a table or
            // view name. For example, "Cari" runs as "SELECT * FROM Cari".
            if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
                && !sql.StartsWith("WITH", StringComparison.OrdinalIgnoreCase)
                && !sql.StartsWith("DECLARE", StringComparison.OrdinalIgnoreCase))
                sql = "SELECT * FROM " + tableEl.DataSource;      // mssql tablo adı gibi tek satırlık değer
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
            // Both queries get the same parameter set, so one dictionary serves the header and the
            // detail SQL.
            AddParams(cmd, prms);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rd.FieldCount; i++)
                    row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                details.Add(row);
            }
        }
        return (header, details);
    }

    static void AddParams(SqlCommand cmd, Dictionary<string, object> prms)
    {
        // Each key gets an "@" prefix, and null values become DBNull. For example, ("id", 5) binds
        // as @id = 5.
        foreach (var kv in prms) cmd.Parameters.AddWithValue("@" + kv.Key, kv.Value ?? DBNull.Value);
    }
}
