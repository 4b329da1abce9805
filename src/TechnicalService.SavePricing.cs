/*
 * Saves a technical-service job's pricing grid as order rows in SIPARISLER and serves the lookup
 * lists and job list used by the service screens. SavePricingAsync validates the request, reads
 * header defaults from formData and optionally checks lot stock. It then either inserts a newly
 * numbered document inside a transaction and records its series and number on the CALDEVAN_istak
 * row, or, on update, reads that series and number back and matches rows by guid. BuildSiparisRow
 * turns one grid row plus the header values into the column dictionary handed to MikroV16Service's
 * generic insert and update calls. Each Get method opens its own connection and projects reader
 * rows into anonymous objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TechnicalService
    {
        /// <summary>
        /// Validation failures are returned as anonymous objects with status "error" rather than
        /// thrown. Database exceptions are not caught here and propagate to the caller. isUpdate
        /// selects between numbering a new document and matching rows against an already numbered
        /// one.
        /// </summary>
        public async Task<object> SavePricingAsync(JsonElement payload, bool isUpdate)
        {
            // The whole request body sits under "params"; without it as an object, nothing else is
            // read.
            if (!payload.TryGetProperty("params", out var p) || p.ValueKind != JsonValueKind.Object)
                return new { status = "error", message = "Sipariş kaydedilirken bir hata oluştu. Lütfen tekrar deneyiniz." };

            // servisId is the CALDEVAN_istak id: it goes into every row's sip_belgeno and is the
            // key for reading and writing the document series and number.
            int servisId = GetInt(p, "servis_id");
            string cariKodu = GetStr(p, "musteri_id");

            // An empty grid is rejected, so both save paths always handle at least one row.
            if (!p.TryGetProperty("gridData", out var gridData) || gridData.ValueKind != JsonValueKind.Array || gridData.GetArrayLength() == 0)
                return new { status = "error", message = "Sipariş kaydedilirken bir hata oluştu. Lütfen tekrar deneyiniz." };

            // When formData is missing, the default JsonElement is passed to the helpers in its
            // place.
            var formData = p.TryGetProperty("formData", out var fd) && fd.ValueKind == JsonValueKind.Object
                ? fd
                : default;

            if (servisId <= 0 || string.IsNullOrWhiteSpace(cariKodu))
                return new { status = "error", message = "Sipariş kaydedilirken bir hata oluştu. Lütfen tekrar deneyiniz." };

            // These three values come from the top level of the payload, not from "params";
            // ProgramId falls back to 99 and is passed to every insert and update.
            int onaylayanKulNo = GetInt(payload, "OnaylayanKulNo");
            int cagrilabilirFl = GetInt(payload, "CagrilabilirFl");
            int programId = GetInt(payload, "ProgramId", 99);
            // A missing or non-numeric value gives -1. A value of 2 enables the stock check below
            // and lot mapping in BuildSiparisRow; 0 enables lot mapping only.
            int partiLotEksi = payload.TryGetProperty("partiLotEksi", out var plE) && plE.ValueKind == JsonValueKind.Number
                ? plE.GetInt32()
                : -1;

            // formData values act as per-row defaults: grid row data is preferred,
            // form fields are the fallback per column
            string rowDepoDef = GetStr(formData, "depo", "0");
            string rowSormDef = GetStr(formData, "sorumlulukMerkezi");
            string rowProjeDef = GetStr(formData, "proje");
            string sorumlu = GetStr(formData, "sorumlu");
            string teslimTuru = GetStr(formData, "teslim_turu");
            // Currency comes from the nested formData.doviz object. Code 0 forces the rate to 1.0
            // whatever rate was sent, e.g. doviz 0 with doviz_kuru 34.5 stores 1.0.
            int doviz = GetInt(SubEl(formData, "doviz"), "doviz", 0);
            double dovizKuru = doviz == 0 ? 1.0 : GetDbl(SubEl(formData, "doviz"), "doviz_kuru", 1.0);

            // One connection serves the stock check, the numbering transaction and every query in
            // the update path, and is disposed when the method returns.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // The secondary rate is fetched once per save and written unchanged on every row as
            // sip_alt_doviz_kuru.
            double altDovizKuru = await GetKurTCMBTsAsync(conn, 1).ConfigureAwait(false);

            // The array is copied into a list because it is walked again by the stock check and by
            // the save loops.
            var rows = gridData.EnumerateArray().ToList();

            // The stock check runs before any write, so a shortage returns an error with nothing
            // saved.
            if (partiLotEksi == 2)
            {
                foreach (var r in rows)
                {
                    // Rows with no partiLot are not checked. The value splits on '&': "P1&7" gives
                    // parti "P1" and lot "7", and "P1" alone gives an empty lot.
                    string partiLotStr = GetStr(r, "partiLot", "");
                    if (string.IsNullOrEmpty(partiLotStr)) continue;
                    var parts = partiLotStr.Split('&');
                    string parti = parts.Length > 0 ? parts[0] : "";
                    string lot = parts.Length > 1 ? parts[1] : "";
                    string stokKod = GetStr(r, "kodu", "");
                    string depo = GetStr(r, "depo", rowDepoDef);
                    double miktarChk = GetDbl(r, "miktar");

                    // Each row is compared on its own against the figure returned for its stock
                    // code, warehouse, parti and lot as of the current server date.
                    using var cmdChk = new SqlCommand(
                        "SELECT dbo.fn_DepolardakiPartiliMiktar(@stokKod, @depo, GETDATE(), @parti, @lot) as toplam", conn);
                    cmdChk.Parameters.AddWithValue("@stokKod", stokKod);
                    cmdChk.Parameters.AddWithValue("@depo", depo);
                    cmdChk.Parameters.AddWithValue("@parti", parti);
                    cmdChk.Parameters.AddWithValue("@lot", lot);
                    var val = await cmdChk.ExecuteScalarAsync().ConfigureAwait(false);
                    // A NULL or DBNull result counts as zero available, so any positive quantity
                    // on that row fails. With 5 available, a row asking for 8 returns an error
                    // quoting 5, while a row asking for exactly 5 passes.
                    double depoMiktar = val == null || val == DBNull.Value ? 0 : Convert.ToDouble(val);
                    if (depoMiktar < miktarChk)
                        return new { status = "error", message = $"Sipariş kaydedilemedi depoda yeterli miktar yok.Sipariş verilebilecek miktar: {depoMiktar}" };
                }
            }

            // In the insert path this service receives conn and the transaction explicitly; the
            // update-path calls below are made without either.
            var mikroSvc = new MikroV16Service(_connectionString);

            if (!isUpdate)
            {
                // The series is looked up before the transaction starts; only the number query and
                // the insert run inside it.
                string seri = await GetServisSiparisSerisiAsync(conn).ConfigureAwait(false);
                // The number is read under a range lock held until the rows are in, so two saves
                // in one series can't take the same number.
                using var tx = conn.BeginTransaction();
                // Only sip_cins=0 rows of this series count. ISNULL makes the first document of a
                // series number 1, and an existing maximum of 41 gives 42.
                using var cmdChk = new SqlCommand(
                    "SELECT ISNULL(MAX(sip_evrakno_sira), 0) + 1 FROM SIPARISLER WITH (UPDLOCK, HOLDLOCK) WHERE sip_evrakno_seri=@seri AND sip_cins=0", conn, tx);
                cmdChk.Parameters.AddWithValue("@seri", seri);
                int sira = Convert.ToInt32(await cmdChk.ExecuteScalarAsync().ConfigureAwait(false));

                // Line numbers start at 0 and follow grid order. Every row shares the same series
                // and number.
                var mappedRows = new List<Dictionary<string, object?>>();
                int satirNo = 0;
                foreach (var value in rows)
                {
                    mappedRows.Add(BuildSiparisRow(value, satirNo, seri, sira, servisId, cariKodu, sorumlu, doviz, dovizKuru, altDovizKuru, teslimTuru, onaylayanKulNo, cagrilabilirFl, rowDepoDef, rowSormDef, rowProjeDef, partiLotEksi));
                    satirNo++;
                }

                // The transaction is committed only on a "success" status. On failure it is
                // disposed uncommitted, which rolls back the insert and releases the number lock,
                // and the raw insert result is returned to the caller.
                var resInsert = await mikroSvc.GenericInsertAsync(conn, tx, "SIPARISLER", "SIPARISLER", mappedRows, new List<string> { "sip_Guid" }, programId).ConfigureAwait(false);
                if (GetResultStatusTs(resInsert) != "success")
                    return new { status = "error", message = "Sipariş kaydedilirken bir hata oluştu. Lütfen tekrar deneyiniz.", raw = resInsert };
                tx.Commit();

                // This write runs after the commit and outside the transaction. The number is
                // stored as text, which the update path parses back with int.TryParse.
                using var cmdUpd = new SqlCommand("UPDATE CALDEVAN_istak SET evrak_seri=@seri, evrak_sira=@sira WHERE id=@id", conn);
                cmdUpd.Parameters.AddWithValue("@seri", seri);
                cmdUpd.Parameters.AddWithValue("@sira", sira.ToString());
                cmdUpd.Parameters.AddWithValue("@id", servisId);
                await cmdUpd.ExecuteNonQueryAsync().ConfigureAwait(false);

                // The data field joins series and number with '&', e.g. "SRV&42".
                return new { status = "success", message = "Kayıt başarıyla eklendi.", data = $"{seri}&{sira}" };
            }
            else
            {
                // The update path never allocates a new number; it reuses the series and number
                // written by the insert path.
                string seri = "";
                string siraStr = "";
                int sira = 0;

                // If the CALDEVAN_istak row is missing, seri and siraStr stay empty and the check
                // below returns an error.
                using (var cmdChk = new SqlCommand("SELECT evrak_seri, evrak_sira FROM CALDEVAN_istak WHERE id=@id", conn))
                {
                    cmdChk.Parameters.AddWithValue("@id", servisId);
                    using var rd = await cmdChk.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        seri = rd["evrak_seri"] != DBNull.Value ? rd["evrak_seri"].ToString() ?? "" : "";
                        siraStr = rd["evrak_sira"] != DBNull.Value ? rd["evrak_sira"].ToString() ?? "" : "";
                    }
                }

                // A job that was never saved through the insert path has no number and is
                // rejected. A stored number that is not numeric becomes 0 through TryParse.
                if (string.IsNullOrEmpty(siraStr))
                    return new { status = "error", message = "Sipariş kaydedilirken bir hata oluştu. Lütfen tekrar deneyiniz." };
                sira = int.TryParse(siraStr, out int s) ? s : 0;

                // Comparison ignores case so that a guid sent in a different letter case from the
                // stored value still matches.
                var existingGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only rows of this document with sip_tip=0 and sip_cins=0 take part in the
                // matching; other rows sharing the series and number are neither deleted nor
                // updated.
                using (var cmdChk = new SqlCommand(
                    "SELECT sip_Guid FROM SIPARISLER WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_tip=0 AND sip_cins=0", conn))
                {
                    cmdChk.Parameters.AddWithValue("@seri", seri);
                    cmdChk.Parameters.AddWithValue("@sira", sira);
                    using var rd = await cmdChk.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await rd.ReadAsync().ConfigureAwait(false))
                        existingGuids.Add(rd["sip_Guid"].ToString() ?? "");
                }

                // Grid rows carry the stored order-row guid in "guid"; rows without one are new
                // lines.
                var submittedGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    var g = GetStr(r, "guid", "");
                    if (!string.IsNullOrEmpty(g))
                        submittedGuids.Add(g);
                }

                // Stored rows whose guid is absent from the grid are deleted, one call per row.
                // Stored {A,B,C} against submitted {A,C} deletes B.
                var guidsToDelete = existingGuids.Where(g => !submittedGuids.Contains(g)).ToList();
                foreach (var guid in guidsToDelete)
                {
                    await mikroSvc.GenericDeleteAsync("SIPARISLER", new List<Dictionary<string, object?>> { new() { ["sip_Guid"] = guid } }).ConfigureAwait(false);
                }

                // Line numbers are reassigned from 0 in submitted order, so an updated row can
                // receive a different sip_satirno than before.
                int idx = 0;
                foreach (var r in rows)
                {
                    string rowGuid = GetStr(r, "guid", "");
                    // A guid that the grid sends but the database no longer holds is treated as a
                    // new row and inserted.
                    bool isExistingRow = !string.IsNullOrEmpty(rowGuid) && existingGuids.Contains(rowGuid);

                    var mapped = BuildSiparisRow(r, idx, seri, sira, servisId, cariKodu, sorumlu, doviz, dovizKuru, altDovizKuru, teslimTuru, onaylayanKulNo, cagrilabilirFl, rowDepoDef, rowSormDef, rowProjeDef, partiLotEksi);

                    if (isExistingRow)
                    {
                        // BuildSiparisRow emits no sip_Guid key; adding it here supplies the value
                        // for the "sip_Guid" key column named in the update call.
                        mapped["sip_Guid"] = rowGuid;
                        await mikroSvc.GenericUpdateAsync("SIPARISLER", new List<Dictionary<string, object?>> { mapped }, "sip_Guid", programId).ConfigureAwait(false);
                    }
                    else
                    {
                        await mikroSvc.GenericInsertAsync("SIPARISLER", "SIPARISLER", new List<Dictionary<string, object?>> { mapped }, new List<string> { "sip_Guid" }, programId).ConfigureAwait(false);
                    }
                    idx++;
                }

                return new { status = "success", message = "Kayıt başarıyla güncellendi." };
            }
        }

        /// <summary>
        /// Builds one SIPARISLER column map from a grid row. Row values win over header defaults
        /// for depo, responsibility centre and project, and quantities and prices are copied from
        /// the row without any conversion.
        /// </summary>
        private static Dictionary<string, object?> BuildSiparisRow(
            JsonElement value, int satirNo, string seri, int sira, int servisId, string cariKodu,
            string sorumlu, int doviz, double dovizKuru, double altDovizKuru, string teslimTuru,
            int onaylayanKulNo, int cagrilabilirFl, string depoDef, string sormDef, string projeDef,
            int partiLotEksi = -1)
        {
            string cinsi = GetStr(value, "cinsi", "Stok");
            // Row kind maps Hizmet to 1, Masraf to 2 and Demirbaş to 3. Stok, the default when
            // cinsi is absent, and any other text give 0.
            int sip_harekettipi = cinsi == "Hizmet" ? 1 : cinsi == "Masraf" ? 2 : cinsi == "Demirbaş" ? 3 : 0;
            int birimNo = GetInt(value, "birimNumarasi", 1);
            // The unit pointer applies only to stock rows: 0 or a negative unit number becomes 1,
            // and every non-stock row stores 0.
            int birimPntr = sip_harekettipi == 0 ? (birimNo > 0 ? birimNo : 1) : 0;

            double miktar = GetDbl(value, "miktar");
            double birimFiyat = GetDbl(value, "birimFiyat");
            double otv = GetDbl(value, "otvVergi");
            double vergiFiyati = GetDbl(value, "vergi_fiyati");
            // The single kdvNo read from the nested "vergi" object fills the tax, expense-tax and
            // ÖTV pointer columns alike.
            int kdvNo = GetInt(SubEl(value, "vergi"), "kdvNo", 0);

            string parti_kodu = "";
            int lot_no = 0;

            // Parti/lot data is only read when partiLotEksi is 2 or 0
            string partiLot = GetStr(value, "partiLot", "");
            // With any other partiLotEksi the parti and lot columns stay empty and 0 even when the
            // row has partiLot. A lot part that is not an integer also gives 0, e.g. "P1&abc"
            // yields parti "P1" and lot 0.
            if (partiLotEksi == 2 || partiLotEksi == 0)
            {
                if (!string.IsNullOrEmpty(partiLot))
                {
                    var parts = partiLot.Split('&');
                    parti_kodu = parts.Length > 0 ? parts[0] : "";
                    if (parts.Length > 1 && int.TryParse(parts[1], out int lNo))
                        lot_no = lNo;
                }
            }

            // The explicit empty check makes an empty string in the row fall back to the header
            // default as well.
            string depo = GetStr(value, "depo", "");
            if (string.IsNullOrEmpty(depo)) depo = depoDef;

            string sorumlulukMerkezi = GetStr(value, "srm_merkezi", "");
            if (string.IsNullOrEmpty(sorumlulukMerkezi)) sorumlulukMerkezi = sormDef;

            string proje = GetStr(value, "proje", "");
            if (string.IsNullOrEmpty(proje)) proje = projeDef;

            // The quote link comes from tkl_guid first, then sip_teklif_uid, then a fixed default
            // guid.
            string guid = GetStr(value, "tkl_guid", "");
            if (string.IsNullOrEmpty(guid))
                guid = GetStr(value, "sip_teklif_uid", "00000000-0000-0000-0000-000000000000");

            // The three dates are taken from the server clock on each call. sip_tutar is price
            // times quantity before discounts, e.g. 12.5 × 4 = 50. sip_vergi subtracts ÖTV from
            // the row's tax, e.g. 20 − 3 = 17. The quantity fills both quantity columns, and the
            // same centre fills both sormerk columns. The currency code is also written to
            // sip_cari_grupno.
            return new Dictionary<string, object?>
            {
                ["sip_tarih"] = DateTime.Now,
                ["sip_teslim_tarih"] = DateTime.Now,
                ["sip_evrakno_seri"] = seri,
                ["sip_evrakno_sira"] = sira,
                ["sip_satirno"] = satirNo,
                ["sip_belgeno"] = servisId.ToString(),
                ["sip_belge_tarih"] = DateTime.Now,
                ["sip_satici_kod"] = sorumlu,
                ["sip_musteri_kod"] = cariKodu,
                ["sip_adresno"] = 0,
                ["sip_stok_kod"] = GetStr(value, "kodu"),
                ["sip_b_fiyat"] = birimFiyat,
                ["sip_miktar"] = miktar,
                ["sip_miktar2"] = miktar,
                ["sip_birim_pntr"] = birimPntr,
                ["sip_tutar"] = birimFiyat * miktar,
                ["sip_iskonto_1"] = GetDbl(value, "iskonto1"),
                ["sip_iskonto_2"] = GetDbl(value, "iskonto2"),
                ["sip_iskonto_3"] = GetDbl(value, "iskonto3"),
                ["sip_iskonto_4"] = GetDbl(value, "iskonto4"),
                ["sip_iskonto_5"] = GetDbl(value, "iskonto5"),
                ["sip_iskonto_6"] = GetDbl(value, "iskonto6"),
                ["sip_iskonto1"] = GetInt(value, "iskonto1Tip"),
                ["sip_iskonto2"] = GetInt(value, "iskonto2Tip", 1),
                ["sip_iskonto3"] = GetInt(value, "iskonto3Tip", 1),
                ["sip_iskonto4"] = GetInt(value, "iskonto4Tip", 1),
                ["sip_iskonto5"] = GetInt(value, "iskonto5Tip", 1),
                ["sip_iskonto6"] = GetInt(value, "iskonto6Tip", 1),
                ["sip_masraf_1"] = GetDbl(value, "masraf1"),
                ["sip_masraf_2"] = GetDbl(value, "masraf2"),
                ["sip_masraf_3"] = GetDbl(value, "masraf3"),
                ["sip_masraf_4"] = GetDbl(value, "masraf4"),
                ["sip_masraf1"] = GetInt(value, "masraf1Tip", 1),
                ["sip_masraf2"] = GetInt(value, "masraf2Tip", 1),
                ["sip_masraf3"] = GetInt(value, "masraf3Tip", 1),
                ["sip_masraf4"] = GetInt(value, "masraf4Tip", 1),
                ["sip_masvergi_pntr"] = kdvNo,
                ["sip_masvergi"] = GetDbl(value, "masvergi_fiyati"),
                ["sip_vergi_pntr"] = kdvNo,
                ["sip_vergi"] = vergiFiyati - otv,
                ["sip_opno"] = 0,
                ["sip_aciklama"] = GetStr(value, "aciklama"),
                ["sip_depono"] = depo,
                ["sip_cari_sormerk"] = sorumlulukMerkezi,
                ["sip_stok_sormerk"] = sorumlulukMerkezi,
                ["sip_cari_grupno"] = doviz,
                ["sip_doviz_cinsi"] = doviz,
                ["sip_doviz_kuru"] = dovizKuru,
                ["sip_alt_doviz_kuru"] = altDovizKuru,
                ["sip_teslimturu"] = teslimTuru,
                ["sip_projekodu"] = proje,
                ["sip_harekettipi"] = sip_harekettipi,
                ["sip_kar_orani"] = GetDbl(value, "alis"),
                ["sip_teklif_uid"] = guid,
                ["sip_parti_kodu"] = parti_kodu,
                ["sip_lot_no"] = lot_no,
                ["sip_Tevkifat_turu"] = 0,
                ["sip_OnaylayanKulNo"] = onaylayanKulNo,
                ["sip_cagrilabilir_fl"] = cagrilabilirFl,
                ["sip_otvtutari"] = GetDbl(value, "otvTutar"),
                ["sip_Otv_Vergi"] = otv,
                ["sip_Otv_Pntr"] = kdvNo
            };
        }

        /// <summary>
        /// Returns every vehicle as id and name. A NULL name becomes an empty string, because
        /// DBNull converts to "".
        /// </summary>
        public async Task<object> GetVehiclesAsync()
        {
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "SELECT id, arac_adi as name FROM CALDEVAN_ulasim_araclari";
            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new { id = reader["id"], name = reader["name"]?.ToString() });
            return list;
        }

        /// <summary>
        /// Same shape as the vehicle list, read from the job-type table.
        /// </summary>
        public async Task<object> GetServiceTypesAsync()
        {
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "SELECT id, adi as name FROM CALDEVAN_is_tipleri";
            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new { id = reader["id"], name = reader["name"]?.ToString() });
            return list;
        }

        /// <summary>
        /// Same shape as the vehicle list, read from the call-type table.
        /// </summary>
        public async Task<object> GetCallTypesAsync()
        {
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "SELECT id, adi as name FROM CALDEVAN_cagri_turleri";
            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new { id = reader["id"], name = reader["name"]?.ToString() });
            return list;
        }

        /// <summary>
        /// Same shape as the vehicle list, read from the job-category table.
        /// </summary>
        public async Task<object> GetServiceCategoriesAsync()
        {
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "SELECT id, adi as name FROM CALDEVAN_is_turleri";
            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new { id = reader["id"], name = reader["name"]?.ToString() });
            return list;
        }

        /// <summary>
        /// Statuses come back ordered by sira. The stored colour feeds both renk and background,
        /// and the text colour is always white.
        /// </summary>
        public async Task<object> GetServiceStatusesAsync()
        {
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "SELECT id, durum_adi as name, renk, sira as sira FROM CALDEVAN_is_durumlari ORDER BY sira";
            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string id = reader["id"]?.ToString() ?? "";
                // Status id "1" is matched on its text form and replaced with a fixed label and
                // colour regardless of its stored name or colour; sira still comes from the row.
                if (id == "1")
                    list.Add(new { id = "1", text_eng = "Tamamlandı", renk = "#00875a", background = "#00875a", color = "#fff", sira = reader["sira"] });
                else
                {
                    string bg = reader["renk"]?.ToString() ?? "";
                    list.Add(new { id = id, text_eng = reader["name"]?.ToString() ?? "", renk = bg, background = bg, color = "#fff", sira = reader["sira"] });
                }
            }
            return list;
        }

        /// <summary>
        /// The filter stays at "WHERE 1=1", so every job is returned, newest first.
        /// </summary>
        public async Task<object> GetTechnicalServicesDetailedAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string where = "WHERE 1=1";

            // Left joins keep jobs whose status, type, user or customer has no match. If
            // cari_unvan1 is NULL, the whole name is NULL, and the raw customer code is shown
            // instead; a missing cari_unvan2 leaves only a trailing space.
            string query = @"
                SELECT t.*, d.durum_adi, d.renk as renk, tp.adi as tip_adi, tr.adi as tur_adi, c.adi as cagri_adi,
                       u.tamad as sorumlu_adi,
                       ch.cari_unvan1 + ' ' + ISNULL(ch.cari_unvan2, '') as musteri_ad
                FROM CALDEVAN_istak t
                LEFT JOIN CALDEVAN_is_durumlari d ON d.id = t.durum
                LEFT JOIN CALDEVAN_is_tipleri tp ON tp.id = t.is_tipi
                LEFT JOIN CALDEVAN_is_turleri tr ON tr.id = t.is_turu
                LEFT JOIN CALDEVAN_cagri_turleri c ON c.id = t.cagri
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = t.sorumlusu
                LEFT JOIN CARI_HESAPLAR ch ON ch.cari_kod = t.musteri
                " + where + " ORDER BY t.tarih DESC";

            var list = new List<object>();
            using var cmd = new SqlCommand(query, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            // The slip number pads the id to eight digits, so id 123 gives "ST00000123". Longer
            // ids are not truncated.
            while (await reader.ReadAsync())
                list.Add(new
                {
                    id = reader["id"],
                    fis_no = "ST" + reader["id"].ToString()!.PadLeft(8, '0'),
                    tarih = reader["tarih"],
                    musteri_ad = reader["musteri_ad"] is DBNull ? reader["musteri"]?.ToString() : reader["musteri_ad"]?.ToString(),
                    yapilacak = reader["yapilacak_is"]?.ToString(),
                    durum = reader["durum_adi"]?.ToString(),
                    durum_renk = reader["renk"]?.ToString(),
                    is_tipi = reader["tip_adi"]?.ToString(),
                    is_turu = reader["tur_adi"]?.ToString(),
                    cagri_tipi = reader["cagri_adi"]?.ToString(),
                    sorumlu = reader["sorumlu_adi"]?.ToString(),
                    evrak_seri = reader["evrak_seri"]?.ToString(),
                    evrak_sira = reader["evrak_sira"]?.ToString()
                });
            return list;
        }
    }
}
