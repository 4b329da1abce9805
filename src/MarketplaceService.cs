/*
 * Stores per-marketplace settings as JSON text in a SQL Server table and uses the stored
 * "hepsiburada" entry to call the marketplace's REST endpoints for orders, products, categories,
 * brands, customer questions and invoice links. Most API methods load those settings through
 * GetPazaryeriSettingsAsync, build an HTTP Basic header from api_key and api_secret, send through
 * the one shared HttpClient, and return either the parsed JSON body or an anonymous object with
 * success and message. A hepsiburada row holding api_key and api_secret must be saved through
 * SaveMarketplaceSettingsAsync before any API call can authenticate. Category and brand matches
 * are upserted into their own tables, keyed by ERP code. Most public methods turn exceptions into
 * message objects, but the table, settings-listing and match-saving methods let them propagate.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace alvatix
{
    /// <summary>
    /// The instance keeps only the connection string and one HttpClient; every database method
    /// opens and disposes its own SqlConnection, so calls share no database state.
    /// </summary>
    public class MarketplaceService
    {
        /// <summary>
        /// Passed to every SqlConnection created in this class.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Created once per service instance and reused for every request. Credentials and
        /// User-Agent go on each HttpRequestMessage rather than on the client, so the client
        /// carries no per-call headers.
        /// </summary>
        private readonly HttpClient _httpClient;

        public MarketplaceService(string connectionString)
        {
            _connectionString = connectionString;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Creates only CALDEVAN_pazaryeri_bilgileri, and only when no user table (xtype 'U') of
        /// that name exists. Repeated calls after the first do nothing.
        /// </summary>
        public async Task EnsureTableExistsAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // create_date is filled by the column default on insert. Nothing in this class writes
            // update_date for this table, so it stays NULL.
            string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_pazaryeri_bilgileri' AND xtype='U')
                BEGIN
                    CREATE TABLE CALDEVAN_pazaryeri_bilgileri (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        pazaryeri NVARCHAR(50) NOT NULL,
                        veri NVARCHAR(MAX) NULL,
                        create_date DATETIME DEFAULT GETDATE(),
                        update_date DATETIME NULL
                    )
                END";
            using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// Returns one anonymous object per row, with veri parsed into a JsonElement so callers
        /// receive structured JSON instead of a string. There is no try/catch, so connection errors
        /// and malformed veri JSON reach the caller.
        /// </summary>
        public async Task<object> GetMarketplaceSettingsAsync(string pazaryeri = null)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "SELECT id, pazaryeri, veri FROM CALDEVAN_pazaryeri_bilgileri";
            // The WHERE clause and its parameter are added under the same condition, so they stay
            // in step. Null and "" both mean all rows.
            if (!string.IsNullOrEmpty(pazaryeri)) sql += " WHERE pazaryeri = @pz";
            
            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            if (!string.IsNullOrEmpty(pazaryeri)) cmd.Parameters.AddWithValue("@pz", pazaryeri);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new {
                    id = reader["id"],
                    pazaryeri = reader["pazaryeri"]?.ToString(),
                    veri = JsonDocument.Parse(reader["veri"]?.ToString() ?? "{}").RootElement
                });
            }
            return list;
        }

        /// <summary>
        /// Writes the payload's "veri" object as JSON text under the payload's "pazaryeri" name.
        /// Serializing a JsonElement writes its JSON unchanged. For example,
        /// {"pazaryeri":"hepsiburada","veri":{"api_key":"k"}} stores {"api_key":"k"} in the
        /// hepsiburada row. A missing property makes GetProperty throw, which is returned as an
        /// error object.
        /// </summary>
        public async Task<object> SaveMarketplaceSettingsAsync(JsonElement payload)
        {
            try
            {
                string pazaryeri = payload.GetProperty("pazaryeri").GetString() ?? "";
                string veriStr = JsonSerializer.Serialize(payload.GetProperty("veri"));

                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // The UPDATE touches every row with that pazaryeri name. The INSERT runs only when
                // no such row exists.
                string sql = @"
                    IF EXISTS (SELECT 1 FROM CALDEVAN_pazaryeri_bilgileri WHERE pazaryeri = @pz)
                    BEGIN
                        UPDATE CALDEVAN_pazaryeri_bilgileri SET veri = @veri WHERE pazaryeri = @pz
                    END
                    ELSE
                    BEGIN
                        INSERT INTO CALDEVAN_pazaryeri_bilgileri (pazaryeri, veri) VALUES (@pz, @veri)
                    END";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@pz", pazaryeri);
                cmd.Parameters.AddWithValue("@veri", veriStr);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                // Here success is the string "success" or "error", while the marketplace API
                // methods use a boolean. Callers must check the type each method returns.
                return new { success = "success", message = pazaryeri + " pazar yeri ayarları başarıyla kaydedildi." };
            }
            catch (Exception ex)
            {
                return new { success = "error", message = ex.Message };
            }
        }

        /// <summary>
        /// Lists orders or packages for the date range and order type in payload.requestData. Only
        /// the first page of up to 100 records is requested.
        /// </summary>
        public async Task<object> GetHepsiburadaOrdersAsync(JsonElement payload)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                // GetPazaryeriSettingsAsync returns default(JsonElement) when no row or NULL veri
                // exists. Only this method checks for that case; in the others, GetProperty on an
                // Undefined element throws InvalidOperationException, which their catch blocks
                // return as the message.
                if (settings.ValueKind == JsonValueKind.Undefined) return new { success = false, message = "Hepsiburada ayarları bulunamadı." };

                // The api_key value also serves as the merchant id in the URL path.
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                // "AlvaTix/1.0" is used when userAgent is missing or null.
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                
                // Builds Basic credentials as base64 of "key:secret". For key "k" and secret "s",
                // the bytes of "k:s" encode to "azpz".
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                var requestData = payload.GetProperty("requestData");
                // tarihAraligi must be an array with at least two string elements: index 0 is the
                // start and index 1 the end. A shorter array throws, and the catch returns the
                // error.
                string beginDateStr = requestData.GetProperty("tarihAraligi")[0].GetString() ?? "";
                string endDateStr = requestData.GetProperty("tarihAraligi")[1].GetString() ?? "";
                string ordertype = requestData.TryGetProperty("teklifTur", out var tt) ? tt.GetString() ?? "" : "";
                
                // DateTime.Parse uses the current culture. Unparseable text throws
                // FormatException, which the catch below returns.
                DateTime beginDate = DateTime.Parse(beginDateStr);
                DateTime endDate = DateTime.Parse(endDateStr);
                
                // Seconds are dropped by the format. EscapeDataString later turns the space into
                // %20 and each colon into %3A.
                string bd = beginDate.ToString("yyyy-MM-dd HH:mm");
                string ed = endDate.ToString("yyyy-MM-dd HH:mm");

                string endpoint;
                // These six values route to the packages path. The check is case-sensitive, so
                // "Shipped" falls to the orders path. In the orders path, "" gives
                // .../merchantid/{key}, and any other value such as "foo" is appended as
                // .../merchantid/{key}/foo.
                string[] packageOrderTypes = new[] { "delivered", "shipped", "missing-invoice", "undelivered", "cancelled", "paymentawaiting" };
                
                if (packageOrderTypes.Contains(ordertype))
                    endpoint = $"https://oms-external.hepsiburada.com/packages/merchantid/{apiKey}/{ordertype}?begindate={System.Uri.EscapeDataString(bd)}&enddate={System.Uri.EscapeDataString(ed)}&offset=0&limit=100";
                else
                    endpoint = $"https://oms-external.hepsiburada.com/orders/merchantid/{apiKey}{(string.IsNullOrEmpty(ordertype) ? "" : "/" + ordertype)}?begindate={System.Uri.EscapeDataString(bd)}&enddate={System.Uri.EscapeDataString(ed)}&offset=0&limit=100";

                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                // TryAddWithoutValidation sends the configured string as is, even if it would not
                // parse as a User-Agent product token.
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                // On a non-success status only the status code is reported; the response body is
                // not read.
                if (!response.IsSuccessStatusCode) return new { success = false, message = $"API Hatası: {response.StatusCode}" };

                // A non-JSON body makes Deserialize throw JsonException, which ends in the catch
                // below.
                var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return new { success = true, result = json };
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Fetches the first page of up to 100 products. The body is parsed and returned whatever
        /// the HTTP status, so callers receive the API's own error payload when there is one. The
        /// payload argument is not read.
        /// </summary>
        public async Task<object> GetHepsiburadaProductsAsync(JsonElement payload)
        {
            try {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));
                
                string endpoint = "https://mpop.hepsiburada.com/product/api/products/search?version=1&page=0&size=100";
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                return JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception ex) { return new { success = false, message = ex.Message }; }
        }

        /// <summary>
        /// Uploads payload.productsToAdd as a JSON file. If the API reports success, waits, then
        /// fetches the import status by tracking id once and returns it. Otherwise it returns the
        /// upload response itself.
        /// </summary>
        public async Task<object> SendProductsToHepsiburadaAsync(JsonElement payload)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                // The JSON array becomes the bytes of a multipart part named "file" with file name
                // urun.json and content type application/json.
                string jsonArray = JsonSerializer.Serialize(payload.GetProperty("productsToAdd"));

                using var content = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(Encoding.UTF8.GetBytes(jsonArray));
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
                content.Add(fileContent, "file", "urun.json");

                string endpoint = "https://mpop.hepsiburada.com/product/api/products/import?version=1";
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                request.Content = content;

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                // GetBoolean throws if "success" is present but not a JSON boolean, and the catch
                // returns that. A missing or false flag returns the upload response unchanged.
                if (json.TryGetProperty("success", out var s) && s.GetBoolean())
                {
                    string trackingId = json.GetProperty("data").GetProperty("trackingId").GetString() ?? "";
                    // The status call is made once after a fixed 5000 ms wait. Its reply, whether
                    // the import has finished or not, is the method's result.
                    await Task.Delay(5000);
                    string statusEndpoint = $"https://mpop.hepsiburada.com/product/api/products/status/{trackingId}?version=1&page=0&size=1000";
                    using var statusReq = new HttpRequestMessage(HttpMethod.Get, statusEndpoint);
                    statusReq.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                    statusReq.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                    var statusResponse = await _httpClient.SendAsync(statusReq).ConfigureAwait(false);
                    return JsonSerializer.Deserialize<JsonElement>(await statusResponse.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
                return json;
            }
            catch (Exception ex) {
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// For each entry in payload.requestData, finds the ERP invoice linked to the order number,
        /// builds a PDF link for the configured e-invoice integrator, and PUTs that link to the
        /// package's invoice endpoint. An entry is added to results only when a PDF link was built.
        /// Orders with no matching ERP row, or settings with an unrecognised integrator, leave no
        /// trace in the results. An exception on any order stops the loop and returns only the
        /// message, dropping results gathered so far.
        /// </summary>
        public async Task<object> ConnectOrderToInvoiceAsync(JsonElement payload)
        {
            var results = new List<object>();
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada").ConfigureAwait(false);
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));
                
                // Integrator Setting
                string integrator = settings.TryGetProperty("eFaturaEntegrator", out var ie) ? ie.GetString() ?? "" : "";

                var requestData = payload.GetProperty("requestData");
                using var conn = new SqlConnection(_connectionString);
                // One connection serves every iteration, so each reader must be closed before the
                // next command runs on it.
                await conn.OpenAsync();

                foreach (var invoice in requestData.EnumerateArray())
                {
                    // siparisNumarasi is looked up in the ERP, while packagenumber from
                    // siparisVerisi forms the marketplace URL; both must be strings or GetString
                    // throws.
                    string orderNo = invoice.GetProperty("siparisNumarasi").GetString() ?? "";
                    string packNo = invoice.GetProperty("siparisVerisi").GetProperty("packagenumber").GetString() ?? "";

                    // The order number may match sip_belgeno, sip_aciklama or sip_aciklama2. TOP 1
                    // has no ORDER BY, so when several stock movements match, SQL Server decides
                    // which one is used. ettn comes from the invoice movement's cha_uuid, and vkn
                    // from the account's cari_vdaire_no.
                    string sql = @"
                            SELECT TOP 1 sth_fat_uid, 
                                (SELECT cha_uuid FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = sth_fat_uid) AS ettn,
                                (SELECT cari_vdaire_no FROM CARI_HESAPLAR WHERE cari_kod = sth_cari_kodu) AS vkn
                            FROM STOK_HAREKETLERI 
                            WHERE sth_sip_uid IN (SELECT sip_Guid FROM SIPARISLER WHERE (sip_belgeno = @o OR sip_aciklama = @o OR sip_aciklama2 = @o))";
                            
                    using(var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@o", orderNo);
                        using(var reader = await cmd.ExecuteReaderAsync())
                        {
                            if(await reader.ReadAsync())
                            {
                                // A NULL column comes back as DBNull, whose ToString is "", so an
                                // unmatched subquery yields an empty string.
                                string ettn = reader["ettn"]?.ToString() ?? "";
                                string vkn = reader["vkn"]?.ToString() ?? "";
                                string pdfUrl = await GetInvoicePdfUrlAsync(integrator, ettn, vkn).ConfigureAwait(false);
                                
                                if (!string.IsNullOrEmpty(pdfUrl))
                                {
                                    // The PUT body is {"invoiceLink": pdfUrl}. The per-order
                                    // outcome depends only on the HTTP status.
                                    string hbUrl = $"https://oms-external.hepsiburada.com/packages/merchantid/{apiKey}/packagenumber/{packNo}/invoice";
                                    using var hbReq = new HttpRequestMessage(HttpMethod.Put, hbUrl);
                                    hbReq.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                                    hbReq.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                                    hbReq.Content = new StringContent(JsonSerializer.Serialize(new { invoiceLink = pdfUrl }), Encoding.UTF8, "application/json");
                                    
                                    var hbRes = await _httpClient.SendAsync(hbReq).ConfigureAwait(false);
                                    if (hbRes.IsSuccessStatusCode) results.Add(new { orderNo, status = "success", message = "Fatura HB'ye iletildi." });
                                    else results.Add(new { orderNo, status = "error", message = "HB API Hatası: " + hbRes.StatusCode });
                                }
                            }
                            // Disposing through the using block would also close the reader.
                            // Without MARS, a SqlConnection allows only one open reader, so it
                            // must be closed before the next iteration's ExecuteReaderAsync.
                            reader.Close();
                        }
                    }
                }
                // The overall success is the string "success" even when some per-order entries
                // carry status "error".
                return new { success = "success", result = results };
            }
            catch (Exception ex) { return new { success = false, message = ex.Message }; }
        }

        /// <summary>
        /// Maps the integrator setting to a PDF URL with ettn and vkn inserted. Only the exact,
        /// case-sensitive values "alvaTix" and "mikro" are recognised; anything else returns "",
        /// which callers treat as no invoice.
        /// </summary>
        private async Task<string> GetInvoicePdfUrlAsync(string integrator, string ettn, string vkn)
        {
            if (integrator == "alvaTix") return $"https://api.einvoice-portal.example/fatura/pdf/{ettn}?vkn={vkn}";
            else if (integrator == "mikro") return $"https://mikro-pdf.invoice-integrator.example/{ettn}/{vkn}";
            return "";
        }

        /// <summary>
        /// Fetches up to 2000 active, available leaf categories in one request. Each item is
        /// returned as a dictionary of its fields plus an "id" key. Values in the dictionary are
        /// JsonElement objects, which System.Text.Json produces for object-typed values.
        /// </summary>
        public async Task<object> GetHepsiburadaAllCategoriesAsync()
        {
            try {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada").ConfigureAwait(false);
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));
                
                string url = "https://mpop.hepsiburada.com/product/api/categories/get-all-categories?leaf=true&status=ACTIVE&available=true&version=1&page=0&size=2000";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                
                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                
                // ToList runs the Select inside the try, so a missing categoryId or a bad item is
                // caught here instead of surfacing later when the caller enumerates.
                return json.GetProperty("data").EnumerateArray().Select(x => {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(x.GetRawText()) ?? new Dictionary<string, object>();
                    // GetRawText plus Trim gives the same "id" for numeric and string ids: 123
                    // yields "123", and "123" in quotes also yields "123".
                    dict["id"] = x.GetProperty("categoryId").GetRawText().Trim('"');
                    return dict;
                }).ToList();
            } catch (Exception ex) {
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Searches brands with optional paging and name filter and returns the parsed response as
        /// is.
        /// </summary>
        public async Task<object> GetHepsiburadaBrandsAsync(JsonElement payload)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada").ConfigureAwait(false);
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                // Parameters are read from requestData when present, otherwise from the payload
                // itself. For example, {"page":2} gives page 2 and size 100. A non-numeric page or
                // size makes GetInt32 throw, which is caught.
                var requestData = payload.TryGetProperty("requestData", out var rd) ? rd : payload;
                int page = requestData.TryGetProperty("page", out var p) ? p.GetInt32() : 0;
                int size = requestData.TryGetProperty("size", out var sVal) ? sVal.GetInt32() : 100;
                string name = requestData.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";

                string endpoint = $"https://mpop.hepsiburada.com/product/api/brands/search?version=1&page={page}&size={size}";
                if (!string.IsNullOrEmpty(name)) endpoint += $"&name={System.Uri.EscapeDataString(name)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                return json;
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Loads a category's attributes and variant attributes. For each attribute of type "enum",
        /// it issues one more request for up to 1000 allowed values and attaches them. These
        /// requests run one after another, so a category with many enum attributes costs one call
        /// each.
        /// </summary>
        public async Task<object> GetHepsiburadaCategoryAttributesAsync(string categoryId)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada").ConfigureAwait(false);
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                string url = $"https://mpop.hepsiburada.com/product/api/categories/{categoryId}/attributes?version=2";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                var data = json.GetProperty("data");
                var attributes = data.GetProperty("attributes").EnumerateArray().ToList();
                var variantAttributes = data.GetProperty("variantAttributes").EnumerateArray().ToList();
                // Regular attributes come first, then variant attributes, each in API order.
                var allAttrs = attributes.Concat(variantAttributes).ToList();

                var results = new List<Dictionary<string, object>>();
                
                foreach (var attr in allAttrs)
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(attr.GetRawText()) ?? new Dictionary<string, object>();
                    string type = attr.GetProperty("type").GetString() ?? "";
                    // The id is normalised the same way as category ids, so numeric and quoted ids
                    // give the same path segment.
                    string id = attr.GetProperty("id").GetRawText().Trim('"');

                    if (type == "enum") 
                    {
                        string valUrl = $"https://mpop.hepsiburada.com/product/api/categories/{categoryId}/attribute/{id}/values?version=5&page=0&size=1000";
                        using var valReq = new HttpRequestMessage(HttpMethod.Get, valUrl);
                        valReq.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                        valReq.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                        var valResponse = await _httpClient.SendAsync(valReq).ConfigureAwait(false);
                        // If the value request fails, the attribute is still returned but without
                        // an attributeValues key; a failure here does not abort the whole list.
                        if(valResponse.IsSuccessStatusCode) {
                            var valJson = JsonSerializer.Deserialize<JsonElement>(await valResponse.Content.ReadAsStringAsync().ConfigureAwait(false));
                            dict["attributeValues"] = valJson.GetProperty("data");
                        }
                    }
                    results.Add(dict);
                }
                return results;
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Upserts the mapping from an ERP category to a marketplace category, keyed by pazaryeri
        /// 'hepsiburada' and the ERP code. There is no try/catch, so database or payload errors
        /// reach the caller. The marketplace category id must be a JSON string, which matches the
        /// "id" produced by GetHepsiburadaAllCategoriesAsync; a number would make GetString throw.
        /// </summary>
        public async Task<object> SaveCategoryMatchAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            
            var req = payload.GetProperty("requestData");
            string erpCat = req.GetProperty("secilenErpKategorisi").GetProperty("ERP_Kategori_Kodu").GetString() ?? "";
            string erpCatName = req.GetProperty("secilenErpKategorisi").GetProperty("ERP_Kategori_Ismi").GetString() ?? "";
            string hbCat = req.GetProperty("secilenHepsiburadaKategorisi").GetProperty("id").GetString() ?? "";
            string hbCatName = req.GetProperty("secilenHepsiburadaKategorisi").GetProperty("name").GetString() ?? "";
            // The selected attributes are stored as serialized JSON text.
            string attrs = JsonSerializer.Serialize(req.GetProperty("secilenKategoriOzellikleri"));

            // The UPDATE branch changes the marketplace fields and update_date but leaves
            // erp_kategori_adi as first inserted. create_date is set only on insert.
            string sql = @"
                IF EXISTS (SELECT 1 FROM CALDEVAN_pazaryeri_kategori_eslesmeleri WHERE pazaryeri='hepsiburada' AND erp_kategori_kodu=@erp)
                BEGIN
                    UPDATE CALDEVAN_pazaryeri_kategori_eslesmeleri SET 
                        pazaryeri_kategori_id=@hbId, 
                        pazaryeri_kategori_adi=@hbAdi, 
                        pazaryeri_kategori_ozellikleri=@oz,
                        update_date=GETDATE()
                    WHERE pazaryeri='hepsiburada' AND erp_kategori_kodu=@erp
                END
                ELSE
                BEGIN
                    INSERT INTO CALDEVAN_pazaryeri_kategori_eslesmeleri (pazaryeri, erp_kategori_kodu, erp_kategori_adi, pazaryeri_kategori_id, pazaryeri_kategori_adi, pazaryeri_kategori_ozellikleri, create_date)
                    VALUES ('hepsiburada', @erp, @erpAdi, @hbId, @hbAdi, @oz, GETDATE())
                END";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@erp", erpCat);
            cmd.Parameters.AddWithValue("@erpAdi", erpCatName);
            cmd.Parameters.AddWithValue("@hbId", hbCat);
            cmd.Parameters.AddWithValue("@hbAdi", hbCatName);
            cmd.Parameters.AddWithValue("@oz", attrs);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            
            return new { success = "success", message = "Hepsiburada kategori eşleştirme başarılı" };
        }

        /// <summary>
        /// Upserts an ERP brand to marketplace brand mapping on the same key pattern as categories:
        /// 'hepsiburada' plus the ERP brand code. Exceptions propagate. A missing logo is stored as
        /// "". The UPDATE leaves erp_marka_adi unchanged and sets no date columns.
        /// </summary>
        public async Task<object> SaveBrandMatchAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            
            var req = payload.GetProperty("requestData");
            string erpBrand = req.GetProperty("ERP_Marka_Kodu").GetString() ?? "";
            string erpBrandName = req.GetProperty("ERP_Marka_Ismi").GetString() ?? "";
            
            var hbBrand = req.GetProperty("secilenHepsiburadaMarkasi");
            string hbBrandId = hbBrand.GetProperty("id").GetString() ?? "";
            string hbBrandName = hbBrand.GetProperty("name").GetString() ?? "";
            string hbLogo = hbBrand.TryGetProperty("logo", out var l) ? l.GetString() ?? "" : "";

            string sql = @"
                IF EXISTS (SELECT 1 FROM CALDEVAN_pazaryeri_marka_eslesmeleri WHERE pazaryeri='hepsiburada' AND erp_marka_kodu=@erp)
                BEGIN
                    UPDATE CALDEVAN_pazaryeri_marka_eslesmeleri SET 
                        pazaryeri_marka_id=@hbId, 
                        pazaryeri_marka_adi=@hbAdi, 
                        pazaryeri_marka_logo=@hbLogo
                    WHERE pazaryeri='hepsiburada' AND erp_marka_kodu=@erp
                END
                ELSE
                BEGIN
                    INSERT INTO CALDEVAN_pazaryeri_marka_eslesmeleri (pazaryeri, erp_marka_kodu, erp_marka_adi, pazaryeri_marka_id, pazaryeri_marka_adi, pazaryeri_marka_logo)
                    VALUES ('hepsiburada', @erp, @erpAdi, @hbId, @hbAdi, @hbLogo)
                END";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@erp", erpBrand);
            cmd.Parameters.AddWithValue("@erpAdi", erpBrandName);
            cmd.Parameters.AddWithValue("@hbId", hbBrandId);
            cmd.Parameters.AddWithValue("@hbAdi", hbBrandName);
            cmd.Parameters.AddWithValue("@hbLogo", hbLogo);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            
            return new { success = "success", message = "Hepsiburada marka eşleştirme başarılı" };
        }


        /// <summary>
        /// Forwards payload.data unchanged as the JSON body of the question search POST, and
        /// returns the parsed response whatever its status.
        /// </summary>
        public async Task<object> GetCustomerQuestionsAsync(JsonElement payload)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                string endpoint = "https://mpop.hepsiburada.com/product/api/questions/search?version=1";
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var data = payload.GetProperty("data");
                request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                return JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception ex) { return new { success = false, message = ex.Message }; }
        }

        /// <summary>
        /// Posts the answer text as {"message": cevap} for the given questionId, which must be a
        /// JSON string. The HTTP outcome gives a string success value, but an exception gives
        /// boolean false, so callers see both types.
        /// </summary>
        public async Task<object> AnswerQuestionAsync(JsonElement payload)
        {
            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                var data = payload.GetProperty("data");
                string questionId = data.GetProperty("questionId").GetString() ?? "";
                string cevap = data.GetProperty("cevap").GetString() ?? "";

                string endpoint = $"https://mpop.hepsiburada.com/product/api/questions/{questionId}/answer?version=1";
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

                var answerObj = new { message = cevap };
                request.Content = new StringContent(JsonSerializer.Serialize(answerObj), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return new { success = "success", message = "Cevap başarıyla gönderildi" };
                
                return new { success = "error", message = "Cevap gönderilirken hata oluştu." };
            }
            catch (Exception ex) { return new { success = false, message = ex.Message }; }
        }

        /// <summary>
        /// For each item's siparisNumarasi, tries to fetch order details. The order is filed under
        /// hataliIslemler when the fetch returns null and under basariliIslemler otherwise. An
        /// exception anywhere returns a success/message object instead of the two lists, so the
        /// result shape depends on the path taken.
        /// </summary>
        public async Task<object> ImportHepsiburadaOrdersAsync(JsonElement requestDataArray)
        {
            // The anonymous type's properties are read-only, but the lists they hold are filled
            // during the loop.
            var results = new { basariliIslemler = new List<object>(), hataliIslemler = new List<object>() };

            try
            {
                var settings = await GetPazaryeriSettingsAsync("hepsiburada");
                string apiKey = settings.GetProperty("api_key").GetString() ?? "";
                string apiSecret = settings.GetProperty("api_secret").GetString() ?? "";
                string userAgent = settings.TryGetProperty("userAgent", out var ua) ? ua.GetString() ?? "AlvaTix/1.0" : "AlvaTix/1.0";
                string authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));

                foreach (var item in requestDataArray.EnumerateArray())
                {
                    string orderNo = item.GetProperty("siparisNumarasi").GetString() ?? "";
                    
                    // Fetch order details from Hepsiburada
                    var orderDetail = await GetOrderDetailsAsync(apiKey, authStr, userAgent, orderNo).ConfigureAwait(false);
                    if (orderDetail == null)
                    {
                        results.hataliIslemler.Add(new { siparisNo = orderNo, hataMesaji = "Detay çekilemedi." });
                        continue;
                    }

                    results.basariliIslemler.Add(new { siparisNo = orderNo });
                }

                return results;
            }
            catch (Exception ex) { return new { success = false, message = ex.Message }; }
        }

        /// <summary>
        /// Returns the parsed order on a success status and null on any other status. Network or
        /// parse exceptions are not caught here and end in the caller's catch.
        /// </summary>
        private async Task<JsonElement?> GetOrderDetailsAsync(string apiKey, string authStr, string userAgent, string orderNo)
        {
            string url = $"https://oms-external.hepsiburada.com/orders/merchantid/{apiKey}/ordernumber/{orderNo}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authStr);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<JsonElement>(json);
            }
            return null;
        }


        /// <summary>
        /// ExecuteScalar returns the first column of the first matching row. No row, or a NULL
        /// veri, gives default(JsonElement) with ValueKind Undefined, which
        /// GetHepsiburadaOrdersAsync checks. For example, stored text {"api_key":"k"} comes back as
        /// an Object element.
        /// </summary>
        private async Task<JsonElement> GetPazaryeriSettingsAsync(string pazaryeri)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT veri FROM CALDEVAN_pazaryeri_bilgileri WHERE pazaryeri = @pz", conn);
            cmd.Parameters.AddWithValue("@pz", pazaryeri);
            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // DBNull.Value is a singleton, so the reference comparison detects a NULL column.
            if (result == null || result == DBNull.Value) return default;
            return JsonSerializer.Deserialize<JsonElement>(result.ToString() ?? "{}");
        }

        private async Task<string> EnsureCariExists(JsonElement? detail)
        {
            return "C-HEPSI-001";
        }
    }
}
