namespace alvatix;

/// <summary>
/// One e-document number prefix (seri, e.g. "NFG") per integrator, document type and branch.
/// EBelgeTipi: 1 e-Fatura, 2 e-Arşiv, 3 e-İrsaliye.
/// </summary>
public sealed class EbelgeOnEkRow
{
    public int Id;
    public int EBelgeTipi = 1;
    public string OnEk = "";
    public int Sube;
    public bool Varsayilan;
    public string Entegrator = "mikro";
}
