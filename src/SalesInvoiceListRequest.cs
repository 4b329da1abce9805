/*
 * Plain settable property bag with no logic. Unassigned DateTime properties hold
 * DateTime.MinValue, nullable ones hold null, and the bools default to false.
 */
using System;

namespace alvatix;

/// <summary>
/// Mikro SATIS-fatura listeleme istegi.
/// </summary>
public class SalesInvoiceListRequest
{
    public DateTime ilk_tarih { get; set; }
    public DateTime son_tarih { get; set; }
    public bool aciklama { get; set; }
    public bool iadeCheckbox { get; set; }
    public string? firma_kodu { get; set; }
    public int teklif_turu { get; set; }
    public int? gorebilecegiEvraklar { get; set; }
    public string? program_id { get; set; }
    public string? kullanici_kodu { get; set; }
    public string? cariRadioValue { get; set; }
    public string? CariKodBaslangici { get; set; }
}
