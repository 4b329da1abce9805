/*
 * Drives ApiGateway and MikroApiClient against SahteSunucu, an in-memory HttpMessageHandler, so
 * nothing touches the network. One test checks the outgoing request: URL, credentials, hashed
 * password and SQL with its parameters inlined. Another checks how result rows come back as a
 * table. The remaining tests check that each kind of service error becomes a MikroApiException
 * with the right flags.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using alvatix.Mikro;
using Xunit;

namespace alvatix.Tests;

/// <summary>
/// Rules behind the company settings window's "Mikro API" test: the API gateway's request
/// (address from the options, credentials, hashed password, SQL with inlined parameters) and how
/// answers and errors come back.
/// </summary>
public class CompanySettingsRulesTests
{
    /// <summary>
    /// Stores the last request's URI and body for the test to inspect. Every request gets the same
    /// status code and JSON body.
    /// </summary>
    private sealed class SahteSunucu : HttpMessageHandler
    {
        private readonly HttpStatusCode _kod;
        private readonly string _yanit;
        public string? Adres;
        public string? Govde;

        public SahteSunucu(HttpStatusCode kod, string yanit) { _kod = kod; _yanit = yanit; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct)
        {
            Adres = istek.RequestUri!.ToString();
            Govde = istek.Content == null ? null : await istek.Content.ReadAsStringAsync(ct);
            return new HttpResponseMessage(_kod) { Content = new StringContent(_yanit, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// These fixed options determine the URL (host and port) and every credential field asserted
    /// below.
    /// </summary>
    private static MikroApiOptions Ayar() => new()
    {
        Host = "mikro.test", Port = 8094, ApiKey = "KEY-1", FirmaKodu = "01",
        KullaniciKodu = "SRV", Sifre = "gizli", CalismaYili = 2024,
    };

    [Fact]
    public async Task SorgulaAsync_PostsInlinedSqlWithCredentialsAndReadsTheRows()
    {
        // The reply nests rows as result[0].Data[0].SQLResult1, with one object per row.
        var sunucu = new SahteSunucu(HttpStatusCode.OK,
            """{"result":[{"StatusCode":200,"IsError":false,"Data":[{"SQLResult1":[{"deneme":1,"ad":"x"},{"deneme":2,"ad":null}]}]}]}""");
        var gateway = new ApiGateway(new MikroApiClient(Ayar(), sunucu));

        // The parameter names show both forms bind: "kod" without @ fills @kod, and "@tip" with @
        // fills @tip.
        var tablo = await gateway.SorgulaAsync("SELECT * FROM STOKLAR WHERE sto_kod = @kod AND sto_tip = @tip",
            new Dictionary<string, object?> { ["kod"] = "A'B", ["@tip"] = 3 });

        Assert.Equal("http://mikro.test:8094/Api/apiMethods/SqlVeriOkuV2", sunucu.Adres);
        var mikro = JsonDocument.Parse(sunucu.Govde!).RootElement.GetProperty("Mikro");
        // The string parameter is inlined as a Unicode literal with its quote doubled ('A''B'
        // inside N'…'). The integer is inlined bare.
        Assert.Equal("SELECT * FROM STOKLAR WHERE sto_kod = N'A''B' AND sto_tip = 3", mikro.GetProperty("SQLSorgu").GetString());
        Assert.Equal("KEY-1", mikro.GetProperty("ApiKey").GetString());
        Assert.Equal("01", mikro.GetProperty("FirmaKodu").GetString());
        Assert.Equal("SRV", mikro.GetProperty("KullaniciKodu").GetString());
        Assert.Equal(2024, mikro.GetProperty("CalismaYili").GetInt32());
        // The password is never sent as typed. It travels as SifreHash of the password and the
        // current date.
        Assert.Equal(MikroApiClient.SifreHash("gizli", DateTime.Now), mikro.GetProperty("Sifre").GetString());

        // JSON integers come back as long (1L, not 1), and JSON null comes back as DBNull.Value.
        Assert.Equal(2, tablo.Rows.Count);
        Assert.Equal(1L, tablo.Rows[0]["deneme"]);
        Assert.Equal("x", tablo.Rows[0]["ad"]);
        Assert.Equal(DBNull.Value, tablo.Rows[1]["ad"]);
    }

    [Fact]
    public void SifreHash_IsMd5OfDateAndPasswordInLowerHex()
    {
        // An empty password yields an empty string rather than a digest.
        Assert.Equal("1177bfb6aad834d08094bf06896c92bc", MikroApiClient.SifreHash("secret", new DateTime(2024, 1, 2, 23, 59, 0)));
        Assert.Equal("", MikroApiClient.SifreHash("", new DateTime(2024, 1, 2)));
    }

    /// <summary>
    /// Each row sets which flag the thrown exception should carry. IsError with a message, or HTTP
    /// 401, marks an invalid API key. HTTP 500 with a licence message marks a licence problem. A
    /// StatusCode of 500 inside a 200 reply still throws, with neither flag set.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"result":[{"IsError":true,"ErrorMessage":"ApiKey hatalı"}]}""", true, false)]
    [InlineData(HttpStatusCode.Unauthorized, "", true, false)]
    [InlineData(HttpStatusCode.InternalServerError, """{"Message":"Lisans bulunamadı"}""", false, true)]
    [InlineData(HttpStatusCode.OK, """{"StatusCode":500,"IsError":false,"Message":"Sorgu hatası"}""", false, false)]
    public async Task SorgulaAsync_ServiceErrorsBecomeMikroApiException(HttpStatusCode kod, string yanit, bool anahtar, bool lisans)
    {
        var gateway = new ApiGateway(new MikroApiClient(Ayar(), new SahteSunucu(kod, yanit)));

        var ex = await Assert.ThrowsAsync<MikroApiException>(() => gateway.SorgulaAsync("SELECT 1 AS deneme"));
        Assert.Equal(anahtar, ex.GecersizApiKey);
        Assert.Equal(lisans, ex.LisansSorunu);
    }
}
