/*
 * Builds a filtered job list for the transfer module from a JSON payload. The method reads the
 * user id and makes sure the tables exist. It then opens one SqlConnection, which every later
 * lookup shares, and refuses callers whose visibility value is neither 0 nor 1. From status,
 * search text, date range, assignees and customers it assembles a parameterized WHERE clause and
 * reads the matching CALDEVAN_transfer_kayitlari rows into dictionaries. It enriches those rows
 * with assignee lists, user names and cari titles fetched in batches, then shapes each row into an
 * anonymous object.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace alvatix
{
    public partial class TransferModuluService
    {
        public async Task<object> GetTransferIsListesiTs(JsonElement payload)
        {
            int kullaniciId = GetInt(payload, "kullanici_id", 0);
            // The table check runs before the connection opens, so the queries below can rely on
            // the tables being present.
            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // yetki: 0 / 1 farketmez
                int yetki = await GetGorebilecegiServisTuruAsync(conn, kullaniciId).ConfigureAwait(false);
                // Any value other than 0 or 1 returns an error object instead of a list, so
                // callers must handle two result shapes.
                if (yetki != 0 && yetki != 1)
                {
                    return new { error = "Yetkiniz Yok" };
                }

                int servisDurumu = GetInt(payload, "servisDurumu", 0);
                string searchValue = GetStr(payload, "searchValue", "");

                bool hasFilters = payload.TryGetProperty("filters", out var filters) && filters.ValueKind == JsonValueKind.Object;

                var now = DateTime.Now;
                // Without a filters.dateRanges array both bounds stay at today, which gives a
                // one-day window.
                DateTime firstDate = now.Date, lastDate = now.Date;
                if (hasFilters && filters.TryGetProperty("dateRanges", out var dateRanges) && dateRanges.ValueKind == JsonValueKind.Array)
                {
                    var ranges = dateRanges.EnumerateArray().ToList();
                    // Only the first two elements are read, as start and end, with today passed as
                    // each fallback; any further elements are ignored.
                    if (ranges.Count > 0) firstDate = ParseDateOnlyTs(ranges[0], now.Date);
                    if (ranges.Count > 1) lastDate = ParseDateOnlyTs(ranges[1], now.Date);
                }
                firstDate = firstDate.Date;
                // The upper bound is the last second of the end day, so for an end day D a record
                // at D 18:30 still passes the <= test.
                var lastDateEnd = lastDate.Date.AddDays(1).AddSeconds(-1);

                // A tarihTuru of 1 makes the date filter use kayit_tarih; any other value uses
                // tk.tarih.
                int tarihTuru = hasFilters ? GetInt(filters, "tarihTuru", 0) : 0;

                var secilenMusteriler = new List<string>();
                if (hasFilters && filters.TryGetProperty("secilenMusteriler", out var secilen) && secilen.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in secilen.EnumerateArray())
                    {
                        string v = JsonValToStrTs(s);
                        if (!string.IsNullOrEmpty(v)) secilenMusteriler.Add(v);
                    }
                }

                // assignees birleştirme
                var assigneesList = new List<string>();
                // For yetki 1 the assignee filter is forced to the caller's own id and personel
                // kodu, and payload assignees are ignored; only yetki 0 reads them.
                if (yetki == 1)
                {
                    if (kullaniciId > 0) assigneesList.Add(kullaniciId.ToString());
                    string pkodu = await GetPersonelKoduAsync(conn, kullaniciId).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(pkodu)) assigneesList.Add(pkodu.Trim());
                }
                else if (hasFilters && filters.TryGetProperty("assignees", out var assignees) && assignees.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in assignees.EnumerateArray())
                    {
                        string v = JsonValToStrTs(a);
                        if (!string.IsNullOrEmpty(v)) assigneesList.Add(v);
                    }
                }

                // A status found in this set is listed without any date restriction.
                var tarihFiltresiz = await GetTarihFiltresizDurumlarAsync(conn).ConfigureAwait(false);

                var sqlParams = new List<SqlParameter>();
                var where = "tk.durum=@durum";
                sqlParams.Add(new SqlParameter("@durum", servisDurumu));

                // A non-empty search replaces the date filter entirely, so it spans all dates
                // within the chosen status.
                if (!string.IsNullOrEmpty(searchValue))
                {
                    where += " AND tk.yapilacak_is LIKE @arama";
                    // The % wildcards sit in the parameter value, so the text matches anywhere
                    // inside yapilacak_is.
                    sqlParams.Add(new SqlParameter("@arama", "%" + searchValue + "%"));
                }
                else if (!tarihFiltresiz.Contains(servisDurumu.ToString()))
                {
                    where += tarihTuru == 1 ? " AND tk.kayit_tarih >= @ilk AND tk.kayit_tarih <= @son"
                                            : " AND tk.tarih >= @ilk AND tk.tarih <= @son";
                    sqlParams.Add(new SqlParameter("@ilk", firstDate));
                    sqlParams.Add(new SqlParameter("@son", lastDateEnd));
                }

                if (assigneesList.Count > 0)
                {
                    // Only all-digit entries become integers for the kullanici_id test. For
                    // example, ["15","P07"] gives numeric [15], while both strings still go to the
                    // personel_kodu list. int.TryParse drops digit strings too large for int.
                    var numeric = assigneesList.Where(a => a.Length > 0 && a.All(char.IsDigit))
                        .Select(a => { return int.TryParse(a, out int v) ? v : (int?)null; })
                        .Where(v => v.HasValue).Select(v => (object)v.Value).ToList();
                    // Every assignee, numeric or not, is matched against personel_kodu. The
                    // placeholder text BuildInClause returns is spliced into IN (...), and
                    // separate prefixes ak and an are passed for the two lists.
                    var psIn = BuildInClause("ak", assigneesList.Cast<object>(), sqlParams);
                    string sub = "tk.id IN (SELECT is_id FROM CALDEVAN_transfer_kullanici WHERE personel_kodu IN (" + psIn + ")";
                    if (numeric.Count > 0)
                    {
                        var nuIn = BuildInClause("an", numeric, sqlParams);
                        sub += " OR kullanici_id IN (" + nuIn + ")";
                    }
                    // This parenthesis closes the tk.id IN subquery after the optional OR branch.
                    // A job therefore matches when any linked row has a listed personel_kodu or a
                    // listed kullanici_id.
                    sub += ")";
                    where += " AND " + sub;
                }

                if (secilenMusteriler.Count > 0)
                {
                    var inp = BuildInClause("mus", secilenMusteriler.Cast<object>(), sqlParams);
                    where += " AND tk.musteri IN (" + inp + ")";
                }

                // Only the WHERE text is interpolated, while values travel as parameters; rows
                // come back newest kayit_tarih first.
                string sql = $@"SELECT tk.*, td.durum_adi, tt.adi AS is_tipi_adi, tct.adi AS is_cagri_turu_adi
                FROM CALDEVAN_transfer_kayitlari tk
                LEFT OUTER JOIN CALDEVAN_transfer_durumlari td ON td.id = tk.durum
                LEFT OUTER JOIN CALDEVAN_is_tipleri tt ON tt.id = tk.is_tipi
                LEFT OUTER JOIN CALDEVAN_cagri_turleri tct ON tct.id = tk.cagri
                WHERE {where}
                ORDER BY tk.kayit_tarih DESC";

                var rows = new List<Dictionary<string, object>>();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // sqlParams must hold every placeholder that was added to where above.
                    cmd.Parameters.AddRange(sqlParams.ToArray());
                    using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.GetValue(i) == DBNull.Value ? null : reader.GetValue(i);
                            rows.Add(row);
                        }
                    }
                }

                // An empty result returns early and skips the batch lookups.
                if (rows.Count == 0) return new List<object>();

                // satır id'leri ve sorumlusu user id'leri
                var ids = rows.Select(r => Convert.ToInt32(r["id"])).ToList();
                // Ids are collected once so that assignees, user names and cari titles are each
                // fetched in one call rather than once per row.
                var assigneesMap = await GetAtananByIsAsync(conn, ids).ConfigureAwait(false);
                // A row with a null or missing sorumlusu contributes 0 to userIds.
                var userIds = rows.Select(r => r.TryGetValue("sorumlusu", out var s) && s != null ? Convert.ToInt32(s) : 0).ToList();
                var userNames = await GetKullaniciAdlariAsync(conn, userIds).ConfigureAwait(false);

                // A null or missing musteri contributes an empty string to cariIds.
                var cariIds = rows.Select(r => r.TryGetValue("musteri", out var s) ? (s != null ? s.ToString() : "") : "").ToList();
                var cariUnvanlari = await GetCariUnvanlariAsync(conn, cariIds).ConfigureAwait(false);

                var result = new List<object>();
                foreach (var r in rows)
                {
                    // gs returns null both for a missing column and for a null value.
                    Func<string, string> gs = k => r.TryGetValue(k, out var v) ? (v != null ? v.ToString() : null) : null;
                    int id = Convert.ToInt32(gs("id"));
                    // Tags are stripped before the text is cut to 100 characters below, so markup
                    // does not use up that length.
                    var aciklama = StripTagsTs(gs("yapilacak_is") ?? "");
                    var tags = gs("verilen_hizmet_kod");
                    var isTipiAdi = gs("is_tipi_adi");
                    var aracPlaka = gs("arac_plaka");
                    var cagriTuruAdi = gs("is_cagri_turu_adi");
                    var musteri = gs("musteri");

                    int userIdVal = 0;
                    // A null or non-numeric sorumlusu leaves userIdVal at 0, and the name lookup
                    // then uses key 0.
                    int.TryParse(gs("sorumlusu"), out userIdVal);

                    // A customer with no cari entry gets an empty title.
                    string cariUnvan = cariUnvanlari.TryGetValue(musteri ?? "", out var cu) ? cu : "";

                    // customerId repeats the job id, not musteri. notifyAt, duyuru, extra and
                    // plaka are always empty strings. The first tag is verilen_hizmet_kod, or
                    // is_tipi_adi when it is empty. The second tag is arac_plaka, or
                    // is_cagri_turu_adi when it is empty. A job with no assignee entry gets an
                    // empty atanan list.
                    result.Add(new
                    {
                        id = id,
                        customerId = id,
                        aciklama = SubstrTs(aciklama, 100),
                        notifyAt = "",
                        durum = r.TryGetValue("durum", out var d) ? d : null,
                        duyuru = "",
                        tags = new[] { !string.IsNullOrEmpty(tags) ? tags : isTipiAdi, !string.IsNullOrEmpty(aracPlaka) ? aracPlaka : cagriTuruAdi },
                        musteriAdi = SubstrTs(cariUnvan, 40),
                        atanan = assigneesMap.TryGetValue(id, out var at) ? at : new List<object>(),
                        kullanici_id = r.TryGetValue("sorumlusu", out var kid) ? kid : null,
                        extra = "",
                        plaka = "",
                        sorumlu = userNames.TryGetValue(userIdVal, out var un) ? un : "",
                        tarih = r.TryGetValue("tarih", out var ta) ? ta : null,
                        son_tarih = r.TryGetValue("son_tarih", out var ts) ? ts : null,
                        kayit_tarih = r.TryGetValue("kayit_tarih", out var kt) ? kt : null,
                        islem_tarih = r.TryGetValue("islem_tarih", out var it) ? it : null
                    });
                }
                return result;
            }
        }
    }
}
