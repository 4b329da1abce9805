/*
 * Lists personnel leave requests from a year-parameterized database function, changes or deletes
 * selected requests by GUID, and mails each affected employee an HTML summary of their changed
 * requests. Listing queries once per calendar year in the date range and merges the rows by
 * request date. The row dictionaries use the same keys that the update and delete methods read
 * from their JSON items. IzinDurumGuncelleAsync updates items one by one and returns per-employee
 * mailData in the object form that TalepBilgilendirmeMailiGonderAsync accepts, so notification is
 * a second call made with that result. Mail bodies wrap each request in the SatirBas/SatirSon row
 * fragments and splice the rows into one of two full templates; the connection string is the only
 * shared state, and every database method opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    /// <summary>
    /// Personel izin talebi listeleme, onay/red, silme ve durumu değişen taleplere
    /// e-posta ile bilgilendirme işlemleri.
    /// </summary>
    public class PersonelTalepService
    {
        /// <summary>
        /// Connection string that each database method uses to open its own SqlConnection; the
        /// class holds no other instance state, so nothing carries over from one call to the next.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// First half of one request row in a notification mail. {IMG} is replaced with an icon
        /// file name, and whatever text is appended after this fragment lands inside the still-open
        /// muted-text div, which SatirSon later closes. Attributes use single quotes, so this
        /// verbatim string needs no doubled double quotes.
        /// </summary>
        private const string SatirBas = @"
        <tr>
          <td class='o_ereset o_bg-dark o_px-mg o_pt-md' align='center'
            style='line-height: 100%;padding-left: 40px;padding-right: 40px;padding-top: 24px;font-size: 0 !important;'>
            <div class='o_col-6 o_text-left' style='max-width: 552px;text-align: left;'>
              <div class='o_col o_col-1 o_col-xs-4 o_of'
                style='width: 100%;vertical-align: top;max-width: 92px;display: inline-block !important;'>
                <p class='o_px-xs o_text o_text-sans o_mb'
                  style='font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;padding-left: 8px;padding-right: 8px;margin-top: 0px;margin-bottom: 16px;font-size: 16px;line-height: 24px;'><img
                    class='o_br' src='https://webapi.alvatix.example/api/alvatix-yeni/MailClass/mail-templates/personel-sistemi/{IMG}' width='64'
                    height='64' alt='Description'
                    style='max-width: 64px;border-radius: 6px;-ms-interpolation-mode: bicubic;display: block;border: 0;line-height: 100%;height: auto;outline: none;text-decoration: none;'></p>
              </div>
              <div class='o_col o_col-4 o_col-xs-4 o_of'
                style='width: 100%;vertical-align: top;max-width: 368px;display: inline-block !important;'>
                <div class='o_px-xs o_text-sans o_text-muted'
                  style='font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;color: #687887;padding-left: 8px;padding-right: 8px;'>
";
        /// <summary>
        /// Second half of a request row: closes the divs opened by SatirBas, adds a right-hand
        /// column whose markup replaces {SAG}, and ends with a 4px muted bottom border that
        /// visually separates consecutive rows.
        /// </summary>
        private const string SatirSon = @"
                </div>
              </div>
              <div class='o_col o_col-1 o_col-xs-4 o_of o_text-right o_text-xs-left'
                style='width: 100%;vertical-align: top;max-width: 92px;text-align: right;display: inline-block !important;'>
                {SAG}
              </div>
              <table role='presentation' width='100%' cellspacing='0' cellpadding='0' border='0'
                style='-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;'>
                <tbody><tr>
                  <td class='o_bb-muted' style='font-size: 8px;line-height: 8px;height: 8px;border-bottom: 4px solid #e9e9f1;'>&nbsp;</td>
                </tr></tbody>
              </table>
            </div>
          </td>
        </tr>
";

        /// <summary>
        /// Only stores the connection string; nothing is opened here, so an unusable string first
        /// shows up as an exception from the first OpenAsync call.
        /// </summary>
        public PersonelTalepService(string connectionString)
        {
            _connectionString = connectionString;
        }

        // ----------------------------- yardımcılar ---------------------------------------------

        // JsonElement alanindan guvenli string okuma.
        private static string Str(JsonElement el, string prop)
        {
            // Returns empty when the element is not an object (for example a bare number inside an
            // array) or lacks the property, so callers never get null back and can concatenate the
            // result directly.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return "";
            // A JSON string yields its text; the ?? keeps the non-null contract of this helper
            // even though the kind check already excludes a null token.
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            // An explicit JSON null or an undefined element reads as empty, exactly like a missing
            // property.
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return "";
            // Numbers, booleans, objects and arrays fall back to their JSON text form, e.g. a
            // numeric 3 becomes "3", which lets numeric codes, day counts and amounts flow into
            // messages and mail rows as plain text.
            return v.ToString();
        }

        // Mail sablonlarindaki "09.05.2026" formatina benzer gosterim.
        private static string TarihKisa(string raw)
        {
            // Blank or null input yields empty, so a missing date leaves an empty slot in a
            // message instead of a parse attempt.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Invariant culture is tried first so ISO-style timestamps coming from JSON parse the
            // same regardless of server settings; the server's current culture is the fallback for
            // locally formatted strings.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ||
                DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            {
                // Time of day is dropped and the result uses a two-digit day, a two-digit month
                // and a four-digit year separated by dots; the invariant culture keeps the
                // separators fixed on any server.
                return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            // Text that parses under neither culture is returned unchanged, so odd values still
            // appear in messages rather than vanishing.
            return raw;
        }

        /// <summary>
        /// Turns a filter date string into a DateTime bound: midnight of the parsed day, or the
        /// last usable moment of that day when gunSonu is set. Blank or unparseable input silently
        /// becomes today.
        /// </summary>
        private static DateTime MikroTarih(string raw, bool gunSonu = false)
        {
            // Same two-culture parse order as TarihKisa; when both attempts fail, d holds the
            // default value, which the fallback below overwrites.
            if (string.IsNullOrWhiteSpace(raw) ||
                (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) &&
                 !DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)))
            {
                // Falling back to today means an empty start and end filter returns only today's
                // requests rather than all of them.
                d = DateTime.Today;
            }
            // Any time part in the input is discarded, so both bounds are aligned to whole days.
            d = d.Date;
            // End bound is the next midnight minus 2 ms, e.g. day D gives D 23:59:59.998. A
            // DateTime passed through AddWithValue becomes a SQL datetime parameter, whose 1/300 s
            // precision rounds .998 down to .997 but would round .999 up to the following
            // midnight, pulling the next day into the BETWEEN range.
            return gunSonu ? d.AddDays(1).AddMilliseconds(-2) : d;
        }

        // ----------------------------- listeleme -------------------------------------------------

        public async Task<object> GetIzinTalepListesiAsync(string ilkTarih, string sonTarih, string izinDurumu)
        {
            // Rows from every queried year collect here before the final sort. Each row is a
            // dictionary keyed by the SQL column aliases, which match the property names
            // IzinDurumGuncelleAsync and IzinTalepleriSilAsync read from their JSON items (guid,
            // kodu, talep_tarihi, personel_maili, adi, soyadi and so on).
            var data = new List<Dictionary<string, object>>();
            // One connection serves the queries for all years; the using declaration disposes it
            // when the method returns, including when a query throws.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // Start bound is midnight of the first filter day.
            var bas = MikroTarih(ilkTarih);
            // End bound covers the whole last filter day; see MikroTarih for the 2 ms offset.
            var son = MikroTarih(sonTarih, true);

            // 1=1 is a neutral base, so each status case can append its condition with AND without
            // special handling for the first one.
            string durumWhere = "1=1";
            // Null becomes empty and surrounding whitespace is trimmed; any value other than 0, 1
            // or 2, empty included, adds no status condition and every status is listed.
            switch ((izinDurumu ?? "").Trim())
            {
                // The three texts match the ones IzinDurumGuncelleAsync uses as durumMetni for the
                // same codes 0, 1 and 2.
                case "0": durumWhere += " AND msg_S_1696 = N'Beklemede'"; break;
                case "1": durumWhere += " AND msg_S_1696 = N'Onaylandı'"; break;
                case "2": durumWhere += " AND msg_S_1696 = N'Reddedildi'"; break;
            }

            // fn_PerIzinTalepYonetimi tek bir yil parametresi aldigindan
            // tarih araligindaki her yil ayri sorgulanir.
            for (int year = bas.Year; year <= son.Year; year++)
            {
                // Only the int loop variable and durumWhere, which is built solely from the fixed
                // literals above, are spliced into the SQL text; the date bounds travel as
                // parameters. BETWEEN is inclusive at both ends. The two correlated subqueries add
                // the employee's mail address and the request's purpose to each row, each limited
                // to TOP 1 so that more than one match cannot raise a scalar-subquery error. A
                // range from December of year Y into January of Y+1 runs this query twice.
                var sql = $@"
                    SELECT
                        [#msg_S_0088] AS guid,
                        msg_S_0078 AS kodu,
                        (SELECT TOP 1 Per_PersMailAddress FROM PERSONELLER WITH (NOLOCK) WHERE per_kod = msg_S_0078) as personel_maili,
                        (SELECT TOP 1 pit_amac FROM PERSONEL_IZIN_TALEPLERI WITH (NOLOCK) WHERE pit_Guid = [#msg_S_0088]) as amac,
                        msg_S_0870 AS adi,
                        msg_S_1040 AS soyadi,
                        msg_S_1695 AS talep_tarihi,
                        msg_S_1270 AS izin_tipi,
                        msg_S_0653 AS izin_gunu,
                        msg_S_1271 AS yol_izni,
                        [IZIN SAATI] AS izin_saati,
                        [IZIN BASLANGIÇ SAATI] AS izin_baslangic_saati,
                        msg_S_1086 AS baslangic_tarihi,
                        msg_S_0265 AS bitis_tarihi,
                        msg_S_0407 AS is_baslangic_tarihi,
                        msg_S_1696 AS talep_durumu,
                        msg_S_0256 AS onaylayan_kullanici,
                        msg_S_4735 AS eksik_gun_nedeni
                    FROM dbo.fn_PerIzinTalepYonetimi({year})
                    WHERE (msg_S_1695 BETWEEN @ilk AND @son) AND {durumWhere}
                    ORDER BY [msg_S_0078]";
                // Command and reader are disposed at the end of each loop pass, which closes the
                // reader before the next year's command runs on the same connection; a connection
                // without MARS allows only one open reader at a time.
                using var cmd = new SqlCommand(sql, conn);
                // The same bounds go to every year's query; the function argument selects the
                // year's data set and BETWEEN narrows it to the range.
                cmd.Parameters.AddWithValue("@ilk", bas);
                cmd.Parameters.AddWithValue("@son", son);
                // Within one year the rows arrive ordered by personnel code, per the ORDER BY.
                using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    var row = new Dictionary<string, object>();
                    // Columns are copied by position under their alias names, so adding a column
                    // to the SELECT adds a key to every row without any change here.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var v = reader.GetValue(i);
                        // DBNull is turned into a plain null, which the sort comparison below
                        // checks for when reading talep_tarihi.
                        row[reader.GetName(i)] = v == DBNull.Value ? null : v;
                    }
                    data.Add(row);
                }
            }

            // Birden fazla yil okundugunda talep tarihine gore (eskiden yeniye) birlestir.
            data.Sort((a, b) =>
            {
                // A missing or null request date counts as DateTime.MinValue, so such rows sort to
                // the very front.
                var da = a.TryGetValue("talep_tarihi", out var va) && va != null ? Convert.ToDateTime(va) : DateTime.MinValue;
                var db = b.TryGetValue("talep_tarihi", out var vb) && vb != null ? Convert.ToDateTime(vb) : DateTime.MinValue;
                // Ascending order puts the oldest request first. List.Sort is not stable, so rows
                // with equal request dates need not keep the per-code order they had from SQL.
                return da.CompareTo(db);
            });
            // Returns the list itself; it is empty when nothing matched or when the start year
            // lies after the end year and the loop never ran.
            return data;
        }

        // ----------------------------- onay/red güncelleme ---------------------------------------

        /// <summary>
        /// Secilen izin taleplerinin durumunu gunceller. Kayit bazinda basarili/hatali mesajlari ve
        /// personele gidecek bilgilendirme verisi (mailData) dondurulur; mail gonderimi ayrica
        /// TalepBilgilendirmeMailiGonderAsync ile yapilir.
        /// </summary>
        public async Task<object> IzinDurumGuncelleAsync(string durum, JsonElement data, int programId)
        {
            // One connection is reused for every item's UPDATE, executed strictly one after
            // another.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // Per-item success and failure messages; their counts alone decide which result shape
            // is returned at the end.
            var basarili = new List<object>();
            var hatali = new List<object>();
            // Grouping by code means several successfully updated requests of one employee end up
            // in a single entry and therefore in a single mail.
            var mailData = new Dictionary<string, object>(); // personel kodu → { mail, personelKodu, personelAdi, mailIcerik }

            int toplam = 0;
            // Human-readable status for the mail rows; any code other than 1 or 2, null included,
            // reads as Beklemede.
            string durumMetni = durum switch { "1" => "Onaylandı", "2" => "Reddedildi", _ => "Beklemede" };

            // Non-array input skips the loop entirely, leaving both lists empty and producing the
            // generic error result at the end.
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    toplam++;
                    // Missing fields read as empty strings through Str, so an item without guid
                    // either matches nothing or fails parameter conversion, and both cases end up
                    // reported as a failure.
                    var guid = Str(item, "guid");
                    var kodu = Str(item, "kodu");
                    var talepTarihi = Str(item, "talep_tarihi");

                    // Stays false unless the UPDATE reports at least one affected row.
                    bool degisti = false;
                    try
                    {
                        using var cmd = new SqlCommand(
                            "UPDATE PERSONEL_IZIN_TALEPLERI SET pit_izin_durum=@durum, pit_onaylayan_kullanici=@kul WHERE pit_Guid=@guid", conn);
                        // The raw durum code is stored, with 0 when it is null; durumMetni is used
                        // only for the mail text, never written to the table.
                        cmd.Parameters.AddWithValue("@durum", durum ?? "0");
                        // programId is recorded as the approving user for every item updated in
                        // this call.
                        cmd.Parameters.AddWithValue("@kul", programId);
                        cmd.Parameters.AddWithValue("@guid", guid);
                        // Zero affected rows, for example a GUID that no longer exists, counts as
                        // a failure in the same way as an exception.
                        degisti = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                    }
                    catch { degisti = false; }

                    // Any database exception was swallowed by the catch above, so the failure
                    // message carries no error detail, and a failed item contributes nothing to
                    // mailData.
                    if (!degisti)
                    {
                        // TarihKisa puts the request date into the same dotted format the mails
                        // use, or leaves it as given if it does not parse.
                        hatali.Add(new { type = "error", message = $"{kodu} kodlu personelin {TarihKisa(talepTarihi)} tarihli izin talebinin durumu güncellenemedi." });
                        continue;
                    }

                    // Success is recorded before the mail check, so an item without an address
                    // still counts as updated.
                    basarili.Add(new { type = "success", message = $"{kodu} kodlu personelin {TarihKisa(talepTarihi)} tarihli izin talebinin durumu güncellendi." });

                    // Mail content is collected only for successful updates whose item has a
                    // non-blank address; other successful items are updated without any
                    // notification entry.
                    var mail = Str(item, "personel_maili");
                    if (!string.IsNullOrWhiteSpace(mail))
                    {
                        // The first successful item of an employee fixes the address and name;
                        // later items with the same code only append rows, even if their address
                        // or name differs.
                        if (!mailData.TryGetValue(kodu, out var existing))
                        {
                            // The name is first and last name joined by a space and trimmed, so a
                            // missing surname leaves no trailing blank in the greeting.
                            existing = new Dictionary<string, object>
                            {
                                { "mail", mail },
                                { "personelKodu", kodu },
                                { "personelAdi", (Str(item, "adi") + " " + Str(item, "soyadi")).Trim() },
                                { "mailIcerik", new List<object>() }
                            };
                            // Keyed by personnel code; when this dictionary is passed back in
                            // object form, TalepBilgilendirmeMailiGonderAsync uses that key in the
                            // subject and in its result strings.
                            mailData[kodu] = existing;
                        }
                        ((List<object>)((Dictionary<string, object>)existing)["mailIcerik"]).Add(new
                        {
                            izin_tipi = Str(item, "izin_tipi"),
                            talep_durumu = Str(item, "talep_durumu"),
                            izin_saati = Str(item, "izin_saati"),
                            izin_gunu = Str(item, "izin_gunu"),
                            amac = Str(item, "amac"),
                            talep_tarihi = talepTarihi,
                            baslangic_tarihi = Str(item, "baslangic_tarihi"),
                            bitis_tarihi = Str(item, "bitis_tarihi"),
                            durum = durumMetni,
                        });
                    }
                }
            }

            // All items succeeded gives success with basarili and mailData; e.g. 3 items with 2
            // updated and 1 failed takes the next branch and gives warning with both lists plus
            // mailData.
            if (basarili.Count > 0 && hatali.Count == 0)
                return new { status = "success", message = "Tüm talepler başarıyla güncellendi.", basarili, mailData };
            if (basarili.Count > 0 && hatali.Count > 0)
                return new { status = "warning", message = "Taleplerin bazıları güncellendi, bazıları güncellenemedi.", basarili, hatali, mailData };
            // Only failures: mailData is left out because failed items never add to it.
            if (basarili.Count == 0 && hatali.Count > 0)
                return new { status = "error", message = "Talepler güncellenemedi.", hatali };
            // Reached only when no item was processed, i.e. non-array input or an empty array.
            return new { type = "error", message = "Bir hata oluştu." };
        }

        /// <summary>
        /// Deletes requests by GUID one at a time over a shared connection and reports every item;
        /// unlike the update, failures caused by an exception keep its message in the text.
        /// </summary>
        public async Task<object> IzinTalepleriSilAsync(JsonElement data)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            var basarili = new List<object>();
            var hatali = new List<object>();
            // Counts every array item, successful or not, so the final check can tell whether all
            // of them failed.
            int toplam = 0;

            // Non-array input leaves toplam at 0 and therefore ends in the success result with
            // empty lists.
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    toplam++;
                    var guid = Str(item, "guid");
                    var kodu = Str(item, "kodu");
                    // The date is formatted once and reused in whichever message applies to this
                    // item.
                    var tarih = TarihKisa(Str(item, "talep_tarihi"));
                    try
                    {
                        // Permanent delete keyed only by GUID; kodu and the date serve solely to
                        // build the messages.
                        using var cmd = new SqlCommand("DELETE FROM PERSONEL_IZIN_TALEPLERI WHERE pit_Guid=@guid", conn);
                        cmd.Parameters.AddWithValue("@guid", guid);
                        // Zero rows deleted, e.g. a request that was already removed, is a failure
                        // without exception text.
                        if (await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0)
                            basarili.Add(new { type = "success", message = $"{kodu} kodlu personelin {tarih} tarihli izin talebi silindi." });
                        else
                            hatali.Add(new { type = "error", message = $"{kodu} kodlu personelin {tarih} tarihli izin talebi silinemedi." });
                    }
                    catch (Exception ex)
                    {
                        // ex.Message is appended so the caller sees the database error for this
                        // item; the loop continues with the next item.
                        hatali.Add(new { type = "error", message = $"{kodu} kodlu personelin {tarih} tarihli izin talebi silinemedi. Hata: {ex.Message}" });
                    }
                }
            }

            // Error only when every item failed, e.g. 2 of 2; with 1 of 2 failed the status is
            // still success and the failure sits in data.hatali.
            if (toplam > 0 && hatali.Count == toplam)
                return new { status = "error", message = "İzin talepleri silinemedi.", data = new { basarili, hatali } };
            // Also returned for an empty array or non-array input, with both lists empty.
            return new { status = "success", message = "İzin talepleri silindi.", data = new { basarili, hatali } };
        }

        // ----------------------------- "Durumu değiştirilen taleplere mail" -------------------------

        /// <summary>
        /// params: personel kodu → { mail, personelKodu, personelAdi, mailIcerik: [...] } nesnesi
        /// ya da personelKodu alanli elemanlardan olusan dizi.
        /// izinMi=true ise izin, false ise avans bilgilendirme sablonu kullanilir.
        /// </summary>
        public async Task<object> TalepBilgilendirmeMailiGonderAsync(JsonElement paramsEl, bool izinMi)
        {
            // Entries are "code - name" strings; the result reports both their counts and the
            // lists themselves.
            var basarili = new List<string>();
            var hatali = new List<string>();

            // Anything but an object or an array returns zero counts before a MailService is even
            // created.
            if (paramsEl.ValueKind != JsonValueKind.Object && paramsEl.ValueKind != JsonValueKind.Array)
                return new { hatali = hatali.Count, basarili = basarili.Count, hataliList = hatali, basariliList = basarili };

            // One MailService instance sends every mail of this call.
            var mailService = new MailService(_connectionString);

            // izinMi selects the template and its row marker together; each template contains only
            // its own marker, so the two choices must stay paired for the rows to be spliced in.
            var sablonHtml = izinMi ? IzinSablonu : AvansSablonu;
            var tabloMarkeri = izinMi ? "${izinTalepSatirlari}" : "${avansTalepSatirlari}";

            // Both accepted input forms are normalized to (key, element) pairs so the sending loop
            // treats them identically.
            var kayitlar = new List<(string key, JsonElement value)>();
            if (paramsEl.ValueKind == JsonValueKind.Object)
            {
                // Object form, as returned in IzinDurumGuncelleAsync's mailData: each property
                // name becomes the key.
                foreach (var p in paramsEl.EnumerateObject())
                    kayitlar.Add((p.Name, p.Value));
            }
            else
            {
                // Array form: the key is read from each element's personelKodu field and is empty
                // when that field is missing.
                foreach (var j in paramsEl.EnumerateArray())
                    kayitlar.Add((Str(j, "personelKodu"), j));
            }

            // Records are processed in sequence, each send awaited before the next begins.
            foreach (var kv in kayitlar)
            {
                var item = kv.value;
                var personelAdi = Str(item, "personelAdi");
                var mail = Str(item, "mail");

                // A record without an address is counted as failed and no send is attempted for
                // it.
                if (string.IsNullOrWhiteSpace(mail))
                {
                    hatali.Add($"{kv.key} - {personelAdi}");
                    continue;
                }

                // Rows for all mailIcerik entries are concatenated in their input order.
                var sb = new StringBuilder();
                // When mailIcerik is missing or not an array the mail is still sent, with an empty
                // row section under the header.
                if (item.TryGetProperty("mailIcerik", out var icerik) && icerik.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in icerik.EnumerateArray())
                        sb.Append(izinMi ? IzinSatiri(m) : AvansSatiri(m));
                }

                // Placeholders are replaced as literal text, since the raw-string templates are
                // not interpolated and ${...} survives into the constant unchanged. The name is
                // escaped here, while row values were already escaped inside IzinSatiri and
                // AvansSatiri.
                var mailBody = sablonHtml
                    .Replace("${personelAdi}", Kacir(personelAdi))
                    .Replace("${year}", DateTime.Today.Year.ToString(CultureInfo.InvariantCulture))
                    .Replace(tabloMarkeri, sb.ToString());

                // Subject is the type prefix, the record key and today's date in dotted form, e.g.
                // key 123 gives "... - 123 - " followed by today's dd.MM.yyyy.
                var konu = (izinMi ? "İzin Talebi Durum Değişiklikleri - " : "Avans Talebi Durum Değişiklikleri - ")
                           + kv.key + " - " + DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

                MailSendResult sonuc;
                try
                {
                    // Arguments are positional; the first value and the sender display name are
                    // the same fixed values for leave and advance mails, and only recipient,
                    // subject and body change per record.
                    sonuc = await mailService.SendMailAsync(
                        "personel-sistemi",
                        null,
                        mail,
                        null,
                        konu,
                        mailBody,
                        "Personel Sistemi - Örnek Firma").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A thrown exception becomes an error result, so one failing send does not
                    // stop the remaining records.
                    sonuc = new MailSendResult { Status = "error", Message = ex.Message };
                }

                // Only the exact status text success counts as sent; any other status counts as
                // failed.
                if (sonuc.Status == "success") basarili.Add($"{kv.key} - {personelAdi}");
                else hatali.Add($"{kv.key} - {personelAdi}");
            }

            // E.g. 3 records with one blank address and two successful sends give hatali 1 and
            // basarili 2, with the matching "code - name" lists.
            return new
            {
                hatali = hatali.Count,
                basarili = basarili.Count,
                hataliList = hatali,
                basariliList = basarili,
            };
        }

        /// <summary>
        /// Escapes text for HTML element content; &amp; is replaced first, because doing it later
        /// would turn the &amp; in the freshly inserted &amp;lt; and &amp;gt; into &amp;amp;lt; and
        /// &amp;amp;gt;. Null becomes empty.
        /// </summary>
        private static string Kacir(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Builds one advance-request row from an item's durum, maliYil, ay, aciklama, tutar and
        /// ilk_tarih fields; any missing field renders as empty through Str.
        /// </summary>
        private static string AvansSatiri(JsonElement m)
        {
            // The date is formatted before escaping, so unparseable text is shown as given but
            // still escaped.
            var talepTarihi = Kacir(TarihKisa(Str(m, "ilk_tarih")));
            var sb = new StringBuilder();
            // First line shows the status text; the empty colored span adds no visible content.
            sb.Append("<p class='o_text' style='margin-top: 0px;margin-bottom: 0px;font-size: 16px;line-height: 24px;'><span style='color: #212932;'></span>")
              .Append(Kacir(Str(m, "durum")))
              .Append("</p>");
            // Second line joins year, month and description, e.g. maliYil Y, ay 3 and a note
            // become "Y / 3 - note".
            sb.Append("<p class='o_text-xs o_mb-xs' style='margin-top: 0px;margin-bottom: 8px;font-size: 14px;line-height: 21px;'>")
              .Append(Kacir(Str(m, "maliYil"))).Append(" / ").Append(Kacir(Str(m, "ay"))).Append(" - ")
              .Append(Kacir(Str(m, "aciklama")))
              .Append("</p>");
            // Right column stacks the amount above the formatted date; this markup replaces {SAG}
            // in SatirSon.
            var halka = "<div class='o_px-xs' style='padding-left: 8px;padding-right: 8px;'><p class='o_text o_text-sans o_text-muted o_mb' style='font-family: Arial,sans-serif;color: #687887;margin-top: 0px;margin-bottom: 16px;font-size: 16px;line-height: 24px;'>" + Kacir(Str(m, "tutar")) + "</p></div>" +
                        "<div class='o_px-xs' style='padding-left: 8px;padding-right: 8px;'><p class='o_text o_text-sans o_text-muted o_mb' style='font-family: Arial,sans-serif;color: #687887;margin-top: 0px;font-size: 12px;line-height: 12px;'>" + talepTarihi + "</p></div>";
            // Row equals SatirBas with the salary icon, then the text block, then SatirSon
            // carrying the right column.
            return SatirBas.Replace("{IMG}", "salary.png") + sb + SatirSon.Replace("{SAG}", halka);
        }

        /// <summary>
        /// Builds one leave-request row; the fields it reads are those IzinDurumGuncelleAsync puts
        /// into each mailIcerik entry, except talep_durumu, which this row does not show.
        /// </summary>
        private static string IzinSatiri(JsonElement m)
        {
            // All three dates pass through TarihKisa first and Kacir second.
            var talepTarihi = Kacir(TarihKisa(Str(m, "talep_tarihi")));
            var basTarih = Kacir(TarihKisa(Str(m, "baslangic_tarihi")));
            var bitTarih = Kacir(TarihKisa(Str(m, "bitis_tarihi")));
            var sb = new StringBuilder();
            // durum holds the new status text written by the update, not the talep_durumu value
            // the item carried in.
            sb.Append("<p class='o_text' style='margin-top: 0px;margin-bottom: 0px;font-size: 16px;line-height: 24px;'><span style='color: #212932;'></span>")
              .Append("Durum: ").Append(Kacir(Str(m, "durum")))
              .Append("</p>");
            // Type, days and hours share one line separated by slashes; empty fields still leave
            // their labels visible.
            sb.Append("<p class='o_text-xs' style='margin-top: 0px;margin-bottom: 0px;font-size: 14px;line-height: 21px;'>")
              .Append("İzin Tipi: ").Append(Kacir(Str(m, "izin_tipi")))
              .Append(" / İzin Günü: ").Append(Kacir(Str(m, "izin_gunu")))
              .Append(" / İzin Saati: ").Append(Kacir(Str(m, "izin_saati"))).Append("</p>");
            // Start and end dates of the leave on one line, each empty when the field is missing.
            sb.Append("<p class='o_text-xs' style='margin-top: 0px;margin-bottom: 0px;font-size: 14px;line-height: 21px;'>")
              .Append("Baş. Tarih: ").Append(basTarih).Append(" - Bit. Tarih: ").Append(bitTarih)
              .Append("</p>");
            // Purpose line; an empty amac yields an empty paragraph.
            sb.Append("<p class='o_text-xs' style='margin-top: 0px;margin-bottom: 0px;font-size: 14px;line-height: 21px;'>")
              .Append(Kacir(Str(m, "amac")))
              .Append("</p>");
            // Right column holds only the formatted request date, in smaller muted text.
            var halka = "<div class='o_px-xs' style='padding-left: 8px;padding-right: 8px;'><p class='o_text o_text-sans o_text-muted o_mb' style='font-family: Arial,sans-serif;color: #687887;margin-top: 0px;font-size: 12px;line-height: 12px;'>" + talepTarihi + "</p></div>";
            // Same row frame as AvansSatiri, with the permit icon in place of the salary icon.
            return SatirBas.Replace("{IMG}", "permit.png") + sb + SatirSon.Replace("{SAG}", halka);
        }

        // ----------------------------- mail sablonlari -------------------------------------------

        private const string IzinSablonu = """
<!doctype html>
<html lang="en" xmlns:v="urn:schemas-microsoft-com:vml"
  xmlns:o="urn:schemas-microsoft-com:office:office">
  <head>
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8">
    <meta name="viewport"
      content="width=device-width, initial-scale=1, shrink-to-fit=no">
    <meta name="format-detection" content="telephone=no">
    <meta name="format-detection" content="date=no">
    <meta name="format-detection" content="address=no">
    <meta name="format-detection" content="email=no">
    <meta http-equiv="X-UA-Compatible" content="IE=edge">
    <meta name="x-apple-disable-message-reformatting">
    <meta charset="utf-8">
    <title>İzin Talep Bilgilendirmesi</title>
    <style type="text/css">/* Typography */
.o_text-sans {
  font-family: Arial,"Helvetica Neue",Helvetica,sans-serif;
  word-break: break-word; }

.o_text-headline {
  font-family: Arial,"Helvetica Neue",Helvetica,sans-serif;
  word-break: break-word;
  font-weight: bold; }

.o_ereset p,
.o_ereset li,
.o_ereset h1,
.o_ereset h2,
.o_ereset h3,
.o_ereset h4,
.o_ereset h5,
.o_ereset h6 {
  Margin-top: 0px;
  Margin-bottom: 0px; }

.o_ereset a,
.o_ereset a:visited {
  text-decoration: none;
  outline: none; }

.o_esec .o_underline {
  text-decoration: underline; }

.o_esec .o_underline:hover {
  text-decoration: none !important; }

.o_esec .o_linethrough {
  text-decoration: line-through; }

.o_esec .o_nowrap {
  white-space: nowrap; }

/* Default Sizes  */
.o_esec .o_text {
  font-size: 16px;
  line-height: 24px; }

.o_esec .o_text-xs {
  font-size: 14px;
  line-height: 21px; }

.o_text-xxs {
  font-size: 12px;
  line-height: 19px;
  text-transform: uppercase;
  letter-spacing: 1px; }

.o_esec .o_text-md {
  font-size: 18px;
  line-height: 27px; }

.o_esec .o_text-lg {
  font-size: 20px;
  line-height: 30px; }

.o_esec h1 {
  font-size: 32px;
  line-height: 41px; }

.o_esec h2 {
  font-size: 25px;
  line-height: 32px; }

.o_esec h3 {
  font-size: 20px;
  line-height: 28px; }

.o_esec h4 {
  font-size: 16px;
  line-height: 24px; }

.o_esec .o_text-caps {
  text-transform: uppercase;
  letter-spacing: 2px; }

.o_ebody {
  margin: 0px;
  padding: 0px; }

.o_ereset {
  font-size: 0 !important;
  line-height: 100%; }

.o_block {
  max-width: 600px; }

.o_col {
  display: inline-block !important;
  width: 100%;
  vertical-align: top; }

.o_col-1 {
  max-width: 92px; }

.o_col-o {
  max-width: 128px; }

.o_col-2 {
  max-width: 184px; }

.o_col-3 {
  max-width: 276px; }

.o_col-4 {
  max-width: 368px; }

.o_col-oo {
  max-width: 424px; }

.o_col-5 {
  max-width: 460px; }

.o_col-6s {
  max-width: 536px; }

.o_col-6 {
  max-width: 552px; }

/* Reset */
.o_ereset img {
  -ms-interpolation-mode: bicubic;
  display: block;
  border: 0;
  line-height: 100%;
  height: auto;
  outline: none;
  text-decoration: none; }

.o_img-full {
  width: 100%; }

.o_esec,
.o_esec table {
  -webkit-text-size-adjust: 100%;
  -ms-text-size-adjust: 100%; }

.o_esec table[align="center"] {
  margin: 0 auto; }

.o_ereset a,
.o_esec .o_inline {
  display: inline-block; }

/* Buttons */
.o_btn {
  transition: all .15s ease-in; }
  .o_btn a {
    display: block; }
  .o_btn:hover {
    transform: scale(1.1); }

.o_pbtn {
  padding: 14px 32px;
  vertical-align: top; }

.o_link {
  transition: all .15s ease-in; }
  .o_link:hover {
    opacity: .6; }

/* Colors */
.o_bg-white {
  background-color: #ffffff; }

.o_bg-default {
  background-color: #056ff0; }

.o_text-default,
a.o_text-default span,
a.o_text-default strong {
  color: #056ff0; }

.o_text-dark,
a.o_text-dark span,
a.o_text-dark strong {
  color: #212932; }

.o_text-white,
a.o_text-white span,
a.o_text-white strong {
  color: #ffffff; }

.o_text-accent,
a.o_text-accent span,
a.o_text-accent strong {
  color: #3ab7ff; }

.o_text-muted,
a.o_text-muted span,
a.o_text-muted strong {
  color: #687887; }

.o_bb-default {
  border-bottom: 2px solid #056ff0; }

.o_b-default {
  border: 4px solid #056ff0; }

.o_bb-muted {
  border-bottom: 4px solid #e9e9f1; }

.o_bb-white {
  border-bottom: 4px solid #ffffff; }

.o_br {
  border-radius: 6px; }

.o_br-max {
  border-radius: 56px; }

/* Display */
.o_hide,
.o_hide-lg {
  display: none;
  font-size: 0;
  max-height: 0;
  width: 0;
  line-height: 0;
  overflow: hidden;
  mso-hide: all;
  visibility: hidden; }

/* Alignment */
.o_text-center {
  text-align: center; }

.o_text-left {
  text-align: left; }

.o_text-right {
  text-align: right; }

.o_text-nowrap {
  white-space: nowrap; }

/* Padding */
.o_px {
  padding-left: 16px;
  padding-right: 16px; }

.o_px-xs {
  padding-left: 8px;
  padding-right: 8px; }

.o_px-md {
  padding-left: 24px;
  padding-right: 24px; }

.o_px-lg {
  padding-left: 32px;
  padding-right: 32px; }

.o_px-mg {
  padding-left: 40px;
  padding-right: 40px; }

.o_px-ng {
  padding-left: 48px;
  padding-right: 48px; }

.o_py {
  padding-top: 16px;
  padding-bottom: 16px; }

.o_py-md {
  padding-top: 24px;
  padding-bottom: 24px; }

.o_py-lg {
  padding-top: 32px;
  padding-bottom: 32px; }

.o_pt {
  padding-top: 16px; }

.o_pt-md {
  padding-top: 24px; }

.o_pt-lg {
  padding-top: 32px; }

.o_pb-xs {
  padding-bottom: 8px; }

.o_pb {
  padding-bottom: 16px; }

.o_pb-md {
  padding-bottom: 24px; }

.o_pb-lg {
  padding-bottom: 32px; }

.o_p-icon {
  padding: 12px; }

/* Margins */
.o_esec .o_mb-xs {
  margin-bottom: 8px; }

.o_esec .o_mb {
  margin-bottom: 16px; }

.o_esec .o_mb-md {
  margin-bottom: 24px; }

.o_esec .o_mb-lg {
  margin-bottom: 32px; }

.o_esec .o_mt {
  margin-top: 16px; }

.o_esec .o_mt-md {
  margin-top: 24px; }

/* Backgrounds */
.o_bg-center {
  background-position: 50% 0%;
  background-repeat: no-repeat; }

@media (max-width: 633px) {
  u ~ div {
    min-width: 100vw !important; }
  .o_hide-lg {
    display: inline-block !important;
    font-size: inherit !important;
    max-height: none !important;
    line-height: inherit !important;
    overflow: visible !important;
    width: auto !important;
    visibility: visible !important; }
  .o_hide-xs {
    display: none !important;
    font-size: 0 !important;
    max-height: 0 !important;
    width: 0 !important;
    line-height: 0 !important;
    overflow: hidden !important;
    visibility: hidden !important; }
  .o_col-xs-1 {
    max-width: 25% !important; }
  .o_col-xs-2 {
    max-width: 50% !important;
    float: left !important; }
  .o_col-xs-3 {
    max-width: 75% !important; }
  .o_col-xs-4 {
    max-width: 100% !important; }
  .o_text-xs-center {
    text-align: center !important; }
  .o_text-xs-left {
    text-align: left !important; }
    .o_text-xs-left table {
      margin-left: 0 !important;
      margin-right: auto !important; }
  .o_xs-pt {
    padding-top: 16px !important; } }

@media screen {
  .o_pbtn {
    padding: 0px !important; }
  .o_btn .o_pbtn a {
    padding: 14px 32px; }
  .o_text-sans {
    font-family: "Roboto", sans-serif !important; }
  .o_text-headline {
    font-family: "Montserrat", sans-serif !important;
    font-weight: 700 !important; }
  /* cyrillic-ext */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcrllaL-ufMOTUcv7jfgmuJg.woff2) format("woff2");
    unicode-range: U+0460-052F, U+1C80-1C88, U+20B4, U+2DE0-2DFF, U+A640-A69F, U+FE2E-FE2F; }
  /* cyrillic */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcpsnFT_2ovhuEig4Dh-CBQw.woff2) format("woff2");
    unicode-range: U+0400-045F, U+0490-0491, U+04B0-04B1, U+2116; }
  /* vietnamese */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcnv4bDVR720piddN5sbmjzs.woff2) format("woff2");
    unicode-range: U+0102-0103, U+0110-0111, U+1EA0-1EF9, U+20AB; }
  /* latin-ext */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcjrEaqfC9P2pvLXik1Kbr9s.woff2) format("woff2");
    unicode-range: U+0100-024F, U+0259, U+1E00-1EFF, U+20A0-20AB, U+20AD-20CF, U+2C60-2C7F, U+A720-A7FF; }
  /* latin */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcmaVI6zN22yiurzcBKxPjFE.woff2) format("woff2");
    unicode-range: U+0000-00FF, U+0131, U+0152-0153, U+02BB-02BC, U+02C6, U+02DA, U+02DC, U+2000-206F, U+2074, U+20AC, U+2122, U+2212, U+2215; }
  /* cyrillic-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu72xKOzY.woff2) format("woff2");
    unicode-range: U+0460-052F, U+1C80-1C88, U+20B4, U+2DE0-2DFF, U+A640-A69F, U+FE2E-FE2F; }
  /* cyrillic */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu5mxKOzY.woff2) format("woff2");
    unicode-range: U+0400-045F, U+0490-0491, U+04B0-04B1, U+2116; }
  /* greek-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7mxKOzY.woff2) format("woff2");
    unicode-range: U+1F00-1FFF; }
  /* greek */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu4WxKOzY.woff2) format("woff2");
    unicode-range: U+0370-03FF; }
  /* vietnamese */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7WxKOzY.woff2) format("woff2");
    unicode-range: U+0102-0103, U+0110-0111, U+1EA0-1EF9, U+20AB; }
  /* latin-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7GxKOzY.woff2) format("woff2");
    unicode-range: U+0100-024F, U+0259, U+1E00-1EFF, U+2020, U+20A0-20AB, U+20AD-20CF, U+2113, U+2C60-2C7F, U+A720-A7FF; }
  /* latin */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu4mxK.woff2) format("woff2");
    unicode-range: U+0000-00FF, U+0131, U+0152-0153, U+02BB-02BC, U+02C6, U+02DA, U+02DC, U+2000-206F, U+2074, U+20AC, U+2122, U+2191, U+2193, U+2212, U+2215, U+FEFF, U+FFFD; } }
</style>

    <!--[if (gte mso 9)|(IE)]>
    <xml>
     <o:OfficeDocumentSettings>
      <o:AllowPNG/>
      <o:PixelsPerInch>96</o:PixelsPerInch>
     </o:OfficeDocumentSettings>
    </xml>
    <style type="text/css">
    	.o_of { float: left; }
      .o_ereset a, .o_esec .o_inline { vertical-align: middle; }
    </style>
    <![endif]-->
  </head>
  <body class="o_ebody" style="margin: 0px;padding: 0px;">
    <table class="o_esec" role="presentation" width="100%" cellspacing="0"
      cellpadding="0" border="0"
      style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
      <tbody>
        <tr>
          <td class="o_ereset o_bg-dark o_hide"
            style="line-height: 0;display: none;font-size: 0 !important;max-height: 0;width: 0;overflow: hidden;mso-hide: all;visibility: hidden;">
            <div>İzin Talep Durum Değişiklik Bildirimi</div>
            <div>
              &nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;
            </div>
          </td>
        </tr>
        <tr>
          <td class="o_ereset o_bg-dark o_px" align="center"
            style="line-height: 100%;padding-left: 16px;padding-right: 16px;font-size: 0 !important;">
            <!--[if mso]>
            <table role="presentation" width="608" border="0" cellspacing="0" cellpadding="0" align="center">
            <tbody>
            <tr>
            <td align="left">
            <![endif]-->
            <table role="presentation" width="100%" cellspacing="0"
              cellpadding="0" border="0"
              style="max-width: 608px;-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
              <tbody>
                <tr>
                  <td
                    class="o_ereset o_bg-center o_b-default o_br o_px-md o_pt o_pb-lg"
                    align="left" background="https://webapi.alvatix.example/api/alvatix-yeni/MailClass/mail-templates/personel-sistemi/hero_dots.png"
                    style="line-height: 100%;border: 4px solid #056ff0;border-radius: 6px;padding-left: 24px;padding-right: 24px;padding-top: 16px;padding-bottom: 32px;background-position: 50% 0%;background-repeat: no-repeat;font-size: 0 !important;">
                    <!--[if mso]>
                    <table role="presentation" width="552" border="0" cellspacing="0" cellpadding="0" align="center">
                    <tbody>
                    <tr>
                    <td width="128" align="center" style="padding: 0 8px;">
                    <![endif]-->
                    <div class="o_col o_col-o o_of o_text-left"
                      style="width: 100%;vertical-align: top;max-width: 128px;text-align: left;display: inline-block !important;">
                      <div class="o_px-xs"
                        style="padding-left: 8px;padding-right: 8px;">
                        <table role="presentation" cellspacing="0"
                          cellpadding="0" border="0"
                          style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
                          <tbody>
                            <tr>
                              <td
                                style="font-size: 16px; line-height: 16px; height: 16px;">&nbsp;
                              </td>
                            </tr>
                            <tr>
                              <td
                                class="o_bg-white o_text o_text-sans o_text-dark o_p-icon o_br-max"
                                style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;background-color: #ffffff;color: #212932;border-radius: 56px;padding: 12px;font-size: 16px;line-height: 24px;">
                                <img class="o_br-max"
                                  src="https://webapi.alvatix.example/api/alvatix-yeni/MailClass/mail-templates/personel-sistemi/icon_notifications.gif" width="88"
                                  height="88" alt="Shopping Cart"
                                  style="max-width: 88px;border-radius: 56px;-ms-interpolation-mode: bicubic;display: block;border: 0;line-height: 100%;height: auto;outline: none;text-decoration: none;">
                              </td>
                            </tr>
                          </tbody>
                        </table>
                      </div>
                    </div>
                    <!--[if mso]>
                    </td>
                    <td width="424" align="left" style="padding: 0 64px 0 8px;">
                    <![endif]-->
                    <div class="o_col o_col-oo o_col-xs-4 o_of o_text-left"
                      style="width: 100%;vertical-align: top;max-width: 424px;text-align: left;display: inline-block !important;">
                      <div class="o_px-xs"
                        style="padding-left: 8px;padding-right: 8px;">
                        <p
                          class="o_text-lg o_text-sans o_text-muted o_mt o_mb-xs"
                          style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;color: #687887;margin-top: 16px;margin-bottom: 8px;font-size: 20px;line-height: 30px;">Merhaba
                          ${personelAdi},</p>
                        <h2 class="o_text-headline o_text-dark"
                          style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;font-weight: bold;color: #212932;margin-top: 0px;margin-bottom: 0px;font-size: 24px;line-height: 28px;">Oluşturduğunuz
                          <span class="o_text-accent"
                            style="color: #3ab7ff;">izin taleplerinde</span>
                          <br class="o_hide-xs">durum güncellemesi oldu</h2>
                      </div>
                    </div>
                    <!--[if mso]>
                    </td>
                    </tr>
                    <tr>
                    <td colspan="2" align="left">
                    <![endif]-->
                    <table role="presentation" width="100%" align="center"
                      cellspacing="0" cellpadding="0" border="0"
                      style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;margin: 0 auto;">
                      <tbody>
                        <tr>
                          <td class="o_bb-muted"
                            style="font-size: 24px;line-height: 24px;height: 24px;border-bottom: 4px solid #e9e9f1;">&nbsp;
                          </td>
                        </tr>
                      </tbody>
                    </table>
                    <!--[if mso]>
                    </td>
                    </tr>
                    <tr>
                    <td colspan="2" align="left" style="padding: 0 8px;">
                    <![endif]-->
                    <div class="o_px-xs o_text-left"
                      style="text-align: left;padding-left: 8px;padding-right: 8px;">
                      <p class="o_text o_text-sans o_text-muted o_mt-md o_mb-lg"
                        style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;color: #687887;margin-top: 24px;margin-bottom: 32px;font-size: 16px;line-height: 24px;">Aşağıda
                        listelenen izin taleplerinde durum değişikliği
                        yapıldı. Bu mail bilgilendirme amaçlı
                        gönderilmiştir.</p>
                    </div>
                    <!--[if mso]>
                    </td>
                    </tr>
                    </table>
                    <![endif]-->
                  </td>
                </tr>
              </tbody>
            </table>
            <!--[if mso]>
            </td>
            </tr>
            </table>
            <![endif]-->
          </td>
        </tr>

        ${izinTalepSatirlari}


        <tr>
          <td class="o_ereset o_bg-dark"
            style="font-size: 24px; line-height: 24px; height: 24px;">&nbsp;
          </td>
        </tr>
        <tr>
          <td class="o_ereset o_bg-dark o_px-ng o_pt o_pb-lg" align="center"
            style="line-height: 100%;padding-left: 48px;padding-right: 48px;padding-top: 16px;padding-bottom: 32px;font-size: 0 !important;">
            <!--[if mso]>
            <table role="presentation" width="536" border="0" cellspacing="0" cellpadding="0" align="center">
            <tbody>
            <tr>
            <td align="left">
            <![endif]-->
            <div class="o_col-6s o_text-sans o_text-xs" style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;max-width: 536px;font-size: 14px;line-height: 21px;margin-top: 15px;">
              <p class="o_text-muted o_mb-md" style="color: #687887;margin-top: 0px;margin-bottom: 24px;">©${year} örnek firma | Bu mail örnek firma / personel sistemi tarafından gönderilmiştir. <br>
             </p>
             </div>
            <!--[if mso]>
            </td>
            </tr>
            </table>
            <![endif]-->
            <div class="o_hide-xs"
              style="font-size: 64px; line-height: 64px; height: 64px;">&nbsp;
            </div>
          </td>
        </tr>
      </tbody>
    </table>
  </body>
</html>

""";

        /// <summary>
        /// Advance template with the same layout and styles as IzinSablonu but advance wording and
        /// the ${avansTalepSatirlari} marker; ${personelAdi} and ${year} are replaced the same way.
        /// The marker sits between the header row and the footer rows, so the inserted tr fragments
        /// become rows of the body table.
        /// </summary>
        private const string AvansSablonu = """
<!doctype html>
<html lang="en" xmlns:v="urn:schemas-microsoft-com:vml"
  xmlns:o="urn:schemas-microsoft-com:office:office">
  <head>
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8">
    <meta name="viewport"
      content="width=device-width, initial-scale=1, shrink-to-fit=no">
    <meta name="format-detection" content="telephone=no">
    <meta name="format-detection" content="date=no">
    <meta name="format-detection" content="address=no">
    <meta name="format-detection" content="email=no">
    <meta http-equiv="X-UA-Compatible" content="IE=edge">
    <meta name="x-apple-disable-message-reformatting">
    <meta charset="utf-8">
    <title>Avans Talep Bilgilendirmesi</title>
    <style type="text/css">/* Typography */
.o_text-sans {
  font-family: Arial,"Helvetica Neue",Helvetica,sans-serif;
  word-break: break-word; }

.o_text-headline {
  font-family: Arial,"Helvetica Neue",Helvetica,sans-serif;
  word-break: break-word;
  font-weight: bold; }

.o_ereset p,
.o_ereset li,
.o_ereset h1,
.o_ereset h2,
.o_ereset h3,
.o_ereset h4,
.o_ereset h5,
.o_ereset h6 {
  Margin-top: 0px;
  Margin-bottom: 0px; }

.o_ereset a,
.o_ereset a:visited {
  text-decoration: none;
  outline: none; }

.o_esec .o_underline {
  text-decoration: underline; }

.o_esec .o_underline:hover {
  text-decoration: none !important; }

.o_esec .o_linethrough {
  text-decoration: line-through; }

.o_esec .o_nowrap {
  white-space: nowrap; }

/* Default Sizes  */
.o_esec .o_text {
  font-size: 16px;
  line-height: 24px; }

.o_esec .o_text-xs {
  font-size: 14px;
  line-height: 21px; }

.o_text-xxs {
  font-size: 12px;
  line-height: 19px;
  text-transform: uppercase;
  letter-spacing: 1px; }

.o_esec .o_text-md {
  font-size: 18px;
  line-height: 27px; }

.o_esec .o_text-lg {
  font-size: 20px;
  line-height: 30px; }

.o_esec h1 {
  font-size: 32px;
  line-height: 41px; }

.o_esec h2 {
  font-size: 25px;
  line-height: 32px; }

.o_esec h3 {
  font-size: 20px;
  line-height: 28px; }

.o_esec h4 {
  font-size: 16px;
  line-height: 24px; }

.o_esec .o_text-caps {
  text-transform: uppercase;
  letter-spacing: 2px; }

.o_ebody {
  margin: 0px;
  padding: 0px; }

.o_ereset {
  font-size: 0 !important;
  line-height: 100%; }

.o_block {
  max-width: 600px; }

.o_col {
  display: inline-block !important;
  width: 100%;
  vertical-align: top; }

.o_col-1 {
  max-width: 92px; }

.o_col-o {
  max-width: 128px; }

.o_col-2 {
  max-width: 184px; }

.o_col-3 {
  max-width: 276px; }

.o_col-4 {
  max-width: 368px; }

.o_col-oo {
  max-width: 424px; }

.o_col-5 {
  max-width: 460px; }

.o_col-6s {
  max-width: 536px; }

.o_col-6 {
  max-width: 552px; }

/* Reset */
.o_ereset img {
  -ms-interpolation-mode: bicubic;
  display: block;
  border: 0;
  line-height: 100%;
  height: auto;
  outline: none;
  text-decoration: none; }

.o_img-full {
  width: 100%; }

.o_esec,
.o_esec table {
  -webkit-text-size-adjust: 100%;
  -ms-text-size-adjust: 100%; }

.o_esec table[align="center"] {
  margin: 0 auto; }

.o_ereset a,
.o_esec .o_inline {
  display: inline-block; }

/* Buttons */
.o_btn {
  transition: all .15s ease-in; }
  .o_btn a {
    display: block; }
  .o_btn:hover {
    transform: scale(1.1); }

.o_pbtn {
  padding: 14px 32px;
  vertical-align: top; }

.o_link {
  transition: all .15s ease-in; }
  .o_link:hover {
    opacity: .6; }

/* Colors */
.o_bg-white {
  background-color: #ffffff; }

.o_bg-default {
  background-color: #056ff0; }

.o_text-default,
a.o_text-default span,
a.o_text-default strong {
  color: #056ff0; }

.o_text-dark,
a.o_text-dark span,
a.o_text-dark strong {
  color: #212932; }

.o_text-white,
a.o_text-white span,
a.o_text-white strong {
  color: #ffffff; }

.o_text-accent,
a.o_text-accent span,
a.o_text-accent strong {
  color: #3ab7ff; }

.o_text-muted,
a.o_text-muted span,
a.o_text-muted strong {
  color: #687887; }

.o_bb-default {
  border-bottom: 2px solid #056ff0; }

.o_b-default {
  border: 4px solid #056ff0; }

.o_bb-muted {
  border-bottom: 4px solid #e9e9f1; }

.o_bb-white {
  border-bottom: 4px solid #ffffff; }

.o_br {
  border-radius: 6px; }

.o_br-max {
  border-radius: 56px; }

/* Display */
.o_hide,
.o_hide-lg {
  display: none;
  font-size: 0;
  max-height: 0;
  width: 0;
  line-height: 0;
  overflow: hidden;
  mso-hide: all;
  visibility: hidden; }

/* Alignment */
.o_text-center {
  text-align: center; }

.o_text-left {
  text-align: left; }

.o_text-right {
  text-align: right; }

.o_text-nowrap {
  white-space: nowrap; }

/* Padding */
.o_px {
  padding-left: 16px;
  padding-right: 16px; }

.o_px-xs {
  padding-left: 8px;
  padding-right: 8px; }

.o_px-md {
  padding-left: 24px;
  padding-right: 24px; }

.o_px-lg {
  padding-left: 32px;
  padding-right: 32px; }

.o_px-mg {
  padding-left: 40px;
  padding-right: 40px; }

.o_px-ng {
  padding-left: 48px;
  padding-right: 48px; }

.o_py {
  padding-top: 16px;
  padding-bottom: 16px; }

.o_py-md {
  padding-top: 24px;
  padding-bottom: 24px; }

.o_py-lg {
  padding-top: 32px;
  padding-bottom: 32px; }

.o_pt {
  padding-top: 16px; }

.o_pt-md {
  padding-top: 24px; }

.o_pt-lg {
  padding-top: 32px; }

.o_pb-xs {
  padding-bottom: 8px; }

.o_pb {
  padding-bottom: 16px; }

.o_pb-md {
  padding-bottom: 24px; }

.o_pb-lg {
  padding-bottom: 32px; }

.o_p-icon {
  padding: 12px; }

/* Margins */
.o_esec .o_mb-xs {
  margin-bottom: 8px; }

.o_esec .o_mb {
  margin-bottom: 16px; }

.o_esec .o_mb-md {
  margin-bottom: 24px; }

.o_esec .o_mb-lg {
  margin-bottom: 32px; }

.o_esec .o_mt {
  margin-top: 16px; }

.o_esec .o_mt-md {
  margin-top: 24px; }

/* Backgrounds */
.o_bg-center {
  background-position: 50% 0%;
  background-repeat: no-repeat; }

@media (max-width: 633px) {
  u ~ div {
    min-width: 100vw !important; }
  .o_hide-lg {
    display: inline-block !important;
    font-size: inherit !important;
    max-height: none !important;
    line-height: inherit !important;
    overflow: visible !important;
    width: auto !important;
    visibility: visible !important; }
  .o_hide-xs {
    display: none !important;
    font-size: 0 !important;
    max-height: 0 !important;
    width: 0 !important;
    line-height: 0 !important;
    overflow: hidden !important;
    visibility: hidden !important; }
  .o_col-xs-1 {
    max-width: 25% !important; }
  .o_col-xs-2 {
    max-width: 50% !important;
    float: left !important; }
  .o_col-xs-3 {
    max-width: 75% !important; }
  .o_col-xs-4 {
    max-width: 100% !important; }
  .o_text-xs-center {
    text-align: center !important; }
  .o_text-xs-left {
    text-align: left !important; }
    .o_text-xs-left table {
      margin-left: 0 !important;
      margin-right: auto !important; }
  .o_xs-pt {
    padding-top: 16px !important; } }

@media screen {
  .o_pbtn {
    padding: 0px !important; }
  .o_btn .o_pbtn a {
    padding: 14px 32px; }
  .o_text-sans {
    font-family: "Roboto", sans-serif !important; }
  .o_text-headline {
    font-family: "Montserrat", sans-serif !important;
    font-weight: 700 !important; }
  /* cyrillic-ext */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcrllaL-ufMOTUcv7jfgmuJg.woff2) format("woff2");
    unicode-range: U+0460-052F, U+1C80-1C88, U+20B4, U+2DE0-2DFF, U+A640-A69F, U+FE2E-FE2F; }
  /* cyrillic */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcpsnFT_2ovhuEig4Dh-CBQw.woff2) format("woff2");
    unicode-range: U+0400-045F, U+0490-0491, U+04B0-04B1, U+2116; }
  /* vietnamese */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcnv4bDVR720piddN5sbmjzs.woff2) format("woff2");
    unicode-range: U+0102-0103, U+0110-0111, U+1EA0-1EF9, U+20AB; }
  /* latin-ext */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcjrEaqfC9P2pvLXik1Kbr9s.woff2) format("woff2");
    unicode-range: U+0100-024F, U+0259, U+1E00-1EFF, U+20A0-20AB, U+20AD-20CF, U+2C60-2C7F, U+A720-A7FF; }
  /* latin */
  @font-face {
    font-family: 'Montserrat';
    font-style: normal;
    font-weight: 700;
    src: local("Montserrat Bold"), local("Montserrat-Bold"), url(https://fonts.gstatic.com/s/montserrat/v12/IQHow_FEYlDC4Gzy_m8fcmaVI6zN22yiurzcBKxPjFE.woff2) format("woff2");
    unicode-range: U+0000-00FF, U+0131, U+0152-0153, U+02BB-02BC, U+02C6, U+02DA, U+02DC, U+2000-206F, U+2074, U+20AC, U+2122, U+2212, U+2215; }
  /* cyrillic-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu72xKOzY.woff2) format("woff2");
    unicode-range: U+0460-052F, U+1C80-1C88, U+20B4, U+2DE0-2DFF, U+A640-A69F, U+FE2E-FE2F; }
  /* cyrillic */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu5mxKOzY.woff2) format("woff2");
    unicode-range: U+0400-045F, U+0490-0491, U+04B0-04B1, U+2116; }
  /* greek-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7mxKOzY.woff2) format("woff2");
    unicode-range: U+1F00-1FFF; }
  /* greek */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu4WxKOzY.woff2) format("woff2");
    unicode-range: U+0370-03FF; }
  /* vietnamese */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7WxKOzY.woff2) format("woff2");
    unicode-range: U+0102-0103, U+0110-0111, U+1EA0-1EF9, U+20AB; }
  /* latin-ext */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu7GxKOzY.woff2) format("woff2");
    unicode-range: U+0100-024F, U+0259, U+1E00-1EFF, U+2020, U+20A0-20AB, U+20AD-20CF, U+2113, U+2C60-2C7F, U+A720-A7FF; }
  /* latin */
  @font-face {
    font-family: 'Roboto';
    font-style: normal;
    font-weight: 400;
    src: local("Roboto"), local("Roboto-Regular"), url(https://fonts.gstatic.com/s/roboto/v18/KFOmCnqEu92Fr1Mu4mxK.woff2) format("woff2");
    unicode-range: U+0000-00FF, U+0131, U+0152-0153, U+02BB-02BC, U+02C6, U+02DA, U+02DC, U+2000-206F, U+2074, U+20AC, U+2122, U+2191, U+2193, U+2212, U+2215, U+FEFF, U+FFFD; } }
</style>

    <!--[if (gte mso 9)|(IE)]>
    <xml>
     <o:OfficeDocumentSettings>
      <o:AllowPNG/>
      <o:PixelsPerInch>96</o:PixelsPerInch>
     </o:OfficeDocumentSettings>
    </xml>
    <style type="text/css">
    	.o_of { float: left; }
      .o_ereset a, .o_esec .o_inline { vertical-align: middle; }
    </style>
    <![endif]-->
  </head>
  <body class="o_ebody" style="margin: 0px;padding: 0px;">
    <table class="o_esec" role="presentation" width="100%" cellspacing="0"
      cellpadding="0" border="0"
      style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
      <tbody>
        <tr>
          <td class="o_ereset o_bg-dark o_hide"
            style="line-height: 0;display: none;font-size: 0 !important;max-height: 0;width: 0;overflow: hidden;mso-hide: all;visibility: hidden;">
            <div>Avans Talep Durum Değişiklik Bildirimi</div>
            <div>
              &nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;
            </div>
          </td>
        </tr>
        <tr>
          <td class="o_ereset o_bg-dark o_px" align="center"
            style="line-height: 100%;padding-left: 16px;padding-right: 16px;font-size: 0 !important;">
            <!--[if mso]>
            <table role="presentation" width="608" border="0" cellspacing="0" cellpadding="0" align="center">
            <tbody>
            <tr>
            <td align="left">
            <![endif]-->
            <table role="presentation" width="100%" cellspacing="0"
              cellpadding="0" border="0"
              style="max-width: 608px;-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
              <tbody>
                <tr>
                  <td
                    class="o_ereset o_bg-center o_b-default o_br o_px-md o_pt o_pb-lg"
                    align="left" background="https://webapi.alvatix.example/api/alvatix-yeni/MailClass/mail-templates/personel-sistemi/hero_dots.png"
                    style="line-height: 100%;border: 4px solid #056ff0;border-radius: 6px;padding-left: 24px;padding-right: 24px;padding-top: 16px;padding-bottom: 32px;background-position: 50% 0%;background-repeat: no-repeat;font-size: 0 !important;">
                    <!--[if mso]>
                    <table role="presentation" width="552" border="0" cellspacing="0" cellpadding="0" align="center">
                    <tbody>
                    <tr>
                    <td width="128" align="center" style="padding: 0 8px;">
                    <![endif]-->
                    <div class="o_col o_col-o o_of o_text-left"
                      style="width: 100%;vertical-align: top;max-width: 128px;text-align: left;display: inline-block !important;">
                      <div class="o_px-xs"
                        style="padding-left: 8px;padding-right: 8px;">
                        <table role="presentation" cellspacing="0"
                          cellpadding="0" border="0"
                          style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;">
                          <tbody>
                            <tr>
                              <td
                                style="font-size: 16px; line-height: 16px; height: 16px;">&nbsp;
                              </td>
                            </tr>
                            <tr>
                              <td
                                class="o_bg-white o_text o_text-sans o_text-dark o_p-icon o_br-max"
                                style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;background-color: #ffffff;color: #212932;border-radius: 56px;padding: 12px;font-size: 16px;line-height: 24px;">
                                <img class="o_br-max"
                                  src="https://webapi.alvatix.example/api/alvatix-yeni/MailClass/mail-templates/personel-sistemi/icon_notifications.gif" width="88"
                                  height="88" alt="Shopping Cart"
                                  style="max-width: 88px;border-radius: 56px;-ms-interpolation-mode: bicubic;display: block;border: 0;line-height: 100%;height: auto;outline: none;text-decoration: none;">
                              </td>
                            </tr>
                          </tbody>
                        </table>
                      </div>
                    </div>
                    <!--[if mso]>
                    </td>
                    <td width="424" align="left" style="padding: 0 64px 0 8px;">
                    <![endif]-->
                    <div class="o_col o_col-oo o_col-xs-4 o_of o_text-left"
                      style="width: 100%;vertical-align: top;max-width: 424px;text-align: left;display: inline-block !important;">
                      <div class="o_px-xs"
                        style="padding-left: 8px;padding-right: 8px;">
                        <p
                          class="o_text-lg o_text-sans o_text-muted o_mt o_mb-xs"
                          style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;color: #687887;margin-top: 16px;margin-bottom: 8px;font-size: 20px;line-height: 30px;">Merhaba
                          ${personelAdi},</p>
                        <h2 class="o_text-headline o_text-dark"
                          style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;font-weight: bold;color: #212932;margin-top: 0px;margin-bottom: 0px;font-size: 24px;line-height: 28px;">Oluşturduğunuz
                          <span class="o_text-accent"
                            style="color: #3ab7ff;">avans taleplerinde</span>
                          <br class="o_hide-xs">durum güncellemesi oldu</h2>
                      </div>
                    </div>
                    <!--[if mso]>
                    </td>
                    </tr>
                    <tr>
                    <td colspan="2" align="left">
                    <![endif]-->
                    <table role="presentation" width="100%" align="center"
                      cellspacing="0" cellpadding="0" border="0"
                      style="-webkit-text-size-adjust: 100%;-ms-text-size-adjust: 100%;margin: 0 auto;">
                      <tbody>
                        <tr>
                          <td class="o_bb-muted"
                            style="font-size: 24px;line-height: 24px;height: 24px;border-bottom: 4px solid #e9e9f1;">&nbsp;
                          </td>
                        </tr>
                      </tbody>
                    </table>
                    <!--[if mso]>
                    </td>
                    </tr>
                    <tr>
                    <td colspan="2" align="left" style="padding: 0 8px;">
                    <![endif]-->
                    <div class="o_px-xs o_text-left"
                      style="text-align: left;padding-left: 8px;padding-right: 8px;">
                      <p class="o_text o_text-sans o_text-muted o_mt-md o_mb-lg"
                        style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;color: #687887;margin-top: 24px;margin-bottom: 32px;font-size: 16px;line-height: 24px;">Aşağıda
                        listelenen avans taleplerinde durum değişikliği
                        yapıldı. Bu mail bilgilendirme amaçlı
                        gönderilmiştir.</p>
                    </div>
                    <!--[if mso]>
                    </td>
                    </tr>
                    </table>
                    <![endif]-->
                  </td>
                </tr>
              </tbody>
            </table>
            <!--[if mso]>
            </td>
            </tr>
            </table>
            <![endif]-->
          </td>
        </tr>

        ${avansTalepSatirlari}


        <tr>
          <td class="o_ereset o_bg-dark"
            style="font-size: 24px; line-height: 24px; height: 24px;">&nbsp;
          </td>
        </tr>
        <tr>
          <td class="o_ereset o_bg-dark o_px-ng o_pt o_pb-lg" align="center"
            style="line-height: 100%;padding-left: 48px;padding-right: 48px;padding-top: 16px;padding-bottom: 32px;font-size: 0 !important;">
            <!--[if mso]>
            <table role="presentation" width="536" border="0" cellspacing="0" cellpadding="0" align="center">
            <tbody>
            <tr>
            <td align="left">
            <![endif]-->
            <div class="o_col-6s o_text-sans o_text-xs" style="font-family: Arial,&quot;Helvetica Neue&quot;,Helvetica,sans-serif;word-break: break-word;max-width: 536px;font-size: 14px;line-height: 21px;margin-top: 15px;">
              <p class="o_text-muted o_mb-md" style="color: #687887;margin-top: 0px;margin-bottom: 24px;">©${year} örnek firma | Bu mail örnek firma / personel sistemi tarafından gönderilmiştir. <br>
             </p>
             </div>
            <!--[if mso]>
            </td>
            </tr>
            </table>
            <![endif]-->
            <div class="o_hide-xs"
              style="font-size: 64px; line-height: 64px; height: 64px;">&nbsp;
            </div>
          </td>
        </tr>
      </tbody>
    </table>
  </body>
</html>

""";
    }
}
