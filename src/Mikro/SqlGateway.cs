/*
 * Runs SQL against a SQL Server database, opening a new connection for each database call and
 * disposing it when that call returns. Reads, scalar lookups and commands take caller-written SQL
 * with named parameters bound by Komut. YazAsync turns every row of a write request into a
 * generated INSERT, UPDATE or DELETE built by the statement helpers, with identifiers
 * bracket-quoted by Kimlik and values passed as parameters. It runs them all in one transaction
 * that is rolled back on any failure. Update and delete refuse to build a statement without key
 * columns.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace alvatix.Mikro;

/// <summary>
/// Mikro veritabanına doğrudan SQL ile erişim: okuma, tek değer, komut çalıştırma ve
/// işlem (transaction) içinde ekleme/güncelleme/silme.
/// </summary>
public sealed class SqlGateway : IMikroGateway
{
    private readonly string _connectionString;

    public SqlGateway(string connectionString)
    {
        _connectionString = connectionString;
    }

    public MikroErisimModu Mod => MikroErisimModu.DogrudanSql;

    /// <summary>
    /// Bağlantı dizgisi yerine gösterilen etiket (sunucu\katalog); parola içermez.
    /// </summary>
    public string Hedef
    {
        get
        {
            try
            {
                // Only parses the string and opens no connection; for Server=db1;Database=Firma
                // the label is SQL: db1\Firma, and an unparsable string falls back to the bare
                // label.
                var b = new SqlConnectionStringBuilder(_connectionString);
                return $"SQL: {b.DataSource}\\{b.InitialCatalog}";
            }
            catch
            {
                return "SQL";
            }
        }
    }

    /// <summary>
    /// Loads the whole result set into memory; DataTable.Load consumes the reader, so the table
    /// stays usable after the connection closes on return.
    /// </summary>
    public async Task<DataTable> SorgulaAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Komut(sql, parametreler, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var tablo = new DataTable();
        tablo.Load(reader);
        return tablo;
    }

    /// <summary>
    /// Returns the first column of the first row; a database NULL becomes null, and an empty result
    /// already comes back as null from ExecuteScalar.
    /// </summary>
    public async Task<object?> TekDegerAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Komut(sql, parametreler, conn);
        var değer = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return değer is DBNull ? null : değer;
    }

    /// <summary>
    /// Returns the affected-row count reported by ExecuteNonQuery, which is -1 for statements that
    /// report none.
    /// </summary>
    public async Task<int> CalistirAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Komut(sql, parametreler, conn);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<MikroYazmaSonucu> YazAsync(MikroYazmaIstegi istek, CancellationToken ct = default)
    {
        // An empty request succeeds with zero rows without opening a connection.
        if (istek.Satirlar.Count == 0)
            return new MikroYazmaSonucu { Basarili = true, EtkilenenSatir = 0 };

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // The cast is needed because BeginTransactionAsync returns the base DbTransaction, while
        // SqlCommand.Transaction takes a SqlTransaction.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var toplam = 0;
            foreach (var satir in istek.Satirlar)
            {
                // The statement is rebuilt for each row because rows may carry different columns;
                // a bad Tip or a helper's guard throws here and rolls back rows already written.
                var (sql, parametreler) = istek.Tip switch
                {
                    MikroYazmaTipi.Ekle => EkleCumlesi(istek.TabloAdi, satir),
                    MikroYazmaTipi.Guncelle => GuncelleCumlesi(istek.TabloAdi, satir, istek.AnahtarKolonlar),
                    MikroYazmaTipi.Sil => SilCumlesi(istek.TabloAdi, satir, istek.AnahtarKolonlar),
                    _ => throw new ArgumentOutOfRangeException(nameof(istek)),
                };

                await using var cmd = Komut(sql, parametreler, conn);
                // A command on a connection with an open local transaction must be enlisted in it,
                // or SqlClient refuses to run it.
                cmd.Transaction = tx;
                // Sums counts across rows; three deletes where one key matched nothing give a
                // total of 2.
                toplam += await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            return new MikroYazmaSonucu { Basarili = true, EtkilenenSatir = toplam };
        }
        catch
        {
            try { await tx.RollbackAsync(ct).ConfigureAwait(false); } catch { /* rollback hatası asıl hatayı ezmesin */ }
            // Rethrows the original exception, so failures reach the caller as exceptions, not as
            // an unsuccessful result.
            throw;
        }
    }

    /// <summary>
    /// Success means only that a connection opened; any exception, cancellation included, yields
    /// false.
    /// </summary>
    public async Task<bool> ErisilebilirMiAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static SqlCommand Komut(string sql, IReadOnlyDictionary<string, object?>? p, SqlConnection conn)
    {
        var cmd = new SqlCommand(sql, conn);
        if (p is not null)
            foreach (var (ad, değer) in p)
                cmd.Parameters.AddWithValue("@" + ad.TrimStart('@'), değer ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Wraps the whole name in brackets and doubles any closing bracket, so a]b becomes [a]]b] and
    /// dbo.T becomes the single identifier [dbo.T].
    /// </summary>
    internal static string Kimlik(string ad) => "[" + ad.Replace("]", "]]") + "]";

    internal static (string Sql, Dictionary<string, object?> Parametreler) EkleCumlesi(string tablo, IReadOnlyDictionary<string, object?> satir)
    {
        var kolonlar = new System.Text.StringBuilder();
        var degerler = new System.Text.StringBuilder();
        var p = new Dictionary<string, object?>();
        var i = 0;
        foreach (var (kolon, deger) in satir)
        {
            if (i > 0) { kolonlar.Append(", "); degerler.Append(", "); }
            var ad = "p" + i++;
            kolonlar.Append(Kimlik(kolon));
            degerler.Append('@').Append(ad);
            p[ad] = deger;
        }
        return ($"INSERT INTO {Kimlik(tablo)} ({kolonlar}) VALUES ({degerler})", p);
    }

    private static (string Sql, Dictionary<string, object?> Parametreler) GuncelleCumlesi(string tablo, IReadOnlyDictionary<string, object?> satir, IReadOnlyList<string> anahtarlar)
    {
        // Anahtar kolon olmadan WHERE'siz UPDATE çalışmaz — sessizce tüm tabloyu güncellemek yerine açık hata veriyoruz.
        if (anahtarlar.Count == 0)
            throw new InvalidOperationException($"[{tablo}] güncellemesi için anahtar kolon verilmedi — WHERE'siz UPDATE engellendi.");
        var set = new System.Text.StringBuilder();
        var whereCumlesi = new System.Text.StringBuilder();
        var p = new Dictionary<string, object?>();
        var i = 0;
        foreach (var (kolon, deger) in satir)
        {
            // Key columns, matched ignoring case, are left out of SET, so their values serve only
            // to find the row.
            if (anahtarlar.Contains(kolon, StringComparer.OrdinalIgnoreCase)) continue;
            if (set.Length > 0) set.Append(", ");
            var ad = "s" + i++;
            set.Append(Kimlik(kolon)).Append(" = @").Append(ad);
            p[ad] = deger;
        }
        // Her anahtar üyesi satırda bulunmalı; anahtar dışında güncellenecek kolon yoksa da açık hata verilir.
        if (set.Length == 0)
            throw new InvalidOperationException($"[{tablo}] güncellemesinde anahtar dışında güncellenecek kolon yok.");
        // The separate s and k prefixes keep SET and WHERE parameter names apart; row {Id=7,
        // Ad="x"} with key Id gives UPDATE [T] SET [Ad] = @s0 WHERE [Id] = @k0.
        var w = 0;
        foreach (var ak in anahtarlar)
        {
            // Each listed key must be present in the row, looked up with the dictionary's own
            // comparer; its value is bound as is.
            if (!satir.TryGetValue(ak, out var deger))
                throw new InvalidOperationException($"[{tablo}] güncellemesinde anahtar kolon '{ak}' satırda yok.");
            if (whereCumlesi.Length > 0) whereCumlesi.Append(" AND ");
            var ad = "k" + w++;
            whereCumlesi.Append(Kimlik(ak)).Append(" = @").Append(ad);
            p[ad] = deger;
        }
        return ($"UPDATE {Kimlik(tablo)} SET {set} WHERE {whereCumlesi}", p);
    }

    private static (string Sql, Dictionary<string, object?> Parametreler) SilCumlesi(string tablo, IReadOnlyDictionary<string, object?> satir, IReadOnlyList<string> anahtarlar)
    {
        // Thrown before any SQL is built; inside YazAsync this rolls back the rows of the request
        // already deleted.
        if (anahtarlar.Count == 0)
            throw new InvalidOperationException($"[{tablo}] silme işlemi için anahtar kolon verilmedi — WHERE'siz DELETE engellendi.");
        var whereCumlesi = new System.Text.StringBuilder();
        var p = new Dictionary<string, object?>();
        var i = 0;
        foreach (var ak in anahtarlar)
        {
            if (!satir.TryGetValue(ak, out var deger))
                throw new InvalidOperationException($"[{tablo}] silmesinde anahtar kolon '{ak}' satırda yok.");
            if (whereCumlesi.Length > 0) whereCumlesi.Append(" AND ");
            var ad = "k" + i++;
            whereCumlesi.Append(Kimlik(ak)).Append(" = @").Append(ad);
            p[ad] = deger;
        }
        return ($"DELETE FROM {Kimlik(tablo)} WHERE {whereCumlesi}", p);
    }
}
