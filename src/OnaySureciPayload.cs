/*
 * Models an onay süreci page in three nested levels: the page holds its OnayKademeModel entries,
 * and each entry holds its OnayKademeKullaniciModel users. Each of the three levels carries a
 * JsonExtensionData dictionary named Ek, so JSON keys with no matching property are kept there and
 * written back on serialization. OnayKullaniciSatiri is a flat user row whose strings start as
 * empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

public class OnaySureciSayfaModel
{
    public string gecerliEvrak { get; set; } = "";
    public int onayDurumu { get; set; }
    public int onayTuru { get; set; }
    /// <summary>
    /// Several defaults are not zero values: true here and for departmanFiltresi, "saat" for
    /// sureBirimi, and 1 for onayaGonderKademesi. Each applies only when its key is omitted.
    /// </summary>
    public bool tutarKontrolluOnay { get; set; } = true;
    public int onayBildirimTuru { get; set; }
    public int onayZamanAsimiSuresi { get; set; }
    public string sureBirimi { get; set; } = "saat";
    public int onayKademeSayisi { get; set; }
    public int onayaGonderKademesi { get; set; } = 1;
    public bool departmanFiltresi { get; set; } = true;
    public bool ustKademeManuelSecim { get; set; }
    public List<JsonElement> bildirimDepartmanlari { get; set; } = new();
    public List<OnayKademeModel> onaySurecleri { get; set; } = new();

    /// <summary>
    /// Collects unmatched keys so a round trip keeps them. It stays null when the JSON has no such
    /// keys.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Ek { get; set; }
}

public class OnayKademeModel
{
    public int kademeNo { get; set; }
    public List<OnayKademeKullaniciModel> onaylayabilecekKullanicilar { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Ek { get; set; }
}

public class OnayKademeKullaniciModel
{
    /// <summary>
    /// These four are kept as raw JSON values of any shape. A missing key leaves them null.
    /// </summary>
    public JsonElement? kullanici { get; set; }
    public JsonElement? depo { get; set; }
    public JsonElement? proje { get; set; }
    public JsonElement? sorumlulukMerkezi { get; set; }
    /// <summary>
    /// An omitted limit binds as 0, while bagliEvrakGorebilir starts as true and the other flags
    /// start as false.
    /// </summary>
    public double tutarMiktarSiniri { get; set; }
    public int listeGoruntulemeTuru { get; set; }
    public bool isYetkili { get; set; }
    public bool bagliEvrakGorebilir { get; set; } = true;
    public bool dosyaSilebilir { get; set; }
    public bool izleyici { get; set; }
    public bool herkeseIadeEdebilir { get; set; }
    public bool topluOnayYapabilir { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Ek { get; set; }
}

public class OnayKullaniciSatiri
{
    public int id { get; set; }
    /// <summary>
    /// The strings start as empty rather than null, so reading them needs no null check unless a
    /// JSON null is bound.
    /// </summary>
    public string name { get; set; } = "";
    public string avatar { get; set; } = "";
    public string departman { get; set; } = "";
    public string eposta { get; set; } = "";
    public string telefon { get; set; } = "";
}
