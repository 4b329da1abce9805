/*
 * Plain field holders read by the despatch builder. Defaults of empty strings and new lists keep
 * its Length and Count checks from meeting null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace alvatix;

public sealed class UblDespatchAdviceHeader
{
    public int EvrakSira;
    public DateTime Tarih;
    /// <summary>
    /// When null, the despatch date and time are written as empty elements.
    /// </summary>
    public DateTime? SevkTarih;
    /// <summary>
    /// Only the time of day is used, for DocumentTime.
    /// </summary>
    public DateTime Saat;
    public string EvrakSeri = "";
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
    /// <summary>
    /// A length of 10 or 11 decides the ID scheme and whether a Person element is added.
    /// </summary>
    public string VergiNo = "";
    public string VergiDairesi = "";
    public string CariEposta = "";
    public string TelNo1 = "";
    public string Cadde = "";
    public string Mahalle = "";
    public string Sokak = "";
    public string Ilce = "";
    public string Il = "";
    public string PostaKodu = "";
    public string CariIsim = "";
    /// <summary>
    /// Used for the line amounts, the prices and the shipment total.
    /// </summary>
    public string ParaBirimi = "TRY";
    public string CariKod = "";
}

public sealed class UblDespatchAdviceInput
{
    public UblDespatchAdviceHeader Header = new();
    public List<UblDespatchAdviceLine> Lines = new();
    public List<UblSiparisRef> SiparisRefs = new();
    public string Dizayn = "";
    public string FaturaAlias = "";
    public UblGonderenFirma GonderenFirma = new();
    /// <summary>
    /// Written as the line count as given.
    /// </summary>
    public int StokSayisi;
    public List<string> EkNotlar = new();
    public UblTasiyiciInfo? Tasiyici;
    public UblTasiyiciFirmaInfo? TasiyiciFirma;
    public string Uuid = "";
}
