using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// e-Belge (Mikro entegratör) dizayn (XSLT) ve belge serisi yönetimi: Mikro/GİB'ten senkronizasyon
/// (EBelgeService üzerinden SOAP), firma veritabanındaki listeler ve varsayılan seçimi.
/// Dizaynlar CALDEVAN_ebelge_dizayn, seriler CALDEVAN_ebelge_on_ekleri tablosunda durur.
/// </summary>
public sealed class EBelgeMikroService
{
    private readonly string _connectionString;

    /// <summary>Belge türleri: Mikro içerik kodu (= eBelgeTipi), dizayn tablosundaki fatura_turu, etiket.</summary>
    private static readonly (int Kod, string FaturaTuru, string Etiket)[] BelgeTurleri =
    {
        (1, "efatura", "e-Fatura"),
        (2, "earsiv", "e-Arşiv"),
        (3, "eirsaliye", "e-İrsaliye"),
        (4, "emustahsil", "e-Müstahsil"),
        (5, "esmm", "e-SMM"),
    };

    public EBelgeMikroService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Beş belge türünün dizaynını Mikro'dan çeker; içeriği kayıtlılardan farklı olanı genel dizayn olarak
    /// ekler (tür için varsayılan yoksa varsayılan yapar). Sonuç: {status, details:{tür: durum}, message}.
    /// </summary>
    public async Task<object> EbelgeSyncXsltAsync(CancellationToken ct)
    {
        try
        {
            // Login runs before the database connection is opened, so a failed login returns the
            // error result without touching the database.
            await using var ebelge = new EBelgeService("", _connectionString);
            await ebelge.LoginAsync(ct).ConfigureAwait(false);

            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // The table must exist before the two COUNT queries inside the loop.
            await EbelgeDizaynStore.EnsureTableAsync(conn, ct).ConfigureAwait(false);

            var details = new Dictionary<string, string>();
            // Each type is handled on its own. An empty fetch marks only that type "alınamadı".
            // Any exception ends the whole loop in the catch block, and the collected details are
            // dropped.
            foreach (var (kod, faturaTuru, etiket) in BelgeTurleri)
            {
                string? xslt = await ebelge.GetXmlFromDocumentContentAsync(kod.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(xslt)) { details[etiket] = "alınamadı"; continue; }

                // The match is on the exact full XSLT text. Any change, even in whitespace, adds a
                // new general row, and existing rows are kept.
                using (var ayni = new SqlCommand(
                    @"SELECT COUNT(*) FROM CALDEVAN_ebelge_dizayn
                       WHERE entegrator='mikro' AND (cari_kod IS NULL OR cari_kod='') AND fatura_turu=@ft AND dizayn=@d", conn))
                {
                    ayni.Parameters.AddWithValue("@ft", faturaTuru);
                    ayni.Parameters.AddWithValue("@d", xslt);
                    if (Convert.ToInt32(await ayni.ExecuteScalarAsync(ct).ConfigureAwait(false)) > 0) { details[etiket] = "güncel"; continue; }
                }

                bool varsayilanYok;
                using (var vs = new SqlCommand(
                    @"SELECT COUNT(*) FROM CALDEVAN_ebelge_dizayn
                       WHERE entegrator='mikro' AND (cari_kod IS NULL OR cari_kod='') AND fatura_turu=@ft AND varsayilan=1", conn))
                {
                    vs.Parameters.AddWithValue("@ft", faturaTuru);
                    // The new row becomes the default only when the type has no default general
                    // row yet. An existing default is never replaced here.
                    varsayilanYok = Convert.ToInt32(await vs.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 0;
                }
                await EbelgeDizaynStore.InsertGenelAsync(conn, xslt, faturaTuru, varsayilanYok, ct).ConfigureAwait(false);
                details[etiket] = "yüklendi";
            }

            // status is false only when all five types failed. For example, four "güncel" and one
            // "alınamadı" still gives true.
            bool hicbiri = details.Values.All(v => v == "alınamadı");
            return new { status = !hicbiri, details, message = hicbiri ? "Mikro'dan hiçbir dizayn alınamadı." : "Dizaynlar senkronize edildi." };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[EBelgeMikro] Dizayn senkronizasyonu başarısız");
            // The error result has no details key, so callers cannot rely on it being present.
            return new { status = false, message = ex.Message };
        }
    }

    /// <summary>
    /// Hesabın belge serilerini (içerik kodu → seri) Mikro'dan çeker, olmayanları ön ek olarak ekler
    /// (tür için varsayılan yoksa varsayılan yapar). Sonuç: {status:"success"|"error", message, count}.
    /// </summary>
    public async Task<object> EbelgeSyncSeriAsync(CancellationToken ct)
    {
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // Credentials are read before login. A null result passes a null SanalSubeKodu to the
            // serial request.
            var creds = await EbelgeAyarlariStore.GetCredentialsAsync(conn, ct).ConfigureAwait(false);

            await using var ebelge = new EBelgeService("", _connectionString);
            await ebelge.LoginAsync(ct).ConfigureAwait(false);
            var seriler = await ebelge.GetAccountDocumentSerialAsync(
                JsonSerializer.SerializeToElement(new { }), creds?.SanalSubeKodu, ct).ConfigureAwait(false);

            // An empty reply writes nothing and returns count 0.
            if (seriler.Count == 0)
                return new { status = "error", message = "Mikro'dan belge serisi alınamadı.", count = 0 };

            // The existing list is loaded once, and each new row is appended to it. Repeats within
            // the same reply are therefore skipped, and only the first new serial of a type can
            // become the default.
            var mevcut = await EbelgeOnEkleriStore.ListAsync(conn, "mikro", ct).ConfigureAwait(false);
            int eklenen = 0;
            foreach (var (icerik, seri) in seriler)
            {
                // An entry whose content code is not an integer, or whose serial is blank, is
                // skipped silently.
                if (!int.TryParse(icerik, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tip) || string.IsNullOrWhiteSpace(seri))
                    continue;
                // A serial counts as present only among branch 0 rows, compared
                // case-insensitively. The same serial on a branch row does not stop the insert.
                if (mevcut.Any(r => r.EBelgeTipi == tip && r.Sube == 0 && string.Equals(r.OnEk, seri, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var satir = new EbelgeOnEkRow
                {
                    EBelgeTipi = tip, OnEk = seri, Sube = 0, Entegrator = "mikro",
                    Varsayilan = !mevcut.Any(r => r.EBelgeTipi == tip && r.Sube == 0 && r.Varsayilan),
                };
                satir.Id = await EbelgeOnEkleriStore.InsertAsync(conn, satir, ct).ConfigureAwait(false);
                mevcut.Add(satir);
                eklenen++;
            }
            // count is the number of serials returned, not the number added; the added number is
            // only in the message.
            return new { status = "success", message = $"Seriler senkronize edildi, {eklenen} yeni seri eklendi.", count = seriler.Count };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[EBelgeMikro] Seri senkronizasyonu başarısız");
            return new { status = "error", message = ex.Message, count = 0 };
        }
    }

    /// <summary>
    /// Her belge türünün genel (cari'ye bağlı olmayan) dizaynları; türün hiç dizaynı yoksa id'siz tek satır.
    /// Sonuç: {data:[{fatura_turu, dizayn_adi, id?, varsayilan}]}.
    /// </summary>
    public async Task<object> EbelgeXsltListAsync()
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await EbelgeDizaynStore.EnsureTableAsync(conn).ConfigureAwait(false);

        // Rows are ordered by type and id. Rows whose fatura_turu is not in BelgeTurleri are read
        // but never listed.
        var kayitlar = new List<(int Id, string FaturaTuru, bool Varsayilan, DateTime Tarih)>();
        using (var cmd = new SqlCommand(
            @"SELECT id, fatura_turu, varsayilan, created_at FROM CALDEVAN_ebelge_dizayn
               WHERE entegrator='mikro' AND (cari_kod IS NULL OR cari_kod='') ORDER BY fatura_turu, id", conn))
        using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await rd.ReadAsync().ConfigureAwait(false))
                kayitlar.Add((rd.GetInt32(0), rd.GetString(1), rd.GetBoolean(2), rd.GetDateTime(3)));
        }

        var data = new List<object>();
        foreach (var (_, faturaTuru, etiket) in BelgeTurleri)
        {
            var turunkiler = kayitlar.Where(k => k.FaturaTuru == faturaTuru).ToList();
            // A type with no design still gets one row, without an id, so every type appears in
            // the list. Consumers must allow id to be missing.
            if (turunkiler.Count == 0)
            {
                data.Add(new { fatura_turu = faturaTuru, dizayn_adi = etiket, varsayilan = false });
                continue;
            }
            foreach (var k in turunkiler)
                data.Add(new { fatura_turu = faturaTuru, dizayn_adi = $"{etiket} #{k.Id} ({k.Tarih:dd.MM.yyyy HH:mm})", id = k.Id, varsayilan = k.Varsayilan });
        }
        return new { data };
    }

    /// <summary>
    /// Kayıtlı belge serileri. Sonuç: {data:[{BelgeTipi, Seri, Group, Varsayilan:"1"|"0", Id, eBelgeTipi}]}.
    /// </summary>
    public async Task<object> EbelgeBelgeSeriListesiAsync()
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        var satirlar = await EbelgeOnEkleriStore.ListAsync(conn).ConfigureAwait(false);
        // FirstOrDefault on the tuple array yields a default tuple whose Etiket is null for an
        // unknown code. Such a code is shown as its number, e.g. 9 becomes "9". A branch of 0 is
        // "Genel", and 3 is "Şube 3".
        var data = satirlar.Select(r => new
        {
            BelgeTipi = BelgeTurleri.FirstOrDefault(t => t.Kod == r.EBelgeTipi).Etiket ?? r.EBelgeTipi.ToString(CultureInfo.InvariantCulture),
            Seri = r.OnEk,
            Group = r.Sube == 0 ? "Genel" : "Şube " + r.Sube.ToString(CultureInfo.InvariantCulture),
            Varsayilan = r.Varsayilan ? "1" : "0",
            Id = r.Id,
            eBelgeTipi = r.EBelgeTipi.ToString(CultureInfo.InvariantCulture),
        }).ToList();
        return new { data };
    }

    /// <summary>{data:{id, varsayilan:"1"}}: dizaynı kendi türünde tek varsayılan yapar.</summary>
    public async Task<object> EbelgeSaveDefaultXsltAsync(JsonElement body)
    {
        // VeriId throws before any connection is opened. The exception is not caught here and
        // reaches the caller. Only data.id is read; the varsayilan field of the body is not
        // checked.
        int id = VeriId(body);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await EbelgeDizaynStore.EnsureTableAsync(conn).ConfigureAwait(false);
        // The type is looked up first, and an unknown id returns 0 without an update. Otherwise
        // every general 'mikro' row of that type is set to 0 in one UPDATE, except the given id,
        // which is set to 1.
        using var cmd = new SqlCommand(
            @"DECLARE @ft NVARCHAR(20);
              SELECT @ft = fatura_turu FROM CALDEVAN_ebelge_dizayn WHERE id = @id;
              IF @ft IS NULL BEGIN SELECT 0; RETURN; END
              UPDATE CALDEVAN_ebelge_dizayn SET varsayilan = CASE WHEN id = @id THEN 1 ELSE 0 END
               WHERE entegrator='mikro' AND (cari_kod IS NULL OR cari_kod='') AND fatura_turu = @ft;
              SELECT 1;", conn);
        cmd.Parameters.AddWithValue("@id", id);
        bool ok = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) == 1;
        return new { status = ok ? "success" : "error", message = ok ? "Varsayılan dizayn kaydedildi." : "Dizayn bulunamadı." };
    }

    /// <summary>{data:{id, eBelgeTipi, varsayilan:"1"}}: seriyi kendi türünde tek varsayılan yapar.</summary>
    public async Task<object> EbelgeSaveDefaultSeriAsync(JsonElement body)
    {
        int id = VeriId(body);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // Only the id is passed; eBelgeTipi in the body is not read.
        bool ok = await EbelgeOnEkleriStore.SetVarsayilanAsync(conn, id).ConfigureAwait(false);
        return new { status = ok ? "success" : "error", message = ok ? "Varsayılan seri kaydedildi." : "Seri bulunamadı." };
    }

    /// <summary>
    /// data.id must be a JSON integer. A missing one raises ArgumentException. A string id, or a
    /// data that is not an object, makes the JsonElement calls throw InvalidOperationException
    /// instead.
    /// </summary>
    private static int VeriId(JsonElement body) =>
        body.TryGetProperty("data", out var d) && d.TryGetProperty("id", out var id) && id.TryGetInt32(out var v)
            ? v
            : throw new ArgumentException("Gövdede data.id yok.");
}
