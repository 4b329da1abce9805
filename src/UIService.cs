/*
 * Stores and serves saved table views for each user in SQL Server, keyed by user id and a prefix
 * string, with a separate table of system defaults for each prefix. Each public method opens its
 * own connection and runs EnsureTablesAsync first. It then issues parameterised commands and
 * returns an anonymous object for the caller to serialise. Rows carry a varsayilan flag marking a
 * user's chosen default. SetDefaultTableViewAsync and ResetToSystemDefaultAsync change that flag,
 * and GetSingleTableViewAsync reads it when asked for view 0. Every update and delete filters on
 * kullanici_id as well as the row id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public class UIService
    {
        private readonly string _connectionString;

        public UIService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Runs before every query. The OBJECT_ID checks make it do nothing once both tables exist.
        /// CALDEVAN_varsayilantablo has no user column, so its system defaults are shared by all
        /// users of a prefix.
        /// </summary>
        private static async Task EnsureTablesAsync(SqlConnection conn)
        {
            const string sql = @"
                IF OBJECT_ID('CALDEVAN_tablo_gorunumleri','U') IS NULL
                    CREATE TABLE CALDEVAN_tablo_gorunumleri (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        kullanici_id INT,
                        prefix NVARCHAR(500),
                        adi NVARCHAR(255),
                        veri NVARCHAR(MAX),
                        varsayilan BIT DEFAULT 0
                    );
                IF OBJECT_ID('CALDEVAN_varsayilantablo','U') IS NULL
                    CREATE TABLE CALDEVAN_varsayilantablo (id INT PRIMARY KEY, prefix NVARCHAR(500), veri NVARCHAR(MAX));";

            using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The returned list always starts with a synthetic view with id 0, standing for the system
        /// default. It is followed by the user's saved views for the prefix: the flagged default
        /// first, then newest first. Database errors are not caught here and reach the caller.
        /// </summary>
        public async Task<object> GetTableViewsAsync(string prefix, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            const string sql = @"
                SELECT * FROM CALDEVAN_tablo_gorunumleri 
                WHERE kullanici_id = @uid AND prefix = @px 
                ORDER BY varsayilan DESC, id DESC";

            var gorunumler = new List<object>
            {
                new { id = 0, adi = "Varsayılan", prefix, varsayilan = 0, veri = "" }
            };

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@px", prefix);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                gorunumler.Add(new
                {
                    id = reader["id"],
                    adi = reader["adi"]?.ToString(),
                    prefix = reader["prefix"]?.ToString(),
                    varsayilan = reader["varsayilan"],
                    veri = reader["veri"]?.ToString()
                });
            }

            return gorunumler;
        }

        /// <summary>
        /// View id 0 means the system default. Its layout comes from CALDEVAN_varsayilantablo, and
        /// the returned id is the user's flagged view, or 0 when none is flagged.
        /// </summary>
        public async Task<object> GetSingleTableViewAsync(string prefix, int userId, int viewId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            if (viewId == 0)
            {
                const string qMain = "SELECT TOP 1 veri FROM CALDEVAN_varsayilantablo WHERE prefix = @px";
                using var cmdMain = new SqlCommand(qMain, conn);
                cmdMain.Parameters.AddWithValue("@px", prefix);
                var veri = await cmdMain.ExecuteScalarAsync();

                const string qUD = "SELECT id FROM CALDEVAN_tablo_gorunumleri WHERE kullanici_id = @uid AND prefix=@px AND varsayilan = 1";
                using var cmdUD = new SqlCommand(qUD, conn);
                cmdUD.Parameters.AddWithValue("@uid", userId);
                cmdUD.Parameters.AddWithValue("@px", prefix);
                // ExecuteScalarAsync yields null when no row matches, so 0 tells the caller there
                // is no user default.
                var varsayilanId = await cmdUD.ExecuteScalarAsync() ?? 0;

                return new { veri = veri?.ToString(), id = varsayilanId };
            }
            else
            {
                // This lookup filters on user and id but not on prefix, so any of the user's views
                // can be fetched by its id.
                const string qUD = "SELECT id, veri FROM CALDEVAN_tablo_gorunumleri WHERE kullanici_id = @uid AND id = @id";
                using var cmdUD = new SqlCommand(qUD, conn);
                cmdUD.Parameters.AddWithValue("@uid", userId);
                cmdUD.Parameters.AddWithValue("@id", viewId);

                using var reader = await cmdUD.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return new { veri = reader["veri"]?.ToString(), id = reader["id"] };
                }
            }

            // Reached only when a non-zero id matches none of the user's rows.
            return new { status = "error", message = "Görünüm bulunamadı." };
        }

        /// <summary>
        /// Dispatches on the payload's action. gorunumuKaydet inserts a new view, gorunumuGuncelle
        /// replaces the layout of an existing one, and any other action returns an error object. A
        /// missing action, or a missing gorunum on update, makes GetProperty throw.
        /// </summary>
        public async Task<object> SaveTableViewAsync(JsonElement payload, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            var action = payload.GetProperty("action").GetString() ?? "";
            var prefix = payload.TryGetProperty("prefix", out var prefixEl) ? prefixEl.GetString() ?? "" : "";
            var adi = payload.TryGetProperty("adi", out var adiEl) ? adiEl.GetString() ?? "Yeni Görünüm" : "Yeni Görünüm";
            // veri is stored as the raw JSON text of the property, whatever its kind, and defaults
            // to an empty array.
            var veri = payload.TryGetProperty("veri", out var veriEl) ? veriEl.GetRawText() : "[]";

            if (action == "gorunumuKaydet")
            {
                const string sql = @"INSERT INTO CALDEVAN_tablo_gorunumleri (kullanici_id, prefix, adi, veri, varsayilan) 
                                     VALUES (@uid, @px, @ad, @v, 0); SELECT SCOPE_IDENTITY();";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@px", prefix);
                cmd.Parameters.AddWithValue("@ad", adi);
                cmd.Parameters.AddWithValue("@v", veri);
                // SCOPE_IDENTITY returns the new id as a decimal, which is passed back to the
                // caller unchanged.
                var id = await cmd.ExecuteScalarAsync();
                return new { status = "success", message = "Görünüm kaydedildi.", id };
            }
            else if (action == "gorunumuGuncelle")
            {
                var gorunumId = payload.GetProperty("gorunum").GetInt32();
                // Only the layout changes; the name, prefix and default flag keep their values.
                const string sql = "UPDATE CALDEVAN_tablo_gorunumleri SET veri = @v WHERE id = @id AND kullanici_id = @uid";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@v", veri);
                cmd.Parameters.AddWithValue("@id", gorunumId);
                cmd.Parameters.AddWithValue("@uid", userId);
                await cmd.ExecuteNonQueryAsync();
                return new { status = "success", message = "Görünüm güncellendi." };
            }

            return new { status = "error", message = "Geçersiz işlem." };
        }

        /// <summary>
        /// First clears the default flag on all of the user's views for the prefix, then sets it on
        /// the given view. Both steps run in one transaction, so an exception rolls both back and
        /// the previous flags stay. Exceptions while opening the connection happen before the try
        /// block and propagate.
        /// </summary>
        public async Task<object> SetDefaultTableViewAsync(int id, string prefix, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            using var trans = conn.BeginTransaction();
            try
            {
                const string upReset = "UPDATE CALDEVAN_tablo_gorunumleri SET varsayilan = 0 WHERE prefix = @px AND kullanici_id = @uid";
                using var cmdReset = new SqlCommand(upReset, conn, trans);
                cmdReset.Parameters.AddWithValue("@px", prefix);
                cmdReset.Parameters.AddWithValue("@uid", userId);
                await cmdReset.ExecuteNonQueryAsync();

                const string upSet = "UPDATE CALDEVAN_tablo_gorunumleri SET varsayilan = 1 WHERE id = @id AND kullanici_id = @uid";
                using var cmdSet = new SqlCommand(upSet, conn, trans);
                cmdSet.Parameters.AddWithValue("@id", id);
                cmdSet.Parameters.AddWithValue("@uid", userId);
                await cmdSet.ExecuteNonQueryAsync();

                trans.Commit();
                return new { status = "success", message = "Varsayılan görünüm güncellendi." };
            }
            catch (Exception ex)
            {
                trans.Rollback();
                return new { status = "error", message = ex.Message };
            }
        }

        /// <summary>
        /// Clearing every flag for the prefix makes GetSingleTableViewAsync with id 0 return id 0,
        /// so the system default applies again.
        /// </summary>
        public async Task<object> ResetToSystemDefaultAsync(string prefix, int userId)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);

                const string sql = "UPDATE CALDEVAN_tablo_gorunumleri SET varsayilan = 0 WHERE prefix = @px AND kullanici_id = @uid";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@px", prefix);
                cmd.Parameters.AddWithValue("@uid", userId);
                await cmd.ExecuteNonQueryAsync();

                return new { status = "success", message = "Sistem varsayılanına dönüldü." };
            }
            catch (Exception ex)
            {
                return new { status = "error", message = ex.Message };
            }
        }

        /// <summary>
        /// Deletes only within the user's own rows. An id that matches nothing still returns
        /// success.
        /// </summary>
        public async Task<object> DeleteTableViewAsync(int id, int userId)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);

                const string sql = "DELETE FROM CALDEVAN_tablo_gorunumleri WHERE id = @id AND kullanici_id = @uid";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@uid", userId);
                await cmd.ExecuteNonQueryAsync();

                return new { status = "success", message = "Görünüm silindi." };
            }
            catch (Exception ex)
            {
                return new { status = "error", message = ex.Message };
            }
        }
    }
}
