/*
 * Result shapes for satış faturası listing and detail, plus a wrapper for an irsaliye-to-fatura
 * payload. SalesInvoiceDetailItem extends SalesInvoiceListItem, so a detail row holds every list
 * column plus five line fields in one flat JSON object. The block-scoped namespace places these
 * types in the same alvatix namespace as the file-scoped ones.
 */
namespace alvatix
{
    // Satış faturası evrak liste modeli — /api/v2/stok/satis-faturasi/evrak-liste
    public class SalesInvoiceListItem
    {
        public string? cha_evrakno_seri { get; set; }
        public int cha_evrakno_sira { get; set; }
        public DateTime cha_tarihi { get; set; }
        public string? belge_no { get; set; }
        public string? cari_ismi { get; set; }
        public string? cari_ismi2 { get; set; }
        public string? cha_ciro_cari_kodu { get; set; }
        /// <summary>
        /// aratoplam, vergi, meblag and iskonto are separate doubles taken as delivered; none is
        /// derived from another here, and a missing key reads as 0.
        /// </summary>
        public double aratoplam { get; set; }
        public double vergi { get; set; }
        public double meblag { get; set; }
        public double iskonto { get; set; }
        public string? dov_cins { get; set; }
        public double doviz_kuru { get; set; }
        public string? noriade { get; set; }
        public string? cha_satici_kodu { get; set; }
        public string? gib_seri_sira { get; set; }
        public string? encrypted { get; set; }
        public string? proje_adi { get; set; }
        public string? som_adi { get; set; }
        public string? create_user { get; set; }
        public string? update_user { get; set; }
    }

    // ── İrsaliyeden faturaya-yi-getir response wrapper ──
    public class DeliveryNoteForInvoiceResponse
    {
        /// <summary>
        /// formData, each gridData item and EvrakAciklamalari deserialize as JsonElement with
        /// System.Text.Json and must be read through that API; EvrakAciklamalari is PascalCase
        /// unlike its siblings, so its key matches only as written unless the options are
        /// case-insensitive.
        /// </summary>
        public object? formData { get; set; }
        public List<object>? gridData { get; set; }
        public object? EvrakAciklamalari { get; set; }
    }

    // ── Satış faturası detay modeli ──
    public class SalesInvoiceDetailItem : SalesInvoiceListItem
    {
        /// <summary>Stok kodu.</summary>
        public string? kodu { get; set; }

        /// <summary>Stok adı / açıklama.</summary>
        public string? isim { get; set; }

        /// <summary>Miktar.</summary>
        public double miktar { get; set; }

        /// <summary>Birim fiyat.</summary>
        public double birimFiyat { get; set; }

        /// <summary>Açıklama alanı (birinci açıklama).</summary>
        public string? aciklama { get; set; }
    }
}
