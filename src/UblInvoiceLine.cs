/*
 * Carries one line's values: item identity, quantity, unit price, tax, three discounts, amount,
 * withholding, exception codes, packaging, lot data and further tax amounts. Every field starts
 * non-null, with numbers at zero and strings empty, except SthBelgeTarih, which starts null.
 */
using System;

namespace alvatix;

public sealed class UblInvoiceLine
{
    public string Cinsi = "";
    public double Miktar = 0.0;
    public string Kodu = "";
    public string Isim = "";
    public string Birim = "";
    public double BirimFiyat = 0.0;
    public double Vergi = 0.0;
    public double VergiFiyati = 0.0;
    /// <summary>
    /// Tutar is a plain field that is not computed from price, quantity or these discounts, so
    /// callers must set it themselves.
    /// </summary>
    public double Iskonto1 = 0.0;
    public double Iskonto2 = 0.0;
    public double Iskonto3 = 0.0;
    public double Tutar = 0.0;
    public string Aciklama = "";
    public string TevkifatSebebiNo = "";
    public string TevkifatSebebiAdi = "";
    public double TevkifatliFiyat = 0.0;
    public double TevkifatliFiyatYuzde = 0.0;
    public string IhracKayitIstisnaKodu = "";
    public string IhracKayitIstisnaAdi = "";
    public int SthEvraktip = 0;
    public DateTime? SthBelgeTarih = null;
    public int OtvListe = 0;
    public double OtvTutarYuzde = 0.0;
    public string GTip = "";
    public string SthBelgeNo = "";
    public string Barkod = "";
    public string MultiKod = "";
    public string Description = "";
    public string EstKapCinsi = "";
    /// <summary>
    /// The package count and number are strings, not numbers, so they keep whatever text is given.
    /// </summary>
    public string EstKapAdedi = "";
    public string EstKapNumarasi = "";
    public string IhrTeslimSekliAdi = "";
    public string IhrTasima = "";
    public string PartiKodu = "";
    public string LotNo = "";

    /// <summary>
    /// The fields from here on follow the same defaults: empty strings, with 0 or 0.0 for numbers.
    /// </summary>
    public string KonakKodu = "";
    public string KonakAdi = "";
    public int OivTur = 0;
    public double KonakFiyat = 0.0;
    public double KonakKdv = 0.0;
    public double OtvTutar = 0.0;
    public double OtvVergi = 0.0;
    public double OivTutar = 0.0;
    public double OivVergi = 0.0;
    public double OivTutarYuzde = 0.0;
}
