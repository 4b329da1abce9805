/*
 * Builds one e-Arsiv invoice as a UBL-TR style XML string inside a document envelope, using a
 * UblBuildInput that holds a header, line items and party data. BuildMikroDocumentXml first
 * derives the profile kind (kaliteId) and the InvoiceTypeCode from header flags. It then makes a
 * single pass over the lines to sum amounts and to group tax bases by ÖTV list, ÖİV type and KDV
 * rate, keeping first-seen order. Next it writes every element, in a fixed order, into one
 * StringBuilder through the local Node, Open and Close helpers; these write raw text, so each
 * free-text value goes through Esc first. The static formatters use the invariant culture, so
 * numbers and dates do not depend on the machine locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace alvatix;

/// <summary>
/// UBL-TR e-Arsiv fatura XML uretimi (Mikro MikroDocument dis formati).
/// </summary>
public static class UblArsivInvoiceBuilder
{
    /// <summary>
    /// Returns "" for null and the input unchanged for an empty string; otherwise
    /// SecurityElement.Escape turns &lt;, &gt;, &amp;, quotes and apostrophes into entities. Node,
    /// Open and Close append text verbatim, so this is where value escaping happens.
    /// </summary>
    private static string Esc(string? s) =>
        string.IsNullOrEmpty(s) ? (s ?? "") : System.Security.SecurityElement.Escape(s) ?? "";

    /// <summary>
    /// Money amounts always get exactly two decimals with a dot, for example 12.5 becomes "12.50"
    /// and 7 becomes "7.00".
    /// </summary>
    private static string Fmt2(double v) => v.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unit prices get up to six decimals with trailing zeros removed: 12.5 gives "12.500000", then
    /// "12.5"; 10 gives "10.000000", then "10.", then "10". The first trim stops at the dot, so
    /// zeros before the point are kept.
    /// </summary>
    private static string FmtPrice(double v)
    {
        var s = v.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
        // Returns "0" if trimming ever leaves nothing or only a sign.
        return s.Length == 0 || s == "-" ? "0" : s;
    }

    /// <summary>
    /// NaN and infinity become "0". Other values print with no exponent and no trailing zeros, up
    /// to 20 decimals, for example 18 gives "18" and 0.125 gives "0.125". Used for percents,
    /// quantities and the exchange rate.
    /// </summary>
    private static string Num(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.####################", CultureInfo.InvariantCulture);
    /// <summary>
    /// A KDV rate always keeps at least one decimal and at most four: 20 gives "20.0" and 8.5 gives
    /// "8.5". The same string is also the grouping key for KDV subtotals, so rates that round to
    /// the same four decimals share one group.
    /// </summary>
    private static string FmtKdvPercent(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null date gives "", which Node then writes as a self-closing element.
    /// </summary>
    private static string D(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Writes only the 24-hour time of day.
    /// </summary>
    private static string T(DateTime d) => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps a line's OtvListe number to the scheme Name and TaxTypeCode used in ÖTV subtotals.
    /// Lookups fall back to an empty name and code for unknown keys. Key 0 is never reached from
    /// the grouping loop, which requires OtvListe &gt; 0.
    /// </summary>
    private static readonly Dictionary<int, (string Ad, string Kod)> OtvListesi = new()
    {
        [0] = ("Yok", ""), [1] = ("ÖTV 1.LİSTE", "0071"), [2] = ("ÖTV 2.LİSTE", "9077"),
        [3] = ("ÖTV 3.LİSTE", "0073"), [4] = ("ÖTV 4.LİSTE", "0074"),
        [5] = ("ÖTV 3A LİSTE", "0075"), [6] = ("ÖTV 3B LİSTE", "0076"), [7] = ("ÖTV 3C LİSTE", "0077")
    };

    /// <summary>
    /// Maps OivTur to the scheme Name and TaxTypeCode for ÖİV subtotals, with the same fallback for
    /// unknown keys and the same &gt;0 guard at the call sites.
    /// </summary>
    private static readonly Dictionary<int, (string Ad, string Kod)> OivTurleri = new()
    {
        [0] = ("Yok", ""), [1] = ("Ö.İLETİŞİM V", "4080"), [2] = ("5035ÖZELİLETV.", "4081")
    };

    /// <summary>
    /// Metni son bosluktan ikiye ayirir: son kelimeye kadarki kisim ve son kelime.
    /// Tek kelimeyse ikinci parca varsayilan deger olur.
    /// </summary>
    private static (string Ad, string Unvan) UnvanAyir(string? metin, string varsayilanUnvan2 = "..")
    {
        // The split runs on the escaped text, so both returned parts are already escaped and
        // callers pass them straight to Node.
        var temiz = (Esc(metin) ?? "").Trim();
        // Null or blank input yields two empty parts, which Node writes as self-closing FirstName
        // and FamilyName.
        if (string.IsNullOrEmpty(temiz)) return ("", "");
        var son = temiz.LastIndexOf(' ');
        // Example: "A B C" gives ("A B", "C"); a single word "C" gives ("C", "..") with the
        // default second part.
        if (son < 0)
            return (temiz, varsayilanUnvan2); // tek kelimeyse: unvan2 default
        return (temiz[..son], temiz[(son + 1)..]);
    }

    /// <summary>Mikro arDosyasi XML'ini uretir (MikroDocument wrapper, tek belge).</summary>
    public static string BuildMikroDocumentXml(UblBuildInput input)
    {
        // All output goes into this single buffer, which the local helpers at the end of the
        // method capture.
        var sb = new StringBuilder(8192);
        var header = input.Header;
        var lines = input.Lines;
        // A missing internet-sale block is replaced by a default instance, so later reads of its
        // fields need no null check.
        var internet = input.InternetSatis ?? new UblInternetSatisInfo();

        // e-Arsiv tipi
        string faturaTipi;
        // ChaEbelgeTuru 1 gives TEMELFATURA, 3 gives IHRACAT and 6 gives KAMU; 0 and any other
        // value give TICARIFATURA.
        switch (header.ChaEbelgeTuru)
        {
            case 0:
                faturaTipi = "TICARIFATURA";
                break;
            case 1:
                faturaTipi = "TEMELFATURA";
                break;
            case 3:
                faturaTipi = "IHRACAT";
                break;
            case 6:
                faturaTipi = "KAMU";
                break;
            default:
                faturaTipi = "TICARIFATURA";
                break;
        }

        // KaliteId -> UBL InvoiceTypeCode
        string kaliteId = faturaTipi;
        string tipKodu;
        // TICARIFATURA with ChaTicaretTuru 2 or 4 becomes IHRACKAYITLI. This branch skips every
        // later rule, including the tevkifat override.
        if (kaliteId == "TICARIFATURA" && (header.ChaTicaretTuru == 2 || header.ChaTicaretTuru == 4))
        {
            tipKodu = "IHRACKAYITLI";
        }
        else
        {
            // Every other case starts from SATIS. When ChaNormalIade is 0, IstisnaKodu wins over
            // OzelMatrahKodu, and IHRACAT with neither code set still becomes ISTISNA.
            tipKodu = "SATIS";
            if (header.ChaNormalIade == 0)
            {
                if (!string.IsNullOrEmpty(header.IstisnaKodu)) tipKodu = "ISTISNA";
                else if (!string.IsNullOrEmpty(header.OzelMatrahKodu)) tipKodu = "OZELMATRAH";
                else if (kaliteId == "IHRACAT") tipKodu = "ISTISNA";
            }
            else if (header.ChaNormalIade == 1)
            {
                // A return invoice also switches kaliteId to TEMELFATURA. Because of this, an
                // IHRACAT return gets none of the export party blocks or export payable rule
                // below.
                tipKodu = "IADE";
                kaliteId = "TEMELFATURA";
            }

            // This check runs last, so a non-zero ChaTevkifatToplam overrides ISTISNA, OZELMATRAH
            // and IADE. ChaVergifonToplam only matters when there is no tevkifat.
            if (header.ChaTevkifatToplam != 0) tipKodu = "TEVKIFAT";
            else if (header.ChaVergifonToplam != 0) tipKodu = "KONAKLAMAVERGISI";
        }

        // ChaDCins 0 gives TRY, 1 gives USD, and any other value gives EUR.
        string paraBirimi = header.ChaDCins == 0 ? "TRY" : (header.ChaDCins == 1 ? "USD" : "EUR");
        // Running totals filled by the line loop. iskonto adds all three discount columns of every
        // line.
        double satirTop = 0, iskonto = 0, satirOtvHaric = 0, otvTop = 0, otvKdvTop = 0, oivTop = 0;
        // For each ÖTV list, holds the base, tax and percent of each contributing line.
        // otvListeSirasi keeps first-seen order, so subtotals follow line order and not dictionary
        // order. The ÖİV pair below works the same way.
        var otvBolum = new Dictionary<int, List<(double Matrah, double Tutar, double Yuzde)>>();
        var otvListeSirasi = new List<int>();
        var oivBolum = new Dictionary<int, List<(double Matrah, double Tutar, double Yuzde)>>();
        var oivTurSirasi = new List<int>();
        // Keyed by the formatted KDV rate string. Unlike ÖTV and ÖİV, every line lands in some
        // group, including lines with a 0 rate.
        var kdvBolum = new Dictionary<string, List<(double Matrah, double Hesap, double Yuzde, string IhrKod, string IhrAd)>>();
        var kdvOrani = new List<string>();

        foreach (var l in lines)
        {
            satirTop += l.Tutar;
            iskonto += l.Iskonto1 + l.Iskonto2 + l.Iskonto3;
            satirOtvHaric += l.VergiFiyati;
            otvTop += l.OtvTutar;
            otvKdvTop += l.OtvVergi;
            oivTop += l.OivTutar;

            // Only lines with positive OtvTutar and a positive OtvListe get an ÖTV group entry.
            // The base is the line amount minus all three discounts.
            if (l.OtvTutar > 0 && l.OtvListe > 0)
            {
                if (!otvBolum.TryGetValue(l.OtvListe, out var otvSatirlari))
                {
                    otvSatirlari = new List<(double Matrah, double Tutar, double Yuzde)>();
                    otvBolum[l.OtvListe] = otvSatirlari;
                    otvListeSirasi.Add(l.OtvListe);
                }
                otvSatirlari.Add((l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3), l.OtvTutar, l.OtvTutarYuzde));
            }

            // Same rule for ÖİV: positive OivTutar and a positive OivTur, with the same
            // net-of-discount base.
            if (l.OivTutar > 0 && l.OivTur > 0)
            {
                if (!oivBolum.TryGetValue(l.OivTur, out var oivSatirlari))
                {
                    oivSatirlari = new List<(double Matrah, double Tutar, double Yuzde)>();
                    oivBolum[l.OivTur] = oivSatirlari;
                    oivTurSirasi.Add(l.OivTur);
                }
                oivSatirlari.Add((l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3), l.OivTutar, l.OivTutarYuzde));
            }

            var kdvMatrahi = l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3);
            // When Vergi equals 20 and the line has ÖTV, the ÖTV amount is added to the KDV base:
            // a net 100 with ÖTV 25 gives a base of 125.
            if (l.Vergi == 20 && l.OtvTutar > 0) kdvMatrahi += l.OtvTutar;

            var oranId = FmtKdvPercent(l.Vergi);
            if (!kdvBolum.TryGetValue(oranId, out var kdvSatirlari))
            {
                kdvSatirlari = new List<(double Matrah, double Hesap, double Yuzde, string IhrKod, string IhrAd)>();
                kdvBolum[oranId] = kdvSatirlari;
                kdvOrani.Add(oranId);
            }
            // The KDV amount mirrors the base rule: VergiFiyati, plus OtvVergi only when Vergi is
            // 20. The export exemption code and name are stored per line, but only the first entry
            // of each group is read later.
            kdvSatirlari.Add((kdvMatrahi, l.VergiFiyati + (l.Vergi == 20 ? l.OtvVergi : 0), l.Vergi, l.IhracKayitIstisnaKodu, l.IhracKayitIstisnaAdi));
        }

        // tevkifat dahil toplamlar
        var toplamVergi = satirOtvHaric + otvTop + oivTop + otvKdvTop;
        // Gross invoice total is the net line amount plus all taxes. Example: satirTop 1000,
        // iskonto 100 and toplamVergi 180 give toplam 1080.
        var toplam = satirTop - iskonto + toplamVergi;
        // For IHRACKAYITLI or IHRACAT the payable amount is the net without any tax (900 in the
        // example). Otherwise it is toplam minus ChaTevkifatToplam, for example 1080 - 30 = 1050.
        var odenecek = (tipKodu == "IHRACKAYITLI" || kaliteId == "IHRACAT")
            ? (satirTop - iskonto)
            : (toplam - header.ChaTevkifatToplam);

        // The XML declaration and the envelope root are appended raw; they are closed raw at the
        // end of the method.
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<MikroDocument xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
        Node("Version", "portal.emikro.com.tr/1.2");
        Node("UBLTRVersion", "2.1");
        Open("Invoices");
        // Open cannot take attributes, so the Invoice start tag with its namespace declarations is
        // appended directly.
        sb.Append("<Invoice xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");

        Node("ContentType", "2");
        // Uuid is written unescaped. The same value is reused as the XSLT attachment ID and file
        // name.
        Node("UUID", input.Uuid);
        Node("TransactionType", "63");
        Node("TransactionSerial", Esc(header.EvrakNoSeri));
        Node("TransactionNumber", header.EvrakNoSira.ToString(CultureInfo.InvariantCulture));
        Node("TransactionDate", D(header.ChaTarihi));
        Node("TransactionUserId", "1");
        Node("DocumentDate", D(header.ChaTarihi));
        Node("DocumentTime", T(header.ChaCreateDate));
        Node("ProfileID", "EARSIVFATURA");
        Node("CopyIndicator", "false");
        Node("InvoiceTypeCode", tipKodu);
        // Amount in words for the payable total, using "TL" for TRY and the currency code
        // otherwise. It always becomes the first Note.
        var yalniz = RakamToYazi.SayiyiYaziyaCevir(odenecek, paraBirimi == "TRY" ? "TL" : paraBirimi);
        Node("Note", Esc("YALNIZ " + yalniz));
        // Each non-empty description and balance text adds its own Note, in this fixed order after
        // the amount note.
        if (!string.IsNullOrEmpty(header.Aciklama1)) Node("Note", Esc(header.Aciklama1));
        if (!string.IsNullOrEmpty(header.Aciklama2)) Node("Note", Esc(header.Aciklama2));
        if (!string.IsNullOrEmpty(header.Aciklama3)) Node("Note", Esc(header.Aciklama3));
        if (!string.IsNullOrEmpty(header.Aciklama4)) Node("Note", Esc(header.Aciklama4));
        if (!string.IsNullOrEmpty(header.Aciklama5)) Node("Note", Esc(header.Aciklama5));
        if (!string.IsNullOrEmpty(header.Aciklama6)) Node("Note", Esc(header.Aciklama6));
        if (!string.IsNullOrEmpty(header.Aciklama7)) Node("Note", Esc(header.Aciklama7));
        if (!string.IsNullOrEmpty(header.Aciklama8)) Node("Note", Esc(header.Aciklama8));
        if (!string.IsNullOrEmpty(header.Aciklama9)) Node("Note", Esc(header.Aciklama9));
        if (!string.IsNullOrEmpty(header.Aciklama10)) Node("Note", Esc(header.Aciklama10));
        if (!string.IsNullOrEmpty(header.CariHesapSonBakiye)) Node("Note", Esc(header.CariHesapSonBakiye));
        if (!string.IsNullOrEmpty(header.CariHesapOncekiBakiye)) Node("Note", Esc(header.CariHesapOncekiBakiye));
        if (!string.IsNullOrEmpty(header.AnaDovizNotu)) Node("Note", Esc(header.AnaDovizNotu));
        Node("DocumentCurrencyCode", paraBirimi);
        // The line count comes from input.StokSayisi and is not counted from lines.
        Node("LineCountNumeric", input.StokSayisi.ToString(CultureInfo.InvariantCulture));

        // Siparis referanslari
        if (input.SiparisRefs.Count > 0)
        {
            // All order numbers are joined with " / " into one ID.
            var belgeNo = string.Join(" / ", input.SiparisRefs.Select(s => s.BelgeNo)).TrimEnd();
            while (belgeNo.EndsWith(" / ")) belgeNo = belgeNo[..^3];
            Open("OrderReference");
            Node("ID", Esc(belgeNo));
            // Only the first order reference supplies the IssueDate.
            Node("IssueDate", D(input.SiparisRefs[0].BelgeTarih));
            Close("OrderReference");
        }

        // Iade fatura no
        foreach (var iadeFat in input.IadeFatNolar)
        {
            // Writes one BillingReference per returned invoice, each typed as a return.
            Open("BillingReference");
            Open("InvoiceDocumentReference");
            Node("ID", Esc(iadeFat.BelgeNo));
            Node("IssueDate", D(iadeFat.BelgeTarih));
            Node("DocumentTypeCode", "İADE");
            Node("DocumentType", "İade Edilen Fatura");
            Close("InvoiceDocumentReference");
            Close("BillingReference");
        }

        // Konsinye irsaliye no
        var irsaliyeler = new HashSet<string>();
        // Despatch references come from lines with SthEvraktip 1. The HashSet drops repeated
        // SthBelgeNo values, so many lines from one despatch note give one reference, in
        // first-seen order.
        foreach (var l in lines)
        {
            if (l.SthEvraktip == 1 && !irsaliyeler.Contains(l.SthBelgeNo))
            {
                irsaliyeler.Add(l.SthBelgeNo);
                Open("DespatchDocumentReference");
                Node("ID", Esc(l.SthBelgeNo));
                Node("IssueDate", D(l.SthBelgeTarih));
                Close("DespatchDocumentReference");
            }
        }

        // Internet satisi
        if (internet.InternetSatisi)
        {
            // An internet sale adds three references: the sale flag, the payment method with the
            // seller web address, and the send type. All are dated with the invoice date.
            Open("AdditionalDocumentReference");
            Node("ID", "IsInternetSale");
            Node("IssueDate", D(header.ChaTarihi));
            Node("DocumentType", "true");
            Close("AdditionalDocumentReference");
            Open("AdditionalDocumentReference");
            Node("ID", "INTERNET_SATIS");
            Node("IssueDate", D(header.ChaTarihi));
            Node("DocumentTypeCode", "ODEME_SEKLI");
            Node("DocumentType", Esc(internet.OdemeSekli.Aciklama));
            Open("IssuerParty");
            Open("Party");
            Node("WebsiteURI", Esc(internet.SatisWebAdresi));
            Open("PartyIdentification"); Node("ID"); Close("PartyIdentification");
            Open("PostalAddress");
            Node("CitySubdivisionName"); Node("CityName");
            Open("Country"); Node("Name", "Türkiye"); Close("Country");
            Close("PostalAddress");
            Close("Party");
            Close("IssuerParty");
            Close("AdditionalDocumentReference");

            Open("AdditionalDocumentReference");
            Node("ID", "SendType");
            Node("IssueDate", D(header.ChaTarihi));
            Node("DocumentType", "ELEKTRONIK");
            Close("AdditionalDocumentReference");
        }

        // XSLT dizayn
        Open("AdditionalDocumentReference");
        Node("ID", input.Uuid);
        // Unlike the other references, this one is dated with the build day (DateTime.Today), not
        // the invoice date.
        Node("IssueDate", D(DateTime.Today));
        Node("DocumentType", "XSLT");
        Open("Attachment");
        // The design text is UTF-8 encoded and then Base64 encoded. Null gives "", and Node then
        // writes a self-closing element that still carries the attributes.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(input.Dizayn ?? ""));
        Node("EmbeddedDocumentBinaryObject", b64, "characterSetCode=\"UTF-8\" encodingCode=\"Base64\" mimeCode=\"application/xml\" filename=\"" + input.Uuid + ".xslt\"");
        Close("Attachment");
        Close("AdditionalDocumentReference");

        // Gonderici firma
        var src = input.GonderenFirma;
        Open("AccountingSupplierParty");
        Open("Party");
        if (!string.IsNullOrEmpty(src.WebSitesi)) Node("WebsiteURI", Esc(src.WebSitesi));
        Open("PartyIdentification");
        // The identifier scheme depends only on length: 10 characters gives VKN and 11 gives TCKN.
        // Any other length leaves PartyIdentification empty.
        if (src.VergiNo.Length == 10) Node("ID", Esc(src.VergiNo), "schemeID=\"VKN\"");
        else if (src.VergiNo.Length == 11) Node("ID", Esc(src.VergiNo), "schemeID=\"TCKN\"");
        Close("PartyIdentification");
        Open("PartyIdentification");
        // Written even when empty, because Node then emits a self-closing ID that keeps its
        // schemeID.
        Node("ID", Esc(src.TicaretSicilNo), "schemeID=\"TICARETSICILNO\"");
        Close("PartyIdentification");
        Open("PartyIdentification");
        Node("ID", Esc(src.MersisNo), "schemeID=\"MERSISNO\"");
        Close("PartyIdentification");
        Open("PartyName"); Node("Name", Esc(src.Unvan)); Close("PartyName");
        Open("PostalAddress");
        Node("StreetName", Esc(src.Adres));
        Node("CitySubdivisionName", Esc(src.Ilce));
        Node("CityName", Esc(src.Il));
        Node("PostalZone", Esc(src.PostaKodu));
        Open("Country"); Node("IdentificationCode", "TR"); Node("Name", Esc(src.Ulke)); Close("Country");
        Close("PostalAddress");
        Open("PartyTaxScheme");
        Open("TaxScheme"); Node("Name", Esc(src.VergiDairesi)); Close("TaxScheme");
        Close("PartyTaxScheme");
        Open("Contact");
        Node("Telephone", Esc(src.Tel));
        Node("Telefax", Esc(src.Fax));
        Node("ElectronicMail", Esc(src.Mail));
        Close("Contact");
        // An 11-character sender number also gets a Person block, with the name split from Unvan
        // by UnvanAyir.
        if (src.VergiNo.Length == 11)
        {
            var (ad, unvan) = UnvanAyir(src.Unvan);
            Open("Person"); Node("FirstName", ad); Node("FamilyName", unvan); Close("Person");
        }
        Close("Party");
        Close("AccountingSupplierParty");

        // Alici firma
        if (kaliteId == "IHRACAT")
        {
            // For IHRACAT the accounting customer is a fixed party with a constant identifier and
            // name. Only the city subdivision and the contact fields come from the header.
            Open("AccountingCustomerParty");
            Open("Party");
            Open("PartyIdentification");
            Node("ID", "9240481875", "schemeID=\"VKN\"");
            Close("PartyIdentification");
            Open("PartyName");
            Node("Name", "Gümrük ve Ticaret Bakanlığı Gümrükler Genel Müdürlüğü- Bilgi İşlem Dairesi Başkanlığı");
            Close("PartyName");
            Open("PostalAddress");
            Node("StreetName");
            Node("CitySubdivisionName", Esc(header.Ilce));
            Node("CityName", "Ankara");
            Node("PostalZone");
            Open("Country"); Node("IdentificationCode", "TR"); Node("Name", "TÜRKİYE"); Close("Country");
            Close("PostalAddress");
            Open("PartyTaxScheme");
            Open("TaxScheme"); Node("Name", "Ulus"); Close("TaxScheme");
            Close("PartyTaxScheme");
            Open("Contact");
            Node("Telephone", Esc(header.TelNo1));
            Node("ElectronicMail", Esc(header.CariEposta));
            Close("Contact");
            Close("Party");
            Close("AccountingCustomerParty");
        }
        else
        {
            Open("AccountingCustomerParty");
            Open("Party");
            Open("PartyIdentification");
            // Uses the same length rule as the sender. PartyName is written only for 10 characters
            // and Person only for 11, so any other length gets neither.
            if (header.VergiNo.Length == 10) Node("ID", Esc(header.VergiNo), "schemeID=\"VKN\"");
            else if (header.VergiNo.Length == 11) Node("ID", Esc(header.VergiNo), "schemeID=\"TCKN\"");
            Close("PartyIdentification");
            if (header.VergiNo.Length == 10)
            {
                Open("PartyName");
                Node("Name", Esc(header.CariIsim));
                Close("PartyName");
            }
            Open("PostalAddress");
            // Street text is Cadde, Mahalle and Sokak joined with spaces and trimmed. An empty
            // middle part leaves a double space inside.
            Node("StreetName", Esc((header.Cadde + " " + header.Mahalle + " " + header.Sokak).Trim()));
            Node("CitySubdivisionName", Esc(header.Ilce));
            Node("CityName", Esc(header.Il));
            Node("PostalZone");
            Open("Country"); Node("IdentificationCode", "TR"); Node("Name", "TÜRKİYE"); Close("Country");
            Close("PostalAddress");
            Open("PartyTaxScheme");
            Open("TaxScheme"); Node("Name", Esc(header.VergiDairesi)); Close("TaxScheme");
            Close("PartyTaxScheme");
            Open("Contact");
            Node("Telephone", Esc(header.TelNo1));
            Node("ElectronicMail", Esc(header.CariEposta));
            Close("Contact");
            if (header.VergiNo.Length == 11)
            {
                var (ad, unvan) = UnvanAyir(header.CariIsim);
                Open("Person"); Node("FirstName", ad); Node("FamilyName", unvan); Close("Person");
            }
            Close("Party");
            Close("AccountingCustomerParty");
        }

        // Delivery (tasiyan/gonderi tarihi)
        if (!string.IsNullOrEmpty(internet.GonderiTasiyan))
        {
            Open("Delivery");
            // GonderiTarihi is parsed with the invariant culture. Blank or unparsable text gives
            // an empty ActualDeliveryDate, and the same holds for ActualDespatchDate below.
            Node("ActualDeliveryDate", D(ParseOrNull(internet.GonderiTarihi)));
            Open("CarrierParty");
            Open("PartyIdentification");
            // Carrier identifier scheme follows the same 10/11 length rule as the parties.
            if (internet.GonderiTasiyanVkn.Length == 10) Node("ID", Esc(internet.GonderiTasiyanVkn), "schemeID=\"VKN\"");
            else if (internet.GonderiTasiyanVkn.Length == 11) Node("ID", Esc(internet.GonderiTasiyanVkn), "schemeID=\"TCKN\"");
            Close("PartyIdentification");
            Open("PartyName");
            Node("Name", Esc(internet.GonderiTasiyanAdi));
            Close("PartyName");
            Open("PostalAddress");
            Node("Room");
            Node("StreetName");
            Node("BuildingName");
            Node("BuildingNumber");
            Node("CitySubdivisionName");
            Node("CityName");
            Node("Region");
            Open("Country");
            Node("Name");
            Close("Country");
            Close("PostalAddress");
            // The Person block is based on the trimmed length of the carrier number.
            if (internet.GonderiTasiyanVkn.Trim().Length == 11)
            {
                var (ad, unvan) = UnvanAyir(internet.GonderiTasiyanAdi);
                Open("Person"); Node("FirstName", ad); Node("FamilyName", unvan); Close("Person");
            }
            Close("CarrierParty");
            Open("Despatch");
            Node("ActualDespatchDate", D(ParseOrNull(internet.GonderiTarihi)));
            Close("Despatch");
            Close("Delivery");
        }

        // Ihracat alici yapılandırmasi (UBL BuyerCustomerParty)
        if (kaliteId == "IHRACAT")
        {
            // Export invoices add a buyer typed EXPORT, using the header name, address and tax
            // number.
            Open("BuyerCustomerParty");
            Open("Party");
            Open("PartyIdentification");
            Node("ID", "EXPORT", "schemeID=\"PARTYTYPE\"");
            Close("PartyIdentification");
            Open("PartyName");
            Node("Name", Esc(header.CariIsim));
            Close("PartyName");
            Open("PostalAddress");
            Node("StreetName", Esc((header.Cadde + " " + header.Mahalle + " " + header.Sokak).Trim()));
            Node("CitySubdivisionName", Esc(header.Ilce));
            Node("CityName", Esc(header.Il));
            Node("PostalZone");
            Open("Country"); Node("IdentificationCode", "TR"); Node("Name", "TÜRKİYE"); Close("Country");
            Close("PostalAddress");
            Open("PartyLegalEntity");
            Node("RegistrationName", Esc(header.CariIsim));
            Node("CompanyID", Esc(header.VergiNo));
            Close("PartyLegalEntity");
            Close("Party");
            Close("BuyerCustomerParty");
        }

        // Odeme + genel iskonto: Amount = satirlarin iskonto TOPLAMI (sifir olsa bile)
        Open("PaymentMeans");
        // PaymentMeansCode comes from the payment method of the internet-sale block, or from its
        // default when none was given.
        Node("PaymentMeansCode", Esc(internet.OdemeSekli.Kod));
        Node("PaymentDueDate", D(header.VadeTarihi));
        Open("PayeeFinancialAccount"); Node("ID"); Node("CurrencyCode", paraBirimi); Close("PayeeFinancialAccount");
        Close("PaymentMeans");
        Open("AllowanceCharge"); Node("ChargeIndicator", "false"); Node("Amount", Fmt2(iskonto), "currencyID=\"" + paraBirimi + "\""); Close("AllowanceCharge");
        if (paraBirimi != "TRY")
        {
            // An exchange rate block is written only for non-TRY invoices, with ChaDKur formatted
            // by Num.
            Open("PricingExchangeRate");
            Node("SourceCurrencyCode", paraBirimi);
            Node("TargetCurrencyCode", "TRY");
            Node("CalculationRate", Num(header.ChaDKur));
            Close("PricingExchangeRate");
        }

        Open("TaxTotal");
        // The total equals toplamVergi. Subtotals follow in the order ÖTV groups, ÖİV groups, then
        // KDV groups, sharing one running sequence number; for example, two ÖTV lists and one KDV
        // rate give 1, 2 and 3.
        Node("TaxAmount", Fmt2(toplamVergi), "currencyID=\"" + paraBirimi + "\"");
        int sira = 1;
        foreach (var listeBasina in otvListeSirasi)
        {
            var satirlar = otvBolum[listeBasina];
            double tutar = satirlar.Sum(x => x.Matrah), vtutar = satirlar.Sum(x => x.Tutar);
            // The percent is taken from the last line of the group, so differing percents within
            // one list show only the last one.
            var yuzde = satirlar[^1].Yuzde;
            var (adi, kod) = OtvListesi.TryGetValue(listeBasina, out var o) ? o : ("", "");
            Open("TaxSubtotal");
            Node("TaxableAmount", Fmt2(tutar), "currencyID=\"" + paraBirimi + "\"");
            Node("TaxAmount", Fmt2(vtutar), "currencyID=\"" + paraBirimi + "\"");
            Node("CalculationSequenceNumeric", sira.ToString(CultureInfo.InvariantCulture));
            Node("Percent", Num(yuzde));
            Open("TaxCategory");
            Open("TaxScheme");
            Node("Name", adi);
            Node("TaxTypeCode", kod);
            Close("TaxScheme");
            Close("TaxCategory");
            Close("TaxSubtotal");
            sira++;
        }

        foreach (var oivBasina in oivTurSirasi)
        {
            var satirlar = oivBolum[oivBasina];
            double tutar = satirlar.Sum(x => x.Matrah), vtutar = satirlar.Sum(x => x.Tutar);
            var yuzde = satirlar[^1].Yuzde;
            var (adi, kod) = OivTurleri.TryGetValue(oivBasina, out var o2) ? o2 : ("", "");
            Open("TaxSubtotal");
            Node("TaxableAmount", Fmt2(tutar), "currencyID=\"" + paraBirimi + "\"");
            Node("TaxAmount", Fmt2(vtutar), "currencyID=\"" + paraBirimi + "\"");
            Node("CalculationSequenceNumeric", sira.ToString(CultureInfo.InvariantCulture));
            Node("Percent", Num(yuzde));
            Open("TaxCategory");
            Open("TaxScheme");
            Node("Name", adi);
            Node("TaxTypeCode", kod);
            Close("TaxScheme");
            Close("TaxCategory");
            Close("TaxSubtotal");
            sira++;
        }

        // KDV kirilimlari (oran gruplari)
        foreach (var oran in kdvOrani)
        {
            var kdvSatirlari = kdvBolum[oran];
            // Base and tax are summed over every line in this rate group; Percent is the group key
            // string itself.
            double matrah = kdvSatirlari.Sum(x => x.Matrah), hesap = kdvSatirlari.Sum(x => x.Hesap);

            Open("TaxSubtotal");
            Node("TaxableAmount", Fmt2(matrah), "currencyID=\"" + paraBirimi + "\"");
            Node("TaxAmount", Fmt2(hesap), "currencyID=\"" + paraBirimi + "\"");
            Node("CalculationSequenceNumeric", sira.ToString(CultureInfo.InvariantCulture));
            Node("Percent", oran);
            Open("TaxCategory");
            // istisna/ozel matrah aciklama bolumu, TaxCategory icinde TaxScheme'den once
            if (kaliteId == "IHRACAT" || !string.IsNullOrEmpty(header.IstisnaKodu) || !string.IsNullOrEmpty(header.OzelMatrahKodu))
            {
                // Both exemption pairs are written if both codes are set, IstisnaKodu first.
                // IHRACAT with neither code adds nothing here.
                if (!string.IsNullOrEmpty(header.IstisnaKodu))
                {
                    Node("TaxExemptionReasonCode", Esc(header.IstisnaKodu));
                    Node("TaxExemptionReason", Esc(header.IstAciklama));
                }
                if (!string.IsNullOrEmpty(header.OzelMatrahKodu))
                {
                    Node("TaxExemptionReasonCode", Esc(header.OzelMatrahKodu));
                    Node("TaxExemptionReason", Esc(header.OzmAciklama));
                }
            }
            if (tipKodu == "IHRACKAYITLI")
            {
                // IHRACKAYITLI takes the exemption code and name from the first line of this rate
                // group.
                Node("TaxExemptionReasonCode", Esc(kdvSatirlari[0].IhrKod));
                Node("TaxExemptionReason", Esc(kdvSatirlari[0].IhrAd));
            }
            Open("TaxScheme");
            Node("Name", "KDV");
            Node("TaxTypeCode", "0015");
            Close("TaxScheme");
            Close("TaxCategory");
            Close("TaxSubtotal");
            sira++;
        }
        Close("TaxTotal");

        // The document-level withholding needs at least one line. TaxableAmount and TaxAmount both
        // equal ChaTevkifatToplam, and the percent and reason come from the first line only.
        if (header.ChaTevkifatToplam != 0 && lines.Count > 0)
        {
            var first = lines[0];
            Open("WithholdingTaxTotal");
            Node("TaxAmount", Fmt2(header.ChaTevkifatToplam), "currencyID=\"" + paraBirimi + "\"");
            Open("TaxSubtotal");
            Node("TaxableAmount", Fmt2(header.ChaTevkifatToplam), "currencyID=\"" + paraBirimi + "\"");
            Node("TaxAmount", Fmt2(header.ChaTevkifatToplam), "currencyID=\"" + paraBirimi + "\"");
            Node("Percent", Num(first.TevkifatliFiyatYuzde));
            Open("TaxCategory");
            Open("TaxScheme");
            Node("Name", Esc(first.TevkifatSebebiAdi));
            Node("TaxTypeCode", Esc(first.TevkifatSebebiNo));
            Close("TaxScheme");
            Close("TaxCategory");
            Close("TaxSubtotal");
            Close("WithholdingTaxTotal");
        }

        Open("LegalMonetaryTotal");
        // With the example figures above this writes 1000.00 gross, 900.00 tax-exclusive, 1080.00
        // tax-inclusive and 100.00 allowance. The payable amount follows the rule chosen earlier.
        Node("LineExtensionAmount", Fmt2(satirTop), "currencyID=\"" + paraBirimi + "\"");
        Node("TaxExclusiveAmount", Fmt2(satirTop - iskonto), "currencyID=\"" + paraBirimi + "\"");
        Node("TaxInclusiveAmount", Fmt2(toplam), "currencyID=\"" + paraBirimi + "\"");
        Node("AllowanceTotalAmount", Fmt2(iskonto), "currencyID=\"" + paraBirimi + "\"");
        Node("ChargeTotalAmount", "0.00", "currencyID=\"" + paraBirimi + "\"");
        Node("PayableAmount", Fmt2(odenecek), "currencyID=\"" + paraBirimi + "\"");
        Close("LegalMonetaryTotal");

        // Writes one InvoiceLine per input line, numbered from 1 in input order.
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            Open("InvoiceLine");
            Node("ID", (i + 1).ToString(CultureInfo.InvariantCulture));
            Node("Note", Esc(l.Aciklama));
            Node("InvoicedQuantity", Num(l.Miktar), "unitCode=\"" + Esc(l.Birim) + "\"");
            Node("LineExtensionAmount", Fmt2(l.Tutar - l.Iskonto1 - l.Iskonto2 - l.Iskonto3), "currencyID=\"" + paraBirimi + "\"");
            // Export lines carry delivery data: country from header.Ulke, incoterm from
            // IhrTeslimSekliAdi, customs code from GTip and the transport mode. Package elements
            // appear only when their strings are non-empty.
            if (kaliteId == "IHRACAT")
            {
                Open("Delivery");
                Open("DeliveryAddress");
                Node("StreetName");
                Node("BuildingName");
                Node("BuildingNumber");
                Node("CitySubdivisionName");
                Node("CityName");
                Node("PostalZone");
                Open("Country"); Node("Name", Esc(header.Ulke)); Close("Country");
                Close("DeliveryAddress");
                Open("DeliveryTerms");
                Node("ID", Esc(l.IhrTeslimSekliAdi), "schemeID=\"INCOTERMS\"");
                Close("DeliveryTerms");
                Open("Shipment");
                Node("ID");
                Open("GoodsItem"); Node("RequiredCustomsID", Esc(l.GTip ?? "")); Close("GoodsItem");
                Open("ShipmentStage"); Node("TransportModeCode", Esc(l.IhrTasima)); Close("ShipmentStage");
                Open("TransportHandlingUnit");
                Open("ActualPackage");
                if (!string.IsNullOrEmpty(l.EstKapNumarasi)) Node("ID", Esc(l.EstKapNumarasi));
                if (!string.IsNullOrEmpty(l.EstKapAdedi)) Node("Quantity", Esc(l.EstKapAdedi));
                if (!string.IsNullOrEmpty(l.EstKapCinsi)) Node("PackagingTypeCode", Esc(l.EstKapCinsi));
                Close("ActualPackage");
                Close("TransportHandlingUnit");
                Close("Shipment");
                Close("Delivery");
            }
            // Satir bazli iskonto (AllowanceCharge)
            if (l.Iskonto1 != 0)
            {
                // Multiplier is Iskonto1 divided by Tutar, or 0 when Tutar is 0. For example, 10
                // off 200 gives "0.05"; Fmt2 rounds to two decimals, so 7.5 off 200 (0.0375)
                // prints "0.04". BaseAmount uses BirimFiyat times Miktar, not Tutar.
                double carpan1 = l.Tutar != 0 ? (l.Iskonto1 * 1 / l.Tutar) : 0;
                Open("AllowanceCharge");
                Node("ChargeIndicator", "false");
                Node("MultiplierFactorNumeric", Fmt2(carpan1));
                Node("SequenceNumeric", "1");
                Node("Amount", Fmt2(l.Iskonto1), "currencyID=\"" + paraBirimi + "\"");
                Node("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar), "currencyID=\"" + paraBirimi + "\"");
                Close("AllowanceCharge");
            }
            if (l.Iskonto2 != 0)
            {
                // The second discount is measured against the amount left after the first: 200 -
                // 10 = 190, so 19 off gives "0.10".
                double tutar2 = l.Tutar - l.Iskonto1;
                double carpan2 = tutar2 != 0 ? (l.Iskonto2 * 1 / tutar2) : 0;
                Open("AllowanceCharge");
                Node("ChargeIndicator", "false");
                Node("MultiplierFactorNumeric", Fmt2(carpan2));
                Node("SequenceNumeric", "2");
                Node("Amount", Fmt2(l.Iskonto2), "currencyID=\"" + paraBirimi + "\"");
                Node("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar - l.Iskonto1), "currencyID=\"" + paraBirimi + "\"");
                Close("AllowanceCharge");
            }
            if (l.Iskonto3 != 0)
            {
                // The third discount is measured against the amount left after the first two.
                double tutar3 = l.Tutar - l.Iskonto1 - l.Iskonto2;
                double carpan3 = tutar3 != 0 ? (l.Iskonto3 * 1 / tutar3) : 0;
                Open("AllowanceCharge");
                Node("ChargeIndicator", "false");
                Node("MultiplierFactorNumeric", Fmt2(carpan3));
                Node("SequenceNumeric", "3");
                Node("Amount", Fmt2(l.Iskonto3), "currencyID=\"" + paraBirimi + "\"");
                Node("BaseAmount", Fmt2(l.BirimFiyat * l.Miktar - (l.Iskonto1 + l.Iskonto2)), "currencyID=\"" + paraBirimi + "\"");
                Close("AllowanceCharge");
            }
            // Line tax total is VergiFiyati + OtvTutar + OivTutar + OtvVergi.
            double satirBaz = l.VergiFiyati + l.OtvTutar + l.OivTutar + l.OtvVergi;
            Open("TaxTotal"); Node("TaxAmount", Fmt2(satirBaz), "currencyID=\"" + paraBirimi + "\"");
            // Per-line subtotals use fixed sequence numbers: ÖTV 1, ÖİV 2 and KDV 3. They use the
            // same conditions and bases as the grouping loop, so line subtotals add up to the
            // document groups.
            if (l.OtvTutar > 0 && l.OtvListe > 0)
            {
                var (otvAdi, otvKod) = OtvListesi.TryGetValue(l.OtvListe, out var o) ? o : ("", "");
                Open("TaxSubtotal");
                Node("TaxableAmount", Fmt2(l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3)), "currencyID=\"" + paraBirimi + "\"");
                Node("TaxAmount", Fmt2(l.OtvTutar), "currencyID=\"" + paraBirimi + "\"");
                Node("CalculationSequenceNumeric", "1");
                Node("Percent", Num(l.OtvTutarYuzde));
                Open("TaxCategory"); Open("TaxScheme"); Node("Name", otvAdi); Node("TaxTypeCode", otvKod); Close("TaxScheme"); Close("TaxCategory");
                Close("TaxSubtotal");
            }
            if (l.OivTutar > 0 && l.OivTur > 0)
            {
                var (oivAdi, oivKod) = OivTurleri.TryGetValue(l.OivTur, out var o2) ? o2 : ("", "");
                Open("TaxSubtotal");
                Node("TaxableAmount", Fmt2(l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3)), "currencyID=\"" + paraBirimi + "\"");
                Node("TaxAmount", Fmt2(l.OivTutar), "currencyID=\"" + paraBirimi + "\"");
                Node("CalculationSequenceNumeric", "2");
                Node("Percent", Num(l.OivTutarYuzde));
                Open("TaxCategory"); Open("TaxScheme"); Node("Name", oivAdi); Node("TaxTypeCode", oivKod); Close("TaxScheme"); Close("TaxCategory");
                Close("TaxSubtotal");
            }
            double satirMatrahi = l.Tutar - (l.Iskonto1 + l.Iskonto2 + l.Iskonto3);
            if (l.Vergi == 20 && l.OtvTutar > 0) satirMatrahi += l.OtvTutar; // OTV dahil KDV matrahi
            // Same Vergi 20 rule as the grouping loop: OtvVergi counts toward KDV only at that
            // value.
            double satirKdvTut = l.VergiFiyati + (l.Vergi == 20 ? l.OtvVergi : 0);
            // KDV alt toplami (sira 3)
            Open("TaxSubtotal");
            Node("TaxableAmount", Fmt2(satirMatrahi), "currencyID=\"" + paraBirimi + "\"");
            Node("TaxAmount", Fmt2(satirKdvTut), "currencyID=\"" + paraBirimi + "\"");
            Node("CalculationSequenceNumeric", "3");
            Node("Percent", FmtKdvPercent(l.Vergi));
            Open("TaxCategory"); Open("TaxScheme"); Node("Name", "KDV"); Node("TaxTypeCode", "0015"); Close("TaxScheme"); Close("TaxCategory");
            Close("TaxSubtotal");
            // A positive KonakFiyat adds one more subtotal. Its base is Tutar minus Iskonto1 only,
            // and KonakKdv fills both the sequence and the percent.
            if (l.KonakFiyat > 0)
            {
                Open("TaxSubtotal");
                Node("TaxableAmount", Fmt2(l.Tutar - l.Iskonto1), "currencyID=\"" + paraBirimi + "\"");
                Node("TaxAmount", Fmt2(l.KonakFiyat), "currencyID=\"" + paraBirimi + "\"");
                Node("CalculationSequenceNumeric", Fmt2(l.KonakKdv));
                Node("Percent", Fmt2(l.KonakKdv));
                Open("TaxCategory"); Open("TaxScheme"); Node("Name", Esc(l.KonakAdi)); Node("TaxTypeCode", Esc(l.KonakKodu)); Close("TaxScheme"); Close("TaxCategory");
                Close("TaxSubtotal");
            }
            Close("TaxTotal");

            // When the header has any tevkifat, every line gets its own withholding block, with
            // base and amount both set to TevkifatliFiyat.
            if (header.ChaTevkifatToplam != 0)
            {
                Open("WithholdingTaxTotal"); Node("TaxAmount", Fmt2(l.TevkifatliFiyat), "currencyID=\"" + paraBirimi + "\"");
                Open("TaxSubtotal");
                Node("TaxableAmount", Fmt2(l.TevkifatliFiyat), "currencyID=\"" + paraBirimi + "\"");
                Node("TaxAmount", Fmt2(l.TevkifatliFiyat), "currencyID=\"" + paraBirimi + "\"");
                Node("Percent", Num(l.TevkifatliFiyatYuzde));
                Open("TaxCategory"); Open("TaxScheme"); Node("Name", Esc(l.TevkifatSebebiAdi)); Node("TaxTypeCode", Esc(l.TevkifatSebebiNo)); Close("TaxScheme"); Close("TaxCategory");
                Close("TaxSubtotal"); Close("WithholdingTaxTotal");
            }
            Open("Item");
            if (!string.IsNullOrEmpty(l.Description))
            {
                // Written only for a non-empty Description, with the escaped text appended between
                // the tags.
                Open("Description"); sb.Append(Esc(l.Description)); Close("Description");
            }
            Node("Name", Esc(l.Isim));
            if (!string.IsNullOrEmpty(l.MultiKod)) { Open("BuyersItemIdentification"); Node("ID", Esc(l.MultiKod)); Close("BuyersItemIdentification"); }
            Open("SellersItemIdentification"); Node("ID", Esc(l.Kodu)); Close("SellersItemIdentification");
            if (!string.IsNullOrEmpty(l.Barkod)) { Open("ManufacturersItemIdentification"); Node("ID", Esc(l.Barkod)); Close("ManufacturersItemIdentification"); }
            // ItemInstance is written only when both PartiKodu and LotNo are set.
            if (!string.IsNullOrEmpty(l.PartiKodu) && !string.IsNullOrEmpty(l.LotNo))
            {
                Open("ItemInstance");
                Node("ProductTraceID", Esc(l.PartiKodu));
                Open("LotIdentification"); Node("LotNumberID", Esc(l.LotNo)); Close("LotIdentification");
                Close("ItemInstance");
            }
            Close("Item");
            // The unit price uses FmtPrice (up to six decimals), unlike the two-decimal amounts.
            Open("Price"); Node("PriceAmount", FmtPrice(l.BirimFiyat), "currencyID=\"" + paraBirimi + "\""); Close("Price");
            Close("InvoiceLine");
        }

        // Closes the raw Invoice tag, then Invoices, then the envelope, mirroring the opening
        // order.
        sb.Append("</Invoice>");
        Close("Invoices");
        sb.Append("</MikroDocument>");
        // The method returns here; the helpers below are local functions that capture sb.
        return sb.ToString();

        // --- yardimcilar ---
        void Node(string name, string? value = null, string? attr = null)
        {
            // Node has four shapes: attribute with empty value gives <name attr/>; attribute with
            // value gives <name attr>value</name>; no attribute with empty value gives <name/>;
            // otherwise <name>value</name>. Value and attribute text are appended verbatim.
            if (attr != null && string.IsNullOrEmpty(value))
            {
                sb.Append('<').Append(name).Append(' ').Append(attr).Append("/>");
                return;
            }
            if (attr != null)
            {
                sb.Append('<').Append(name).Append(' ').Append(attr).Append('>').Append(value).Append("</").Append(name).Append('>');
                return;
            }
            if (string.IsNullOrEmpty(value))
            {
                sb.Append('<').Append(name).Append("/>");
                return;
            }
            sb.Append('<').Append(name).Append('>').Append(value).Append("</").Append(name).Append('>');
        }

        // Open and Close only append tags and do no nesting checks. Every Open needs a Close with
        // the same name, in reverse order.
        void Open(string name) => sb.Append('<').Append(name).Append('>');

        void Close(string name) => sb.Append("</").Append(name).Append('>');
    }

    /// <summary>
    /// Returns null for blank or unparsable text, parsed with the invariant culture. D then turns
    /// null into "".
    /// </summary>
    private static DateTime? ParseOrNull(string s)
        => string.IsNullOrWhiteSpace(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? null : d;
}
