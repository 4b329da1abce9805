/*
 * Mutable data holder with defaults for the integrator and invoice type; CariKod may be null.
 */
namespace alvatix;

public sealed class EbelgeDizaynRow
{
    public int Id;
    public string Entegrator = "mikro";
    public string FaturaTuru = "efatura";
    public string Dizayn = "";
    public string? CariKod;
    public bool Varsayilan;
}
