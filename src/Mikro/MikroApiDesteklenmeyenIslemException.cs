namespace alvatix.Mikro;

/// <summary>İstenen işlem API modunda yapılamıyor (ör. tablo numarası bilinmeyen bir tabloya yazma).</summary>
public class MikroApiDesteklenmeyenIslemException : MikroApiException
{
    public MikroApiDesteklenmeyenIslemException(string message) : base(message)
    {
    }
}
