namespace alvatix;

/// <summary>
/// Evrak seri ve numarasından oluşan evrak tanımlayıcı.
/// </summary>
public class EvrakKey
{
    /// <summary>Evrak serisi.</summary>
    public string evrak_seri { get; set; }

    /// <summary>Evrak numarası.</summary>
    public int evrak_no { get; set; }

    /// <summary>Kapama nedeni.</summary>
    public string kapamaNedeni { get; set; }
}
