/*
 * Builds dashboard data and lookup lists from a SQL Server database. GetDashboardCountersAsync
 * turns a period name and a date into a start/end range and opens one connection. It passes that
 * connection and range to private helpers, each of which runs one parameterized query and returns
 * zero on failure, so a broken table blanks only its own card. The financial cards add up cash,
 * bank and stock values in TL, using exchange rates fetched over HTTP. The province, district and
 * form-design methods each open their own connection and return id/name pairs as baslik/altBaslik
 * objects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Serilog;
using System.Data;
using System.Net.Http;
using System.Xml;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Dynamic;
using System.Text;

namespace alvatix
{
    /// <summary>
    /// Holds only a connection string; each public method opens and disposes its own connection, so
    /// no open connection is kept between calls.
    /// </summary>
    public class DashboardService
    {
        private readonly string _connectionString;

        public DashboardService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns a List of anonymous card objects in a fixed order: always twelve count cards,
        /// then three financial cards only when that whole block succeeds. targetDate defaults to
        /// the current local time.
        /// </summary>
        public async System.Threading.Tasks.Task<object> GetDashboardCountersAsync(string period, DateTime? targetDate = null)
        {
            // The default range is the whole calendar day. end is one second before the next
            // midnight, and SQL BETWEEN includes both ends.
            DateTime date = targetDate ?? DateTime.Now;
            DateTime start = date.Date;
            DateTime end = date.Date.AddDays(1).AddSeconds(-1);

            // Any period other than "Haftalik" or "Aylik", including "Gunluk", keeps the daily
            // range set above.
            if (period == "Haftalik")
            {
                // diff is the number of days since Monday. Wednesday (3) gives (7+2)%7 = 2 and
                // Sunday (0) gives (7-1)%7 = 6, so each week runs Monday to Sunday.
                int diff = (7 + ((int)date.DayOfWeek - 1)) % 7;
                start = date.AddDays(-1 * diff).Date;
                end = start.AddDays(7).AddSeconds(-1);
            }
            else if (period == "Aylik")
            {
                // The month runs from midnight on the 1st to one second before the next month
                // starts. In a 30-day month it ends on the 30th at 23:59:59.
                start = new DateTime(date.Year, date.Month, 1);
                end = start.AddMonths(1).AddSeconds(-1);
            }

            var results = new List<object>();
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                // --- CRM TABLOLARI ---
                int firsatlar = 0;
                // Each counter has its own try, so a missing table or column logs a warning and
                // leaves just that value at 0 while later queries still run. COUNT(*) returns int,
                // which is what the cast expects.
                try { using (var cmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_firsatlar WHERE created_at BETWEEN @t1 AND @t2", conn)) { cmd.Parameters.AddWithValue("@t1", start); cmd.Parameters.AddWithValue("@t2", end); firsatlar = (int)await cmd.ExecuteScalarAsync(); } } catch (Exception ex) { Log.Warning(ex, "Dashboard sayacı okunamadı"); }

                int aktiviteler = 0;
                // Activities are filtered on their tarih column rather than created_at.
                try { using (var cmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_aktiviteler WHERE tarih BETWEEN @t1 AND @t2", conn)) { cmd.Parameters.AddWithValue("@t1", start); cmd.Parameters.AddWithValue("@t2", end); aktiviteler = (int)await cmd.ExecuteScalarAsync(); } } catch (Exception ex) { Log.Warning(ex, "Dashboard sayacı okunamadı"); }

                int teknikServis = 0;
                // Service requests and tasks are counted by son_tarih rather than by a creation
                // column, so they land in the period of that date.
                try { using (var cmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_istak WHERE son_tarih BETWEEN @t1 AND @t2", conn)) { cmd.Parameters.AddWithValue("@t1", start); cmd.Parameters.AddWithValue("@t2", end); teknikServis = (int)await cmd.ExecuteScalarAsync(); } } catch (Exception ex) { Log.Warning(ex, "Dashboard sayacı okunamadı"); }

                int gorevler = 0;
                try { using (var cmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_gorevler WHERE son_tarih BETWEEN @t1 AND @t2", conn)) { cmd.Parameters.AddWithValue("@t1", start); cmd.Parameters.AddWithValue("@t2", end); gorevler = (int)await cmd.ExecuteScalarAsync(); } } catch (Exception ex) { Log.Warning(ex, "Dashboard sayacı okunamadı"); }

                int ziyaretler = 0;
                try { using (var cmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_ziyaretler WHERE created_at BETWEEN @t1 AND @t2", conn)) { cmd.Parameters.AddWithValue("@t1", start); cmd.Parameters.AddWithValue("@t2", end); ziyaretler = (int)await cmd.ExecuteScalarAsync(); } } catch (Exception ex) { Log.Warning(ex, "Dashboard sayacı okunamadı"); }

                // --- MIKRO TABLOLARI ---
                var teklifler = await GetMikroCounterAsync(conn, @"SELECT COUNT(*) as toplam, SUM(fiyat) as fiyat FROM (Select ISNULL(SUM(((tkl_Brut_fiyat * tkl_doviz_kur) - (tkl_iskonto1 + tkl_iskonto2 + tkl_iskonto3 + tkl_iskonto4 + tkl_iskonto5 + tkl_iskonto6)) + tkl_vergi * tkl_doviz_kur),0) as fiyat from VERILEN_TEKLIFLER where tkl_evrak_tarihi between @t1 and @t2 group by tkl_evrakno_seri,tkl_evrakno_sira) as tablo", start, end);
                // Each of these queries groups lines by document series and sequence, so COUNT
                // gives documents and SUM gives their totals. A line's amount is gross times
                // exchange rate, minus six discounts, plus tax times rate: 100 × 1 − 10 + 18 × 1 =
                // 108. sip_tip 1 and 0 separate the two order cards.
                var vSiparisler = await GetMikroCounterAsync(conn, @"SELECT COUNT(*) as toplam, SUM(fiyat) as fiyat FROM (select ISNULL(SUM(((sip_tutar * sip_doviz_kuru) - (sip_iskonto_1 + sip_iskonto_2 + sip_iskonto_3 + sip_iskonto_4 + sip_iskonto_5 + sip_iskonto_6)) + sip_vergi * sip_doviz_kuru),0) as fiyat from SIPARISLER where sip_tip = 1 and sip_tarih between @t1 and @t2 group by sip_evrakno_seri,sip_evrakno_sira) as tablo", start, end);
                var aSiparisler = await GetMikroCounterAsync(conn, @"SELECT COUNT(*) as toplam, SUM(fiyat) as fiyat FROM (select ISNULL(SUM(((sip_tutar * sip_doviz_kuru) - (sip_iskonto_1 + sip_iskonto_2 + sip_iskonto_3 + sip_iskonto_4 + sip_iskonto_5 + sip_iskonto_6)) + sip_vergi * sip_doviz_kuru),0) as fiyat from SIPARISLER where sip_tip = 0 and sip_tarih between @t1 and @t2 group by sip_evrakno_seri,sip_evrakno_sira) as tablo", start, end);
                // Sales and purchase invoices come from account movements filtered by document
                // type and cha_tip. Each document's value is the sum of amount times rate.
                var satislar = await GetMikroCounterAsync(conn, @"SELECT count(*) as toplam, SUM(fiyat) as fiyat from(Select SUM(cha_meblag * cha_d_kur) as fiyat from CARI_HESAP_HAREKETLERI where cha_evrak_tip = 63 and cha_tip = 0 and cha_tarihi between @t1 and @t2 group by cha_evrakno_seri,cha_evrakno_sira) as tablo", start, end);
                var alisFaturalari = await GetMikroCounterAsync(conn, @"SELECT count(*) as toplam, SUM(fiyat) as fiyat from(Select SUM(cha_meblag * cha_d_kur) as fiyat from CARI_HESAP_HAREKETLERI where cha_evrak_tip = 0 and cha_tip = 1 and cha_tarihi between @t1 and @t2 group by cha_evrakno_seri,cha_evrakno_sira) as tablo", start, end);
                
                // The waybill cards need only a document count. The inner COUNT is discarded, and
                // the outer COUNT counts the series/sequence groups.
                int sIrsaliye = await GetMikroCountOnlyAsync(conn, "Select count(*) as toplam from(Select COUNT(*) as toplam from STOK_HAREKETLERI WHERE sth_tip = 1 and sth_cins = 0 and sth_evraktip = 1 and sth_tarih between @t1 and @t2 group by sth_evrakno_seri,sth_evrakno_sira) as tablo", start, end);
                int alisIrsaliye = await GetMikroCountOnlyAsync(conn, @"Select count(*) as toplam from(Select COUNT(*) as toplam from STOK_HAREKETLERI WHERE sth_tip = 0 and sth_cins = 0 and sth_evraktip = 13 and sth_tarih between @t1 and @t2 group by sth_evrakno_seri,sth_evrakno_sira) as tablo", start, end);

                // Maps the period key to the accented label that prefixes every subtitle. Any
                // value other than the first two gets the monthly label.
                var g = period == "Gunluk" ? "Günlük" : (period == "Haftalik" ? "Haftalık" : "Aylık");

                // Count-only cards carry deger "0". The amount cards below format their sums with
                // N2, which uses two decimals and the current culture's separators.
                results.Add(new { baslik = "Fırsatlar", altBaslik = g + " fırsatlar", arkaplanRenk = (uint)4291595888, simge = 62243, deger = "0", sayi = firsatlar });
                results.Add(new { baslik = "Aktiviteler", altBaslik = g + " aktiviteler", arkaplanRenk = (uint)4288236582, simge = 61223, deger = "0", sayi = aktiviteler });
                results.Add(new { baslik = "Teknik Servis", altBaslik = g + " teknik servis", arkaplanRenk = (uint)4281250721, simge = 61304, deger = "0", sayi = teknikServis });
                results.Add(new { baslik = "Görevler", altBaslik = g + " görevler", arkaplanRenk = (uint)4280710528, simge = 61804, deger = "0", sayi = gorevler });
                results.Add(new { baslik = "Ziyaretler", altBaslik = g + " ziyaretler", arkaplanRenk = (uint)4283185745, simge = 61804, deger = "0", sayi = ziyaretler });
                results.Add(new { baslik = "Verilen Teklifler", altBaslik = g + " verilen teklifler", arkaplanRenk = (uint)4279968816, simge = 984647, deger = teklifler.Item2.ToString("N2"), sayi = teklifler.Item1 });
                results.Add(new { baslik = "Verilen Siparişler", altBaslik = g + " verilen siparişler", arkaplanRenk = (uint)4285764531, simge = 984646, deger = vSiparisler.Item2.ToString("N2"), sayi = vSiparisler.Item1 });
                results.Add(new { baslik = "Alınan Siparişler", altBaslik = g + " alınan siparişler", arkaplanRenk = (uint)4283185745, simge = 57691, deger = aSiparisler.Item2.ToString("N2"), sayi = aSiparisler.Item1 });
                results.Add(new { baslik = "Yapılan Satışlar", altBaslik = g + " yapılan satışlar", arkaplanRenk = (uint)4294005778, simge = 58360, deger = satislar.Item2.ToString("N2"), sayi = satislar.Item1 });
                results.Add(new { baslik = "Alış Faturaları", altBaslik = g + " alış faturaları", arkaplanRenk = (uint)4280239760, simge = 58360, deger = alisFaturalari.Item2.ToString("N2"), sayi = alisFaturalari.Item1 });
                results.Add(new { baslik = "Satış İrsaliyesi", altBaslik = g + " satış irsaliyesi", arkaplanRenk = (uint)4284565541, simge = 61379, deger = "0", sayi = sIrsaliye });
                results.Add(new { baslik = "Alış İrsaliyesi", altBaslik = g + " alış irsaliyesi", arkaplanRenk = (uint)4278213524, simge = 61379, deger = "0", sayi = alisIrsaliye });

                // --- SABİT DEĞERLER (FİNANSAL KARTLAR) ---
                try
                {
                    // If the rate feed fails, this dictionary is empty. Foreign-currency cash and
                    // bank balances are then left out, while stock values are counted at rate 1.
                    var kurlar = await GetTCMBRatesAsync();
                    double kasaToplamTl = 0;
                    double bankaToplamTl = 0;

                    // The balance function's trailing arguments depend on how many rows
                    // sys.parameters lists for it. The call writes out eight arguments, so a count
                    // of 14 appends five more and any other count appends six. A failed lookup
                    // reports 14.
                    int paramCount = await GetFnParamCountAsync(conn, "fn_CariHesapOrjinalDovizBakiye");
                    string bakiyeExp = paramCount == 14 
                        ? "0, 0, 0, 0, 0" 
                        : "NULL, 0, 0, 0, 0, 0";

                    // Only bakiyeExp is interpolated, and it is one of the two fixed strings
                    // above. CROSS APPLY exposes the function result as b.bakiye so WHERE can
                    // filter on it, dropping balances within 0.01 of zero.
                    string sqlKasa = $@"SELECT b.bakiye, dbo.fn_DovizSembolu(K.kas_doviz_cinsi) as doviz 
                                      FROM KASALAR AS K 
                                      CROSS APPLY (SELECT dbo.fn_CariHesapOrjinalDovizBakiye(kas_firma_no, 4, kas_kod, '', '', 0, NULL, NULL, {bakiyeExp})) b(bakiye)
                                      WHERE ABS(b.bakiye) > 0.01";
                                      
                    using (SqlCommand cmd = new SqlCommand(sqlKasa, conn))
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // TL balances are added directly and other currencies are multiplied
                            // by the fetched rate. A symbol that has no rate is skipped. Signs are
                            // kept, so negative balances lower the total.
                            double bakiye = Convert.ToDouble(reader[0]);
                            string doviz = reader.GetString(1);
                            if (doviz == "TL") kasaToplamTl += bakiye;
                            else if (kurlar.TryGetValue(doviz, out double kur)) kasaToplamTl += bakiye * kur;
                        }
                    }

                    // Same pattern as the cash query, with the bank account type and flag
                    // arguments; results go into a separate total.
                    string sqlBanka = $@"SELECT b.bakiye, dbo.fn_DovizSembolu(ban_doviz_cinsi) as doviz 
                                       FROM BANKALAR 
                                       CROSS APPLY (SELECT dbo.fn_CariHesapOrjinalDovizBakiye(ban_firma_no, 2, ban_kod, '', '', 1, NULL, NULL, {bakiyeExp})) b(bakiye)
                                       WHERE ABS(b.bakiye) > 0.01";
                                       
                    using (SqlCommand cmd = new SqlCommand(sqlBanka, conn))
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            double bakiye = Convert.ToDouble(reader[0]);
                            string doviz = reader.GetString(1);
                            if (doviz == "TL") bankaToplamTl += bakiye;
                            else if (kurlar.TryGetValue(doviz, out double kur)) bankaToplamTl += bakiye * kur;
                        }
                    }

                    double stokToplamTl = 0;
                    // sfiyatNoAlis selects which price list values the stock. The LEFT JOIN keeps
                    // items with no price in that list at price 0, so they add nothing. Only items
                    // whose on-hand quantity is nonzero are returned.
                    string sfiyatNoAlis = "1";
                    string sqlStok = @"SELECT s.sto_doviz_cinsi, ISNULL(ssfl.sfiyat_fiyati, 0), dbo.fn_EldekiMiktar(s.sto_kod)
                                      FROM STOKLAR s
                                      LEFT JOIN STOK_SATIS_FIYAT_LISTELERI ssfl ON ssfl.sfiyat_stokkod = s.sto_kod AND ssfl.sfiyat_listesirano = @alisFiy 
                                      WHERE dbo.fn_EldekiMiktar(s.sto_kod) <> 0";
                                      
                    using (SqlCommand cmd = new SqlCommand(sqlStok, conn))
                    {
                        cmd.Parameters.AddWithValue("@alisFiy", sfiyatNoAlis);
                        using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Each row looks up its currency symbol by number on the same
                                // connection. Currency number 0, or a number that cannot be found,
                                // yields TL.
                                int dovizNo = Convert.ToInt32(reader[0]);
                                double fiyat = Convert.ToDouble(reader[1]);
                                double miktar = Convert.ToDouble(reader[2]); 
                                string dovizSembol = await GetDovizSembolAsync(conn, dovizNo);
                                double kurCarpani = 1.0;
                                // Unlike cash and bank, a symbol without a fetched rate keeps
                                // multiplier 1.0. For example, 5 units at price 20 with no rate
                                // add 100.
                                if (dovizSembol != "TL" && kurlar.TryGetValue(dovizSembol, out double kur)) kurCarpani = kur;
                                stokToplamTl += (fiyat * miktar) * kurCarpani;
                            }
                        }
                    }

                    // These three cards are added only after every query above finishes. Any
                    // exception in the block is swallowed and none of the three appears.
                    results.Add(new { baslik = "Mevcut Stok Değeri", arkaplanRenk = (uint)4278208685, rozetRenk = (uint)4283105410, simge = 62243, deger = stokToplamTl.ToString("N2"), sayi = 0 });
                    results.Add(new { baslik = "Kasalar", arkaplanRenk = (uint)4278208685, rozetRenk = (uint)4283105410, simge = 61223, deger = kasaToplamTl.ToString("N2"), sayi = 0 });
                    results.Add(new { baslik = "Bankalar", arkaplanRenk = (uint)4278208685, rozetRenk = (uint)4283105410, simge = 61223, deger = bankaToplamTl.ToString("N2"), sayi = 0 });
                }
                catch (Exception) { }
            }

            return results;
        }

        /// <summary>
        /// Counts rows in sys.parameters for the named object. An unknown name makes OBJECT_ID null
        /// and the count 0, which the caller treats like any count other than 14.
        /// </summary>
        private async System.Threading.Tasks.Task<int> GetFnParamCountAsync(SqlConnection conn, string fnName)
        {
            try
            {
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.parameters WHERE object_id = OBJECT_ID(@fn)", conn))
                {
                    cmd.Parameters.AddWithValue("@fn", fnName);
                    return (int)await cmd.ExecuteScalarAsync();
                }
            }
            catch { return 14; }
        }

        /// <summary>
        /// 0 maps to TL without a query. A missing row, a null value or an error also yields TL,
        /// and found symbols are trimmed of padding.
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetDovizSembolAsync(SqlConnection conn, int dovizNo)
        {
            if (dovizNo == 0) return "TL";
            try
            {
                using (var cmd = new SqlCommand("SELECT Kur_sembol FROM KUR_ISIMLERI WHERE Kur_No = @no", conn))
                {
                    cmd.Parameters.AddWithValue("@no", dovizNo);
                    var result = await cmd.ExecuteScalarAsync();
                    return result?.ToString()?.Trim() ?? "TL";
                }
            }
            catch { return "TL"; }
        }

        /// <summary>
        /// Reads each Currency node's Kod attribute and BanknoteSelling value into a map. Nodes
        /// missing either value, or with an unparsable value, are skipped, and a repeated code
        /// overwrites the earlier one. On any failure, whatever was collected so far is returned,
        /// which may be empty.
        /// </summary>
        private async System.Threading.Tasks.Task<Dictionary<string, double>> GetTCMBRatesAsync()
        {
            var rates = new Dictionary<string, double>();
            try
            {
                using (var client = new HttpClient())
                {
                    string xml = await client.GetStringAsync("https://www.tcmb.gov.tr/kurlar/today.xml");
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    var currencies = doc.SelectNodes("//Currency");
                    if (currencies != null)
                    {
                        foreach (XmlNode node in currencies)
                        {
                            string code = node.Attributes["Kod"]?.Value;
                            string sellStr = node.SelectSingleNode("BanknoteSelling")?.InnerText;
                            // The feed uses '.' as decimal separator, so it is parsed invariantly.
                            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(sellStr) && double.TryParse(sellStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rate))
                                rates[code] = rate;
                        }
                    }
                }
            }
            catch (Exception) { }
            return rates;
        }

        /// <summary>
        /// Expects a query whose first column is a count and whose second is a sum. With no
        /// matching documents COUNT is 0 and SUM is NULL, which becomes 0. An error, or no row at
        /// all, returns (0, 0).
        /// </summary>
        private async System.Threading.Tasks.Task<(int count, double sum)> GetMikroCounterAsync(SqlConnection conn, string sql, DateTime t1, DateTime t2)
        {
            try
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t1", t1);
                    cmd.Parameters.AddWithValue("@t2", t2);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            int count = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader[0]);
                            double sum = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader[1]);
                            return (count, sum);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Mikro sayacı/tutarı okunamadı");
            }
            return (0, 0);
        }

        /// <summary>
        /// Expects a single int scalar. Any error logs a warning and returns 0.
        /// </summary>
        private async System.Threading.Tasks.Task<int> GetMikroCountOnlyAsync(SqlConnection conn, string sql, DateTime t1, DateTime t2)
        {
            try
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t1", t1);
                    cmd.Parameters.AddWithValue("@t2", t2);
                    return (int)await cmd.ExecuteScalarAsync();
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Mikro sayacı okunamadı"); }
            return 0;
        }
        /// <summary>
        /// A null or empty search returns every province for countryId. Otherwise the search text
        /// is wrapped in % wildcards, so the name only has to contain it. Rows are sorted by name,
        /// with the raw id in baslik and the name in altBaslik.
        /// </summary>
        public async System.Threading.Tasks.Task<object> GetStatesAsync(int countryId, string search)
        {
            var data = new List<object>();
            string sql = "SELECT il_id, il_adi FROM ILLER WHERE il_ulke_id = @ulke";
            if (!string.IsNullOrEmpty(search)) sql += " AND il_adi LIKE @search";
            sql += " ORDER BY il_adi";

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@ulke", countryId);
                    if (!string.IsNullOrEmpty(search)) cmd.Parameters.AddWithValue("@search", $"%{search}%");
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                            data.Add(new { baslik = reader["il_id"], altBaslik = reader["il_adi"].ToString() });
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Same shape as GetStatesAsync, filtered by stateId on the district table.
        /// </summary>
        public async System.Threading.Tasks.Task<object> GetDistrictsAsync(int stateId, string search)
        {
            var data = new List<object>();
            string sql = "SELECT ilce_id, ilce_adi FROM ILCELER WHERE ilce_il_id = @il";
            if (!string.IsNullOrEmpty(search)) sql += " AND ilce_adi LIKE @search";
            sql += " ORDER BY ilce_adi";

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@il", stateId);
                    if (!string.IsNullOrEmpty(search)) cmd.Parameters.AddWithValue("@search", $"%{search}%");
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                            data.Add(new { baslik = reader["ilce_id"], altBaslik = reader["ilce_adi"].ToString() });
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Errors while running the query are swallowed and give an empty list. A failure opening
        /// the connection sits outside that try and reaches the caller.
        /// </summary>
        public async System.Threading.Tasks.Task<object> GetFormDesignsAsync(int companyId, string tip)
        {
            var data = new List<object>();
            string sql = "SELECT id, tasarim_adi FROM CALDEVAN_form_tasarimlari WHERE firma_id = @firma AND tip = @tip ORDER BY id";
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@firma", companyId);
                    cmd.Parameters.AddWithValue("@tip", tip);
                    try
                    {
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                                data.Add(new { baslik = reader["id"], altBaslik = reader["tasarim_adi"].ToString() });
                        }
                    }
                    catch { }
                }
            }
            return data;
        }
    }
}
