namespace alvatix;

/// <summary>Kod ve ad çifti (ComboBox'larda SelectedValuePath="Kod", DisplayMemberPath="Ad").</summary>
public class KodAdItem
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
}
