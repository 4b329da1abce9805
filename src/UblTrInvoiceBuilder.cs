/*
 * Builds a complete Turkish UBL-TR e-invoice XML document as one string from an invoice header,
 * its lines and the sending company's data. BuildMikroDocumentXml first picks the profile and
 * invoice type from header codes. It then makes one pass over the lines to sum amounts and to
 * group ÖTV, ÖİV and KDV subtotals in first-seen order, and only after that writes XML, because
 * the document totals and the payable-amount note appear before the lines. All output goes into a
 * single StringBuilder through the local helpers F, H and C, so every H call needs a matching C
 * call in reverse nesting order. The static formatters and lookup tables turn numbers into
 * invariant-culture text and tax codes into the names and type codes written in the tax schemes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace alvatix;

public static class UblTrInvoiceBuilder
{
    /// <summary>
    /// Escapes XML special characters for element text. A null input becomes an empty string and an
    /// empty input is returned unchanged, so callers can pass optional fields straight in.
    /// </summary>
    private static string Esc(string? s) => string.IsNullOrEmpty(s) ? s ?? "" : SecurityElement.Escape(s) ?? "";
    /// <summary>
    /// Always two decimals with a dot separator, whatever the machine culture: 12.5 gives "12.50"
    /// and 3.456 gives "3.46".
    /// </summary>
    private static string Fmt2(double v) => v.ToString("F2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Zeros in the integer part are kept because trimming stops at the dot: 100 formats as
    /// "100.000000", which becomes "100." and then "100", while 12.5 ends up as "12.5".
    /// </summary>
    private static string FmtPrice(double v)
    {
        // 6 hane, sonra sondaki sıfırları kırp
        var s = v.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
        // Falls back to "0" if trimming ever leaves an empty string or a bare minus sign.
        return s.Length == 0 || s == "-" ? "0" : s;
    }
    /// <summary>
    /// Up to twenty decimals with no trailing zeros, so 18 gives "18" and 0.125 gives "0.125". NaN
    /// and infinities are written as "0" so they never reach the XML.
    /// </summary>
    private static string Num(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "0"
        : v.ToString("0.####################", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps at least one decimal and at most four: 20 gives "20.0", 8.5 gives "8.5" and 1.23456
    /// gives "1.2346". The same text serves as the KDV grouping key and as the written Percent, so
    /// lines whose rates format alike share one subtotal.
    /// </summary>
    private static string FmtKdvPercent(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Date only, in yyyy-MM-dd form. A null date gives an empty string, which F writes as an empty
    /// element.
    /// </summary>
    private static string D(System.DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    private static string T(System.DateTime d) => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Withholding reason codes mapped to the text written as the tax scheme Name. They are used
    /// only when a line has a code but no name of its own.
    /// </summary>
    private static readonly Dictionary<string, string> TevkifatSebepleri = new()
    {
        {"601","Yapım İşleri ile Bu İşlerle Birlikte İfa Edilen Mühendislik-Mimarlık ve Etüt-Proje Hizmetleri"},
        {"602","Etüt, Plan-Proje, Danışmanlık, Denetim ve Benzeri Hizmetler"},
        {"603","Makine, Teçhizat, Demirbaş ve Taşıtlara Ait Tadil, Bakım ve Onarım Hizmetleri"},
        {"604","Yemek Servisi ve Organizasyon Hizmetleri"},
        {"605","İşgücü Temin Hizmetleri"},
        {"606","Yapı Denetim Hizmetleri"},
        {"607","Fason Olarak Yaptırılan Tekstil ve Konfeksiyon İşleri, Çanta ve Ayakkabı Dikim İşleri ve Bu İşlere Aracılık Hizmetleri"},
        {"608","Turistik Mağazalara Verilen Müşteri Bulma / Götürme Hizmetleri"},
        {"609","Spor Kulüplerinin Yayın, Reklâm ve İsim Hakkı Gelirlerine Konu İşlemleri"},
        {"610","Temizlik, Çevre ve Bahçe Bakım Hizmetleri"},
        {"611","Servis Taşımacılığı Hizmeti"},
        {"612","Her Türlü Baskı ve Basım Hizmetleri"},
        {"613","Diğer Hizmetler"},
        {"614","Yük Taşımacılığı Hizmeti"},
        {"615","Ticari Reklam Hizmetleri"},
        {"617","Hurda Metalden Elde Edilen Külçe Teslimleri"},
        {"618","Bahsi Geçen Hurda Metalden Elde Edilenler Dışındaki Bakır, Çinko, Alüminyum ve Kurşun Külçe Teslimi"},
        {"619","Bakır, Çinko, Alüminyum ve Kurşun Külçelerin İthalatçılar ve İlk Üreticiler (Cevherden veya Hurdadan Üretim Yapanlar) Tarafından Yapılan Teslimi"},
        {"620","Hurda ve Atık Teslimi"},
        {"621","Metal, Plastik, Lastik, Kauçuk, Kâğıt ve Cam Hurda ve Atıklardan Elde Edilen Hammadde Teslimi"},
        {"622","Pamuk, Tiftik, Yün ve Yapağı ile Ham Post ve Deri Teslimleri"},
        {"623","Ağaç ve Orman Ürünleri Teslimi"},
        {"624","Demir-Çelik Ürünlerinin Teslimi"},
        {"625","Külçe Altın, Külçe Gümüş ve Kıymetli Taş Teslimi"},
        {"626","Kaplumbağa ve Kurbağa Bacağı Teslimleri"},
        {"627","Sağlık Hizmeti Sunucuları Tarafından Yapılan İlaç Teslimleri"},
        {"628","Yolcu Taşımacılığı Hizmeti"},
        {"801","Belediyeler ile İl Özel İdarelerinin Mülkiyetindeki Taşınmazların Kiralanması"},
        {"901","Gümrük Vergisine Tabi Olan İthalat"},
        {"302","Diplomatik İstisna Kapsamında Teslim ve Hizmetler"},
        {"351","İhraç Kaydıyla Teslimlerde Tecil-Terkin Uygulaması"},
    };

    /// <summary>
    /// Gives the mapped name for a known code, the code itself for an unknown one, and an empty
    /// string for null or empty input.
    /// </summary>
    private static string TevkifatAdi(string kod) =>
        string.IsNullOrEmpty(kod) ? "" : TevkifatSebepleri.TryGetValue(kod, out var a) ? a : kod;

    /// <summary>
    /// Keyed by a line's ÖTV list number. Each entry holds the scheme Name and the TaxTypeCode
    /// written in ÖTV subtotals. The builder only looks up list numbers above zero, and unknown
    /// numbers fall back to empty strings.
    /// </summary>
    private static readonly Dictionary<int, (string Kodu, string TaxTypeCode)> OtvListesi = new()
    {
        {0, ("Yok", "")},
        {1, ("ÖTV 1.LİSTE", "0071")},
        {2, ("ÖTV 2.LİSTE", "9077")},
        {3, ("ÖTV 3.LİSTE", "0073")},
        {4, ("ÖTV 4.LİSTE", "0074")},
        {5, ("ÖTV 3A LİSTE", "0075")},
        {6, ("ÖTV 3B LİSTE", "0076")},
        {7, ("ÖTV 3C LİSTE", "0077")},
    };

    /// <summary>
    /// Keyed by a line's ÖİV type. Each entry holds the Name and TaxTypeCode for ÖİV subtotals, and
    /// it is looked up only for types above zero.
    /// </summary>
    private static readonly Dictionary<int, (string Isim, string TaxTypeCode)> OivTurleri = new()
    {
        {0, ("Yok", "")},
        {1, ("Ö.İLETİŞİM V", "4080")},
        {2, ("5035ÖZELİLETV.", "4081")},
    };

    /// <summary>
    /// Input collections are enumerated without null checks, and Header, GonderenFirma and the
    /// tax-number strings are dereferenced directly. Callers must therefore pass non-null values;
    /// empty collections are fine.
    /// </summary>
    public static string BuildMikroDocumentXml(UblBuildInput input)
    {
        var h = input.Header;
        var lines = input.Lines;

        var sb = new StringBuilder(8192);

        // ----- ProfileID + InvoiceTypeCode kararı -----
        string profileId = h.ChaEbelgeTuru switch
        {
            0 => "TICARIFATURA",
            1 => "TEMELFATURA",
            3 => "IHRACAT",
            6 => "KAMU",
            _ => "TICARIFATURA",
        };

        string invoiceTypeCode;
        // The export-registered type applies only under the commercial profile with trade type 2
        // or 4. It skips every later rule in the else branch, including return, withholding and
        // accommodation-tax handling.
        if (profileId == "TICARIFATURA" && (h.ChaTicaretTuru == 2 || h.ChaTicaretTuru == 4))
            invoiceTypeCode = "IHRACKAYITLI";
        else
        {
            invoiceTypeCode = "SATIS";
            // For normal sales an exemption code wins over a special-base code. An export profile
            // with neither code still becomes an exemption invoice.
            if (h.ChaNormalIade == 0)
            {
                if (!string.IsNullOrEmpty(h.IstisnaKodu)) invoiceTypeCode = "ISTISNA";
                else if (!string.IsNullOrEmpty(h.OzelMatrahKodu)) invoiceTypeCode = "OZELMATRAH";
                else if (profileId == "IHRACAT") invoiceTypeCode = "ISTISNA";
            }
            else if (h.ChaNormalIade == 1)
            {
                invoiceTypeCode = "IADE";
                // A return forces the basic profile even if the header asked for export or public.
                // Every later profileId check, including the payable-amount choice, therefore sees
                // TEMELFATURA.
                profileId = "TEMELFATURA";
            }
            // Withholding and accommodation tax override any type chosen above, including IADE. A
            // return with a non-zero withholding total is written as TEVKIFAT, still under the
            // basic profile.
            if (h.ChaTevkifatToplam != 0) invoiceTypeCode = "TEVKIFAT";
            else if (h.ChaVergifonToplam != 0) invoiceTypeCode = "KONAKLAMAVERGISI";
        }

        // Currency code 0 is lira and 1 is dollar; every other value is written as euro.
        var currency = h.ChaDCins == 0 ? "TRY" : (h.ChaDCins == 1 ? "USD" : "EUR");

        // ----- Toplam hesaplama -----
        double totalLineExtension = 0, totalAllowance = 0, totalPrice = 0;
        // Running sums over all lines. totalPrice collects each line's VergiFiyati, the amount
        // later written as that line's KDV TaxAmount.
        double totalOtvAmount = 0, totalOtvWithVat = 0, totalOivAmount = 0, totalKdv = 0;

        // Each tax key gets a list of (taxable, tax, percent) entries and an order list beside it,
        // so subtotals are written in the order each key first appeared, not in dictionary order.
        var otvSubtotals = new Dictionary<int, List<(double taxable, double tax, double percent)>>();
        var otvOrder = new List<int>();
        var oivSubtotals = new Dictionary<int, List<(double taxable, double tax, double percent)>>();
        var oivOrder = new List<int>();
        var generalSubtotals = new Dictionary<string, List<(double taxable, double tax, double percent, string istisnaKodu, string istisnaAdi)>>();
        var generalOrder = new List<string>();

        foreach (var l in lines)
        {
            totalLineExtension += l.Tutar;
            totalAllowance += l.Iskonto1 + l.Iskonto2 + l.Iskonto3;
            totalPrice += l.VergiFiyati;
            totalOtvAmount += l.OtvTutar;
            totalOtvWithVat += l.OtvVergi;
            totalOivAmount += l.OivTutar;

            // Only lines with a positive ÖTV amount and a list number above zero join ÖTV
            // grouping. Their taxable base is the line amount after all three discounts.
            if (l.OtvTutar > 0 && l.OtvListe > 0)
            {
                if (!otvSubtotals.TryGetValue(l.OtvListe, out var list))
                {
                    list = new();
                    otvSubtotals[l.OtvListe] = list;
                    otvOrder.Add(l.OtvListe);
                }
                list.Add((l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3), l.OtvTutar, l.OtvTutarYuzde));
            }
            // ÖİV grouping follows the same rule, with a positive ÖİV amount and a type above
            // zero.
            if (l.OivTutar > 0 && l.OivTur > 0)
            {
                if (!oivSubtotals.TryGetValue(l.OivTur, out var list))
                {
                    list = new();
                    oivSubtotals[l.OivTur] = list;
                    oivOrder.Add(l.OivTur);
                }
                list.Add((l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3), l.OivTutar, l.OivTutarYuzde));
            }

            var taxableForGeneral = l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3);
            // At exactly 20% the ÖTV amount is added to the KDV base, so net 100 with ÖTV 10 gives
            // a KDV taxable amount of 110. At any other rate the ÖTV stays out of the base.
            if (l.Vergi == 20 && l.OtvTutar > 0) taxableForGeneral += l.OtvTutar;
            // A line with Vergi 20 gets the key "20.0", and a second 20% line appends to the same
            // list.
            var key = FmtKdvPercent(l.Vergi);
            if (!generalSubtotals.TryGetValue(key, out var gl))
            {
                gl = new();
                generalSubtotals[key] = gl;
                generalOrder.Add(key);
            }
            // Exemption code and name are stored per line, but only the first line's values are
            // used for each rate group when the group is written. ÖTV-on-VAT joins the KDV amount
            // at the 20% rate, as in the line's own KDV subtotal.
            gl.Add((taxableForGeneral, l.VergiFiyati + (l.Vergi == 20 ? l.OtvVergi : 0), l.Vergi, l.IhracKayitIstisnaKodu, l.IhracKayitIstisnaAdi));
        }

        // The document tax total adds KDV, ÖTV, ÖİV and ÖTV-on-VAT. For example, KDV 20, ÖTV 10,
        // ÖİV 0 and OtvVergi 2 give 32. It equals the sum of the per-line TaxAmount values written
        // further down.
        totalKdv = totalPrice + totalOtvAmount + totalOivAmount + totalOtvWithVat;
        // Gross line total minus discounts plus taxes: 1000 − 100 + 180 = 1080.
        double totalAmount = totalLineExtension - totalAllowance + totalKdv;
        // Export-registered and export invoices pay only the net amount without tax, 900 in the
        // example above. Every other invoice pays the tax-inclusive amount minus the header
        // withholding total, for example 1080 − 54 = 1026.
        double payableAmount = (invoiceTypeCode == "IHRACKAYITLI" || profileId == "IHRACAT")
            ? (totalLineExtension - totalAllowance)
            : (totalAmount - h.ChaTevkifatToplam);

        // ============================================================
        // ----- XML yazımı -----
        // ============================================================
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
        // The root and the Invoice element both declare only the XSD and XSI namespaces; no
        // default namespace is set.
        sb.Append(@"<MikroDocument xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
        // Version markers are written once per document, before the Invoices wrapper.
        F("Version", "portal.emikro.com.tr/1.2"); F("UBLTRVersion", "2.1");
        H("Invoices");
        sb.Append(@"<Invoice xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
        F("ContentType", "1");
        // The same UUID is reused as the additional-document ID and as the attachment file name.
        F("UUID", input.Uuid);
        F("TransactionType", "63");
        F("TransactionSerial", Esc(h.EvrakNoSeri));
        F("TransactionNumber", h.EvrakNoSira.ToString(CultureInfo.InvariantCulture));
        F("TransactionDate", D(h.ChaTarihi));
        F("TransactionUserId", "1");
        F("DocumentDate", D(h.ChaTarihi));
        // The date comes from ChaTarihi but the time comes from the creation timestamp
        // ChaCreateDate, so the two may refer to different days.
        F("DocumentTime", T(h.ChaCreateDate));
        F("ProfileID", profileId);
        F("CopyIndicator", "false");
        F("InvoiceTypeCode", invoiceTypeCode);
        // The first Note is always "YALNIZ" followed by the text RakamToYazi.SayiyiYaziyaCevir
        // returns for the payable amount, with lira passed as "TL" and other currencies by their
        // code. It therefore has to come after payableAmount is computed.
        F("Note", Esc("YALNIZ " + RakamToYazi.SayiyiYaziyaCevir(payableAmount, currency == "TRY" ? "TL" : currency)));

        // ----- Notlar -----
        if (!string.IsNullOrEmpty(h.Aciklama1)) F("Note", Esc(h.Aciklama1));
        if (!string.IsNullOrEmpty(h.Aciklama2)) F("Note", Esc(h.Aciklama2));
        if (!string.IsNullOrEmpty(h.Aciklama3)) F("Note", Esc(h.Aciklama3));
        if (!string.IsNullOrEmpty(h.Aciklama4)) F("Note", Esc(h.Aciklama4));
        if (!string.IsNullOrEmpty(h.Aciklama5)) F("Note", Esc(h.Aciklama5));
        if (!string.IsNullOrEmpty(h.Aciklama6)) F("Note", Esc(h.Aciklama6));
        if (!string.IsNullOrEmpty(h.Aciklama7)) F("Note", Esc(h.Aciklama7));
        if (!string.IsNullOrEmpty(h.Aciklama8)) F("Note", Esc(h.Aciklama8));
        if (!string.IsNullOrEmpty(h.Aciklama9)) F("Note", Esc(h.Aciklama9));
        if (!string.IsNullOrEmpty(h.Aciklama10)) F("Note", Esc(h.Aciklama10));
        if (!string.IsNullOrEmpty(h.CariHesapSonBakiye)) F("Note", h.CariHesapSonBakiye);
        if (!string.IsNullOrEmpty(h.CariHesapOncekiBakiye)) F("Note", h.CariHesapOncekiBakiye);
        if (!string.IsNullOrEmpty(h.AnaDovizNotu)) F("Note", h.AnaDovizNotu);
        foreach (var n in input.EkNotlar) if (!string.IsNullOrEmpty(n)) F("Note", Esc(n));

        F("DocumentCurrencyCode", currency);
        // The line count comes from input.StokSayisi, not from the number of InvoiceLine elements
        // written below.
        F("LineCountNumeric", input.StokSayisi.ToString(CultureInfo.InvariantCulture));

        // ----- OrderReference / BillingReference / DespatchReference -----
        if (input.SiparisRefs.Count > 0)
        {
            // All order numbers share a single OrderReference, joined with " / " and dated with
            // the first order's date.
            var orderText = string.Join(" / ", input.SiparisRefs.Select(s => s.BelgeNo)).TrimEnd();
            while (orderText.EndsWith(" / ")) orderText = orderText.Substring(0, orderText.Length - 3);
            H("OrderReference");
            F("ID", Esc(orderText));
            F("IssueDate", D(input.SiparisRefs[0].BelgeTarih));
            C("OrderReference");
        }
        // Each returned-invoice reference gets its own BillingReference block with fixed type
        // texts.
        foreach (var ifat in input.IadeFatNolar)
        {
            H("BillingReference");
            H("InvoiceDocumentReference");
            F("ID", Esc(ifat.BelgeNo));
            F("IssueDate", D(ifat.BelgeTarih));
            F("DocumentTypeCode", "İADE");
            F("DocumentType", "İade Edilen Fatura");
            C("InvoiceDocumentReference");
            C("BillingReference");
        }
        // İrsaliyeler
        {
            // Despatch references come from lines whose SthEvraktip is 1. One block is written per
            // distinct SthBelgeNo, in the order first seen.
            var seenInv = new HashSet<string>();
            foreach (var l in lines)
            {
                if (l.SthEvraktip != 1 || seenInv.Contains(l.SthBelgeNo)) continue;
                seenInv.Add(l.SthBelgeNo);
                H("DespatchDocumentReference");
                F("ID", Esc(l.SthBelgeNo));
                F("IssueDate", D(l.SthBelgeTarih));
                C("DespatchDocumentReference");
            }
        }

        // ----- AdditionalDocumentReference (İnteraktif Dizayn) -----
        H("AdditionalDocumentReference");
        F("ID", input.Uuid);
        F("IssueDate", D(System.DateTime.Today));
        F("DocumentType", "XSLT");
        H("Attachment");
        var dizaynB64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input.Dizayn ?? ""));
        F("EmbeddedDocumentBinaryObject", dizaynB64, attrs:
            $@"characterSetCode=""UTF-8"" encodingCode=""Base64"" mimeCode=""application/xml"" filename=""{input.Uuid}.xslt""");
        C("Attachment");
        C("AdditionalDocumentReference");

        // ----- AccountingSupplierParty (Mikro AYAR) -----
        var f = input.GonderenFirma;
        H("AccountingSupplierParty");
        H("Party");
        // The website is optional. The identification, name, address, tax office and contact
        // elements below are always written, as empty elements when their values are empty.
        if (!string.IsNullOrEmpty(f.WebSitesi)) F("WebsiteURI", Esc(f.WebSitesi));
        H("PartyIdentification");
        // The length of the tax number picks the scheme: 10 characters is VKN and 11 is TCKN. Any
        // other length writes no ID and leaves an empty PartyIdentification.
        if (f.VergiNo.Length == 10) F("ID", f.VergiNo, attrs: "schemeID=\"VKN\"");
        else if (f.VergiNo.Length == 11) F("ID", f.VergiNo, attrs: "schemeID=\"TCKN\"");
        C("PartyIdentification");
        H("PartyIdentification");
        // Trade register and MERSIS numbers are always written. When empty, F turns them into
        // self-closing elements that keep their schemeID attribute.
        F("ID", Esc(f.TicaretSicilNo), attrs: "schemeID=\"TICARETSICILNO\"");
        C("PartyIdentification");
        H("PartyIdentification");
        F("ID", Esc(f.MersisNo), attrs: "schemeID=\"MERSISNO\"");
        C("PartyIdentification");
        H("PartyName");
        F("Name", Esc(f.Unvan));
        C("PartyName");
        H("PostalAddress");
        F("StreetName", Esc(f.Adres));
        F("CitySubdivisionName", Esc(f.Ilce));
        F("CityName", Esc(f.Il));
        F("PostalZone", Esc(f.PostaKodu));
        H("Country");
        F("IdentificationCode", "TR");
        F("Name", Esc(f.Ulke));
        C("Country");
        C("PostalAddress");
        H("PartyTaxScheme");
        H("TaxScheme");
        F("Name", Esc(f.VergiDairesi));
        C("TaxScheme");
        C("PartyTaxScheme");
        H("Contact");
        F("Telephone", Esc(f.Tel));
        F("Telefax", Esc(f.Fax));
        F("ElectronicMail", Esc(f.Mail));
        C("Contact");
        // An 11-character (TCKN) number adds a Person block, with the title as first name and "."
        // as family name.
        if (f.VergiNo.Length == 11)
        {
            H("Person");
            F("FirstName", Esc(f.Unvan));
            F("FamilyName", ".");
            C("Person");
        }
        C("Party");
        C("AccountingSupplierParty");

        // ----- AccountingCustomerParty -----
        if (profileId == "IHRACAT")
        {
            H("AccountingCustomerParty");
            H("Party");
            H("PartyIdentification");
            F("ID", "1460415308", attrs: "schemeID=\"VKN\"");
            F("Alias", "urn:mail:ihracatpk@gtb.gov.tr");
            C("PartyIdentification");
            H("PartyName");
            F("Name", "GÜMRÜK VE TİCARET BAKANLIĞI BİLGİ İŞLEM DAİRESİ BAŞKANLIĞI");
            C("PartyName");
            H("PostalAddress");
            F("StreetName", "Üniversiteler Mahallesi Dumlupınar Bulvarı");
            F("BuildingNumber", "151");
            F("CitySubdivisionName", "Çankaya");
            F("CityName", "ANKARA");
            H("Country");
            F("IdentificationCode", "TR");
            F("Name", "TÜRKİYE");
            C("Country");
            C("PostalAddress");
            H("PartyTaxScheme");
            H("TaxScheme");
            F("Name", "Ulus");
            C("TaxScheme");
            C("PartyTaxScheme");
            C("Party");
            C("AccountingCustomerParty");
        }
        else
        {
            H("AccountingCustomerParty");
            H("Party");
            H("PartyIdentification");
            // Same length rule as for the supplier, applied to the header's tax number.
            if (h.VergiNo.Length == 10) F("ID", h.VergiNo, attrs: "schemeID=\"VKN\"");
            else if (h.VergiNo.Length == 11) F("ID", h.VergiNo, attrs: "schemeID=\"TCKN\"");
            // The alias is written only when the caller supplies one.
            if (!string.IsNullOrEmpty(input.FaturaAlias)) F("Alias", Esc(input.FaturaAlias));
            C("PartyIdentification");
            H("PartyName");
            F("Name", Esc(h.CariIsim));
            C("PartyName");
            H("PostalAddress");
            // The three address parts are joined with spaces and trimmed, so a missing first or
            // last part leaves no stray space at the ends.
            F("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            F("CitySubdivisionName", Esc(h.Ilce));
            F("CityName", Esc(h.Il));
            F("PostalZone", Esc(h.PostaKodu));
            H("Country");
            F("IdentificationCode", h.UlkeKodu);
            F("Name", Esc(h.Ulke));
            C("Country");
            C("PostalAddress");
            H("PartyTaxScheme");
            H("TaxScheme");
            F("Name", Esc(h.VergiDairesi));
            C("TaxScheme");
            C("PartyTaxScheme");
            H("Contact");
            F("Telephone", Esc(h.TelNo1));
            F("ElectronicMail", Esc(h.CariEposta));
            C("Contact");
            // As for the supplier, a TCKN-length customer number adds a Person block built from
            // the customer name.
            if (h.VergiNo.Length == 11)
            {
                H("Person");
                F("FirstName", Esc(h.CariIsim));
                F("FamilyName", ".");
                C("Person");
            }
            C("Party");
            C("AccountingCustomerParty");
        }

        // ----- BuyerCustomerParty + Delivery (KAMU veya İhraç) -----
        if (profileId == "KAMU" && input.CustomerVerileri is { } cv)
        {
            H("BuyerCustomerParty");
            H("Party");
            H("PartyIdentification");
            if (cv.VdaireNo.Length == 10) F("ID", cv.VdaireNo, attrs: "schemeID=\"VKN\"");
            else if (cv.VdaireNo.Length == 11) F("ID", cv.VdaireNo, attrs: "schemeID=\"TCKN\"");
            C("PartyIdentification");
            H("PartyName");
            F("Name", Esc((cv.Unvan1 + " " + cv.Unvan2).Trim()));
            C("PartyName");
            H("PostalAddress");
            F("StreetName", Esc((cv.Cadde + " " + cv.Mahalle + " " + cv.Sokak).Trim()));
            F("CitySubdivisionName", Esc(cv.Ilce));
            F("CityName", Esc(cv.Il));
            F("PostalZone", Esc(cv.PostaKodu));
            H("Country");
            F("IdentificationCode", cv.UlkeKodu);
            F("Name", Esc(cv.Ulke));
            C("Country");
            C("PostalAddress");
            H("PartyTaxScheme");
            H("TaxScheme");
            F("Name", Esc(cv.VdaireAdi));
            C("TaxScheme");
            C("PartyTaxScheme");
            C("Party");
            C("BuyerCustomerParty");
            // Kamu: ek Delivery (fatura bilgisi adresinden)
            H("Delivery");
            H("DeliveryAddress");
            F("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            F("CitySubdivisionName", Esc(h.Ilce));
            F("CityName", Esc(h.Il));
            F("PostalZone", h.PostaKodu);
            H("Country");
            F("IdentificationCode", h.UlkeKodu);
            F("Name", Esc(h.Ulke));
            C("Country");
            C("DeliveryAddress");
            C("Delivery");
        }
        // A return cannot reach this branch, because IADE has already switched the profile to
        // TEMELFATURA.
        if (profileId == "IHRACAT")
        {
            H("BuyerCustomerParty");
            H("Party");
            H("PartyIdentification");
            // The party type EXPORT stands in place of a tax ID. The buyer's tax number goes into
            // PartyLegalEntity CompanyID instead.
            F("ID", "EXPORT", attrs: "schemeID=\"PARTYTYPE\"");
            C("PartyIdentification");
            H("PartyName");
            F("Name", Esc(h.CariIsim));
            C("PartyName");
            H("PostalAddress");
            F("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            F("CitySubdivisionName", Esc(h.Ilce));
            F("CityName", Esc(h.Il));
            F("PostalZone", Esc(h.PostaKodu));
            H("Country");
            F("IdentificationCode", h.UlkeKodu);
            F("Name", h.Ulke);
            C("Country");
            C("PostalAddress");
            H("PartyLegalEntity");
            F("RegistrationName", Esc(h.CariIsim));
            F("CompanyID", h.VergiNo);
            C("PartyLegalEntity");
            C("Party");
            C("BuyerCustomerParty");
            H("Delivery");
            H("DeliveryAddress");
            F("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            F("CitySubdivisionName", Esc(h.Ilce));
            F("CityName", Esc(h.Il));
            F("PostalZone", Esc(h.PostaKodu));
            H("Country");
            F("IdentificationCode", h.UlkeKodu);
            F("Name", h.Ulke);
            C("Country");
            C("DeliveryAddress");
            C("Delivery");
        }

        // ----- PaymentMeans -----
        if (profileId == "KAMU")
        {
            // Public invoices get one PaymentMeans per IBAN record, and none if the list is empty.
            // Each record carries its own currency.
            foreach (var iban in input.IbanVerileri)
            {
                H("PaymentMeans");
                F("PaymentMeansCode", "ZZZ");
                F("PaymentDueDate", D(h.VadeTarihi));
                H("PayeeFinancialAccount");
                F("ID", iban.Iban);
                F("CurrencyCode", iban.Doviz);
                C("PayeeFinancialAccount");
                C("PaymentMeans");
            }
        }
        else
        {
            // Every other profile gets exactly one PaymentMeans with an empty account ID and the
            // document currency.
            H("PaymentMeans");
            F("PaymentMeansCode", "ZZZ");
            F("PaymentDueDate", D(h.VadeTarihi));
            H("PayeeFinancialAccount");
            F("ID"); // boş
            F("CurrencyCode", currency);
            C("PayeeFinancialAccount");
            C("PaymentMeans");
        }

        // ----- AllowanceCharge + PricingExchangeRate -----
        H("AllowanceCharge");
        F("ChargeIndicator", "false");
        F("Amount", Fmt2(totalAllowance), attrs: $"currencyID=\"{currency}\"");
        C("AllowanceCharge");
        // The exchange rate appears only for foreign currency and is written through Num with no
        // fixed decimals.
        if (currency != "TRY")
        {
            H("PricingExchangeRate");
            F("SourceCurrencyCode", currency);
            F("TargetCurrencyCode", "TRY");
            F("CalculationRate", Num(h.ChaDKur));
            C("PricingExchangeRate");
        }

        // ----- TaxTotal — toplam + her subtotal -----
        H("TaxTotal");
        // All subtotals share one running sequence: ÖTV groups first, then ÖİV, then KDV rates.
        // One ÖTV list and two KDV rates give sequences 1, 2 and 3.
        F("TaxAmount", Fmt2(totalKdv), attrs: $"currencyID=\"{currency}\"");
        int seqQ = 1;
        foreach (var otv in otvOrder)
        {
            var list = otvSubtotals[otv];
            var taxable = list.Sum(x => x.taxable);
            var tax = list.Sum(x => x.tax);
            // The percent comes from the last line in the group. If lines in one list have
            // different rates, only the last rate is shown.
            var percent = list[list.Count - 1].percent;
            // A list number missing from the table writes empty Name and TaxTypeCode elements.
            var (kodu, code) = OtvListesi.TryGetValue(otv, out var o) ? o : ("", "");
            H("TaxSubtotal");
            F("TaxableAmount", Fmt2(taxable), attrs: $"currencyID=\"{currency}\"");
            F("TaxAmount", Fmt2(tax), attrs: $"currencyID=\"{currency}\"");
            F("CalculationSequenceNumeric", seqQ.ToString(CultureInfo.InvariantCulture));
            F("Percent", Num(percent));
            H("TaxCategory");
            H("TaxScheme");
            F("Name", kodu);
            F("TaxTypeCode", code);
            C("TaxScheme");
            C("TaxCategory");
            C("TaxSubtotal");
            seqQ++;
        }
        foreach (var oiv in oivOrder)
        {
            var list = oivSubtotals[oiv];
            var taxable = list.Sum(x => x.taxable);
            var tax = list.Sum(x => x.tax);
            var percent = list[list.Count - 1].percent;
            // The same fallback to empty strings applies to an unknown ÖİV type.
            var (isim, code) = OivTurleri.TryGetValue(oiv, out var o) ? o : ("", "");
            H("TaxSubtotal");
            F("TaxableAmount", Fmt2(taxable), attrs: $"currencyID=\"{currency}\"");
            F("TaxAmount", Fmt2(tax), attrs: $"currencyID=\"{currency}\"");
            F("CalculationSequenceNumeric", seqQ.ToString(CultureInfo.InvariantCulture));
            F("Percent", Num(percent));
            H("TaxCategory");
            H("TaxScheme");
            F("Name", isim);
            F("TaxTypeCode", code);
            C("TaxScheme");
            C("TaxCategory");
            C("TaxSubtotal");
            seqQ++;
        }
        foreach (var key in generalOrder)
        {
            var list = generalSubtotals[key];
            var taxable = list.Sum(x => x.taxable);
            var tax = list.Sum(x => x.tax);
            var istisnaKodu = list[0].istisnaKodu;
            var istisnaAdi = list[0].istisnaAdi;
            H("TaxSubtotal");
            F("TaxableAmount", Fmt2(taxable), attrs: $"currencyID=\"{currency}\"");
            F("TaxAmount", Fmt2(tax), attrs: $"currencyID=\"{currency}\"");
            F("CalculationSequenceNumeric", seqQ.ToString(CultureInfo.InvariantCulture));
            // The grouping key is already the formatted rate, so it is written as the Percent
            // without reformatting.
            F("Percent", key);
            H("TaxCategory");
            // Header exemption and special-base codes are repeated in every KDV subtotal. If both
            // are set, two reason-code pairs are written, the exemption pair first.
            if (profileId == "IHRACAT" || !string.IsNullOrEmpty(h.IstisnaKodu) || !string.IsNullOrEmpty(h.OzelMatrahKodu))
            {
                if (!string.IsNullOrEmpty(h.IstisnaKodu))
                {
                    F("TaxExemptionReasonCode", h.IstisnaKodu);
                    F("TaxExemptionReason", Esc(h.IstAciklama));
                }
                if (!string.IsNullOrEmpty(h.OzelMatrahKodu))
                {
                    F("TaxExemptionReasonCode", h.OzelMatrahKodu);
                    F("TaxExemptionReason", Esc(h.OzmAciklama));
                }
            }
            // Export-registered invoices take their reason from the first line of the rate group
            // instead.
            if (invoiceTypeCode == "IHRACKAYITLI")
            {
                F("TaxExemptionReasonCode", istisnaKodu);
                F("TaxExemptionReason", Esc(istisnaAdi));
            }
            H("TaxScheme");
            F("Name", "KDV");
            F("TaxTypeCode", "0015");
            C("TaxScheme");
            C("TaxCategory");
            C("TaxSubtotal");
            seqQ++;
        }
        C("TaxTotal");

        // ----- WithholdingTaxTotal (evrak seviyesi) -----
        if (h.ChaTevkifatToplam != 0 && lines.Count > 0)
        {
            var firstL = lines[0];
            H("WithholdingTaxTotal");
            F("TaxAmount", Fmt2(h.ChaTevkifatToplam), attrs: $"currencyID=\"{currency}\"");
            H("TaxSubtotal");
            F("TaxableAmount", Fmt2(h.ChaTevkifatToplam), attrs: $"currencyID=\"{currency}\"");
            F("TaxAmount", Fmt2(h.ChaTevkifatToplam), attrs: $"currencyID=\"{currency}\"");
            F("Percent", Num(firstL.TevkifatliFiyatYuzde));
            H("TaxCategory");
            H("TaxScheme");
            // The line's own reason name wins. Otherwise the name is looked up from the code
            // through TevkifatAdi.
            F("Name", Esc(string.IsNullOrEmpty(firstL.TevkifatSebebiAdi) ? TevkifatAdi(firstL.TevkifatSebebiNo) : firstL.TevkifatSebebiAdi));
            F("TaxTypeCode", firstL.TevkifatSebebiNo);
            C("TaxScheme");
            C("TaxCategory");
            C("TaxSubtotal");
            C("WithholdingTaxTotal");
        }

        // ----- LegalMonetaryTotal -----
        H("LegalMonetaryTotal");
        // With gross 1000, discounts 100 and taxes 180 this writes 1000, 900, 1080, 100, 0.00 and
        // the payable amount chosen earlier.
        F("LineExtensionAmount", Fmt2(totalLineExtension), attrs: $"currencyID=\"{currency}\"");
        F("TaxExclusiveAmount", Fmt2(totalLineExtension - totalAllowance), attrs: $"currencyID=\"{currency}\"");
        F("TaxInclusiveAmount", Fmt2(totalAmount), attrs: $"currencyID=\"{currency}\"");
        F("AllowanceTotalAmount", Fmt2(totalAllowance), attrs: $"currencyID=\"{currency}\"");
        F("ChargeTotalAmount", "0.00", attrs: $"currencyID=\"{currency}\"");
        F("PayableAmount", Fmt2(payableAmount), attrs: $"currencyID=\"{currency}\"");
        C("LegalMonetaryTotal");

        // ----- Kalemler -----
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            H("InvoiceLine");
            // Lines are numbered from 1 in input order, regardless of their stock or despatch
            // data.
            F("ID", (i + 1).ToString(CultureInfo.InvariantCulture));
            // The line note is escaped like the header notes (and the other builders' line notes).
            F("Note", Esc(l.Aciklama ?? ""));
            // The quantity is written without fixed decimals, with the line's unit as unitCode.
            F("InvoicedQuantity", Num(l.Miktar), attrs: $"unitCode=\"{l.Birim}\"");
            // Net line amount after all three discounts, the same base used for the ÖTV and ÖİV
            // subtotals.
            F("LineExtensionAmount", Fmt2(l.Tutar - l.Iskonto1 - l.Iskonto2 - l.Iskonto3), attrs: $"currencyID=\"{currency}\"");

            // Delivery (İhraç'ta sabit yapı)
            if (profileId == "IHRACAT")
            {
                // Export lines carry a fixed delivery layout: empty address elements, the buyer's
                // country name, the delivery terms, the transport mode and the GTip with its dots
                // removed (for example "8471.30.00" becomes "84713000"). Package details are added
                // only when present.
                H("Delivery");
                H("DeliveryAddress");
                F("StreetName");
                F("BuildingName");
                F("BuildingNumber");
                F("CitySubdivisionName");
                F("CityName");
                F("PostalZone");
                H("Country");
                F("Name", Esc(h.Ulke));
                C("Country");
                C("DeliveryAddress");
                H("DeliveryTerms");
                F("ID", Esc(l.IhrTeslimSekliAdi), attrs: "schemeID=\"INCOTERMS\"");
                C("DeliveryTerms");
                H("Shipment");
                F("ID");
                H("GoodsItem");
                F("RequiredCustomsID", (l.GTip ?? "").Replace(".", ""));
                C("GoodsItem");
                H("ShipmentStage");
                F("TransportModeCode", Esc(l.IhrTasima));
                C("ShipmentStage");
                H("TransportHandlingUnit");
                H("ActualPackage");
                if (!string.IsNullOrEmpty(l.EstKapNumarasi)) F("ID", l.EstKapNumarasi);
                if (!string.IsNullOrEmpty(l.EstKapAdedi)) F("Quantity", l.EstKapAdedi);
                if (!string.IsNullOrEmpty(l.EstKapCinsi)) F("PackagingTypeCode", l.EstKapCinsi);
                C("ActualPackage");
                C("TransportHandlingUnit");
                C("Shipment");
                C("Delivery");
            }

            if (l.Iskonto1 != 0)
            {
                // The factor is the discount divided by the line amount, so 10 off 200 gives 0.05.
                // It is 0 when the amount is 0, which avoids dividing by zero, and it is rounded
                // to two decimals, so 7.5 off 200 shows "0.04".
                var mf = l.Tutar != 0 ? l.Iskonto1 * 1 / l.Tutar : 0;
                H("AllowanceCharge");
                F("ChargeIndicator", "false");
                F("MultiplierFactorNumeric", Fmt2(mf));
                F("SequenceNumeric", "1");
                F("Amount", Fmt2(l.Iskonto1), attrs: $"currencyID=\"{currency}\"");
                // BaseAmount uses unit price times quantity rather than Tutar.
                F("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar), attrs: $"currencyID=\"{currency}\"");
                C("AllowanceCharge");
            }
            if (l.Iskonto2 != 0)
            {
                // The second discount's factor is taken on what is left after the first: 200 − 10
                // = 190, so 19 off gives "0.10".
                var b = l.Tutar - l.Iskonto1;
                var mf = b != 0 ? l.Iskonto2 * 1 / b : 0;
                H("AllowanceCharge");
                F("ChargeIndicator", "false");
                F("MultiplierFactorNumeric", Fmt2(mf));
                F("SequenceNumeric", "2");
                F("Amount", Fmt2(l.Iskonto2), attrs: $"currencyID=\"{currency}\"");
                F("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar - l.Iskonto1), attrs: $"currencyID=\"{currency}\"");
                C("AllowanceCharge");
            }
            if (l.Iskonto3 != 0)
            {
                // The third discount's factor uses what remains after the first two discounts.
                var b = l.Tutar - l.Iskonto1 - l.Iskonto2;
                var mf = b != 0 ? l.Iskonto3 * 1 / b : 0;
                H("AllowanceCharge");
                F("ChargeIndicator", "false");
                F("MultiplierFactorNumeric", Fmt2(mf));
                F("SequenceNumeric", "3");
                F("Amount", Fmt2(l.Iskonto3), attrs: $"currencyID=\"{currency}\"");
                F("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar - (l.Iskonto1 + l.Iskonto2)), attrs: $"currencyID=\"{currency}\"");
                C("AllowanceCharge");
            }

            // ----- TaxTotal (kalemde) -----
            var lineTaxAmount = l.VergiFiyati + l.OtvTutar + l.OivTutar + l.OtvVergi;
            H("TaxTotal");
            F("TaxAmount", Fmt2(lineTaxAmount), attrs: $"currencyID=\"{currency}\"");
            // Sequence numbers here are fixed at 1 for ÖTV, 2 for ÖİV and 3 for KDV, whether or
            // not the earlier subtotals are written.
            if (l.OtvTutar > 0 && l.OtvListe > 0)
            {
                var (kodu, code) = OtvListesi.TryGetValue(l.OtvListe, out var o) ? o : ("", "");
                H("TaxSubtotal");
                F("TaxableAmount", Fmt2(l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3)), attrs: $"currencyID=\"{currency}\"");
                F("TaxAmount", Fmt2(l.OtvTutar), attrs: $"currencyID=\"{currency}\"");
                F("CalculationSequenceNumeric", "1");
                F("Percent", Num(l.OtvTutarYuzde));
                H("TaxCategory");
                H("TaxScheme");
                F("Name", kodu);
                F("TaxTypeCode", code);
                C("TaxScheme");
                C("TaxCategory");
                C("TaxSubtotal");
            }
            if (l.OivTutar > 0 && l.OivTur > 0)
            {
                var (isim, code) = OivTurleri.TryGetValue(l.OivTur, out var o) ? o : ("", "");
                H("TaxSubtotal");
                F("TaxableAmount", Fmt2(l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3)), attrs: $"currencyID=\"{currency}\"");
                F("TaxAmount", Fmt2(l.OivTutar), attrs: $"currencyID=\"{currency}\"");
                F("CalculationSequenceNumeric", "2");
                F("Percent", Num(l.OivTutarYuzde));
                H("TaxCategory");
                H("TaxScheme");
                F("Name", isim);
                F("TaxTypeCode", code);
                C("TaxScheme");
                C("TaxCategory");
                C("TaxSubtotal");
            }
            // Recomputed exactly as in the totals loop, so each line's KDV subtotal matches its
            // share of the document's rate group.
            var taxableForLine = l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3);
            if (l.Vergi == 20 && l.OtvTutar > 0) taxableForLine += l.OtvTutar;
            var taxAmountForLine = l.VergiFiyati + (l.Vergi == 20 ? l.OtvVergi : 0);
            H("TaxSubtotal");
            F("TaxableAmount", Fmt2(taxableForLine), attrs: $"currencyID=\"{currency}\"");
            F("TaxAmount", Fmt2(taxAmountForLine), attrs: $"currencyID=\"{currency}\"");
            F("CalculationSequenceNumeric", "3");
            F("Percent", FmtKdvPercent(l.Vergi));
            H("TaxCategory");
            H("TaxScheme");
            F("Name", "KDV");
            F("TaxTypeCode", "0015");
            C("TaxScheme");
            C("TaxCategory");
            C("TaxSubtotal");
            // The accommodation-tax subtotal is written only for a positive amount. Its taxable
            // amount subtracts only the first discount.
            if (l.KonakFiyat > 0)
            {
                H("TaxSubtotal");
                F("TaxableAmount", Fmt2(l.Tutar - l.Iskonto1), attrs: $"currencyID=\"{currency}\"");
                F("TaxAmount", Fmt2(l.KonakFiyat), attrs: $"currencyID=\"{currency}\"");
                F("CalculationSequenceNumeric", Fmt2(l.KonakKdv));
                F("Percent", Fmt2(l.KonakKdv));
                H("TaxCategory");
                H("TaxScheme");
                F("Name", Esc(l.KonakAdi));
                F("TaxTypeCode", l.KonakKodu);
                C("TaxScheme");
                C("TaxCategory");
                C("TaxSubtotal");
            }
            C("TaxTotal");

            // ----- WithholdingTaxTotal (kalemde) -----
            if (h.ChaTevkifatToplam != 0)
            {
                H("WithholdingTaxTotal");
                F("TaxAmount", Fmt2(l.TevkifatliFiyat), attrs: $"currencyID=\"{currency}\"");
                H("TaxSubtotal");
                F("TaxableAmount", Fmt2(l.TevkifatliFiyat), attrs: $"currencyID=\"{currency}\"");
                F("TaxAmount", Fmt2(l.TevkifatliFiyat), attrs: $"currencyID=\"{currency}\"");
                F("Percent", Num(l.TevkifatliFiyatYuzde));
                H("TaxCategory");
                H("TaxScheme");
                // Same name fallback as at document level: the line's name if present, otherwise
                // the name looked up from the code.
                F("Name", Esc(string.IsNullOrEmpty(l.TevkifatSebebiAdi) ? TevkifatAdi(l.TevkifatSebebiNo) : l.TevkifatSebebiAdi));
                F("TaxTypeCode", l.TevkifatSebebiNo);
                C("TaxScheme");
                C("TaxCategory");
                C("TaxSubtotal");
                C("WithholdingTaxTotal");
            }

            // ----- Item -----
            H("Item");
            // Optional identifiers appear only when present, while the seller code is always
            // written. An ItemInstance needs both a batch code and a lot number.
            if (!string.IsNullOrEmpty(l.Description))
            {
                H("Description");
                sb.Append(Esc(l.Description));
                C("Description");
            }
            F("Name", Esc(l.Isim));
            if (!string.IsNullOrEmpty(l.MultiKod))
            {
                H("BuyersItemIdentification");
                F("ID", Esc(l.MultiKod));
                C("BuyersItemIdentification");
            }
            H("SellersItemIdentification");
            F("ID", Esc(l.Kodu));
            C("SellersItemIdentification");
            if (!string.IsNullOrEmpty(l.Barkod))
            {
                H("ManufacturersItemIdentification");
                F("ID", Esc(l.Barkod));
                C("ManufacturersItemIdentification");
            }
            if (!string.IsNullOrEmpty(l.PartiKodu) && !string.IsNullOrEmpty(l.LotNo))
            {
                H("ItemInstance");
                F("ProductTraceID", Esc(l.PartiKodu));
                H("LotIdentification");
                F("LotNumberID", Esc(l.LotNo));
                C("LotIdentification");
                C("ItemInstance");
            }
            C("Item");

            H("Price");
            // The unit price is written with up to six decimals, unlike the two-decimal amounts
            // elsewhere.
            F("PriceAmount", FmtPrice(l.BirimFiyat), attrs: $"currencyID=\"{currency}\"");
            C("Price");

            C("InvoiceLine");
        }

        // Closes in reverse of the opening order: Invoice, then Invoices, then the root.
        sb.Append("</Invoice>");
        C("Invoices");
        sb.Append("</MikroDocument>");

        return sb.ToString();

        // Writes one leaf element. With attributes and no value it self-closes but keeps the
        // attributes, so an empty value with schemeID="VKN" gives a self-closing ID element with
        // that attribute. Without attributes, an empty or null value gives a bare self-closing
        // element. Values are appended as given, so callers escape text themselves with Esc.
        void F(string name, string? value = null, string? attrs = null)
        {
            if (attrs != null && string.IsNullOrEmpty(value)) { sb.Append($"<{name} {attrs}/>"); return; }
            if (attrs != null) { sb.Append($"<{name} {attrs}>{value}</{name}>"); return; }
            if (string.IsNullOrEmpty(value)) { sb.Append($"<{name}/>"); return; }
            sb.Append($"<{name}>{value}</{name}>");
        }

        // H and C write bare open and close tags with no checking. Correct nesting depends
        // entirely on calling C with the same name, in reverse order, for every H.
        void H(string name) => sb.Append($"<{name}>");
        void C(string name) => sb.Append($"</{name}>");
    }
}
