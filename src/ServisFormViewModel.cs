/*
 * Plain data holders with no behaviour: a service form carries header, customer, contract, work
 * and company text plus a list of order lines, and each line holds a quantity, price, tax, three
 * discount figures, an amount and an integer currency code.
 */
using System.Collections.Generic;

namespace alvatix;

/// <summary>
/// String fields start as empty strings and numeric ones as zero, so an unset line contains no
/// nulls.
/// </summary>
internal class ServisFormSiparisSatiri
{
    public string StokIsmi = "";
    public string Birim = "";
    public double Miktar;
    public double BFiyat;
    public double Vergi;
    public double Iskonto1;
    public double Iskonto2;
    public double Iskonto3;
    public double Tutar;
    public int DovizCinsi;
}

internal class ServisFormViewModel
{
    public string Logo = "";
    public string Tarih = "";
    public string ServisNo = "";
    public string SonTarih = "";
    public string IsTipi = "";
    public string Ad = "";
    public string Tel = "";
    public string Posta = "";
    public string Adres = "";
    public string SozlesmeAdlari = "";
    public string YapilacakIs = "";
    public string Sonuc = "";
    public string Ucret = "";
    public List<ServisFormSiparisSatiri> Siparisler = new();
    public string Kullanicibirlestir = "";
    public string Arayan = "";
    public string Irtibat = "";
    public string FirmaUnvan = "";
    public string FirmaAdres = "";
    public string FirmaIl = "";
    public string FirmaIlce = "";
    public string FirmaTel = "";
    public string FirmaFax = "";
    public string FirmaWeb = "";
    public string FirmaMail = "";
}
