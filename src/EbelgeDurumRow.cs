/*
 * Holds one e-document status record as public mutable fields with no behavior. Optional values
 * are nullable, so a missing value stays distinct from zero, while Ettn, Entegrator and EBelgeTipi
 * start with fixed non-null defaults.
 */
using System;

namespace alvatix;


/// <summary>
/// E-belge durum satırı.
/// </summary>
public sealed class EbelgeDurumRow
{
    public string Ettn = "";
    public int Entegrator = 2;
    public string? FaturaNo;
    public int EBelgeTipi = 1;
    public string? EvraknoSeri;
    public int? EvraknoSira;
    public string? FirmaKodu;
    public string? FirmaAdi;
    public string? VerginoTckn;
    public string? FaturaTip;
    public string? Senaryo;
    public DateTime? FaturaTarih;
    public double? Tutar;
    public string? GibDurumKod;
    public string? GibDurumAdi;
    public string? CevapDurumKod;
    public string? CevapDurumAdi;
    public DateTime? CreateDate;
    public DateTime? UpdateDate;
    public string? ParaBirimi;
    public double? DovizKur;
}
