/*
 * Holds one company entry: its name and whether it is selected.
 */
namespace alvatix;

public class CompanyItem
{
    public bool IsSelected { get; set; }
    public string Name { get; set; } = "";
}
