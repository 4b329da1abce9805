/*
 * Carries one document's header values as mutable fields: dates, numbering, type codes, currency,
 * tax totals, address, tax identity, contact details and ten free-text lines. Most strings start
 * empty, but three have no initializer and start null.
 */
using System;

namespace alvatix;

public sealed class UblInvoiceHeader
{
    public string ChaKod = "";
    /// <summary>
    /// new DateTime() is DateTime.MinValue, so an unset date here is the minimum value rather than
    /// null. ChaBelgeTarih and VadeTarihi use null instead.
    /// </summary>
    public DateTime ChaTarihi = new DateTime();
    public DateTime? ChaBelgeTarih = null;
    public DateTime ChaCreateDate = new DateTime();
    public string EvrakNoSeri = "";
    public int EvrakNoSira = 0;
    public int ChaNormalIade = 0;
    public int ChaTicaretTuru = 0;
    public int ChaEbelgeTuru = 0;
    public string EfaturaEvrakSeri = "";
    public string EfaturaSonSayi = "";
    public int ChaDCins = 0;
    public double ChaDKur = 0.0;
    public string IstisnaKodu = "";
    public string OzelMatrahKodu = "";
    public double ChaTevkifatToplam = 0.0;
    public double ChaVergifonToplam = 0.0;
    public DateTime? VadeTarihi = null;
    public string IstAciklama = "";
    public string OzmAciklama = "";
    public string Cadde = "";
    public string Mahalle = "";
    public string Sokak = "";
    public string Ilce = "";
    public string Il = "";
    public string TelNo1 = "";
    public string Ulke = "";
    public string UlkeKodu = "";
    public string PostaKodu = "";
    public string VergiNo = "";
    public string VergiDairesi = "";
    public string CariEposta = "";
    public string CariCepTel = "";
    public string CariKod = "";
    public string CariIsim = "";
    /// <summary>
    /// Has no initializer, so this field and CariHesapOncekiBakiye start null, not empty;
    /// AnaDovizNotu below does the same.
    /// </summary>
    public string CariHesapSonBakiye;
    public string CariHesapOncekiBakiye;
    /// <summary>
    /// Ten numbered free-text fields, each starting empty.
    /// </summary>
    public string Aciklama1 = "";
    public string Aciklama2 = "";
    public string Aciklama3 = "";
    public string Aciklama4 = "";
    public string Aciklama5 = "";
    public string Aciklama6 = "";
    public string Aciklama7 = "";
    public string Aciklama8 = "";
    public string Aciklama9 = "";
    public string Aciklama10 = "";
    public string CariOzelButceliKurumCarisi = "";
    public string AnaDovizNotu;
}
