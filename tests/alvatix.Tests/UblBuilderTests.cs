/*
 * Builds UBL XML from two fixed inputs, an invoice and a despatch advice, with each builder,
 * parses the result with XDocument and checks elements by local name, so namespace prefixes never
 * affect a match. The theory runs all four builders through the same checks, with the invoice flag
 * switching the expected values. Each fact takes a fresh Invoice() and changes one header or line
 * field before building, so the tests share no state.
 */
using System.Xml.Linq;
using alvatix;
using Xunit;

public class UblBuilderTests
{
    // Each builder on made-up input: the XML parses, carries both parties, every line and the
    // totals, and '<' in header and line notes is escaped.
    [Theory]
    [InlineData("efatura", "TICARIFATURA", "AccountingSupplierParty", "AccountingCustomerParty", "InvoiceLine", "PayableAmount", "108.00")]
    [InlineData("earsiv", "EARSIVFATURA", "AccountingSupplierParty", "AccountingCustomerParty", "InvoiceLine", "PayableAmount", "108.00")]
    [InlineData("irsaliye", "TEMELIRSALIYE", "DespatchSupplierParty", "DeliveryCustomerParty", "DespatchLine", "ValueAmount", "45.5")]
    [InlineData("onizleme", "TEMELIRSALIYE", "DespatchSupplierParty", "DeliveryCustomerParty", "DespatchLine", "ValueAmount", "45.5")]
    public void Builder_WritesWellFormedDocument(string kind, string profile, string supplierEl, string customerEl,
        string lineEl, string totalEl, string total)
    {
        // Only "efatura" and "earsiv" start with "e"; both despatch kinds take the despatch
        // expectations.
        bool invoice = kind.StartsWith("e");
        string xml = kind switch
        {
            "efatura" => UblTrInvoiceBuilder.BuildMikroDocumentXml(Invoice()),
            "earsiv" => UblArsivInvoiceBuilder.BuildMikroDocumentXml(Invoice()),
            "irsaliye" => UblDespatchAdviceBuilder.BuildMikroDocumentXml(Despatch()),
            _ => UblPreviewDespatchAdviceBuilder.BuildPreviewXml(Despatch()),
        };
        var doc = XDocument.Parse(xml);
        // Matches on LocalName alone, so an element is found whatever namespace it is in.
        IEnumerable<XElement> All(string name) => doc.Descendants().Where(e => e.Name.LocalName == name);
        // Each text node is followed by "|", so a Contains check on "value|" needs a text node
        // that ends with that value instead of text that runs into the next node.
        string Text(XElement e) => string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value + "|"));

        Assert.Equal(profile, All("ProfileID").First().Value);
        var supplier = Text(All(supplierEl).Single());
        var customer = Text(All(customerEl).Single());
        Assert.Contains(invoice ? "12345678901|" : "9876543210|", supplier);
        Assert.Contains(invoice ? "Ali Veli Yılmaz|" : "Satıcı AŞ|", supplier);
        Assert.Contains("1234567890|", customer);
        Assert.Contains("Alıcı Ltd|", customer);

        // Only lines directly under the root element are counted, so any element of the same name
        // nested deeper is left out; the invoice fixture has one line, the despatch fixture two.
        var lines = All(lineEl).Where(e => e.Parent!.Name.LocalName is "Invoice" or "DespatchAdvice").ToList();
        Assert.Equal(invoice ? 1 : 2, lines.Count);
        // Value returns the unescaped text, so "a<b" comes back only if the builder escaped '<'
        // and the XML still parsed.
        Assert.Equal(invoice ? "a<b" : "x<y", lines[0].Elements().First(e => e.Name.LocalName == "Note").Value);
        // Invoice: 100 minus the 10 discount is 90, plus 18 VAT is 108.00. Despatch: 3 × 12.5 + 2
        // × 4 = 45.5.
        Assert.Equal(total, All(totalEl).First().Value);
        // The despatch fixture sets ParaBirimi to EUR; the invoice fixture sets no currency and is
        // expected in TRY.
        Assert.Equal(invoice ? "TRY" : "EUR", All(totalEl).First().Attribute("currencyID")?.Value);
        Assert.Contains(All("Note"), n => n.Value == (invoice ? "teslim < 3 gün" : "kapı < 2"));
        if (invoice)
        {
            Assert.Equal("90.00", All("TaxExclusiveAmount").Single().Value);
            Assert.Equal("108.00", All("TaxInclusiveAmount").Single().Value);
            // The first Note of an invoice holds the payable amount, 108, written out in words.
            Assert.Equal("YALNIZ Yüz Sekiz Lira", All("Note").First().Value);
        }
    }

    // A foreign-currency invoice states its exchange rate unrounded in both invoice builders.
    [Fact]
    public void Builder_WritesFullExchangeRate()
    {
        var input = Invoice();
        // The check expects all four decimals of 32.4567, so any rounding of the rate fails it.
        input.Header.ChaDCins = 1; input.Header.ChaDKur = 32.4567;
        foreach (var xml in new[] { UblTrInvoiceBuilder.BuildMikroDocumentXml(input), UblArsivInvoiceBuilder.BuildMikroDocumentXml(input) })
            Assert.Equal("32.4567", XDocument.Parse(xml).Descendants().Single(e => e.Name.LocalName == "CalculationRate").Value);
    }

    // A 20% line with ÖTV-on-VAT: the invoice's KDV subtotal carries the same amount as the line's.
    [Fact]
    public void Builder_InvoiceKdvSubtotalMatchesLine()
    {
        var input = Invoice();
        var l = input.Lines[0];
        l.OtvTutar = 5; l.OtvVergi = 1; l.OtvListe = 1;
        foreach (var xml in new[] { UblTrInvoiceBuilder.BuildMikroDocumentXml(input), UblArsivInvoiceBuilder.BuildMikroDocumentXml(input) })
        {
            var kdv = XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "TaxSubtotal"
                    && e.Descendants().Any(t => t.Name.LocalName == "TaxTypeCode" && t.Value == "0015"))
                .Select(e => e.Elements().First(t => t.Name.LocalName == "TaxAmount").Value).ToList();
            // One KDV subtotal (code 0015) is at invoice level and one is in the single line, so
            // exactly two are expected.
            Assert.Equal(2, kdv.Count);
            // 19.00 is 20% of 95, which is the 90 net plus the 5 ÖTV.
            Assert.Equal("19.00", kdv[0]);
            Assert.Equal(kdv[0], kdv[1]);
        }
    }

    // An export invoice names its buyer's legal entity in UBL's PartyLegalEntity element.
    [Fact]
    public void Builder_ExportBuyerHasLegalEntity()
    {
        var input = Invoice();
        input.Header.ChaEbelgeTuru = 3;
        var buyer = XDocument.Parse(UblTrInvoiceBuilder.BuildMikroDocumentXml(input)).Descendants().Single(e => e.Name.LocalName == "BuyerCustomerParty");
        // The buyer's CompanyID has to equal the customer's tax number from the fixture.
        Assert.Equal("1234567890", buyer.Descendants().Single(e => e.Name.LocalName == "PartyLegalEntity").Elements().Single(e => e.Name.LocalName == "CompanyID").Value);
    }

    /// <summary>
    /// Holds characters that XML must escape ('&amp;' in the series, '&lt;' in the name and notes),
    /// and 90 net plus 18 VAT, on which the totals checks depend.
    /// </summary>
    internal static UblBuildInput Invoice() => new()
    {
        Uuid = "11111111-2222-3333-4444-555555555555",
        StokSayisi = 1,
        Header = new UblInvoiceHeader
        {
            ChaTarihi = new DateTime(2026, 1, 15), ChaCreateDate = new DateTime(2026, 1, 15, 10, 30, 0),
            EvrakNoSeri = "A&B", EvrakNoSira = 7, VergiNo = "1234567890", VergiDairesi = "Kadıköy",
            CariIsim = "Alıcı Ltd", CariKod = "120.01", Il = "İstanbul", Ilce = "Kadıköy", Ulke = "Türkiye",
            Aciklama1 = "teslim < 3 gün"
        },
        CustomerVerileri = new UblCustomerInfo { CariKod = "120.01", Unvan1 = "Alıcı Ltd", VdaireNo = "1234567890", VdaireAdi = "Kadıköy", Il = "İstanbul", Ilce = "Kadıköy", Ulke = "Türkiye" },
        GonderenFirma = new UblGonderenFirma { Unvan = "Ali Veli Yılmaz", VergiNo = "12345678901", Il = "Ankara", Ilce = "Çankaya", Ulke = "Türkiye", VergiDairesi = "Çankaya" },
        Lines =
        {
            new UblInvoiceLine { Kodu = "STK1", Isim = "Kalem <1>", Birim = "C62", Miktar = 2, BirimFiyat = 50, Tutar = 100, Iskonto1 = 10, Vergi = 20, VergiFiyati = 18, Aciklama = "a<b" }
        }
    };

    /// <summary>
    /// The second line has no note, so the note check reads only lines[0]; the two lines make 45.5
    /// in EUR.
    /// </summary>
    internal static UblDespatchAdviceInput Despatch() => new()
    {
        Uuid = "66666666-7777-8888-9999-000000000000",
        StokSayisi = 2,
        Header = new UblDespatchAdviceHeader
        {
            EvrakSeri = "IRS", EvrakSira = 7, Tarih = new DateTime(2026, 2, 1), Saat = new DateTime(2026, 2, 1, 9, 0, 0),
            VergiNo = "1234567890", VergiDairesi = "Kadıköy", CariIsim = "Alıcı Ltd", CariKod = "120.01", Il = "İstanbul", Ilce = "Kadıköy",
            Aciklama1 = "kapı < 2", ParaBirimi = "EUR"
        },
        GonderenFirma = new UblGonderenFirma { Unvan = "Satıcı AŞ", VergiNo = "9876543210", Il = "Ankara", Ilce = "Çankaya", Ulke = "Türkiye" },
        Lines =
        {
            new UblDespatchAdviceLine { Kodu = "S1", Isim = "Vida", Birim = "C62", Miktar = 3, BirimFiyat = 12.5, Aciklama = "x<y" },
            new UblDespatchAdviceLine { Kodu = "S2", Isim = "Somun", Birim = "C62", Miktar = 2, BirimFiyat = 4 }
        }
    };
}
