/*
 * Builds a UBL 2.1 DespatchAdvice XML preview as one string from a UblDespatchAdviceInput,
 * appending raw markup to a single StringBuilder instead of using an XML writer. BuildPreviewXml
 * writes the document in a fixed order: header values, notes, order reference, embedded XSLT
 * design, supplier, customer, shipment and then one DespatchLine per input line. Three local
 * helpers share the builder: Elt writes leaf elements, and Parent and CloseName write bare open
 * and close tags, so every Parent must be matched by a CloseName in the right nesting order. The
 * static formatters turn doubles and dates into invariant-culture text. Esc escapes free text,
 * because Elt appends values exactly as given.
 */
using System.Globalization;
using System.Linq;
using System.Text;
namespace alvatix
{
    public static class UblPreviewDespatchAdviceBuilder
    {
        // =====================================================================
        // Yardımcı Fonksiyonlar
        // =====================================================================

        private static string Esc(string? s) => string.IsNullOrEmpty(s) ? "" : System.Security.SecurityElement.Escape(s) ?? "";

        /// <summary>
        /// Fmt2 always writes exactly two decimals with a dot separator, e.g. 2.5 gives "2.50".
        /// </summary>
        private static string Fmt2(double v) => v.ToString("F2", CultureInfo.InvariantCulture);

        /// <summary>
        /// FmtPrice rounds to at most six decimals and then strips trailing zeros and a trailing
        /// dot. For example, 12.5 becomes "12.500000" and then "12.5", and 3 becomes "3.000000",
        /// then "3." and then "3". It falls back to "0" if trimming leaves nothing or only a minus
        /// sign.
        /// </summary>
        private static string FmtPrice(double v)
        {
            var s = v.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            return s.Length == 0 || s == "-" ? "0" : s;
        }

        /// <summary>
        /// Num writes up to twenty significant decimals with no trailing zeros, e.g. 2.5 gives
        /// "2.5" and 4 gives "4". NaN and either infinity are written as "0" rather than as the
        /// culture's symbols.
        /// </summary>
        private static string Num(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.####################", CultureInfo.InvariantCulture);

        /// <summary>
        /// A null date or time gives "", which Elt turns into a self-closing element with no
        /// content.
        /// </summary>
        private static string D(System.DateTime? d) => d is null ? "" : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        private static string T(System.DateTime? d) => d is null ? "" : d.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        // =====================================================================
        // Ana Builder Metodu
        // =====================================================================

        public static string BuildPreviewXml(UblDespatchAdviceInput input)
        {
            // Namespace Prefix'leri (Eklenti ve Temel Bileşenler güvenli kullanım için dinamik sarmalayıcılar)
            string C(string raw) => "cbc:" + raw;
            // C and A only prepend the cbc: and cac: prefixes that the root element declares. The
            // element names passed to them are not checked.
            string A(string type) => "cac:" + type;

            var h = input.Header;
            var lines = input.Lines;
            var sb = new StringBuilder(4096);

            // The transaction serial is the first three characters of EvrakSeri, or the whole
            // value if it is shorter, e.g. "AB" stays "AB". A null EvrakSeri gives "".
            string drivingSeri = (h.EvrakSeri?.Length ?? 0) >= 3 ? h.EvrakSeri!.Substring(0, 3) : h.EvrakSeri ?? "";
            // The goods total is the sum of unit price times quantity over all lines. An empty
            // line list gives 0, which is written as "0".
            double goodsTotal = lines.Sum(l => l.BirimFiyat * l.Miktar);

            // Boilerplate giriş başlangıcı
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // The root element declares the ext, cac and cbc prefixes used below. It stays open
            // until the final CloseName call just before the string is returned.
            sb.Append("<DespatchAdvice xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2 ../xsdrt/maindoc/UBL-DespatchAdvice-2.1.xsd\" xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2\" xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\" xmlns:n4=\"http://www.altova.com/samplexml/other-namespace\">");

            // --- UBL Metadata & Değişkenler ---
            Elt(C("UBLVersionID"), "2.1");
            Elt(C("CustomizationID"), "TR1.2.1");
            Elt(C("ProfileID"), "TEMELIRSALIYE");
            // Esc maps null or empty to "" and otherwise escapes XML special characters. An empty
            // series therefore still produces an <cbc:ID/> element here.
            Elt(C("ID"), Esc(h.EvrakSeri));
            Elt(C("CopyIndicator"), "false");
            Elt(C("TransactionSerial"), Esc(drivingSeri));
            Elt(C("TransactionNumber"), "");

            // TransactionDate and IssueDate both come from Tarih. IssueTime comes from the
            // separate Saat value.
            Elt(C("TransactionDate"), D(h.Tarih));
            Elt(C("UUID"), input.Uuid);
            Elt(C("IssueDate"), D(h.Tarih));
            Elt(C("IssueTime"), T(h.Saat));
            Elt(C("DespatchAdviceTypeCode"), "SEVK");

            // Each of the ten description fields becomes its own Note, in field order, and only
            // when it is non-empty. Gaps are skipped, so no blank notes are written.
            if (!string.IsNullOrEmpty(h.Aciklama1)) Elt(C("Note"), Esc(h.Aciklama1));
            if (!string.IsNullOrEmpty(h.Aciklama2)) Elt(C("Note"), Esc(h.Aciklama2));
            if (!string.IsNullOrEmpty(h.Aciklama3)) Elt(C("Note"), Esc(h.Aciklama3));
            if (!string.IsNullOrEmpty(h.Aciklama4)) Elt(C("Note"), Esc(h.Aciklama4));
            if (!string.IsNullOrEmpty(h.Aciklama5)) Elt(C("Note"), Esc(h.Aciklama5));
            if (!string.IsNullOrEmpty(h.Aciklama6)) Elt(C("Note"), Esc(h.Aciklama6));
            if (!string.IsNullOrEmpty(h.Aciklama7)) Elt(C("Note"), Esc(h.Aciklama7));
            if (!string.IsNullOrEmpty(h.Aciklama8)) Elt(C("Note"), Esc(h.Aciklama8));
            if (!string.IsNullOrEmpty(h.Aciklama9)) Elt(C("Note"), Esc(h.Aciklama9));
            if (!string.IsNullOrEmpty(h.Aciklama10)) Elt(C("Note"), Esc(h.Aciklama10));

            // OrderReference (Sipariş Belge Bağlantıları)
            if (input.SiparisRefs.Count > 0)
            {
                // All order document numbers are joined with " / ", e.g. "S1" and "S2" give "S1 /
                // S2". The IssueDate below is taken from the first reference only.
                string belgeNos = string.Join(" / ", input.SiparisRefs.Select(s => s.BelgeNo)).TrimEnd();
                while (belgeNos.EndsWith(" / ")) belgeNos = belgeNos.Substring(0, belgeNos.Length - 3);

                Parent(A("OrderReference"));
                Elt(C("ID"), Esc(belgeNos));
                Elt(C("IssueDate"), D(input.SiparisRefs[0].BelgeTarih));
                CloseName(A("OrderReference"));
            }

            // Dizayn Ekleri (AdditionalDocumentReference & Xslt Gömme)
            Parent(A("AdditionalDocumentReference"));
            // The design attachment reuses the document UUID as its ID. Its IssueDate is today's
            // date, not the document's date.
            Elt(C("ID"), input.Uuid);
            Elt(C("IssueDate"), D(System.DateTime.Today));
            Elt(C("DocumentType"), "XSLT");
            Parent(A("Attachment"));
            // The design text is encoded as UTF-8 and then Base64. A null design becomes an empty
            // string, and because the value is then empty and attributes are present, Elt writes a
            // self-closing element that carries only the attributes.
            string combinedBase64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(input.Dizayn ?? ""));
            Elt(C("EmbeddedDocumentBinaryObject"), combinedBase64,
                "characterSetCode=\"UTF-8\" encodingCode=\"Base64\" mimeCode=\"application/xml\" filename=\"" + Esc(h.EvrakSeri) + ".xslt\"");
            CloseName(A("Attachment"));
            CloseName(A("AdditionalDocumentReference"));

            // --- Gönderen Firma & Depo Bilgileri (DespatchSupplierParty) ---
            var gf = input.GonderenFirma;
            Parent(A("DespatchSupplierParty"));
            Parent(A("Party"));
            Elt(C("WebsiteURI"), Esc(gf.WebSitesi));
            Parent(A("PartyIdentification"));
            // Each supplier identifier is written under its own PartyIdentification with a
            // schemeID. An empty value still yields an element such as <cbc:ID schemeID="VKN"/>.
            Elt(C("ID"), Esc(gf.VergiNo), "schemeID=\"VKN\"");
            CloseName(A("PartyIdentification"));
            Parent(A("PartyIdentification"));
            Elt(C("ID"), Esc(gf.TicaretSicilNo), "schemeID=\"TICARETSICILNO\"");
            CloseName(A("PartyIdentification"));
            Parent(A("PartyIdentification"));
            Elt(C("ID"), Esc(gf.MersisNo), "schemeID=\"MERSISNO\"");
            CloseName(A("PartyIdentification"));
            Parent(A("PartyName"));
            Elt(C("Name"), Esc(gf.Unvan));
            CloseName(A("PartyName"));
            Parent(A("PostalAddress"));
            Elt(C("StreetName"), Esc(gf.Adres));
            Elt(C("CitySubdivisionName"), Esc(gf.Ilce));
            Elt(C("CityName"), Esc(gf.Il));
            Elt(C("PostalZone"), Esc(gf.PostaKodu));
            Parent(A("Country"));
            // The country code is fixed to "TR", while the country name comes from the supplier
            // record.
            Elt(C("IdentificationCode"), "TR");
            Elt(C("Name"), Esc(gf.Ulke));
            CloseName(A("Country"));
            CloseName(A("PostalAddress"));
            Parent(A("PartyTaxScheme"));
            Parent(A("TaxScheme"));
            Elt(C("Name"), Esc(gf.VergiDairesi));
            CloseName(A("TaxScheme"));
            CloseName(A("PartyTaxScheme"));
            Parent(A("Contact"));
            Elt(C("Telephone"), Esc(gf.Tel));
            Elt(C("Telefax"), Esc(gf.Fax));
            Elt(C("ElectronicMail"), Esc(gf.Mail));
            CloseName(A("Contact"));
            CloseName(A("Party"));
            CloseName(A("DespatchSupplierParty"));

            // --- Teslimat Alan Firma & Cari Depo (DeliveryCustomerParty) ---
            Parent(A("DeliveryCustomerParty"));
            Parent(A("Party"));
            Parent(A("PartyIdentification"));
            // The customer tax number chooses the scheme by length: 10 characters gives VKN and 11
            // gives TCKN. Any other length writes no ID at all. VergiNo must be non-null here
            // because its Length is read.
            if (h.VergiNo.Length == 10)
                Elt(C("ID"), h.VergiNo, "schemeID=\"VKN\"");
            else if (h.VergiNo.Length == 11)
                Elt(C("ID"), h.VergiNo, "schemeID=\"TCKN\"");

            Elt(C("Alias"), Esc(input.FaturaAlias));
            CloseName(A("PartyIdentification"));

            Parent(A("PartyName"));
            Elt(C("Name"), Esc(h.CariIsim));
            CloseName(A("PartyName"));

            Parent(A("PostalAddress"));
            // Street, neighbourhood and street-name parts are joined with single spaces, and only
            // the outer spaces are trimmed. For example, "", "Merkez", "" becomes " Merkez " and
            // then "Merkez".
            Elt(C("StreetName"), Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            Elt(C("CitySubdivisionName"), Esc(h.Ilce));
            Elt(C("CityName"), Esc(h.Il));
            Elt(C("PostalZone"), Esc(h.PostaKodu));
            Parent(A("Country"));
            Elt(C("IdentificationCode"), "TR");
            Elt(C("Name"), "TÜRKİYE");
            CloseName(A("Country"));
            CloseName(A("PostalAddress"));
            Parent(A("PartyTaxScheme"));
            Parent(A("TaxScheme"));
            Elt(C("Name"), Esc(h.VergiDairesi));
            CloseName(A("TaxScheme"));
            CloseName(A("PartyTaxScheme"));
            Parent(A("Contact"));
            Elt(C("Telephone"), Esc(h.TelNo1));
            Elt(C("ElectronicMail"), Esc(h.CariEposta));
            CloseName(A("Contact"));

            // For an 11-character tax number the customer name is also written as a Person. The
            // whole name goes in FirstName and "." fills FamilyName.
            if (h.VergiNo.Length == 11)
            {
                Parent(A("Person"));
                Elt(C("FirstName"), Esc(h.CariIsim));
                Elt(C("FamilyName"), ".");
                CloseName(A("Person"));
            }

            CloseName(A("Party"));
            CloseName(A("DeliveryCustomerParty"));

            // --- Sevkiyat Detayları (Shipment & Taşıyıcı Firma / Şoför) ---
            Parent(A("Shipment"));
            // Null content makes Elt write an empty <cbc:ID/>.
            Elt(C("ID"), null);
            Parent(A("GoodsItem"));
            // The goods total is tagged with the header currency code. That code is inserted into
            // the attribute without escaping.
            Elt(C("ValueAmount"), Num(goodsTotal), "currencyID=\"" + h.ParaBirimi + "\"");
            CloseName(A("GoodsItem"));

            Parent(A("ShipmentStage"));
            // Tasiyici may be null, so each transport block checks it before reading its fields.
            // TransportMeans is written only when a vehicle plate is present.
            if (input.Tasiyici != null && !string.IsNullOrEmpty(input.Tasiyici.AracPlaka))
            {
                Parent(A("TransportMeans"));
                Parent(A("RoadTransport"));
                Elt(C("LicensePlateID"), Esc(input.Tasiyici.AracPlaka), "schemeID=\"PLAKA\"");
                CloseName(A("RoadTransport"));
                CloseName(A("TransportMeans"));
            }

            // Each driver block is written only when that driver's first name is non-empty.
            // Surname and national ID may still come out as empty elements.
            if (input.Tasiyici != null && !string.IsNullOrEmpty(input.Tasiyici.SoforAdi))
            {
                Parent(A("DriverPerson"));
                Elt(C("FirstName"), Esc(input.Tasiyici.SoforAdi));
                Elt(C("FamilyName"), Esc(input.Tasiyici.SoforSoyadi));
                Elt(C("Title"), "Şoför");
                Elt(C("NationalityID"), Esc(input.Tasiyici.SoforTckn));
                CloseName(A("DriverPerson"));
            }

            if (input.Tasiyici != null && !string.IsNullOrEmpty(input.Tasiyici.Sofor2Adi))
            {
                Parent(A("DriverPerson"));
                Elt(C("FirstName"), Esc(input.Tasiyici.Sofor2Adi));
                Elt(C("FamilyName"), Esc(input.Tasiyici.Sofor2Soyadi));
                Elt(C("Title"), "Şoför");
                Elt(C("NationalityID"), Esc(input.Tasiyici.Sofor2Tckn));
                CloseName(A("DriverPerson"));
            }
            CloseName(A("ShipmentStage"));

            // Sevkiyat Adresi
            Parent(A("Delivery"));
            // The delivery address repeats the customer's postal address fields. It uses the same
            // street joining and a fixed country.
            Parent(A("DeliveryAddress"));
            Elt(C("StreetName"), Esc((h.Cadde + " " + h.Mahalle + " " + h.Sokak).Trim()));
            Elt(C("BuildingName"), null);
            Elt(C("BuildingNumber"), null);
            Elt(C("CitySubdivisionName"), Esc(h.Ilce));
            Elt(C("CityName"), Esc(h.Il));
            Elt(C("PostalZone"), Esc(h.PostaKodu));
            Parent(A("Country"));
            Elt(C("IdentificationCode"), "TR");
            Elt(C("Name"), "TÜRKİYE");
            CloseName(A("Country"));
            CloseName(A("DeliveryAddress"));

            // Taşıyıcı Firma Bilgileri
            if (input.TasiyiciFirma != null)
            {
                var tf = input.TasiyiciFirma;
                Parent(A("CarrierParty"));
                Parent(A("PartyIdentification"));
                // The carrier identifier uses the same length rule as the customer: 10 gives VKN,
                // 11 gives TCKN, and other lengths write no ID. tf.VergiNo must be non-null.
                if (tf.VergiNo.Length == 10)
                    Elt(C("ID"), tf.VergiNo, "schemeID=\"VKN\"");
                else if (tf.VergiNo.Length == 11)
                    Elt(C("ID"), tf.VergiNo, "schemeID=\"TCKN\"");
                CloseName(A("PartyIdentification"));
                Parent(A("PartyName"));
                // Both title parts are joined with a space and trimmed, e.g. "Nakliyat" and ""
                // give "Nakliyat".
                Elt(C("Name"), Esc((tf.Unvan1 + " " + tf.Unvan2).Trim()));
                CloseName(A("PartyName"));
                Parent(A("PostalAddress"));
                Elt(C("CitySubdivisionName"), Esc(tf.Ilce));
                Elt(C("CityName"), Esc(tf.Il));
                Parent(A("Country"));
                Elt(C("Name"), Esc(tf.Ulke));
                CloseName(A("Country"));
                CloseName(A("PostalAddress"));
                if (tf.VergiNo.Length == 11)
                {
                    Parent(A("Person"));
                    Elt(C("FirstName"), Esc((tf.Unvan1 + " " + tf.Unvan2).Trim()));
                    Elt(C("FamilyName"), ".");
                    CloseName(A("Person"));
                }

                CloseName(A("CarrierParty"));
            }

            // Fiili Sevk Tarihi
            Parent(A("Despatch"));
            // Date and time both come from the single SevkTarih value. A null value leaves both
            // elements empty.
            Elt(C("ActualDespatchDate"), D(h.SevkTarih));
            Elt(C("ActualDespatchTime"), T(h.SevkTarih));
            CloseName(A("Despatch"));

            // Despatch and CarrierParty are nested inside Delivery, so Delivery closes only after
            // both.
            CloseName(A("Delivery"));

            // Römork / Dorse Ünite Kapatıyoruz
            if (input.Tasiyici != null && !string.IsNullOrEmpty(input.Tasiyici.DorsePlaka1))
            {
                Parent(A("TransportHandlingUnit"));
                Parent(A("TransportEquipment"));
                Elt(C("ID"), Esc(input.Tasiyici.DorsePlaka1), "schemeID=\"DORSEPLAKA\"");
                CloseName(A("TransportEquipment"));
                Parent(A("TransportEquipment"));
                Elt(C("ID"), Esc(input.Tasiyici.DorsePlaka2), "schemeID=\"DORSEPLAKA\"");
                CloseName(A("TransportEquipment"));
                CloseName(A("TransportHandlingUnit"));
            }

            CloseName(A("Shipment"));

            // =====================================================================
            // Satırlar (DespatchLine)
            // =====================================================================
            for (int i = 0; i < lines.Count; i++)
            {
                // Line IDs and order line IDs are the 1-based position in the list, so the third
                // line gets "3" in both.
                var l = lines[i];
                Parent(A("DespatchLine"));
                Elt(C("ID"), (i + 1).ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(l.Aciklama)) Elt(C("Note"), Esc(l.Aciklama));
                // The quantity is formatted by Num, e.g. 4 gives "4". The unit code is inserted
                // into the attribute unescaped.
                Elt(C("DeliveredQuantity"), Num(l.Miktar), "unitCode=\"" + l.Birim + "\"");
                Parent(A("OrderLineReference"));
                Elt(C("LineID"), (i + 1).ToString(CultureInfo.InvariantCulture));
                CloseName(A("OrderLineReference"));
                Parent(A("Item"));
                Elt(C("Name"), Esc(l.Isim));
                // The buyer item code and the manufacturer barcode are optional. The seller code
                // is always written, even when empty.
                if (!string.IsNullOrEmpty(l.MultiKod))
                {
                    Parent(A("BuyersItemIdentification"));
                    Elt(C("ID"), Esc(l.MultiKod));
                    CloseName(A("BuyersItemIdentification"));
                }

                Parent(A("SellersItemIdentification"));
                Elt(C("ID"), Esc(l.Kodu));
                CloseName(A("SellersItemIdentification"));
                if (!string.IsNullOrEmpty(l.Barkod))
                {
                    Parent(A("ManufacturersItemIdentification"));
                    Elt(C("ID"), Esc(l.Barkod));
                    CloseName(A("ManufacturersItemIdentification"));
                }

                // ItemInstance is written only when both the batch code and the lot number are
                // non-empty. If either is missing, neither is written.
                if (!string.IsNullOrEmpty(l.PartiKodu) && !string.IsNullOrEmpty(l.LotNo))
                {
                    Parent(A("ItemInstance"));
                    Elt(C("ProductTraceID"), Esc(l.PartiKodu));
                    Parent(A("LotIdentification"));
                    Elt(C("LotNumberID"), Esc(l.LotNo));
                    CloseName(A("LotIdentification"));
                    CloseName(A("ItemInstance"));
                }

                CloseName(A("Item"));

                // Each line carries its own nested Shipment, GoodsItem and InvoiceLine. These hold
                // the line amount and unit price, and InvoicedQuantity is fixed to "0".
                Parent(A("Shipment"));
                Elt(C("ID"), null);
                Parent(A("GoodsItem"));
                Parent(A("InvoiceLine"));
                Elt(C("ID"), null);
                Elt(C("InvoicedQuantity"), "0");
                // Line amount is unit price times quantity, e.g. 12.5 × 4 gives "50", tagged with
                // the header currency, as is the header GoodsItem total above.
                Elt(C("LineExtensionAmount"), Num(l.BirimFiyat * l.Miktar), "currencyID=\"" + h.ParaBirimi + "\"");
                Parent(A("Item"));
                Elt(C("Name"), null);
                CloseName(A("Item"));
                Parent(A("Price"));
                // The unit price goes through FmtPrice, so 12.5 is written as "12.5" and 3 is
                // written as "3".
                Elt(C("PriceAmount"), FmtPrice(l.BirimFiyat), "currencyID=\"" + h.ParaBirimi + "\"");
                CloseName(A("Price"));
                CloseName(A("InvoiceLine"));
                CloseName(A("GoodsItem"));
                CloseName(A("Shipment"));
                CloseName(A("DespatchLine"));
            }

            // =====================================================================
            // İş Kuralları: Tag Yardımcıları
            // =====================================================================
            // Elt: Kapanış etiketi </Name> gerektiren boş/dolu tüm tagları yönetir.
            void Elt(string name, string? value, string? attr = null)
            {
                // Attribute var ama value boşsa: self-closing <Name attr="..."/>
                if (attr != null && string.IsNullOrEmpty(value))
                {
                    sb.Append('<').Append(name).Append(' ').Append(attr).Append("/>");
                    return;
                }

                // Attribute var ve value doluysa: <Name attr="...">Value</Name>
                if (attr != null)
                {
                    sb.Append('<').Append(name).Append(' ').Append(attr).Append('>').Append(value).Append("</").Append(name).Append('>');
                    return;
                }

                // Attribute yok ve value boşsa: self-closing <Name/>
                if (string.IsNullOrEmpty(value))
                {
                    sb.Append('<').Append(name).Append("/>");
                    return;
                }

                // Attribute yok ve value doluysa: <Name>Value</Name>
                sb.Append('<').Append(name).Append('>').Append(value).Append("</").Append(name).Append('>');
            }

            // Parent: Sadece açılış etiketi (ör. <cac:Party>)
            void Parent(string name) => sb.Append('<').Append(name).Append('>');

            // CloseName: Sadece kapanış etiketi (ör. </cac:Party>)
            void CloseName(string name) => sb.Append("</").Append(name).Append('>');

            // Closing the root must be the last append, after all line elements. Any Parent left
            // unclosed above would produce malformed XML.
            CloseName("DespatchAdvice");

            // The returned string is not parsed or validated here. The UTF-8 declaration at the
            // top only takes effect when the caller writes the string out in that encoding.
            return sb.ToString();
        }
    }
}
