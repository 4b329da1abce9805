/*
 * Checks the pure helpers behind the back-office services by calling them directly on fixed inputs
 * and comparing with exact expected values. MikroV16Service and EBelgeService helpers are called
 * by name. PersonelTalepService and CRMService helpers are reached through Call, which also finds
 * non-public methods. JSON inputs go through Json.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace alvatix.Tests;

/// <summary>Pure rules the back-office services rest on (their SQL needs a real SQL Server).</summary>
public class ServiceRulesTests
{
    /// <summary>
    /// The result is unboxed with a direct cast, so T must match the exact return type, such as
    /// DateTime for MikroTarih. A misspelled name leaves m null, and Invoke then fails with
    /// NullReferenceException.
    /// </summary>
    private static T Call<T>(Type type, string name, params object[] args)
    {
        var m = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!;
        return (T)m.Invoke(null, args)!;
    }

    /// <summary>
    /// Clone copies the root out of the parsed document, so the returned element can be used on its
    /// own.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    // ── MikroV16Service: generic ERP insert ──

    [Theory]
    [InlineData("int", 0)]
    [InlineData("nvarchar", "")]
    public void GenericInsert_FillsRequiredColumnsWithEmptyValues(string sqlTipi, object beklenen)
        => Assert.Equal(beklenen, MikroV16Service.BosDeger(sqlTipi));

    [Fact]
    public void GenericInsert_EmptyDateAndGuidFollowMikro()
    {
        Assert.Equal(new DateTime(1899, 12, 30), MikroV16Service.BosDeger("datetime"));
        Assert.Equal(Guid.Empty, MikroV16Service.BosDeger("uniqueidentifier"));
    }

    /// <summary>
    /// The prefix is the text before the underscore, so "sip_Guid" gives "sip". With an empty guid
    /// column, the first row key "sth_tarih" is used instead and gives "sth".
    /// </summary>
    [Theory]
    [InlineData("sip_Guid", "sip")]
    [InlineData("", "sth")]
    public void GenericInsert_ColumnPrefixFromGuidColumnElseFirstColumn(string guidKolon, string onek)
        => Assert.Equal(onek, MikroV16Service.TabloOneki(guidKolon, new Dictionary<string, object?> { ["sth_tarih"] = null }));

    /// <summary>
    /// "P01&amp;3" splits at '&amp;' into batch P01 and lot 3. Text without '&amp;', even empty
    /// text, is all batch and takes the lot from the second argument, 7.
    /// </summary>
    [Theory]
    [InlineData("P01&3", "P01", 3)]
    [InlineData("P02", "P02", 7)]
    [InlineData("", "", 7)]
    public void SalesDispatch_SplitsBatchAndLot(string partiLot, string parti, int lot)
        => Assert.Equal((parti, lot), MikroV16Service.PartiLotAyir(partiLot, 7));

    /// <summary>
    /// Both ';' and ',' separate addresses, spaces are trimmed, and the empty pieces left by ";;"
    /// are dropped.
    /// </summary>
    [Fact]
    public void CustomerMail_SplitsSeveralAddresses()
        => Assert.Equal(new[] { "a@x.tr", "b@x.tr", "c@x.tr" }, MikroV16Service.MailAdresleriniAyir(" a@x.tr; b@x.tr ,c@x.tr;;"));

    // ── EBelgeService ──

    [Theory]
    [InlineData("Export", "İHRACAT")]
    [InlineData("EArchive", "E-ARŞİV")]
    [InlineData("Bilinmeyen", "Bilinmeyen")]
    public void EBelge_DocumentProfileNames(string profil, string beklenen)
        => Assert.Equal(beklenen, EBelgeService.GetDocumentProfile(profil));

    [Theory]
    [InlineData("""{"EnvelopeCreateDate":[{"$":{"xsi:nil":"true"}}]}""", "")]
    [InlineData("""{"EnvelopeCreateDate":["2024-01-15T10:00:00"]}""", "2024-01-15T10:00:00")]
    [InlineData("""{"Baska":["x"]}""", "")]
    public void EBelge_EnvelopeCreateDate(string json, string beklenen)
        => Assert.Equal(beklenen, EBelgeService.HandleEnvelopeCreateDate(Json(json)));

    /// <summary>
    /// Assert.Equal compares boxed objects, so the type matters too: 5L passes where an int 5 would
    /// not.
    /// </summary>
    [Fact]
    public void EBelge_GetValueTakesFirstArrayItemOrProperty()
    {
        Assert.Equal("a", EBelgeService.GetValue(Json("""[["a","b"]]""")));
        Assert.Equal(5L, EBelgeService.GetValue(Json("""{"x":5,"y":6}""")));
        Assert.Equal(1.5, EBelgeService.GetValue(Json("1.5")));
    }

    // ── PersonelTalepService: leave-request dates ──

    [Fact]
    public void IzinTalebi_DatesShownDayFirst()
        => Assert.Equal("09.05.2026", Call<string>(typeof(PersonelTalepService), "TarihKisa", "2026-05-09"));

    /// <summary>
    /// The .998 is the last millisecond SQL Server's datetime keeps inside the day, because .999
    /// rounds up to the next midnight.
    /// </summary>
    [Fact]
    public void IzinTalebi_RangeEndIsEndOfDay()
        => Assert.Equal(new DateTime(2024, 1, 15, 23, 59, 59, 998),
            Call<DateTime>(typeof(PersonelTalepService), "MikroTarih", "2024-01-15", true));

    // ── CRMService: target amounts arrive as numbers or strings ──

    [Theory]
    [InlineData("""{"t":5000000}""", 5000000)]
    [InlineData("""{"t":"1234.5"}""", 1234.5)]
    [InlineData("""{"t":"abc"}""", 0)]
    [InlineData("""{}""", 0)]
    public void CrmHedef_AmountParsing(string json, double beklenen)
        => Assert.Equal(beklenen, Call<double>(typeof(CRMService), "HedefNum", Json(json), "t"));
}
