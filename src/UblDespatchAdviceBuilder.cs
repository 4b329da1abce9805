/*
 * Builds a UBL despatch advice as one XML string by appending text to a single StringBuilder, with
 * no DOM or serializer. BuildMikroDocumentXml walks the input in a fixed order: header and notes,
 * order reference, supplier, delivery customer, shipment with transport and carrier, then one
 * DespatchLine per input line. The local helpers O, C and X open tags, close tags and write leaf
 * elements on that shared builder, so the output follows the exact call sequence. Text values are
 * escaped with Esc at each call site, because X writes values as given.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;

namespace alvatix;

public static class UblDespatchAdviceBuilder
{
    // ---- helpers ----
    private static string Esc(string? s) => SecurityElement.Escape(s ?? "") ?? "";

    /// <summary>
    /// Always gives exactly two decimals with a dot separator, e.g. 3.5 becomes "3.50".
    /// </summary>
    private static string Fmt2(double v) => v.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats quantities and amounts with a dot separator whatever the machine culture, keeping up
    /// to 20 decimals and dropping trailing zeros: 12.50 gives "12.5" and 3.0 gives "3". NaN and
    /// infinities become "0" so the output stays numeric.
    /// </summary>
    private static string Num(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        return v.ToString("0.####################", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Date part only, year-month-day with invariant culture; a null date gives an empty string,
    /// which X turns into an empty element.
    /// </summary>
    private static string D(DateTime? d) => d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Time part only in 24-hour form, e.g. "14:05:09"; null gives an empty string.
    /// </summary>
    private static string T(DateTime? d) => d.HasValue ? d.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Produces the whole document in one pass. The input and its Header, Lines, SiparisRefs,
    /// EkNotlar and GonderenFirma must be non-null, as must the VergiNo strings read through
    /// Length; Tasiyici and TasiyiciFirma may be null, and their sections are then left out.
    /// </summary>
    public static string BuildMikroDocumentXml(UblDespatchAdviceInput input)
    {
        var h = input.Header;
        var lines = input.Lines;

        var sb = new StringBuilder(4096);
        // Shipment value is the sum of unit price times quantity over all lines, e.g. 2 × 10.5
        // plus 3 × 4 gives 33, later written as "33"; an empty line list gives 0.
        double total = lines.Sum(l => l.BirimFiyat * l.Miktar);

        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<MikroDocument>");

        X("Version", "portal.emikro.com.tr/1.2");
        X("UBLTRVersion", "2.1");
        O("DespatchAdvices");
        // Written as a literal rather than with O because the element carries namespace
        // declarations; it is closed by a literal string near the end.
        sb.Append("<DespatchAdvice xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
        X("UUID", input.Uuid);
        X("TransactionType", "1");
        X("TransactionSerial", Esc(h.EvrakSeri));
        X("TransactionNumber", h.EvrakSira.ToString(CultureInfo.InvariantCulture));
        X("TransactionDate", D(h.Tarih));
        X("TransactionUserId", "1");
        X("DocumentDate", D(h.Tarih));
        X("DocumentTime", T(h.Saat));
        X("ProfileID", "TEMELIRSALIYE");
        X("CopyIndicator", "false");
        X("DespatchAdviceTypeCode", "SEVK");

        // Each of the ten header descriptions becomes its own Note in field order, and empty ones
        // are skipped so no blank Note elements appear.
        if (!string.IsNullOrEmpty(h.Aciklama1)) X("Note", Esc(h.Aciklama1));
        if (!string.IsNullOrEmpty(h.Aciklama2)) X("Note", Esc(h.Aciklama2));
        if (!string.IsNullOrEmpty(h.Aciklama3)) X("Note", Esc(h.Aciklama3));
        if (!string.IsNullOrEmpty(h.Aciklama4)) X("Note", Esc(h.Aciklama4));
        if (!string.IsNullOrEmpty(h.Aciklama5)) X("Note", Esc(h.Aciklama5));
        if (!string.IsNullOrEmpty(h.Aciklama6)) X("Note", Esc(h.Aciklama6));
        if (!string.IsNullOrEmpty(h.Aciklama7)) X("Note", Esc(h.Aciklama7));
        if (!string.IsNullOrEmpty(h.Aciklama8)) X("Note", Esc(h.Aciklama8));
        if (!string.IsNullOrEmpty(h.Aciklama9)) X("Note", Esc(h.Aciklama9));
        if (!string.IsNullOrEmpty(h.Aciklama10)) X("Note", Esc(h.Aciklama10));
        // Ek notlar
        foreach (var en in input.EkNotlar)
        {
            // Extra notes follow the header notes in list order, again skipping null or empty
            // entries.
            if (!string.IsNullOrEmpty(en)) X("Note", Esc(en));
        }

        // Taken from StokSayisi as given, not counted from Lines, so the caller must keep it
        // consistent with the lines written below.
        X("LineCountNumeric", input.StokSayisi.ToString(CultureInfo.InvariantCulture));

        // With no order references the whole OrderReference element is left out.
        if (input.SiparisRefs.Count > 0)
        {
            // All document numbers go into one ID joined by " / ", e.g. A1 and B2 give "A1 / B2",
            // while IssueDate comes from the first reference only.
            string refId = string.Join(" / ", input.SiparisRefs.Select(s => s.BelgeNo)).TrimEnd();
            while (refId.EndsWith(" / ")) refId = refId[..^3];
            O("OrderReference");
            X("ID", Esc(refId));
            X("IssueDate", D(input.SiparisRefs[0].BelgeTarih));
            C("OrderReference");
        }

        // ---- Gonderen Firma ----
        var gf = input.GonderenFirma;
        O("DespatchSupplierParty");
        O("Party");
        X("WebsiteURI", Esc(gf.WebSitesi));
        O("PartyIdentification");
        // A 10-character tax number is tagged VKN and an 11-character one TCKN; any other length
        // writes no ID, leaving an empty PartyIdentification.
        if (gf.VergiNo.Length == 10)
            X("ID", gf.VergiNo, "schemeID=\"VKN\"");
        else if (gf.VergiNo.Length == 11)
            X("ID", gf.VergiNo, "schemeID=\"TCKN\"");
        C("PartyIdentification");
        O("PartyIdentification");
        X("ID", Esc(gf.TicaretSicilNo), "schemeID=\"TICARETSICILNO\"");
        C("PartyIdentification");
        O("PartyIdentification");
        X("ID", Esc(gf.MersisNo), "schemeID=\"MERSISNO\"");
        C("PartyIdentification");
        O("PartyName");
        X("Name", Esc(gf.Unvan));
        C("PartyName");
        O("PostalAddress");
        X("StreetName", Esc(gf.Adres));
        X("CitySubdivisionName", Esc(gf.Ilce));
        X("CityName", Esc(gf.Il));
        X("PostalZone", Esc(gf.PostaKodu));
        O("Country");
        X("IdentificationCode", "TR");
        X("Name", Esc(gf.Ulke));
        C("Country");
        C("PostalAddress");
        O("PartyTaxScheme");
        O("TaxScheme");
        X("Name", Esc(gf.VergiDairesi));
        C("TaxScheme");
        C("PartyTaxScheme");
        O("Contact");
        X("Telephone", Esc(gf.Tel));
        X("Telefax", Esc(gf.Fax));
        X("ElectronicMail", Esc(gf.Mail));
        C("Contact");
        // An 11-character number marks a person, so a Person element is added with the trade name
        // as first name and "." as family name.
        if (gf.VergiNo.Length == 11)
        {
            O("Person");
            X("FirstName", Esc(gf.Unvan));
            X("FamilyName", ".");
            C("Person");
        }
        C("Party");
        C("DespatchSupplierParty");

        // ---- Teslimat Musterisi ----
        O("DeliveryCustomerParty");
        O("Party");
        O("PartyIdentification");
        if (h.VergiNo.Length == 10)
            X("ID", h.VergiNo, "schemeID=\"VKN\"");
        else if (h.VergiNo.Length == 11)
            X("ID", h.VergiNo, "schemeID=\"TCKN\"");
        // Alias is written inside the same PartyIdentification as the tax ID, after it.
        X("Alias", Esc(input.FaturaAlias));
        C("PartyIdentification");
        O("PartyName");
        X("Name", Esc(h.CariIsim));
        C("PartyName");
        O("PostalAddress");
        // Street is the three address parts joined by spaces; Trim only removes outer spaces, so
        // an empty middle part leaves a double space inside.
        X("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
        X("CitySubdivisionName", Esc(h.Ilce));
        X("CityName", Esc(h.Il));
        X("PostalZone", Esc(h.PostaKodu));
        O("Country");
        X("IdentificationCode", "TR");
        // The customer country name is fixed, while the supplier's comes from GonderenFirma.Ulke.
        X("Name", "TÜRKİYE");
        C("Country");
        C("PostalAddress");
        O("PartyTaxScheme");
        O("TaxScheme");
        X("Name", Esc(h.VergiDairesi));
        C("TaxScheme");
        C("PartyTaxScheme");
        O("Contact");
        X("Telephone", Esc(h.TelNo1));
        X("ElectronicMail", Esc(h.CariEposta));
        C("Contact");
        if (h.VergiNo.Length == 11)
        {
            O("Person");
            X("FirstName", Esc(h.CariIsim));
            X("FamilyName", ".");
            C("Person");
        }
        C("Party");
        C("DeliveryCustomerParty");

        // ---- Shipment ----
        O("Shipment");
        // X with null and no attribute writes an empty element, here <ID/>.
        X("ID", null);
        O("GoodsItem");
        // The currencyID value comes from the header's ParaBirimi and is inserted as is.
        X("ValueAmount", Num(total), "currencyID=\"" + h.ParaBirimi + "\"");
        C("GoodsItem");
        O("ShipmentStage");

        // Arac + Sofor + Ikinci Sofor
        var trs = input.Tasiyici;
        // Each transport part is optional: the plate writes TransportMeans and each named driver
        // writes a Person, all inside ShipmentStage in this order.
        if (trs != null && !string.IsNullOrEmpty(trs.AracPlaka))
        {
            O("TransportMeans");
            O("RoadTransport");
            X("LicensePlateID", Esc(trs.AracPlaka), "schemeID=\"PLAKA\"");
            C("RoadTransport");
            C("TransportMeans");
        }
        if (trs != null && !string.IsNullOrEmpty(trs.SoforAdi))
        {
            O("Person");
            X("FirstName", Esc(trs.SoforAdi));
            X("FamilyName", Esc(trs.SoforSoyadi));
            X("Title", "Şoför");
            X("NationalityID", Esc(trs.SoforTckn), "schemeID=\"TCKN\"");
            C("Person");
        }
        if (trs != null && !string.IsNullOrEmpty(trs.Sofor2Adi))
        {
            O("Person");
            X("FirstName", Esc(trs.Sofor2Adi));
            X("FamilyName", Esc(trs.Sofor2Soyadi));
            X("Title", "Şoför");
            X("NationalityID", Esc(trs.Sofor2Tckn), "schemeID=\"TCKN\"");
            C("Person");
        }
        C("ShipmentStage");
        O("Delivery");
        O("DeliveryAddress");
        // The delivery address repeats the customer postal address, with empty building elements.
        X("StreetName", Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
        X("BuildingName", null);
        X("BuildingNumber", null);
        X("CitySubdivisionName", Esc(h.Ilce));
        X("CityName", Esc(h.Il));
        X("PostalZone", Esc(h.PostaKodu));
        O("Country");
        X("IdentificationCode", "TR");
        X("Name", "TÜRKİYE");
        C("Country");
        C("DeliveryAddress");

        // CarrierParty
        var tf = input.TasiyiciFirma;
        // The carrier section appears only when TasiyiciFirma is set. Its address holds district,
        // city and country name but no street or country code, and the same 10- or 11-character
        // rule picks VKN, TCKN or no ID.
        if (tf != null)
        {
            O("CarrierParty");
            O("PartyIdentification");
            if (tf.VergiNo.Length == 10)
                X("ID", tf.VergiNo, "schemeID=\"VKN\"");
            else if (tf.VergiNo.Length == 11)
                X("ID", tf.VergiNo, "schemeID=\"TCKN\"");
            C("PartyIdentification");
            O("PartyName");
            X("Name", Esc((tf.Unvan1 + " " + tf.Unvan2).Trim()));
            C("PartyName");
            O("PostalAddress");
            X("CitySubdivisionName", Esc(tf.Ilce));
            X("CityName", Esc(tf.Il));
            O("Country");
            X("Name", Esc(tf.Ulke));
            C("Country");
            C("PostalAddress");
            if (tf.VergiNo.Length == 11)
            {
                O("Person");
                X("FirstName", Esc((tf.Unvan1 + " " + tf.Unvan2).Trim()));
                X("FamilyName", ".");
                C("Person");
            }
            C("CarrierParty");
        }

        O("Despatch");
        // Both date and time come from SevkTarih; when it is null, both elements are written
        // empty.
        X("ActualDespatchDate", D(h.SevkTarih));
        X("ActualDespatchTime", T(h.SevkTarih));
        C("Despatch");
        C("Delivery");

        // Dorse
        if (trs != null && !string.IsNullOrEmpty(trs.DorsePlaka1))
        {
            // Only the first trailer plate controls this block. Once it is set, the second
            // TransportEquipment is always written too, as an empty ID with the DORSEPLAKA
            // attribute if DorsePlaka2 is empty.
            O("TransportHandlingUnit");
            O("TransportEquipment");
            X("ID", Esc(trs.DorsePlaka1), "schemeID=\"DORSEPLAKA\"");
            C("TransportEquipment");
            O("TransportEquipment");
            X("ID", Esc(trs.DorsePlaka2), "schemeID=\"DORSEPLAKA\"");
            C("TransportEquipment");
            C("TransportHandlingUnit");
        }

        // Shipment closes after Delivery and TransportHandlingUnit so both stay nested within it.
        C("Shipment");

        // ---- DespatchLines ----
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            O("DespatchLine");
            // Line IDs are 1-based positions in Lines, and the same number is reused as the
            // OrderLineReference LineID, so reordering Lines renumbers both.
            X("ID", (i + 1).ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(ln.Aciklama)) X("Note", Esc(ln.Aciklama));

            // The unitCode value is the line's Birim, inserted as is.
            X("DeliveredQuantity", Num(ln.Miktar), "unitCode=\"" + ln.Birim + "\"");

            O("OrderLineReference");
            X("LineID", (i + 1).ToString(CultureInfo.InvariantCulture));
            C("OrderLineReference");

            O("Item");
            X("Name", Esc(ln.Isim));
            // Optional identifications appear only when their code is non-empty, while the sellers
            // ID is always written, even for an empty Kodu.
            if (!string.IsNullOrEmpty(ln.MultiKod))
            {
                O("BuyersItemIdentification");
                X("ID", Esc(ln.MultiKod));
                C("BuyersItemIdentification");
            }
            O("SellersItemIdentification");
            X("ID", Esc(ln.Kodu));
            C("SellersItemIdentification");
            if (!string.IsNullOrEmpty(ln.Barkod))
            {
                O("ManufacturersItemIdentification");
                X("ID", Esc(ln.Barkod));
                C("ManufacturersItemIdentification");
            }
            // ItemInstance needs both PartiKodu and LotNo; if either is empty, neither is written.
            if (!string.IsNullOrEmpty(ln.PartiKodu) && !string.IsNullOrEmpty(ln.LotNo))
            {
                O("ItemInstance");
                X("ProductTraceID", Esc(ln.PartiKodu));
                O("LotIdentification");
                X("LotNumberID", Esc(ln.LotNo));
                C("LotIdentification");
                C("ItemInstance");
            }
            C("Item");

            // ---- Shipment/GoodsItem/InvoiceLine ----
            O("Shipment");
            X("ID", null);
            O("GoodsItem");
            O("InvoiceLine");
            X("ID", null);
            X("InvoicedQuantity", "0", "unitCode=\"" + ln.Birim + "\"");
            X("LineExtensionAmount", Num(ln.BirimFiyat * ln.Miktar), "currencyID=\"" + h.ParaBirimi + "\"");
            O("Item");
            X("Name", Esc(ln.Isim));
            C("Item");
            O("Price");
            X("PriceAmount", Num(ln.BirimFiyat), "currencyID=\"" + h.ParaBirimi + "\"");
            C("Price");
            C("InvoiceLine");
            C("GoodsItem");
            C("Shipment");

            C("DespatchLine");
        }

        // The closing order mirrors the opening order at the top: DespatchAdvice, then
        // DespatchAdvices, then the root.
        sb.Append("</DespatchAdvice>");
        C("DespatchAdvices");
        sb.Append("</MikroDocument>");
        return sb.ToString();

        // ---- Inline helpers ----
        void X(string name, string? value, [Optional, DefaultParameterValue((string?)null)] string? attr)
        {
            if (attr != null && string.IsNullOrEmpty(value))
            {
                sb.Append('<').Append(name).Append(' ').Append(attr).Append("/>");
            }
            else if (attr != null)
            {
                sb.Append('<').Append(name).Append(' ').Append(attr).Append('>').Append(value).Append("</").Append(name).Append('>');
            }
            else if (string.IsNullOrEmpty(value))
            {
                sb.Append('<').Append(name).Append("/>");
            }
            else
            {
                sb.Append('<').Append(name).Append('>').Append(value).Append("</").Append(name).Append('>');
            }
        }
        // O and C write bare tags and check nothing, so every O needs a matching C with the same
        // name in reverse order or the XML is malformed.
        void O(string name) => sb.Append('<').Append(name).Append('>');
        void C(string name) => sb.Append("</").Append(name).Append('>');
    }
}
