namespace alvatix;

/// <summary>
/// Bir menü kaydı (mobil oturum yanıtındaki menü ve favori listeleri). WPF'in MenuItem denetimi değildir.
/// </summary>
public class MenuItem
{
    public int Id { get; set; }
    public int FatherId { get; set; }
    public string? MenuName { get; set; }
    public string? Icon { get; set; }
    public string? IconColor { get; set; }
    public string? Path { get; set; }
    public int Favorite { get; set; }
    public MenuLang Lang { get; set; } = new();
}
