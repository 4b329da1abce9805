namespace alvatix;

/// <summary>e-Belge türünün tablolarda saklanan numarası.</summary>
public enum EBelgeTipi
{
    Irsaliye = 3
}
