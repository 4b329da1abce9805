/*
 * Bundles every input for one build into a single mutable object: header, lines, customer, sender,
 * references, IBANs and notes. Each list starts empty and belongs only to its own instance.
 */
using System.Collections.Generic;

namespace alvatix;

public sealed class UblBuildInput
{
    public string Uuid = "";
    public UblInvoiceHeader Header = new UblInvoiceHeader();
    public List<UblInvoiceLine> Lines = new List<UblInvoiceLine>();
    /// <summary>
    /// Has no initializer, so it stays null until set, unlike Header and GonderenFirma, which start
    /// as empty objects.
    /// </summary>
    public UblCustomerInfo CustomerVerileri;
    public int StokSayisi = 0;
    public List<UblSiparisRef> SiparisRefs = new List<UblSiparisRef>();
    public List<UblIadeFatNo> IadeFatNolar = new List<UblIadeFatNo>();
    public string Dizayn = "";
    public List<UblIbanInfo> IbanVerileri = new List<UblIbanInfo>();
    public string FaturaAlias = "";
    public UblGonderenFirma GonderenFirma = new UblGonderenFirma();
    public List<string> EkNotlar = new List<string>();
    /// <summary>
    /// Also null until a caller assigns it.
    /// </summary>
    public UblInternetSatisInfo InternetSatis;
}
