/*
 * Wraps a SOAP 1.1 web service for electronic documents. Each public operation escapes its
 * arguments into elements under the tem prefix and sends them through CallAsync. CallAsync wraps
 * them in an envelope, unless the caller already built one, and posts it over a single static
 * HttpClient with a per-call timeout. It then turns the XML reply into an xml2js-style JsonElement
 * tree through XmlToXml2JsJson. The P, At, Body and Body0 helpers walk that tree without throwing,
 * yielding an Undefined element wherever a step is missing. No session is kept between calls:
 * LoginAsync returns the sessionId string that the other operations take as a parameter.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Serilog;

namespace alvatix;

/// <summary>
/// Mikro e-Belge SOAP servis istemcisi.
///
/// Tüm operasyonlar SOAP 1.1 POST + <c>soapAction</c> header'ı ile gönderilir; XML yanıtlar
/// JsonElement ağacına çevrilerek döner.
///
/// Özel davranışlar:
///   • HttpClient instance'ı statik ve tüm istemcilerce paylaşılır.
///   • Fault gelmiş SOAP yanıtlarında <see cref="MikroSoapFaultException"/> fırlatılır.
///   • İstemci oturum tutmaz; sessionId her çağrıda parametre olarak verilir.
/// </summary>
public sealed class MikroSoapClient
{
    /// <summary>
    /// Shared by every instance and every call, so nothing per-instance is set on it; each request
    /// carries the full URL and its own cancellation token.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        // Zaman aşımı istek başına CallAsync içindeki bağlı CTS ile uygulanır.
        Timeout = Timeout.InfiniteTimeSpan,
    };
    /// <summary>
    /// POST target of every call: the configured address with its first ?WSDL marker removed.
    /// </summary>
    private readonly string _url;

    /// <summary>
    /// Null, empty or whitespace-only addresses are rejected; any other address is trimmed and then
    /// stripped of the ?WSDL marker.
    /// </summary>
    public MikroSoapClient(string wsdlUrl)
    {
        if (string.IsNullOrWhiteSpace(wsdlUrl))
            throw new ArgumentException("Mikro e-Belge WSDL adresi boş olamaz.", nameof(wsdlUrl));
        _url = StripWsdlSuffix(wsdlUrl.Trim());
    }

    private static string StripWsdlSuffix(string wsdlUrl)
    {
        // Finds the marker case-insensitively and removes only those five characters, keeping
        // anything after them: svc.asmx?wsdl becomes svc.asmx, and svc.asmx?WSDL&x=1 becomes
        // svc.asmx&x=1. An address without the marker is returned as is.
        int idx = wsdlUrl.IndexOf("?WSDL", StringComparison.OrdinalIgnoreCase);
        return idx < 0 ? wsdlUrl : wsdlUrl.Remove(idx, "?WSDL".Length);
    }

    /// <summary>
    /// Turns any argument into element text. Null becomes an empty element, strings are used
    /// directly, and other values are formatted with the invariant culture, so 1.5 stays 1.5 and
    /// not 1,5. Then &lt;, &gt;, &amp;, double quote and apostrophe are replaced by entity
    /// references.
    /// </summary>
    private static string Esc(object? value)
    {
        if (value is null) return "";
        return SecurityElement.Escape(value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "") ?? "";
    }

    /// <summary>Logu şişirmemek için string değerleri kısaltır.</summary>
    private static string Trunc(string? s, int n) =>
        string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s.Substring(0, n) + "…";

    /// <summary>
    /// Wraps the operation element in an envelope with an empty header. The tem prefix used by
    /// every operation body is declared only here, so the bodies built by the public methods are
    /// well-formed XML only inside this wrapper.
    /// </summary>
    private string BuildEnvelope(string bodyInnerXml)
    {
        return
            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" + bodyInnerXml + "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    /// <summary>
    /// SOAP çağrısını yapar; XML yanıtı <see cref="XmlToXml2JsJson(string)"/> üzerinden
    /// JsonElement ağacına çevirir. <paramref name="throwOnFault"/> true ise "soap:Fault"
    /// durumunda <see cref="MikroSoapFaultException"/> fırlatılır. Başarısız HTTP durum kodu
    /// yalnızca loglanır; gövde yine ayrıştırılır.
    ///
    /// Zaman aşımı: <paramref name="timeoutSec"/> saniye; aşılırsa <see cref="TimeoutException"/> fırlatılır.
    /// </summary>
    private async Task<JsonElement> CallAsync(
        string soapAction,
        string bodyInnerXml,
        int timeoutSec,
        CancellationToken outerCt,
        bool throwOnFault = true,
        bool rawEnvelopeAlreadyBuilt = false)
    {
        // A caller-built envelope, as from SendDespatchResponseAsync, is posted verbatim, with no
        // wrapping and no escaping.
        string xml = rawEnvelopeAlreadyBuilt ? bodyInnerXml : BuildEnvelope(bodyInnerXml);
        // The linked source is cancelled by either the caller's token or the timeout; disposing it
        // when the method ends releases the timer set by CancelAfter.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

        using var req = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new StringContent(xml, Encoding.UTF8, "text/xml"),
        };
        // The action name is added without header validation, so it is sent exactly as given, with
        // no surrounding quotes added.
        req.Headers.TryAddWithoutValidation("soapAction", soapAction);

        string body;
        try
        {
            // Reading the body also observes cts.Token, so a server that returns headers but
            // stalls on the body still runs into the timeout.
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // A non-success status does not end the call. SOAP faults usually arrive with HTTP
            // 500, and the body must still be parsed so that the fault check below can report the
            // service's own message.
            if (!resp.IsSuccessStatusCode)
                Log.Warning("MikroSoap {Action} HTTP {Code}: {Body}", soapAction, (int)resp.StatusCode, Trunc(body, 500));
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested && !outerCt.IsCancellationRequested)
        {
            // Reached only when this call's own token fired while the caller's did not, that is,
            // when the timeout elapsed. A cancellation requested by the caller fails the filter
            // and propagates as OperationCanceledException.
            Log.Warning("MikroSoap {Action} timeout ({Sec}s)", soapAction, timeoutSec);
            throw new TimeoutException($"Mikro e-Belge SOAP servisi '{soapAction}' {timeoutSec} saniyede yanıt vermedi.");
        }
        catch (HttpRequestException ex)
        {
            // Network failures are logged and rethrown unchanged, keeping the original exception
            // and its stack trace.
            Log.Error(ex, "MikroSoap {Action} ağ hatası", soapAction);
            throw;
        }

        // An empty reply skips parsing and the fault check. The default element is Undefined, so
        // each operation's P/At walk also yields Undefined; SendDespatchResponseAsync maps that
        // case to true.
        if (string.IsNullOrWhiteSpace(body))
        {
            // Boş gövdede çağırana tanımsız (Undefined) eleman döner.
            return default;
        }

        JsonElement parsed;
        try
        {
            // Any XML or JSON error is logged with the first 1000 characters of the reply and
            // rewrapped, so callers see one exception type for unreadable replies.
            parsed = XmlToXml2JsJson(body);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "MikroSoap {Action} yanıt XML ayrıştırma hatası. Ham yanıt: {Body}", soapAction, Trunc(body, 1000));
            throw new InvalidOperationException("Mikro e-Belge SOAP '" + soapAction + "' yanıtı ayrıştırılamadı: " + ex.Message, ex);
        }

        if (throwOnFault)
        {
            // The fault is looked for in the first soap:Body entry. Keys carry their prefix, so
            // only envelopes that use the soap prefix are checked; under another prefix the lookup
            // gives Undefined and the parsed reply is returned as is.
            JsonElement body0 = Body0(parsed);
            JsonElement fault = P(body0, "soap:Fault");
            if (fault.ValueKind != JsonValueKind.Undefined)
                throw new MikroSoapFaultException(ExtractFaultString(fault), soapAction);
        }
        return parsed;
    }

    /// <summary>
    /// faultstring is an array of one entry. Plain text arrives as a string, while text with
    /// attributes arrives as an object with the text under _. If neither shape is found, the fault
    /// object's own JSON text becomes the message.
    /// </summary>
    private static string ExtractFaultString(JsonElement fault)
    {
        JsonElement faultString = At(P(fault, "faultstring"), 0);
        if (faultString.ValueKind == JsonValueKind.String)
            return faultString.GetString() ?? "Mikro e-Belge servisi hata döndürdü.";
        JsonElement u = P(faultString, "_");
        if (u.ValueKind == JsonValueKind.String)
            return u.GetString() ?? "Mikro e-Belge servisi hata döndürdü.";
        return fault.ToString();
    }

    // ----------------------------------------------------------------- XML2JS parse

    /// <summary>
    /// SOAP XML yanıtını xml2js benzeri bir JSON ağacına çevirir.
    /// Kök eleman <c>{"Ad": değer}</c> olarak yazılır:
    ///   • Çocuksuz ve attribute'suz eleman → metni string değer olarak
    ///   • Attribute'lar "$" altında, elemanın kendi metni "_" altında
    ///   • Çocuk elemanlar adlarına göre gruplanır; her ad altında JSON array
    /// <para/>
    /// Örnek: <c>&lt;x:y&gt;v1&lt;/x:y&gt;</c> → <c>{"x:y":"v1"}</c>
    /// <para/>
    /// Örnek: <c>&lt;z&gt;&lt;k a="1"&gt;t&lt;/k&gt;&lt;/z&gt;</c> → <c>{"z":{"k":[{"$":{"a":"1"},"_":"t"}]}}</c>
    /// </summary>
    public static JsonElement XmlToXml2JsJson(string soapXml)
    {
        // LoadXml throws on malformed input; CallAsync turns that into InvalidOperationException.
        var doc = new XmlDocument();
        doc.LoadXml(soapXml);
        XmlElement root = doc.DocumentElement ?? throw new InvalidOperationException("XML kök elemanı bulunamadı.");
        // The writer must be disposed, which flushes it, before the stream is read; that is why it
        // sits in an inner using block.
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            // The root is written under its qualified name, such as soap:Envelope, which is the
            // key that Envelope() later looks up.
            writer.WritePropertyName(root.Name);
            WriteElementValue(writer, root);
            writer.WriteEndObject();
        }
        // Clone copies the root out of the JsonDocument, which is disposed when this method
        // returns, so the returned element stays usable by callers.
        using var jdoc = JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()));
        return jdoc.RootElement.Clone();
    }

    /// <summary>
    /// Bir elemanın değerini (ad zarfı olmadan) yazar; çocuklarına özyinelemeli iner.
    /// </summary>
    private static void WriteElementValue(Utf8JsonWriter writer, XmlElement el)
    {
        // Only element children are grouped. Text and CDATA are gathered separately by
        // GetDirectText, and comments or processing instructions are ignored.
        var children = new List<XmlElement>();
        foreach (XmlNode? child in el.ChildNodes)
            if (child is XmlElement ce) children.Add(ce);

        string? text = GetDirectText(el);
        XmlAttributeCollection? attrs = el.Attributes;
        // Namespace declarations such as xmlns:soap are attributes in the DOM. Elements that
        // declare namespaces, like the envelope, therefore also get a $ object listing them.
        bool hasAttrs = attrs is not null && attrs.Count > 0;

        // (A) Çocuksuz eleman: attribute yoksa yalnızca metin string olarak yazılır.
        if (children.Count == 0)
        {
            // A bare leaf becomes a plain string, which is empty for <a/>. This is why readers
            // test for a string before looking for _.
            if (!hasAttrs)
            {
                writer.WriteStringValue(text);
                return;
            }
            // A leaf with attributes becomes an object. The _ key is left out when there is no
            // text, so <k a="1"/> becomes {"$":{"a":"1"}}.
            writer.WriteStartObject();
            WriteAttrsObject(writer, attrs!);
            if (!string.IsNullOrEmpty(text)) writer.WriteString("_", text);
            writer.WriteEndObject();
            return;
        }

        // (B) Element çocukları var: attribute'lar + benzersiz çocuklar nesnesi
        writer.WriteStartObject();
        if (hasAttrs) WriteAttrsObject(writer, attrs!);

        // ordered records each child name at its first appearance so JSON keys follow document
        // order, while grouped gathers repeats under one key. For example,
        // <r><a>1</a><b/><a>2</a></r> gives {"a":["1","2"],"b":[""]} as r's value.
        var ordered = new List<string>();
        var grouped = new Dictionary<string, List<XmlElement>>();
        foreach (XmlElement kid in children)
        {
            if (!grouped.TryGetValue(kid.Name, out var list))
            {
                list = new List<XmlElement>();
                grouped[kid.Name] = list;
                ordered.Add(kid.Name);
            }
            list.Add(kid);
        }
        foreach (string n in ordered)
        {
            // Tek ya da tekrarlı, her çocuk adı dizi olarak yazılır
            writer.WritePropertyName(n);
            // Always an array, even for one child, so reaching a child means a P lookup followed
            // by At(..., 0).
            writer.WriteStartArray();
            foreach (XmlElement kid in grouped[n])
                WriteElementValue(writer, kid);
            writer.WriteEndArray();
        }
        // Mixed-content text is written after the child groups, and only when it has
        // non-whitespace characters; the leaf case above keeps any non-empty text.
        if (!string.IsNullOrWhiteSpace(text))
            writer.WriteString("_", text);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the $ object, with each attribute under its qualified name, such as xmlns:soap.
    /// </summary>
    private static void WriteAttrsObject(Utf8JsonWriter writer, XmlAttributeCollection attrs)
    {
        writer.WritePropertyName("$");
        writer.WriteStartObject();
        foreach (XmlAttribute a in attrs)
            writer.WriteString(a.Name, a.Value ?? "");
        writer.WriteEndObject();
    }

    /// <summary>
    /// Joins only the element's own text and CDATA nodes, in document order; text inside child
    /// elements is left out, so &lt;a&gt;x&lt;b&gt;y&lt;/b&gt;z&lt;/a&gt; gives xz.
    /// </summary>
    private static string GetDirectText(XmlElement el)
    {
        var sb = new StringBuilder();
        foreach (XmlNode child in el.ChildNodes)
            if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.CDATA)
                sb.Append(child.Value);
        return sb.ToString();
    }

    /// <summary>
    /// Lookup that tolerates missing data. A non-object input or an absent name gives
    /// default(JsonElement), whose kind is Undefined, so lookups can be chained without checks in
    /// between.
    /// </summary>
    private static JsonElement P(JsonElement el, string name)
    {
        return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) ? v : default;
    }
    /// <summary>
    /// Index counterpart of P: a non-array input, or an index at or past the end, gives Undefined.
    /// </summary>
    private static JsonElement At(JsonElement el, int idx)
    {
        return el.ValueKind == JsonValueKind.Array && idx < el.GetArrayLength() ? el[idx] : default;
    }
    /// <summary>
    /// Envelope, Body and Body0 walk the fixed path from the root to soap:Envelope, then to the
    /// soap:Body array and its first entry. That entry is the object holding the operation's
    /// response element.
    /// </summary>
    private static JsonElement Envelope(JsonElement root)  => P(root, "soap:Envelope");
    private static JsonElement Body(JsonElement root)   => P(Envelope(root), "soap:Body");
    private static JsonElement Body0(JsonElement root) => At(Body(root), 0);

    /// <summary>
    /// Reads leaf text in either shape WriteElementValue produces: a plain string, or an object
    /// with _. Anything else, Undefined included, gives an empty string.
    /// </summary>
    private static string GetUnderscoreString(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String) return el.GetString() ?? "";
        JsonElement u = P(el, "_");
        return u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
    }

    // ------------------------------------------------------------- SOAP ops

    /// <summary>
    /// Mikro e-Belge oturum tokeni üretir (`login`). Bu token, sonraki
    /// işlemlerde kullanılan `sessionId` parametresidir.
    /// </summary>
    public async Task<string> LoginAsync(string userName, string password, string version, bool isOnlySelf, CancellationToken ct = default)
    {
        // Booleans are written as lowercase literals and not through Esc, which would format them
        // as True or False.
        string body =
            $"<tem:userName>{Esc(userName)}</tem:userName>" +
            $"<tem:password>{Esc(password)}</tem:password>" +
            $"<tem:version>{Esc(version)}</tem:version>" +
            $"<tem:isOnlySelf>{(isOnlySelf ? "true" : "false")}</tem:isOnlySelf>";
        JsonElement p = await CallAsync("login", body, 60, ct).ConfigureAwait(false);
        // The token is the text of the first loginResult element; a reply without one gives an
        // empty string rather than an exception.
        return GetUnderscoreString(At(P(Body0(p), "loginResult"), 0));
    }

    public async Task<JsonElement> LogoutAsync(string sessionId, CancellationToken ct = default)
    {
        string body = $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>";
        // Faults are not thrown here. A fault reply comes back as the first soap:Body entry,
        // holding a soap:Fault key.
        JsonElement p = await CallAsync("logout", body, 30, ct, throwOnFault: false).ConfigureAwait(false);
        return Body0(p);
    }

    /// <summary>
    /// Belge listesini tarih aralığıyla çeker. <paramref name="faturaTuru"/>: "eArşiv" | "eİrsaliye" | "eMüstahsil";
    /// diğer değerler faturayı seçer. Gövde: sessionId, itemPosition (eMüstahsil'de yok), firstDate, lastDate, searchCriteria.
    /// </summary>
    public async Task<JsonElement> GetFaturaListAsync(
        string sessionId, string faturaTuru, string itemPosition, string firstDate, string lastDate,
        bool isCustomDetailQueried, string criteriaType, bool isTokenGenerated,
        CancellationToken ct = default)
    {
        // TUR → SOAP operation adı (eFatura/eArşiv/eİrsaliye/eMüstahsil)
        string op = faturaTuru switch
        {
            "eArşiv" => "getEArchiveFromDate",
            "eİrsaliye" => "getDespatchAdviceFromDate",
            "eMüstahsil" => "getCreditNoteFromDate",
            _ => "getInvoiceFromDate",
        };
        // Type names must match exactly, case and Turkish letters included, and any other value
        // selects getInvoiceFromDate. For eMüstahsil the itemPosition element is left out
        // altogether.
        string itemPosPart = faturaTuru == "eMüstahsil" ? "" : $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>";
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            itemPosPart +
            $"<tem:firstDate>{Esc(firstDate)}</tem:firstDate>" +
            $"<tem:lastDate>{Esc(lastDate)}</tem:lastDate>" +
            $"<tem:searchCriteria>" +
            $"<tem:IsCustomDetailQueried>{(isCustomDetailQueried ? "true" : "false")}</tem:IsCustomDetailQueried>" +
            $"<tem:CriteriaType>{Esc(criteriaType)}</tem:CriteriaType>" +
            $"<tem:IsTokenGenerated>{(isTokenGenerated ? "true" : "false")}</tem:IsTokenGenerated>" +
            $"</tem:searchCriteria>";
        // Returns the whole first Body entry and leaves the result element for the caller to read.
        JsonElement p = await CallAsync(op, body, 90, ct).ConfigureAwait(false);
        return Body0(p);
    }

    public async Task<JsonElement> GetAccountStatusAsync(string sessionId, string contentType, CancellationToken ct = default)
    {
        // getAccountStatus: sessionId + contentType.
        string body = $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId><tem:contentType>{Esc(contentType)}</tem:contentType>";
        JsonElement p = await CallAsync("getAccountStatus", body, 30, ct).ConfigureAwait(false);
        // Returns the first getAccountStatusResult element itself, or Undefined when the reply has
        // none.
        return At(P(Body0(p), "getAccountStatusResult"), 0);
    }

    /// <summary>
    /// Son belge numarasını sorgular (`getLastDocumentData`): <c>sessionId</c>, <c>contentType</c>,
    /// <c>issueYear</c>, <c>documentSerial</c>.
    /// </summary>
    public async Task<JsonElement> GetLastDocumentDataAsync(string sessionId, string contentType, string issueYear, string documentSerial, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:contentType>{Esc(contentType)}</tem:contentType>" +
            $"<tem:issueYear>{Esc(issueYear)}</tem:issueYear>" +
            $"<tem:documentSerial>{Esc(documentSerial)}</tem:documentSerial>";
        JsonElement p = await CallAsync("getLastDocumentData", body, 60, ct).ConfigureAwait(false);
        // Same shape as the account status call: the first result element, not the array around
        // it.
        return At(P(Body0(p), "getLastDocumentDataResult"), 0);
    }

    /// <summary>Vergi numarasına göre kullanıcı sorgulama.</summary>
    public async Task<JsonElement> GetUserFromTaxIdAsync(string sessionId, string taxIdentification, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:taxIdentification>{Esc(taxIdentification)}</tem:taxIdentification>";
        JsonElement p = await CallAsync("getUserFromTaxId", body, 30, ct).ConfigureAwait(false);
        // Returns the result array rather than its first item, so callers index into it.
        return P(Body0(p), "getUserFromTaxIdResult");
    }

    /// <summary>İrsaliye yanıtı verisini sorgular (despatchReceiptAdvice + itemPosition + id).</summary>
    public async Task<JsonElement> GetDespatchReceiptAdviceDataAsync(string sessionId, string despatchReceiptAdvice, string itemPosition, string id, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:despatchReceiptAdvice>{Esc(despatchReceiptAdvice)}</tem:despatchReceiptAdvice>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:id>{Esc(id)}</tem:id>";
        JsonElement p = await CallAsync("getDespatchReceiptAdviceData", body, 60, ct).ConfigureAwait(false);
        // First result element, or Undefined when missing.
        return At(P(Body0(p), "getDespatchReceiptAdviceDataResult"), 0);
    }

    /// <summary>Belgeyi gönderir (id + binaryData + hash).</summary>
    public async Task<JsonElement> SendDocumentAsync(string sessionId, string id, string binaryData, string hash, CancellationToken ct = default)
    {
        // binaryData and hash are escaped like any other value. Base64 text passes through
        // unchanged, since it contains none of the escaped characters.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:sendData><tem:id>{Esc(id)}</tem:id><tem:binaryData>{Esc(binaryData)}</tem:binaryData><tem:hash>{Esc(hash)}</tem:hash></tem:sendData>";
        // At 120 seconds, the longest timeout in this client.
        JsonElement p = await CallAsync("sendDocument", body, 120, ct).ConfigureAwait(false);
        return At(P(Body0(p), "sendDocumentResult"), 0);
    }

    /// <summary>Belgeyi doğrulatır; gövde sendDocument ile aynıdır.</summary>
    public async Task<JsonElement> GetDocumentValidationAsync(string sessionId, string id, string binaryData, string hash, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:sendData><tem:id>{Esc(id)}</tem:id><tem:binaryData>{Esc(binaryData)}</tem:binaryData><tem:hash>{Esc(hash)}</tem:hash></tem:sendData>";
        JsonElement p = await CallAsync("getDocumentValidation", body, 90, ct).ConfigureAwait(false);
        // Returns the result array; the request body is built the same way as in
        // SendDocumentAsync.
        return P(Body0(p), "getDocumentValidationResult");
    }

    /// <summary>
    /// Belgenin güncel durumunu getirir. Boş bırakılan TransactionUUID / DocumentQueueUUID
    /// alanları gövdeye eklenmez.
    /// </summary>
    public async Task<JsonElement> GetDocumentCurrentStatusAsync(string sessionId, string itemPosition, string contentType, string transactionUuid, string documentQueueUuid, CancellationToken ct = default)
    {
        // Null or empty UUIDs are omitted. When both are empty, the request still carries an empty
        // documentData element.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:contentType>{Esc(contentType)}</tem:contentType>" +
            $"<tem:documentData>" +
            (string.IsNullOrEmpty(transactionUuid) ? "" : $"<tem:TransactionUUID>{Esc(transactionUuid)}</tem:TransactionUUID>") +
            (string.IsNullOrEmpty(documentQueueUuid) ? "" : $"<tem:DocumentQueueUUID>{Esc(documentQueueUuid)}</tem:DocumentQueueUUID>") +
            $"</tem:documentData>";
        JsonElement p = await CallAsync("getDocumentCurrentStatus", body, 60, ct).ConfigureAwait(false);
        return P(Body0(p), "getDocumentCurrentStatusResult");
    }

    /// <summary>
    /// Belge görüntüsünü üretir; biçim <paramref name="viewStyle"/> ile seçilir.
    /// </summary>
    public async Task<JsonElement> GetDocumentViewAsync(string sessionId, string viewStyle, string id, string binaryData, string hash, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:viewStyle>{Esc(viewStyle)}</tem:viewStyle>" +
            $"<tem:sendData><tem:id>{Esc(id)}</tem:id><tem:binaryData>{Esc(binaryData)}</tem:binaryData><tem:hash>{Esc(hash)}</tem:hash></tem:sendData>";
        JsonElement p = await CallAsync("getDocumentView", body, 60, ct).ConfigureAwait(false);
        // First result element; viewStyle is passed through as escaped text.
        return At(P(Body0(p), "getDocumentViewResult"), 0);
    }

    /// <summary>İrsaliye yanıtı üzerinde işlem yapar (despatchReceiptAdviceOperation, OperationType ile).</summary>
    public async Task<JsonElement> DespatchReceiptAdviceOperationAsync(string sessionId, string despatchReceiptAdvice, string itemPosition, string id, string operationType, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:despatchReceiptAdvice>{Esc(despatchReceiptAdvice)}</tem:despatchReceiptAdvice>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:id>{Esc(id)}</tem:id>" +
            $"<tem:despatchReceiptAdviceOperationData><tem:OperationType>{Esc(operationType)}</tem:OperationType></tem:despatchReceiptAdviceOperationData>";
        JsonElement p = await CallAsync("despatchReceiptAdviceOperation", body, 60, ct).ConfigureAwait(false);
        // Returns the whole first Body entry, as the list call does.
        return Body0(p);
    }

    /// <summary>Belge HTML'ini id ile alır.</summary>
    public async Task<JsonElement> GetDocumentHtmlFromIdAsync(string sessionId, string id, string itemPosition, string documentContent, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:id>{Esc(id)}</tem:id>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:documentContent>{Esc(documentContent)}</tem:documentContent>";
        JsonElement p = await CallAsync("getDocumentHtmlFromId", body, 60, ct).ConfigureAwait(false);
        // Returns the result array, not its first item.
        return P(Body0(p), "getDocumentHtmlFromIdResult");
    }

    /// <summary>UBL-TR belgesini indirir (dwDataInfo, DownloadWithEnvelope=false).</summary>
    public async Task<JsonElement> DownloadUblTrAsync(string sessionId, string id, string dataType, string itemPosition, CancellationToken ct = default)
    {
        // DownloadWithEnvelope is fixed to false; Id, DataType and ItemPosition come from the
        // caller.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:dwDataInfo>" +
            $"<tem:Id>{Esc(id)}</tem:Id>" +
            "<tem:DownloadWithEnvelope>false</tem:DownloadWithEnvelope>" +
            $"<tem:DataType>{Esc(dataType)}</tem:DataType>" +
            $"<tem:ItemPosition>{Esc(itemPosition)}</tem:ItemPosition>" +
            "</tem:dwDataInfo>";
        JsonElement p = await CallAsync("downloadUBLTR", body, 60, ct).ConfigureAwait(false);
        return P(Body0(p), "downloadUBLTRResult");
    }

    /// <summary>İrsaliye yanıtlarını id ile sorgular.</summary>
    public async Task<JsonElement> GetReceiptAdvicesAsync(string sessionId, string itemPosition, string id, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:id>{Esc(id)}</tem:id>";
        JsonElement p = await CallAsync("getReceiptAdvices", body, 60, ct).ConfigureAwait(false);
        // Returns the result array, not its first item.
        return P(Body0(p), "getReceiptAdvicesResult");
    }

    /// <summary>İrsaliye numarası ve vergi numarasıyla belge getirme.</summary>
    public async Task<JsonElement> GetDespatchAdviceAsync(string sessionId, string itemPosition, string despatchAdviceNumber, string taxIdentification, CancellationToken ct = default)
    {
        // The three lookup fields are nested inside a request element, not sent at the top level.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:request>" +
            $"<tem:ItemPosition>{Esc(itemPosition)}</tem:ItemPosition>" +
            $"<tem:DespatchAdviceNumber>{Esc(despatchAdviceNumber)}</tem:DespatchAdviceNumber>" +
            $"<tem:TaxIdentification>{Esc(taxIdentification)}</tem:TaxIdentification>" +
            "</tem:request>";
        JsonElement p = await CallAsync("getDespatchAdvice", body, 60, ct).ConfigureAwait(false);
        return P(Body0(p), "getDespatchAdviceResult");
    }

    /// <summary>İrsaliye id'siyle getirme (ItemPosition + Ids string dizisi).</summary>
    public async Task<JsonElement> GetDespatchAdviceFromIdAsync(string sessionId, string itemPosition, string idsString, CancellationToken ct = default)
    {
        // Only one id is sent: idsString becomes the single string item of the ids array and is
        // escaped as a whole.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:ids><tem:string>{Esc(idsString)}</tem:string></tem:ids>";
        JsonElement p = await CallAsync("getDespatchAdviceFromId", body, 60, ct).ConfigureAwait(false);
        return P(Body0(p), "getDespatchAdviceFromIdResult");
    }

    /// <summary>
    /// İrsaliye yanıtını gönderir (sendDespatchResponse). SOAP zarfının tamamı çağırandan hazır gelir.
    /// Boş yanıtta true, aksi halde Fault elemanı döner.
    /// </summary>
    public async Task<JsonElement> SendDespatchResponseAsync(string rawXmlEnvelope, CancellationToken ct = default)
    {
        // The supplied envelope is posted verbatim and faults are not thrown, so the outcome is
        // decided below.
        JsonElement p = await CallAsync("sendDespatchResponse", rawXmlEnvelope, 60, ct, throwOnFault: false, rawEnvelopeAlreadyBuilt: true).ConfigureAwait(false);
        JsonElement bodyEl = Body0(p);
        // An empty reply, which leaves Undefined, or an empty soap:Body, which parses to the
        // string "", counts as success and is reported as a JSON true.
        if (bodyEl.ValueKind == JsonValueKind.Undefined || bodyEl.ValueKind == JsonValueKind.String && bodyEl.GetString() == "")
            return JsonSerializer.SerializeToElement(true);
        // Otherwise returns the soap:Fault entry; a body holding any other response element gives
        // Undefined.
        return P(bodyEl, "soap:Fault");
    }

    /// <summary>Faturayı Id'lerle getirme.</summary>
    public async Task<JsonElement> GetInvoiceFromIdAsync(string sessionId, string itemPosition, string idsString, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            $"<tem:itemPosition>{Esc(itemPosition)}</tem:itemPosition>" +
            $"<tem:ids><tem:string>{Esc(idsString)}</tem:string></tem:ids>";
        JsonElement p = await CallAsync("getInvoiceFromId", body, 60, ct).ConfigureAwait(false);
        // Returns the result array; as with the despatch call, one id goes in the ids array.
        return P(Body0(p), "getInvoiceFromIdResult");
    }

    /// <summary>Faturayı kabul eder; belge başlığında işlem ve belge tarihleri gönderilir
    /// (InvoiceOperationDataInfo, OnlyChangeDocumentHeader=false).</summary>
    public async Task<JsonElement> AcceptInvoiceAsync(string sessionId, string id, string transactionDateIso, string documentDateIso, CancellationToken ct = default)
    {
        // Both dates are sent exactly as the caller formats them, and OnlyChangeDocumentHeader is
        // fixed to false.
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:acceptData>" +
            "<tem:InvoiceOperationDataInfo>" +
            $"<tem:Id>{Esc(id)}</tem:Id>" +
            $"<tem:DocumentHeader><tem:TransactionDate>{Esc(transactionDateIso)}</tem:TransactionDate><tem:DocumentDate>{Esc(documentDateIso)}</tem:DocumentDate></tem:DocumentHeader>" +
            "<tem:OnlyChangeDocumentHeader>false</tem:OnlyChangeDocumentHeader>" +
            "</tem:InvoiceOperationDataInfo></tem:acceptData>";
        JsonElement p = await CallAsync("acceptInvoice", body, 60, ct).ConfigureAwait(false);
        // Returns the whole soap:Body array, not its first entry. The reject, resend,
        // cancellation, response HTML, document serial and XSLT calls below return the same shape.
        return Body(p);
    }

    /// <summary>
    /// Sends id, description, user and item position inside rejectData; a fault throws
    /// MikroSoapFaultException.
    /// </summary>
    public async Task<JsonElement> RejectInvoiceAsync(string sessionId, string id, string description, string userId, string itemPosition, CancellationToken ct = default)
    {
        // Mikro acceptInvoice/rejectInvoice'ta body root ismi farklı: acceptData / rejectData
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:rejectData>" +
            "<tem:InvoiceHeaderDataInfo>" +
            $"<tem:Id>{Esc(id)}</tem:Id>" +
            $"<tem:Description>{Esc(description)}</tem:Description>" +
            $"<tem:UserId>{Esc(userId)}</tem:UserId>" +
            $"<tem:ItemPosition>{Esc(itemPosition)}</tem:ItemPosition>" +
            "</tem:InvoiceHeaderDataInfo></tem:rejectData>";
        JsonElement p = await CallAsync("rejectInvoice", body, 60, ct).ConfigureAwait(false);
        return Body(p);
    }

    /// <summary>
    /// ActualPostboxAlias is sent together with the item; faults throw.
    /// </summary>
    public async Task<JsonElement> ResendInvoiceAsync(string sessionId, string id, string description, string userId, string actualPostboxAlias, string itemPosition, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:invoiceResendItem>" +
            $"<tem:Id>{Esc(id)}</tem:Id>" +
            $"<tem:Description>{Esc(description)}</tem:Description>" +
            $"<tem:UserId>{Esc(userId)}</tem:UserId>" +
            $"<tem:ActualPostboxAlias>{Esc(actualPostboxAlias)}</tem:ActualPostboxAlias>" +
            $"<tem:ItemPosition>{Esc(itemPosition)}</tem:ItemPosition>" +
            "</tem:invoiceResendItem>";
        JsonElement p = await CallAsync("resendInvoice", body, 60, ct).ConfigureAwait(false);
        return Body(p);
    }

    /// <summary>
    /// The cancellation date is passed as the caller's string without reformatting.
    /// </summary>
    public async Task<JsonElement> CancellationEArchiveAsync(string sessionId, string id, string itemPosition, string dateIso, string note, string contentType, CancellationToken ct = default)
    {
        string body =
            $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId>" +
            "<tem:eaCancellationDataInfo>" +
            $"<tem:Id>{Esc(id)}</tem:Id>" +
            $"<tem:ItemPosition>{Esc(itemPosition)}</tem:ItemPosition>" +
            $"<tem:Date>{Esc(dateIso)}</tem:Date>" +
            $"<tem:Note>{Esc(note)}</tem:Note>" +
            $"<tem:ContentType>{Esc(contentType)}</tem:ContentType>" +
            "</tem:eaCancellationDataInfo>";
        JsonElement p = await CallAsync("cancellationEArchive", body, 60, ct).ConfigureAwait(false);
        return Body(p);
    }

    /// <summary>
    /// Takes only the session and the document id.
    /// </summary>
    public async Task<JsonElement> GetResponseHtmlAsync(string sessionId, string id, CancellationToken ct = default)
    {
        string body = $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId><tem:id>{Esc(id)}</tem:id>";
        JsonElement p = await CallAsync("getResponseHtml", body, 60, ct).ConfigureAwait(false);
        return Body(p);
    }

    /// <summary>
    /// Shorter 30-second timeout, like the other session-only lookups.
    /// </summary>
    public async Task<JsonElement> GetAccountDocumentSerialAsync(string sessionId, CancellationToken ct = default)
    {
        string body = "<tem:sessionId>" + Esc(sessionId) + "</tem:sessionId>";
        JsonElement p = await CallAsync("getAccountDocumentSerial", body, 30, ct).ConfigureAwait(false);
        return Body(p);
    }

    /// <summary>
    /// The documentContent value is escaped text; the reply is the whole soap:Body array.
    /// </summary>
    public async Task<JsonElement> GetXsltAsync(string sessionId, string documentContent, CancellationToken ct = default)
    {
        string body = $"<tem:sessionId>{Esc(sessionId)}</tem:sessionId><tem:documentContent>{Esc(documentContent)}</tem:documentContent>";
        JsonElement p = await CallAsync("getXslt", body, 60, ct).ConfigureAwait(false);
        return Body(p);
    }

}
