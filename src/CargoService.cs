/*
 * Reads and writes one settings row per cargo carrier in a SQL Server table keyed by the carrier
 * name. Each public method opens its own connection and calls EnsureTableAsync first, so the table
 * is created on first use regardless of which method runs first. Reading returns the row as a
 * string dictionary, and saving upserts it with MERGE. The password goes through
 * CaldevanCrypt.Encrypt on save and Decrypt on read. An empty password on save leaves the stored
 * one untouched.
 */
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Kargo firması entegrasyon ayarları (firma veritabanında). Tablo: CALDEVAN_kargo_entegrasyonlari,
/// firma başına bir satır (firma = yurticikargo / arascargo / hepsijet). Şifre, e-Belge şifresi gibi
/// CaldevanCrypt ile saklanır.
/// </summary>
public sealed class CargoService
{
    /// <summary>
    /// Only the connection string is kept. No connection outlives a single method call.
    /// </summary>
    private readonly string _connectionString;

    public CargoService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// The IF NOT EXISTS check makes repeated calls a no-op. An existing table is never altered,
    /// even if its columns differ.
    /// </summary>
    private static async Task EnsureTableAsync(SqlConnection conn)
    {
        const string sql = @"
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_kargo_entegrasyonlari')
            BEGIN
                CREATE TABLE CALDEVAN_kargo_entegrasyonlari (
                    firma              NVARCHAR(50)  NOT NULL PRIMARY KEY,
                    aktif              BIT           NOT NULL DEFAULT 0,
                    kullanici          NVARCHAR(200) NULL,
                    sifre              NVARCHAR(500) NULL,
                    is_test            BIT           NOT NULL DEFAULT 0,
                    musteri_kodu       NVARCHAR(100) NULL,
                    sender_address_id  NVARCHAR(100) NULL,
                    xdock_code         NVARCHAR(100) NULL,
                    gonderici_unvan    NVARCHAR(300) NULL,
                    gonderici_adres    NVARCHAR(500) NULL,
                    gonderici_il       NVARCHAR(100) NULL,
                    gonderici_ilce     NVARCHAR(100) NULL,
                    updated_at         DATETIME      NOT NULL DEFAULT GETDATE()
                );
            END";
        using var cmd = new SqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Firmanın kayıtlı ayarları; kayıt yoksa boş sözlük. Anahtarlar: aktif ("1"/"0"), user, pass (çözülmüş),
    /// isTest ("1"/"0"), musteriKodu, senderAddressId, xdockCode, gondericiUnvan, gondericiAdres, gondericiIl, gondericiIlce.
    /// </summary>
    public async Task<Dictionary<string, string>> GetCargoIntegrationSettingsAsync(string firma)
    {
        // Stays empty when no row matches, so callers must check for missing keys instead of
        // indexing directly.
        var sonuc = new Dictionary<string, string>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        using var cmd = new SqlCommand(
            @"SELECT aktif, kullanici, sifre, is_test, musteri_kodu, sender_address_id, xdock_code,
                     gonderici_unvan, gonderici_adres, gonderici_il, gonderici_ilce
                FROM CALDEVAN_kargo_entegrasyonlari WHERE firma = @firma", conn);
        cmd.Parameters.AddWithValue("@firma", firma);
        using var rd = await cmd.ExecuteReaderAsync();
        // The carrier name is matched exactly against the primary key, so at most one row can come
        // back.
        if (!await rd.ReadAsync()) return sonuc;

        // NULL text columns become "", so no dictionary value is ever null.
        string Metin(int i) => rd.IsDBNull(i) ? "" : rd.GetString(i);
        // Bit columns are turned into "1" or "0" strings for every caller.
        sonuc["aktif"] = rd.GetBoolean(0) ? "1" : "0";
        sonuc["user"] = Metin(1);
        // The stored cipher text, or "" when the column is NULL, is decrypted so the caller
        // receives the plain password.
        sonuc["pass"] = CaldevanCrypt.Decrypt(Metin(2));
        sonuc["isTest"] = rd.GetBoolean(3) ? "1" : "0";
        sonuc["musteriKodu"] = Metin(4);
        sonuc["senderAddressId"] = Metin(5);
        sonuc["xdockCode"] = Metin(6);
        sonuc["gondericiUnvan"] = Metin(7);
        sonuc["gondericiAdres"] = Metin(8);
        sonuc["gondericiIl"] = Metin(9);
        sonuc["gondericiIlce"] = Metin(10);
        return sonuc;
    }

    /// <summary>
    /// Firmanın ayarlarını ekler ya da günceller. pass null/boşsa kayıtlı şifre korunur.
    /// Sonuç: {status: "success"|"error", message}.
    /// </summary>
    public async Task<object> SaveCargoIntegrationSettingsAsync(string firma, bool aktif, string user, string? pass, bool isTest,
        string senderAddressId, string xdockCode, string musteriKodu,
        string gondericiUnvan, string gondericiAdres, string gondericiIl, string gondericiIlce)
    {
        // Only the carrier name is validated. The other null strings are replaced with "" below.
        if (string.IsNullOrWhiteSpace(firma))
            return new { status = "error", message = "Kargo firması belirtilmedi." };

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // HOLDLOCK keeps the match check and the insert atomic, so two concurrent saves for a new
        // carrier cannot both take the insert branch and hit the primary key. COALESCE(@sifre,
        // t.sifre) keeps the old password when @sifre is NULL. On insert, a NULL password is
        // stored as NULL.
        using var cmd = new SqlCommand(
            @"MERGE CALDEVAN_kargo_entegrasyonlari WITH (HOLDLOCK) AS t
              USING (SELECT @firma AS firma) AS s ON t.firma = s.firma
              WHEN MATCHED THEN UPDATE SET
                  aktif = @aktif, kullanici = @user, sifre = COALESCE(@sifre, t.sifre), is_test = @test,
                  musteri_kodu = @musteri, sender_address_id = @sender, xdock_code = @xdock,
                  gonderici_unvan = @unvan, gonderici_adres = @adres, gonderici_il = @il, gonderici_ilce = @ilce,
                  updated_at = GETDATE()
              WHEN NOT MATCHED THEN INSERT
                  (firma, aktif, kullanici, sifre, is_test, musteri_kodu, sender_address_id, xdock_code,
                   gonderici_unvan, gonderici_adres, gonderici_il, gonderici_ilce, updated_at)
                  VALUES (@firma, @aktif, @user, @sifre, @test, @musteri, @sender, @xdock,
                   @unvan, @adres, @il, @ilce, GETDATE());", conn);
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@aktif", aktif);
        cmd.Parameters.AddWithValue("@user", user ?? "");
        // A null or empty password is sent as DBNull, which the MERGE reads as "keep existing".
        // Any other value is encrypted before it reaches the database.
        cmd.Parameters.AddWithValue("@sifre", string.IsNullOrEmpty(pass) ? (object)DBNull.Value : CaldevanCrypt.Encrypt(pass));
        cmd.Parameters.AddWithValue("@test", isTest);
        cmd.Parameters.AddWithValue("@musteri", musteriKodu ?? "");
        cmd.Parameters.AddWithValue("@sender", senderAddressId ?? "");
        cmd.Parameters.AddWithValue("@xdock", xdockCode ?? "");
        cmd.Parameters.AddWithValue("@unvan", gondericiUnvan ?? "");
        cmd.Parameters.AddWithValue("@adres", gondericiAdres ?? "");
        cmd.Parameters.AddWithValue("@il", gondericiIl ?? "");
        cmd.Parameters.AddWithValue("@ilce", gondericiIlce ?? "");
        // Database exceptions are not caught here and reach the caller. The "error" status is only
        // returned for a missing carrier name.
        await cmd.ExecuteNonQueryAsync();
        return new { status = "success", message = "Kargo entegrasyon ayarları kaydedildi." };
    }
}
