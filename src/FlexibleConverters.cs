using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Tarihi ISO biçiminde ya da "gg.aa.yyyy" gibi yerel biçimlerde okur; boş metin ve null varsayılan değerdir.
/// </summary>
public class DateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Order of attempts: ISO through the reader, then tr-TR (day first, dotted), then the
    /// invariant culture, which reads an ambiguous slash form month first.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.String:
                var s = reader.GetString();
                // Blank text gives default(DateTime), the same value a JSON null gives.
                if (string.IsNullOrWhiteSpace(s)) return default;
                // TryGetDateTime accepts only ISO 8601 text, so local forms fall through to the
                // culture parses.
                if (reader.TryGetDateTime(out var iso)) return iso;
                if (DateTime.TryParse(s, Tr, DateTimeStyles.None, out var d)) return d;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                throw new JsonException($"Tarih okunamadı: {s}");
            case JsonTokenType.Null: return default;
            default: throw new JsonException($"Tarih beklenirken {reader.TokenType} geldi.");
        }
    }
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
}

/// <summary>
/// Metin alanına sayı ya da mantıksal değer gelirse metne çevirir.
/// </summary>
public class FlexibleStringConverter : JsonConverter<string>
{
    /// <summary>
    /// With HandleNull true, Read receives null tokens and Write receives null values. That is why
    /// Write checks for null itself.
    /// </summary>
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.String: return reader.GetString();
            case JsonTokenType.Number:
                // Integers that fit in Int64 keep their exact digits, e.g. 42 becomes "42". Other
                // numbers go through double, so 12.50 becomes "12.5".
                return reader.TryGetInt64(out var l) ? l.ToString(CultureInfo.InvariantCulture) : reader.GetDouble().ToString(CultureInfo.InvariantCulture);
            case JsonTokenType.True: return "true";
            case JsonTokenType.False: return "false";
            case JsonTokenType.Null: return null;
            default: throw new JsonException($"Metin beklenirken {reader.TokenType} geldi.");
        }
    }
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}

/// <summary>
/// Ondalık alana metin, mantıksal değer ya da null gelirse sayıya çevirir (FlexibleIntConverter gibi).
/// </summary>
public class FlexibleDoubleConverter : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.Number: return reader.GetDouble();
            case JsonTokenType.String:
                var s = reader.GetString();
                if (string.IsNullOrWhiteSpace(s)) return 0;
                // NumberStyles.Any with the invariant culture treats ',' as a group separator.
                // "1,234.5" becomes 1234.5 and "1,5" becomes 15. Unparsable text gives 0 with no
                // error.
                return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
            case JsonTokenType.True: return 1;
            case JsonTokenType.False: return 0;
            case JsonTokenType.Null: return 0;
            default: throw new JsonException($"Sayı beklenirken {reader.TokenType} geldi.");
        }
    }
    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>
/// Mantıksal alana sayı ya da metin gelirse çevirir: sıfırdan farklı sayı, "true" ve "1" doğrudur.
/// </summary>
public class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            // Any nonzero number is true: 2 and -0.5 are true, 0 and 0.0 are false.
            case JsonTokenType.Number: return reader.GetDouble() != 0;
            case JsonTokenType.String:
                var s = reader.GetString()?.Trim();
                // Only "1" and "true" in any letter case are true. "yes", "0" and "" are false.
                return s == "1" || (bool.TryParse(s, out var b) && b);
            case JsonTokenType.Null: return false;
            default: throw new JsonException($"Mantıksal değer beklenirken {reader.TokenType} geldi.");
        }
    }
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}

/// <summary>
/// Nesne beklenen yerde boş dizi ([]) gelirse null okur; diğer değerleri MikroJson.Inner ile çözer.
/// </summary>
public class EmptyArrayToNullConverter<T> : JsonConverter<T> where T : class
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        if (reader.TokenType == JsonTokenType.StartArray) {
            // Utf8JsonReader is a struct, so the copy can look ahead without moving the real
            // reader. A non-empty array leaves the real reader on StartArray for the normal
            // deserialize.
            var ileri = reader;
            if (ileri.Read() && ileri.TokenType == JsonTokenType.EndArray) {
                // The reader is moved onto EndArray because a converter must finish on the last
                // token of the value it read.
                reader.Read();
                return null;
            }
        }
        // Deserializes with MikroJson.Inner, not with the options passed in.
        return JsonSerializer.Deserialize<T>(ref reader, MikroJson.Inner);
    }
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, MikroJson.Inner);
}
