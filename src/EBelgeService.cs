using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// E-Belge (Mikro Entegratör) servis iskeleti. PHP <c>EBelgeService.php</c> portu — aynı op adları,
/// aynı I/O JSON sözleşmesi.
/// </summary>
public sealed class EBelgeService : IAsyncDisposable
{
    // --- Yapı / Oturum ---

    public string SessionId { get; private set; } = "";
    public bool IsLoggedIn => !string.IsNullOrEmpty(SessionId);

    private readonly string _token;
    private readonly string _connectionString;

    /// <summary>SOAP istemcisi — <see cref="LoginAsync"/> ile kesin set edilir; önce çağrı yapılırsa açık hata.</summary>
    private MikroSoapClient? _soap;

    /// <summary>Oturum kapatmada kullanılacak gönderici bilgileri.</summary>
    private EbelgeCredentials? _creds;

    public EBelgeService(string token, string connectionString)
    {
        _token = token ?? "";
        // The token may be null and is stored as "", while a null connection string is rejected
        // immediately.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    /// <summary>SOAP istemcisi null olamaz; null ise payload sırası bozuktur (PHP '$this->soap' garantisi gibi).</summary>
    private MikroSoapClient Soap => _soap ?? throw new InvalidOperationException("EBelgeService: SOAP istemcisi hazır değil (önce LoginAsync çağrılmalı).");

    // --- Ayarlar (E-Belge E-posta ve Mikro'dan gelen şirket ayarları) ---

    /// <summary>
    /// Ayarları AYRI bir DB bağlantısından okur — PHP <c>new DbBroker()</c> davranışıyla.
    /// </summary>
    private async Task<EbelgeCredentials> LoadCredentialsAsync(CancellationToken ct)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // Settings are read on a connection opened and disposed just for this call, independent of
        // any connection the caller holds.
        var creds = await EbelgeAyarlariStore.GetCredentialsAsync(conn, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "E-Belge (Mikro) ayarları tanımlı değil. Şirket Ayarları > E-Belge (Mikro) bölümünden VKN/TCKN, şube kodu, uygulama anahtarı ve şifreyi girip kaydedin.");
        // A missing WSDL for the selected mode fails here with a message naming demo or live,
        // before any client is built.
        if (string.IsNullOrWhiteSpace(creds.WsdlUrl))
            throw new InvalidOperationException(
                $"E-Belge (Mikro) {(creds.DemoMu ? "demo" : "canlı")} WSDL adresi tanımlı değil.");
        return creds;
    }

    // --- Oturum ---

    /// <summary>
    /// Giriş yapar — Mikro WSDL'ini e-belge_ayarlari tablosundan okunan DEMO/CANLI seçimine göre
    /// kullanıp SOAP istemcisi kurar ve sessionId alır.
    /// </summary>
    public async Task<JsonElement> LoginAsync(CancellationToken ct = default)
    {
        var creds = await LoadCredentialsAsync(ct).ConfigureAwait(false);
        _creds = creds;
        // The client is created before the login call; if login throws, _soap and _creds stay set
        // while SessionId keeps its previous value.
        _soap = new MikroSoapClient(_creds.WsdlUrl);
        var sessionId = await Soap.LoginAsync(_creds.UserName, _creds.Sifre, _creds.Version, _creds.IsOnlySelf, ct).ConfigureAwait(false);
        SessionId = sessionId;
        // The returned settings echo the stored credentials except the password; Sifre is passed
        // to login but never serialized here.
        return JsonSerializer.SerializeToElement(new { sessionId = SessionId, settings = new { Kaynak = "CALDEVAN_ebelge_ayarlari", VknTckn = _creds.VknTckn, SubeKodu = _creds.SubeKodu, SanalSubeKodu = _creds.SanalSubeKodu, Anahtar = _creds.UygulamaAnahtari, Version = _creds.Version, OnlySelf = _creds.IsOnlySelf, DemoKullanimi = _creds.DemoMu, WsdlUrl = _creds.WsdlUrl } });
    }

    /// <summary>
    /// Oturumu kapatır — zaten bir oturum yoksa SOAP çağrılmaz. PHP <c>logout()</c>: oturum kapatılınca
    /// <c>SessionId</c> her koşulda arındırılır (boş dönüşte de — PHP'deki <c>unset</c> finally'sinin eşdeğeri).
    /// </summary>
    public async Task<JsonElement> LogoutAsync(CancellationToken ct = default)
    {
        // With no client or no session this returns default (Undefined), not a JSON object;
        // DisposeAsync relies on this to make disposal a no-op before login.
        if (_soap is null || string.IsNullOrEmpty(SessionId))
            return default;
        JsonElement result;
        try
        {
            result = await Soap.LogoutAsync(SessionId, ct).ConfigureAwait(false);
        }
        finally
        {
            // SessionId is cleared even when the logout call throws, so a failed logout never
            // leaves IsLoggedIn true with a dead session.
            SessionId = "";
        }
        // An absent result or an empty string from the service becomes a fixed success message;
        // any other value is wrapped as {"data": ...}, so callers see two different shapes.
        return JsonSerializer.SerializeToElement(result.ValueKind == JsonValueKind.Undefined
            || (result.ValueKind == JsonValueKind.String && result.GetString() == "")
            ? (object)new { message = "Oturum kapatıldı", status = "success" } : new { data = result });
    }

    /// <summary>Host kapatılırken oturum varsa düzgünce kapat — PHP <c>__destruct</c> eşdeğeri. Hata yoksayılır.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Disposal must not throw, so any logout failure is only logged at debug level.
            await LogoutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "E-Belge oturum kapatma sırasında hata (yoksayıldı)");
        }
    }

    // --- İç yardımcılar ---

    /// <summary>JsonElement üzerinde <see cref="JsonValueKind.Object"/> değilse Undefined döner — PHP `isset($value['a']) ? ... : ''` deseninin karşılığı için çağıran taraf <see cref="GS"/>/<see cref="GB"/>/<see cref="GO"/> ile varsayılanlı okur.</summary>
    private static JsonElement GO(JsonElement el, string prop)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) ? v : default;

    /// <summary>
    /// Obje alanından string. String/Number/Bool otomatik dönüştürülür (PHP <c>$value['a']</c> zayıf tip karşılığı —
    /// SOAP tarafına verileceği zaman scalar olmalı, PHP'deki SoapParam exception'ı burada otomatik toString ile karşılanıyor).
    /// </summary>
    private static string GS(JsonElement el, string prop, string def = "")
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return def;
        // Numbers keep their raw JSON text (e.g. 1.50 stays "1.50"); arrays, objects and null fall
        // back to the default.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? def,
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => def,
        };
    }

    private static string? GSOrNull(JsonElement el, string prop)
    {
        var s = GS(el, prop);
        // An empty value and a missing field both become null, so the status call cannot tell them
        // apart.
        return s.Length == 0 ? null : s;
    }

    private static bool GB(JsonElement el, string prop, bool def = false)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return def;
        // Only real JSON booleans count; "true" as a string or 1 yields the default.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => def,
        };
    }

    private static JsonElement At(JsonElement el, int idx)
        => el.ValueKind == JsonValueKind.Array && idx < el.GetArrayLength() ? el[idx] : default;

    /// <summary>payload.sessionId fallback <see cref="SessionId"/> — PHP `$payload['sessionId'] ?? $this->SessionId`.</summary>
    private string Sid(JsonElement payload)
    {
        // A non-empty sessionId in the payload overrides the service's own session, so callers can
        // act on another session without logging in again.
        var s = GS(payload, "sessionId");
        return s.Length != 0 ? s : SessionId;
    }

    /// <summary>
    /// Tarih stringini UTC ISO string'e (<c>yyyy-MM-ddTHH:mm:ss.fffZ</c>) çevirir.
    /// Boş girdi "" döner; parse edilemeyen girdi olduğu gibi döner.
    /// </summary>
    private static string ToJsonDateUtc(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Parsing uses the invariant culture with no style flags, so an unzoned time is treated as
        // local before conversion; e.g. "2024-01-15 10:00" on a UTC+3 machine becomes
        // "2024-01-15T07:00:00.000Z". Unparseable text passes through unchanged.
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return raw;
        return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>PHP <c>EbelgeFunc::RemoveWhiteSpace</c> bire bir.</summary>
    public static string RemoveWhiteSpace(string input)
        => string.IsNullOrEmpty(input) ? "" : new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>PHP <c>EbelgeFunc::GetDocumentProfile</c> bire bir — bilinmeyen profil olduğu gibi dönülür (PHP `default => $Profile` karşılığı).</summary>
    public static string GetDocumentProfile(string profile) => profile switch
    {
        "Basic" => "TEMEL",
        "Trading" => "TİCARİ",
        "Passenger" => "YOLCU",
        "Export" => "İHRACAT",
        "EArchive" => "E-ARŞİV",
        "EPublic" => "E-KAMU",
        "MarketplaceRegistrationSystem" => "PAZARYERİ",
        _ => profile ?? "",
    };

    // --- 10-11. XML'den veri çıkarma / değer okuma ---

    /// <summary>
    /// PHP <c>EbelgeFunc::GetValue</c> karşılığı: Array ise ilk elemanın değeri; Object ise ilk özelliğin değeri;
    /// string, sayı (long ya da double) ve bool olduğu gibi döner.
    /// </summary>
    public static object? GetValue(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Array:
                {
                    var e = el.EnumerateArray();
                    return e.MoveNext() ? GetValue(e.Current) : null;
                }
            case JsonValueKind.Object:
                // Only the first property is read; the loop returns on its first pass.
                foreach (var p in el.EnumerateObject())
                {
                    return GetValue(p.Value);
                }
                return null;
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Integers that fit in a long come back as long; larger or fractional numbers come
                // back as double, so 1e20 loses precision.
                if (el.TryGetInt64(out var l)) return l;
                return el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    /// <summary>
    /// PHP <c>EbelgeFunc::HandleEnvelopeCreateDate</c> karşılığı: EnvelopeCreateDate dizisinin ilk elemanı alınır;
    /// nil işaretli (<c>$.xsi:nil = "true"</c>) ya da eksikse "", string ise olduğu gibi, değilse metin hali döner.
    /// </summary>
    public static string HandleEnvelopeCreateDate(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("EnvelopeCreateDate", out var arr))
            return "";
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            return "";
        var el = arr[0];
        // The nil marker is read only from a "$" object with xsi:nil equal to the string "true"; a
        // non-string nil value makes GetString throw.
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("$", out var dot)
            && dot.TryGetProperty("xsi:nil", out var nil) && nil.GetString() == "true")
            return "";
        // Non-string elements such as objects come back as their raw JSON text.
        return el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : el.ToString();
    }

    // --- İşlemler ---

    /// <summary>
    /// PHP <c>sendInvoice</c>: payload.sendData.{id,binaryData,hash}. Sonuç {"response": ...} zarfı.
    /// </summary>
    public async Task<JsonElement> SendInvoiceAsync(JsonElement payload, CancellationToken ct = default)
    {
        var sd = GO(payload, "sendData");
        var result = await Soap.SendDocumentAsync(Sid(payload), GS(sd, "id"), GS(sd, "binaryData"), GS(sd, "hash"), ct).ConfigureAwait(false);
        return JsonSerializer.SerializeToElement(new { response = result });
    }

    public async Task<JsonElement> GetDocumentValidationAsync(JsonElement payload, CancellationToken ct = default)
    {
        var sd = GO(payload, "sendData");
        var raw = await Soap.GetDocumentValidationAsync(Sid(payload), GS(sd, "id"), GS(sd, "binaryData"), GS(sd, "hash"), ct).ConfigureAwait(false);
        var d = GO(At(raw, 0), "ServiceDocumentValidationData");
        // A missing validation block becomes an explicit JSON null rather than Undefined, so
        // callers always receive a serializable value.
        return d.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement<object?>(null) : d;
    }

    public Task<JsonElement> GetAccountStatusAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetAccountStatusAsync(Sid(payload), GS(payload, "contentType"), ct);

    public Task<JsonElement> GetLastDocumentDataAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetLastDocumentDataAsync(Sid(payload), GS(payload, "contentType"), GS(payload, "issueYear"), GS(payload, "documentSerial"), ct);

    public Task<JsonElement> GetDocumentCurrentStatusAsync(JsonElement payload, CancellationToken ct = default)
    {
        var dd = GO(payload, "documentData");
        return Soap.GetDocumentCurrentStatusAsync(Sid(payload), GS(payload, "itemPosition"), GS(payload, "contentType"),
            GSOrNull(dd, "TransactionID"), GSOrNull(dd, "DocumentQueueUUID"), ct);
    }

    public Task<JsonElement> GetDocumentPreviewAsync(JsonElement payload, CancellationToken ct = default)
    {
        var sd = GO(payload, "sendData");
        return Soap.GetDocumentViewAsync(Sid(payload), GS(payload, "viewStyle"), GS(sd, "id"), GS(sd, "binaryData"), GS(sd, "hash"), ct);
    }

    public Task<JsonElement> GetCariBilgisiAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetUserFromTaxIdAsync(Sid(payload), GS(payload, "taxIdentification"), ct);

    public Task<JsonElement> FaturaListeleAsync(JsonElement payload, CancellationToken ct = default)
    {
        var sc = GO(payload, "searchCriteria");
        return Soap.GetFaturaListAsync(Sid(payload), GS(payload, "faturaTuru"), GS(payload, "itemPosition"),
            ToJsonDateUtc(GS(payload, "firstDate")), ToJsonDateUtc(GS(payload, "lastDate")),
            GB(sc, "IsCustomDetailQueried"), GS(sc, "CriteriaType"), GB(sc, "IsTokenGenerated"), ct);
    }

    public Task<JsonElement> BelgeHtmlAsync(JsonElement payload, CancellationToken ct = default)
    {
        // documentID iki adla gelebilir ("id" PHP'deki asıl alan; "uuid"/"belgeId" eski/alternatif alan) —
        // mevcut olanın DOLU string değerini kullanır (PHP `isset($payload['uuid']) ? $payload['uuid'] : ($payload['id'] ?? ...)`
        // deseniyle uyumlu — burada boş string'de de alttakine düşülür, daha toleranslı).
        var documentId = GS(payload, "id");
        // Fallback order is id, then uuid, then belgeId; an empty string counts as absent at each
        // step.
        if (string.IsNullOrEmpty(documentId)) documentId = GS(payload, "uuid");
        if (string.IsNullOrEmpty(documentId)) documentId = GS(payload, "belgeId");
        return Soap.GetDocumentHtmlFromIdAsync(Sid(payload), documentId, GS(payload, "itemPosition"), GS(payload, "documentContent"), ct);
    }

    public Task<JsonElement> IrsaliyeMikroDataAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetDespatchReceiptAdviceDataAsync(Sid(payload), GS(payload, "despatchReceiptAdvice"), GS(payload, "itemPosition"), GS(payload, "id"), ct);

    public Task<JsonElement> UblTRIndirimAsync(JsonElement payload, CancellationToken ct = default)
    {
        var di = GO(payload, "dwDataInfo");
        return Soap.DownloadUblTrAsync(Sid(payload), GS(di, "Id"), GS(di, "DataType"), GS(di, "ItemPosition"), ct);
    }

    public Task<JsonElement> TekilIrsaliyeDetayAsync(JsonElement payload, CancellationToken ct = default)
    {
        var ids = GO(payload, "ids");
        return Soap.GetDespatchAdviceFromIdAsync(Sid(payload), GS(payload, "itemPosition"), GS(ids, "string"), ct);
    }

    public Task<JsonElement> TekilFaturaDetayAsync(JsonElement payload, CancellationToken ct = default)
    {
        var ids = GO(payload, "ids");
        return Soap.GetInvoiceFromIdAsync(Sid(payload), GS(payload, "itemPosition"), GS(ids, "string"), ct);
    }

    public Task<JsonElement> IrsaliyeYanitAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetReceiptAdvicesAsync(Sid(payload), GS(payload, "itemPosition"), GS(payload, "id"), ct);

    public Task<JsonElement> FaturaKabulAsync(JsonElement payload, CancellationToken ct = default)
    {
        var ad = GO(payload, "acceptData");
        // The same converted date is sent for both date arguments of the accept call.
        var invoiceDate = ToJsonDateUtc(GS(ad, "InvoiceDate"));
        return Soap.AcceptInvoiceAsync(Sid(payload), GS(ad, "Id"), invoiceDate, invoiceDate, ct);
    }

    public Task<JsonElement> FaturaRedAsync(JsonElement payload, CancellationToken ct = default)
    {
        var rd = GO(payload, "rejectData");
        return Soap.RejectInvoiceAsync(Sid(payload), GS(rd, "Id"), GS(rd, "Description"), GS(rd, "UserId"), GS(rd, "ItemPosition"), ct);
    }

    public Task<JsonElement> IrsaliyeYanitGonderAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.SendDespatchResponseAsync(GS(payload, "xmlString"), ct);

    public Task<JsonElement> CancellationEArchiveAsync(JsonElement payload, CancellationToken ct = default)
    {
        var ed = GO(payload, "eaCancellationDataInfo");
        var date = ToJsonDateUtc(GS(ed, "Date"));
        return Soap.CancellationEArchiveAsync(Sid(payload), GS(ed, "Id"), GS(ed, "ItemPosition"), date, GS(ed, "Note"), GS(ed, "ContentType"), ct);
    }

    public Task<JsonElement> ResendInvoiceAsync(JsonElement payload, CancellationToken ct = default)
    {
        var ri = GO(payload, "resendInvoice");
        return Soap.ResendInvoiceAsync(Sid(payload), GS(ri, "Id"), GS(ri, "Description"), GS(ri, "UserId"), GS(ri, "ActualPostboxAlias"), GS(ri, "ItemPosition"), ct);
    }

    // PHP resendDespatchAdvice: bilinçli desteksiz — hata yanıtı döner
    public Task<JsonElement> ResendDespatchAsync(JsonElement payload, CancellationToken ct = default)
        => Task.FromResult(JsonSerializer.SerializeToElement(new { status = "error", message = "desteklenmiyor" }));

    public Task<JsonElement> GetXsltAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetXsltAsync(Sid(payload), GS(payload, "documentContent"), ct);

    /// <summary>getAccountDocumentSerial SOAP çağrısı.</summary>
    public Task<JsonElement> GetBelgeSerileriMikroAsync(JsonElement payload, CancellationToken ct = default)
        => Soap.GetAccountDocumentSerialAsync(Sid(payload), ct);

    /// <summary>
    /// PHP ebelge_rapor_yazdir: getXslt ile alınan DocumentContent (base64 ZIP) -> açılan ZIP içinden aynı adlı .xml.
    /// Yanıt formatı PHP getXsltAsync bloğuyla aynı savunmacı dallanır:
    ///   array halinde [0]['getXsltResult'][0] veya tek objede ['getXsltResult'][0]; her iki dalda da 'id' + 'binaryData'.
    /// Dosya geçici bir klasöre yazılır, XML içeriği okunup geçici dosyalar silinir. Hata/format beklenmedik → null.
    /// </summary>
    public async Task<string?> GetXmlFromDocumentContentAsync(string documentContent, CancellationToken ct = default)
    {
        // This always uses the service's own SessionId; no payload override is possible here.
        var response = await Soap.GetXsltAsync(SessionId, documentContent, ct).ConfigureAwait(false);

        // PHP getXsltAsync aynı savunmacı iki-dallı: array halinde [0]['getXsltResult'] veya tek objede ['getXsltResult'].
        JsonElement doc = default;
        try
        {
            // An array response is read from its first item's getXsltResult; an object response
            // uses getXsltResult directly, or its first item if it is an array.
            if (response.ValueKind == JsonValueKind.Array && response.GetArrayLength() > 0)
            {
                var first = response[0];
                if (first.TryGetProperty("getXsltResult", out var arr) && arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0)
                    doc = arr[0];
            }
            else if (response.ValueKind == JsonValueKind.Object
                && response.TryGetProperty("getXsltResult", out var single))
            {
                doc = single.ValueKind == JsonValueKind.Array && single.GetArrayLength() > 0 ? single[0] : single;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "XSLT yanıt formatı beklenmedik şekilde");
            return null;
        }

        // Both id and binaryData must be present as a string or a first string array item,
        // otherwise there is nothing to extract.
        if (doc.ValueKind == JsonValueKind.Undefined || !TryGetFirstString(doc, "id", out var idVal) || !TryGetFirstString(doc, "binaryData", out var binaryData))
            return null;

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(binaryData);
        }
        catch (FormatException ex)
        {
            Log.Warning(ex, "XSLT binaryData base64 değil");
            return null;
        }

        // Extraction goes through one shared temp folder; the zip name carries a fresh GUID so
        // concurrent calls never collide, but the xml name is only the document id, so two calls
        // for the same id share one path.
        var tmp = Path.Combine(Path.GetTempPath(), "alvatix_ebelge");
        Directory.CreateDirectory(tmp);
        var zipFile = Path.Combine(tmp, $"zip_{Guid.NewGuid():N}.zip");
        // idVal comes from the service response and is used as a file name unchecked; the same
        // name is looked up inside the archive first.
        var xmlFile = Path.Combine(tmp, idVal + ".xml");
        try
        {
            await File.WriteAllBytesAsync(zipFile, bytes, ct).ConfigureAwait(false);
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipFile))
            {
                // Prefer the entry named after the id; otherwise fall back to the first entry
                // ending in ".xml" in any case, so an archive whose inner name differs from the id
                // still yields content.
                var entry = archive.GetEntry(idVal + ".xml")
                    ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (entry is null) { Log.Warning("ZIP içinde XML bulunamadı (id={Id})", idVal); return null; }
                entry.ExtractToFile(xmlFile, overwrite: true);
            }
            return await File.ReadAllTextAsync(xmlFile, Encoding.UTF8, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "XSLT ZIP açma hatası");
            return null;
        }
        finally
        {
            // Both temp files are removed on every exit path, including the early return when no
            // XML entry exists; delete failures are swallowed so cleanup never replaces the real
            // result with an exception.
            try { if (File.Exists(zipFile)) File.Delete(zipFile); } catch { }
            try { if (File.Exists(xmlFile)) File.Delete(xmlFile); } catch { }
        }
    }

    /// <summary>PHP <c>$el->field[0]->$key ?? ''</c> — field string ya da string array olabilir, yapı tutmazsa false+value "".</summary>
    private static bool TryGetFirstString(JsonElement el, string field, out string value)
    {
        value = "";
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(field, out var v)) return false;
        if (v.ValueKind == JsonValueKind.String) { value = v.GetString() ?? ""; return true; }
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0 && v[0].ValueKind == JsonValueKind.String)
        {
            value = v[0].GetString() ?? "";
            return true;
        }
        return false;
    }

    /// <summary>
    /// PHP getAccountDocumentSerialAsync MAP çıktı formatı: ContentType (Content kodu) -&gt; Serial.
    /// sanalSubeKodu doluysa CustomSerials.AccountCustomDocumentSerialDataInfo içinde Code eşleşen girdi aranır;
    /// bulunursa o Code'un serileri döner, bulunamazsa genel Serials listesine düşülür.
    /// </summary>
    public async Task<Dictionary<string, string>> GetAccountDocumentSerialAsync(JsonElement userParams, string? sanalSubeKodu = null, CancellationToken ct = default)
    {
        var retMap = new Dictionary<string, string>();
        JsonElement responseResult;
        try
        {
            responseResult = await GetBelgeSerileriMikroAsync(userParams, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Belge serileri alınamadı");
            // Failures of the call or of parsing are logged and give an empty or partial map; this
            // method never throws for them.
            return retMap;
        }

        try
        {
            // SOAP yanıtı dizi ya da tek nesne olabilir; getAccountDocumentSerialResult bunun içinde yer alır.
            JsonElement inner;
            // Only the first element of an array response is inspected.
            if (responseResult.ValueKind == JsonValueKind.Array && responseResult.GetArrayLength() > 0)
                inner = responseResult[0];
            else if (responseResult.ValueKind == JsonValueKind.Object)
                inner = responseResult;
            else
                return retMap;

            if (!TryGetArrayFirstObject(inner, "getAccountDocumentSerialResult", out var document))
                return retMap;

            // sanalSubeKodu doluysa Code eşleşmesi aranır; bulunursa o Code'un Serials -> DocumentSerialDataInfo'ları.
            if (!string.IsNullOrEmpty(sanalSubeKodu)
                && TryGetArrayFirstObject(document, "CustomSerials", out var customSerials)
                && customSerials.TryGetProperty("AccountCustomDocumentSerialDataInfo", out var accountCustomDocumentSerialDataInfo)
                && accountCustomDocumentSerialDataInfo.ValueKind == JsonValueKind.Array)
            {
                foreach (var doc in accountCustomDocumentSerialDataInfo.EnumerateArray())
                {
                    if (!TryGetFirstString(doc, "Code", out var wrapperCode) || wrapperCode != sanalSubeKodu)
                        continue;
                    // A matching Code without a valid Serials array is skipped, so a later
                    // duplicate Code or the general list can still supply the map.
                    if (!TryGetArrayFirstObject(doc, "Serials", out var serials) || !serials.TryGetProperty("DocumentSerialDataInfo", out var infos) || infos.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var info in infos.EnumerateArray())
                    {
                        if (TryGetFirstString(info, "Content", out var ct2) && TryGetFirstString(info, "Serial", out var serial2))
                            retMap[ct2] = serial2;
                    }
                    return retMap;
                }
            }

            if (TryGetArrayFirstObject(document, "Serials", out var ser3) && ser3.TryGetProperty("DocumentSerialDataInfo", out var infos3) && infos3.ValueKind == JsonValueKind.Array)
            {
                foreach (var info in infos3.EnumerateArray())
                {
                    if (TryGetFirstString(info, "Content", out var ct3) && TryGetFirstString(info, "Serial", out var serial3))
                        retMap[ct3] = serial3;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Belge serileri çözümleme hatası");
        }
        return retMap;
    }

    /// <summary>PHP isset($el->field[0])+is_object($el->field[0]) — el.field bir array ve ilk elemanı nesneyse o nesneyi verir.</summary>
    private static bool TryGetArrayFirstObject(JsonElement el, string field, out JsonElement first)
    {
        first = default;
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(field, out var arr)) return false;
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0) return false;
        first = arr[0];
        // Returns false when the first item exists but is not an object, leaving first set to that
        // item.
        return first.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// PHP ebelge_rapor_yazdir'daki temizlik: klasördeki bugünden eski dosyalar silinir.
    /// Yolu çağıran taraf çözümleyip doğrudan geçirir.
    /// </summary>
    public static void DeleteOldFiles(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        var today = DateTime.Today;
        // Only the top-level folder is scanned; subfolders are left alone.
        foreach (var file in Directory.GetFiles(path))
        {
            try
            {
                // Age is compared on the local last-write date, so any file written before
                // midnight today is removed, even if it is only minutes old; a file that cannot be
                // read or deleted is logged and skipped.
                if (File.GetLastWriteTime(file).Date < today) File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "E-Belge eski dosya silinemedi: {File}", file);
            }
        }
    }
}
