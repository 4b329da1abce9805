namespace alvatix;

/// <summary>Departman listesindeki bir kayıt.</summary>
public class DepartmanItem
{
    public int id { get; set; }
    public string departman_adi { get; set; } = "";
}
