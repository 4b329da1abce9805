using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// e-İrsaliye UUID/ETTN kalıcılığı: (SeriNo, SiraNo, TipID) bazında bir kez üretilen UUID
/// `CALDEVAN_eirsaliye_ettn` tablosunda saklanıyor; aynı belge tekrar gönderildiğinde aynı UUID dönüyor.
/// Tablo ilk erişimde (yoksa) otomatik olarak oluşturuluyor: EnsureTableAsync.
/// </summary>
public static class EirsaliyeEttnStore
{
    /// <summary>
    /// Set only after the DDL completes inside the gate; volatile so the unlocked fast-path read at
    /// the top of EnsureTableAsync sees the write from another thread.
    /// </summary>
    static volatile bool _ensured;

    /// <summary>
    /// Tablonun (ve benzersiz indexin) var olduğundan emin olur. DDL süreç başına bir kez çalışır;
    /// semafor 20 sn içinde alınamazsa ya da DDL 15 sn içinde bitmezse uyarı yazılıp tablo var sayılarak
    /// devam edilir (bir sonraki çağrıda DDL yeniden denenir).
    /// </summary>
    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        if (_ensured) return;
        // A semaphore wait timeout returns without throwing, so callers go straight on to their
        // queries; if the table does not exist yet, those queries fail instead.
        if (!await _ensureGate.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
        {
            Log.Warning("EnsureTableAsync: semafor 20s içinde alınamadı — DDL atlandı, tablo zaten var sayılıp devam ediliyor. [{Kaynak}]", SrcKaynak);
            return;
        }
        try
        {
            // Second check inside the gate: a caller that waited while another ran the DDL returns
            // here instead of running it again.
            if (_ensured) return;
            using CancellationTokenSource ddlCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ddlCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await EnsureTableCoreAsync(conn, ddlCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is SqlException) && ddlCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // DDL 15 sn tavanına takıldı — tablo var sayılıyor, `_ensured` false kalır
                Log.Warning("EnsureTableAsync: DDL 15s içinde tamamlanamadı — bu turda atlanıyor, tablo zaten var sayılıyor. [{Kaynak}]", SrcKaynak);
                return;
            }
            _ensured = true;
        }
        finally
        {
            // Release happens on every path, including the early returns inside try, so a
            // timed-out DDL never leaves the gate held.
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// `EnsureTableAsync`'in DDL kısmı — tabloyu ve (seri, sira, tip) benzersiz indexini oluşturur.
    /// </summary>
    static async Task EnsureTableCoreAsync(SqlConnection conn, CancellationToken ct)
    {
        const string tableSql = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_eirsaliye_ettn')
                BEGIN
                    CREATE TABLE CALDEVAN_eirsaliye_ettn (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        seri NVARCHAR(20) NULL,
                        sira INT NULL,
                        ettn NVARCHAR(50) NULL,
                        tip INT NULL
                    );
                END";
        using (SqlCommand cmd = new(tableSql, conn))
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // (SeriNo, SiraNo, TipID) üçlüsü benzersiz
        using SqlCommand idxCmd = new(@"
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'UX_CALDEVAN_eirsaliye_ettn_seri_sira_tip' AND object_id = OBJECT_ID('CALDEVAN_eirsaliye_ettn'))
                BEGIN
                    CREATE UNIQUE INDEX UX_CALDEVAN_eirsaliye_ettn_seri_sira_tip ON CALDEVAN_eirsaliye_ettn(seri, sira, tip) WHERE seri IS NOT NULL AND sira IS NOT NULL AND tip IS NOT NULL;
                END", conn);
        await idxCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// (Seri+Sıra+Tip) anahtarına bakıyor — varsa aynı UUID'yi dönüyor, yoksa yeni üretip kaydediyor.
    /// </summary>
    public static async Task<string> GetOrCreateAsync(SqlConnection conn, string seri, int sira, int tip, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);

        // A null seri is stored and looked up as an empty string, so null and "" map to the same
        // key.
        using (SqlCommand sel = new(@"SELECT ettn FROM CALDEVAN_eirsaliye_ettn WHERE seri=@seri AND sira=@sira AND tip=@tip", conn))
        {
            sel.Parameters.AddWithValue("@seri", seri ?? "");
            sel.Parameters.AddWithValue("@sira", sira);
            sel.Parameters.AddWithValue("@tip", tip);
            object? varsa = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A row whose ettn is NULL counts as missing, and the insert below then hits the
            // unique index on the same key.
            if (varsa != null && varsa != DBNull.Value) return varsa.ToString() ?? "";
        }

        // Upper-case "D" format, 36 characters, fits the NVARCHAR(50) ettn column.
        string yeniEttn = Guid.NewGuid().ToString().ToUpperInvariant();
        // The select and insert are two separate statements, so two concurrent callers with the
        // same key can both miss; the unique index then makes the second insert throw.
        using (SqlCommand sel = new(@"INSERT INTO CALDEVAN_eirsaliye_ettn(seri, sira, ettn, tip) VALUES (@seri,@sira,@ettn,@tip)", conn))
        {
            sel.Parameters.AddWithValue("@seri", seri ?? "");
            sel.Parameters.AddWithValue("@sira", sira);
            sel.Parameters.AddWithValue("@ettn", yeniEttn);
            sel.Parameters.AddWithValue("@tip", tip);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        return yeniEttn;
    }

    /// <summary>
    /// UUID/ETTN'den ait olduğu (Seri, Sıra, Tip) üçlüsünü çözer; kayıt yoksa null.
    /// </summary>
    public static async Task<(string Seri, int Sira, int Tip)?> GetBySeriSiraAsync(SqlConnection conn, string ettn, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using SqlCommand cmd = new(@"SELECT seri, sira, tip FROM CALDEVAN_eirsaliye_ettn WHERE ettn=@ettn", conn);
        cmd.Parameters.AddWithValue("@ettn", ettn);
        using SqlDataReader rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await rd.ReadAsync(ct).ConfigureAwait(false)) return null;
        string seri = rd["seri"] == DBNull.Value ? "" : rd["seri"].ToString() ?? "";
        int sira = rd["sira"] == DBNull.Value ? 0 : Convert.ToInt32(rd["sira"]);
        int tip = rd["tip"] == DBNull.Value ? 0 : Convert.ToInt32(rd["tip"]);
        return (seri, sira, tip);
    }

    static readonly SemaphoreSlim _ensureGate = new(1, 1);
    const string SrcKaynak = "EirsaliyeEttnStore";
}
