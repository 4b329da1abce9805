/*
 * Defines transfer-document data shapes and a custom JSON converter for the per-row currency
 * object. The converter accepts loose input: a JSON null, a non-object token, numbers sent as
 * strings, and either of two key names for the rate number. On output it writes a fixed two-key
 * object with explicit nulls. The small classes at the end each wrap one value, which makes that
 * value a nested JSON object of its own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Havale evrak döviz bilgileri DTO'su
/// </summary>
public class HavaleEvrakDovizData
{
    public int doviz { get; set; }
    /// <summary>
    /// Defaults to a rate of 1, so a body that omits the rate leaves amounts unscaled by it.
    /// </summary>
    public double doviz_kuru { get; set; } = 1;
}

/// <summary>
/// Havale Banka Bilgileri için Grid Item DTO'su
/// </summary>
public class HavaleGridItem
{
    public string? guid { get; set; }              // Doc ID
    
    public string? cinsi { get; set; }             // sth_cins
    public string? kodu { get; set; }              // sth_stok_kod
    public string? isim { get; set; }              // sth_stok_isim
    public string? aciklama { get; set; }          // sth_aciklama
    public string? proje_kodu { get; set; }        // sth_proje_kod
    public string? sorm_kodu { get; set; }         // sth_sorumlu_merkez
    public double meblag { get; set; }             // sth_tutar / BRÜT (KDV Dahil)
    public int odeme_plani { get; set; }           // sth_odeme_op
    public int grup { get; set; } = 0;             // sth_grup_no
    
    /// <summary>
    /// The custom converter below replaces default handling for this property only.
    /// </summary>
    [JsonConverter(typeof(HavaleGridDovizConverter))]
    public HavaleGridDovizData? doviz { get; set; }
    /// <summary>
    /// Separate from doviz.Fiyat; both can be set, and this model does not reconcile them.
    /// </summary>
    public double? doviz_kuru { get; set; }
}

public class HavaleGridDovizData
{
    public int? KurNo { get; set; }
    public double? Fiyat { get; set; }
}

public class HavaleGridDovizConverter : JsonConverter<HavaleGridDovizData>
{
    public override HavaleGridDovizData? Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes a null property.
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
        {
            reader.Read();
            return null;
        }

        // Any other non-object token, such as a number, string or array, is skipped whole and
        // yields an object with both fields null.
        if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
        {
            reader.Skip();
            return new HavaleGridDovizData();
        }

        HavaleGridDovizData result = new();
        // Reads token by token until the EndObject that closes this currency object.
        while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
            {
                var propName = reader.GetString();
                // Moves from the property name onto its value before the value is inspected.
                reader.Read();
                
                // Both key names fill KurNo; if both appear, the later one wins. Example:
                // {"doviz_cinsi":"2","fiyat":"1.5"} gives KurNo 2 and Fiyat 1.5.
                if (string.Equals(propName, "kur_no", System.StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(propName, "doviz_cinsi", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A number that does not fit Int32, such as 1.5, or a string that is not an
                    // integer, leaves KurNo null without an error.
                    if (reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt32(out int kurNo))
                        result.KurNo = kurNo;
                    else if (reader.TokenType == System.Text.Json.JsonTokenType.String && int.TryParse(reader.GetString(), out int kurNoStr))
                        result.KurNo = kurNoStr;
                }
                else if (string.Equals(propName, "fiyat", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A string price is parsed with the invariant culture, so "1.5" reads as 1.5
                    // whatever the server culture.
                    if (reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetDouble(out double fiyat))
                        result.Fiyat = fiyat;
                    else if (reader.TokenType == System.Text.Json.JsonTokenType.String && double.TryParse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture, out double fiyatStr))
                        result.Fiyat = fiyatStr;
                }
                else
                {
                    // An unrecognised key has its whole value skipped, including nested objects
                    // and arrays, so the loop stays aligned on the next property name.
                    reader.Skip();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Always writes kur_no and fiyat, so an object read with the doviz_cinsi key comes back out
    /// under kur_no.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, HavaleGridDovizData? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // A missing value is written as an explicit null rather than leaving the key out.
        if (value.KurNo.HasValue)
            writer.WriteNumber("kur_no", value.KurNo.Value);
        else
            writer.WriteNull("kur_no");

        if (value.Fiyat.HasValue)
            writer.WriteNumber("fiyat", value.Fiyat.Value);
        else
            writer.WriteNull("fiyat");
        writer.WriteEndObject();
    }
}

/// <summary>
/// evrak_sira is a non-nullable int, so an omitted number reads as 0.
/// </summary>
public class EvrakSeriSira
{
    public string? evrak_seri { get; set; }
    public int evrak_sira { get; set; }
}

public class TarihData
{
    /// <summary>
    /// Non-nullable, so an omitted date becomes DateTime.MinValue rather than null.
    /// </summary>
    public System.DateTime tarih { get; set; }
}

public class BelgeTarihData
{
    public System.DateTime belge_tarihi { get; set; }
}

public class BankaData
{
    public string? banka { get; set; }
}

public class SorumlulukData
{
    public string? sorumlulukMerkezi { get; set; }
}
