using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Belge ön ekleri (seri) store. Tablo: CALDEVAN_ebelge_on_ekleri.
/// Her (entegrator, eBelgeTipi, sube) için birden çok ön ek olabilir; varsayilan=1 olan, GİB belge
/// numarası üretiminde kullanılan seridir.
/// </summary>
public static class EbelgeOnEkleriStore
{
    private static readonly (string Ad, string Tip)[] Columns =
    {
        ("entegrator", "NVARCHAR(20) NOT NULL DEFAULT 'mikro'"),
        ("eBelgeTipi", "INT NOT NULL DEFAULT 1"),
        ("on_ek",      "NVARCHAR(10) NOT NULL DEFAULT ''"),
        ("sube",       "INT NOT NULL DEFAULT 0"),
        ("varsayilan", "BIT NOT NULL DEFAULT 0"),
        ("created_at", "DATETIME NOT NULL DEFAULT GETDATE()"),
    };

    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        // Only the id column is created here; the rest come from Columns, so an older table missing
        // a column is brought up to date.
        const string sql = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_ebelge_on_ekleri')
                BEGIN
                    CREATE TABLE CALDEVAN_ebelge_on_ekleri (
                        id INT IDENTITY(1,1) PRIMARY KEY
                    );
                END";
        using (var cmd = new SqlCommand(sql, conn))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        foreach (var (ad, tip) in Columns)
        {
            // Names and types come from the fixed Columns array only.
            string sqlAdd = $@"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_ebelge_on_ekleri') AND name = '{ad}')
                    BEGIN
                        ALTER TABLE CALDEVAN_ebelge_on_ekleri ADD [{ad}] {tip};
                    END";
            using var cmdAdd = new SqlCommand(sqlAdd, conn);
            await cmdAdd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Yeni ön ek satırı ekler; eklenen satırın id'sini döndürür.</summary>
    public static async Task<int> InsertAsync(SqlConnection conn, EbelgeOnEkRow row, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using var cmd = new SqlCommand(
            @"INSERT INTO CALDEVAN_ebelge_on_ekleri (entegrator, eBelgeTipi, on_ek, sube, varsayilan, created_at)
              OUTPUT INSERTED.id
              VALUES (@ent, @tip, @onEk, @sube, @vars, GETDATE())", conn);
        cmd.Parameters.AddWithValue("@ent", row.Entegrator);
        cmd.Parameters.AddWithValue("@tip", row.EBelgeTipi);
        cmd.Parameters.AddWithValue("@onEk", row.OnEk);
        cmd.Parameters.AddWithValue("@sube", row.Sube);
        cmd.Parameters.AddWithValue("@vars", row.Varsayilan);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Bir entegratörün tüm ön ekleri (tipe, sonra id'ye göre).</summary>
    public static async Task<List<EbelgeOnEkRow>> ListAsync(SqlConnection conn, string entegrator = "mikro", CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        var list = new List<EbelgeOnEkRow>();
        using var cmd = new SqlCommand(
            "SELECT id, eBelgeTipi, on_ek, sube, varsayilan, entegrator FROM CALDEVAN_ebelge_on_ekleri WHERE entegrator=@ent ORDER BY eBelgeTipi, id", conn);
        cmd.Parameters.AddWithValue("@ent", entegrator);
        using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await rd.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new EbelgeOnEkRow
            {
                Id = rd.GetInt32(0),
                EBelgeTipi = rd.GetInt32(1),
                OnEk = rd.GetString(2),
                Sube = rd.GetInt32(3),
                Varsayilan = rd.GetBoolean(4),
                Entegrator = rd.GetString(5),
            });
        }
        return list;
    }

    /// <summary>
    /// Satırı kendi tipi/şubesi/entegratörü içinde tek varsayılan yapar; satır yoksa false.
    /// </summary>
    public static async Task<bool> SetVarsayilanAsync(SqlConnection conn, int id, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using var cmd = new SqlCommand(
            @"DECLARE @tip INT, @sube INT, @ent NVARCHAR(20);
              SELECT @tip = eBelgeTipi, @sube = sube, @ent = entegrator FROM CALDEVAN_ebelge_on_ekleri WHERE id = @id;
              IF @tip IS NULL BEGIN SELECT 0; RETURN; END
              UPDATE CALDEVAN_ebelge_on_ekleri SET varsayilan = CASE WHEN id = @id THEN 1 ELSE 0 END
               WHERE eBelgeTipi = @tip AND sube = @sube AND entegrator = @ent;
              SELECT 1;", conn);
        cmd.Parameters.AddWithValue("@id", id);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 1;
    }
}
