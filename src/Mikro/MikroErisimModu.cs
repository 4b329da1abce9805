namespace alvatix.Mikro;

/// <summary>Mikro'ya hangi yoldan erişildiği.</summary>
public enum MikroErisimModu
{
    DogrudanSql,
    Api
}
