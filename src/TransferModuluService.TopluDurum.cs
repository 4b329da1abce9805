/*
 * Applies one status change to a batch of transfer records with a single UPDATE. The JSON payload
 * gives the record ids, the new status column and optional current-status and result texts. The
 * code validates these, makes sure the tables exist, builds a parameterized IN list and SET
 * clause, and reports how many rows changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text;
using System.Text.Json;

namespace alvatix
{
    public partial class TransferModuluService
    {

        // ─── toplu durum güncelle ───────────────────────────────────────────────

        public async Task<object> TopluDurumGuncelleAsync(JsonElement payload)
        {
            var servisIds = new List<int>();
            // Entries whose converted text does not parse as an int are skipped without error.
            if (payload.TryGetProperty("servisIds", out var sidEl) && sidEl.ValueKind == JsonValueKind.Array)
                foreach (var s in sidEl.EnumerateArray())
                    if (int.TryParse(JsonValToStrTs(s), out int i)) servisIds.Add(i);

            // Presence is checked apart from the value, because GetInt falls back to 0 and a
            // missing key would otherwise read as status 0.
            bool hasDurum = payload.TryGetProperty("columnId", out var durumEl)
                            && durumEl.ValueKind != JsonValueKind.Null && durumEl.ValueKind != JsonValueKind.Undefined;
            int columnId  = GetInt(payload, "columnId", 0);
            // Empty strings count as absent, so the column keeps its stored value instead of being
            // blanked.
            bool hasGuncelDurum = payload.TryGetProperty("guncel_durum", out var gdEl) && gdEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(gdEl.GetString());
            string guncelDurum = hasGuncelDurum ? (gdEl.GetString() ?? "") : "";
            bool hasSonuc = payload.TryGetProperty("sonuc", out var snEl) && snEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(snEl.GetString());
            string sonucStr = hasSonuc ? (snEl.GetString() ?? "") : "";

            if (servisIds.Count == 0 || !hasDurum)
                return new { status = "error", message = "Geçersiz istek: servisIds ve columnId zorunlu." };

            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            var pars = new List<SqlParameter>();
            // The id parameters go into pars first; the SET parameters are then added to the same
            // list.
            var idPh = BuildInClause("id", servisIds.Cast<object>(), pars);

            var setCols = new List<string> { "islem_tarih=GETDATE()", "durum=@durum" };
            pars.Add(new SqlParameter("@durum", columnId));
            if (hasGuncelDurum) { setCols.Add("guncel_durum=@gd"); pars.Add(new SqlParameter("@gd", guncelDurum)); }
            if (hasSonuc)       { setCols.Add("sonuc=@sonuc");    pars.Add(new SqlParameter("@sonuc", sonucStr)); }

            var sql = $"UPDATE CALDEVAN_transfer_kayitlari SET {string.Join(",", setCols)} WHERE id IN ({idPh})";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(pars.ToArray());
            // The count can be lower than servisIds.Count when ids repeat or match no row.
            int rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            return new { status = "success", message = $"{rows} kayıt güncellendi.", updatedCount = rows };
        }

    }
}
