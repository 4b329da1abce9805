/*
 * Defines the JSON shape of a sales-invoice request, the serializer settings used to read it, and
 * a small reversible string transform. MikroJson.Deserialize combines the flexible scalar
 * converters with EmptyArrayToNullFactory. The factory is consulted for class types in the alvatix
 * namespace and takes only those with no nested model property, such as TaxInfo or BeyannameData,
 * but not SalesInvoiceRequest or SalesInvoiceGridItem. The model classes hold no logic. Collection
 * and form properties start non-null, so an omitted JSON key leaves them empty. CaldevanCrypt
 * shares no state with the models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

public static class CaldevanCrypt
{
    /// <summary>
    /// Character i modulo the key length is XORed into byte i, so the key repeats over longer text.
    /// Changing this value makes previously encrypted strings decrypt to different text.
    /// </summary>
    private const string Key = "CHANGE_ME_ENCRYPTION_KEY";
    /// <summary>
    /// Null or empty input yields an empty string. Otherwise the UTF-8 bytes are XORed in place
    /// with the cycled key and Base64-encoded, so the output has 4*ceil(n/3) characters: a 5-byte
    /// input gives 8.
    /// </summary>
    public static string Encrypt(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return "";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)(bytes[i] ^ Key[i % Key.Length]);
        return System.Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Reverses Encrypt, because XOR with the same key byte is its own inverse: decoding the Base64
    /// and applying the same cycled key restores the original UTF-8 bytes.
    /// </summary>
    public static string Decrypt(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return "";
        // If anything in the block throws, for example FromBase64String on text that is not valid
        // Base64, the catch returns the input unchanged instead of failing.
        try
        {
            byte[] bytes = System.Convert.FromBase64String(cipherText);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(bytes[i] ^ Key[i % Key.Length]);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return cipherText; }
    }
}

/// <summary>
/// Int alanlari esnek okur: sayi, sayisal string, bos string (0), true/false ve null kabul edilir.
/// </summary>
public class FlexibleIntConverter : JsonConverter<int>
{
    /// <summary>
    /// Maps every scalar JSON token to an int so that loosely typed client values do not abort
    /// deserialization. Only objects, arrays and other structural tokens are rejected.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.Number:
                // Fractional or out-of-range numbers fail TryGetInt32 and are cast from double,
                // which truncates toward zero: 3.7 becomes 3 and -3.7 becomes -3.
                return reader.TryGetInt32(out var n) ? n : (int)reader.GetDouble();
            case JsonTokenType.String:
                var s = reader.GetString();
                if (string.IsNullOrWhiteSpace(s)) return 0;
                // NumberStyles.Any with the invariant culture accepts thousands separators and
                // surrounding whitespace, so "1,234" gives 1234. "12.9" fails here and falls to
                // the double parse below, giving 12.
                if (int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var i)) return i;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return (int)d;
                // Text that is not numeric at all, such as "abc", becomes 0 rather than an error.
                return 0;
            case JsonTokenType.True: return 1;
            case JsonTokenType.False: return 0;
            case JsonTokenType.Null: return 0;
            // Reached for StartObject, StartArray and similar tokens; the exception stops the
            // whole deserialization.
            default: throw new JsonException($"Int beklenirken {reader.TokenType} geldi.");
        }
    }
    /// <summary>
    /// Output is always a plain JSON number, so a value read from "7" or true is written back as 7
    /// or 1.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>
/// Ic ice model icermeyen model siniflari icin EmptyArrayToNullConverter uretir.
/// </summary>
public sealed class EmptyArrayToNullFactory : JsonConverterFactory
{
    /// <summary>
    /// Nullable is unwrapped first. A type counts as a model when it is a non-string class whose
    /// namespace starts with "alvatix", which includes every request class below.
    /// </summary>
    private static bool IsCaldevanModel(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsClass && t != typeof(string) && t.Namespace != null && t.Namespace.StartsWith("alvatix");
    }
    private static bool IsCollection(Type t) => typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
    /// <summary>
    /// Accepts a model only when none of its public properties is itself a non-collection model.
    /// SalesInvoiceFormData and TaxInfo qualify; SalesInvoiceRequest (FormData) and
    /// SalesInvoiceGridItem (vergi, tevkifatData, beyannameData) do not.
    /// </summary>
    public override bool CanConvert(Type t)
    {
        if (!IsCaldevanModel(t) || IsCollection(t)) return false;
        // Only one level is inspected. List properties are collections and do not disqualify, so
        // EkVergilerData with its List<EkVergiItem> is accepted.
        foreach (var p in t.GetProperties())
        {
            var pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (IsCaldevanModel(pt) && !IsCollection(pt)) return false;
        }
        return true;
    }
    /// <summary>
    /// Builds the generic EmptyArrayToNullConverter closed over the requested type through
    /// reflection, one instance per model type.
    /// </summary>
    public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(EmptyArrayToNullConverter<>).MakeGenericType(t))!;
}

public static class MikroJson
{
    /// <summary>
    /// Same settings as Deserialize but without EmptyArrayToNullFactory, so model classes are read
    /// with the default object handling plus the flexible scalar converters.
    /// </summary>
    public static readonly JsonSerializerOptions Inner = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new DateTimeConverter(), new FlexibleStringConverter(), new FlexibleIntConverter(), new FlexibleDoubleConverter(), new FlexibleBoolConverter() }
    };

    /// <summary>
    /// The factory is listed last; it claims only alvatix model classes, so it does not compete
    /// with the scalar converters. PropertyNameCaseInsensitive lets the snake_case and camelCase
    /// property names below bind regardless of key casing.
    /// </summary>
    public static readonly JsonSerializerOptions Deserialize = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new DateTimeConverter(), new FlexibleStringConverter(), new FlexibleIntConverter(), new FlexibleDoubleConverter(), new FlexibleBoolConverter(), new EmptyArrayToNullFactory() }
    };
}

/// <summary>
/// Top-level body. Under MikroJson.Deserialize it is not handled by the factory because it holds
/// nested models, but its leaf parts such as TevkifatData are.
/// </summary>
public class SalesInvoiceRequest
{
    [JsonPropertyName("ekVergilerData")]
    public EkVergilerData? EkVergilerData { get; set; }
    [JsonPropertyName("internetSatisData")]
    public InternetSatisData? InternetSatisData { get; set; }
    /// <summary>
    /// Initialized so that a request without formData still has an object. An explicit JSON null
    /// replaces it with null.
    /// </summary>
    [JsonPropertyName("formData")]
    public SalesInvoiceFormData FormData { get; set; } = new();
    [JsonPropertyName("gridData")]
    public List<SalesInvoiceGridItem> GridData { get; set; } = new();
    [JsonPropertyName("tevkifatData")]
    public TevkifatData? TevkifatData { get; set; }
    [JsonPropertyName("ilaveAciklama")]
    public string? IlaveAciklama { get; set; }
    [JsonPropertyName("ilaveAciklama2")]
    public string? IlaveAciklama2 { get; set; }
    [JsonPropertyName("ilaveAciklama3")]
    public string? IlaveAciklama3 { get; set; }
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem> EvrakAciklamalari { get; set; } = new();
    [JsonPropertyName("yuvarlama")]
    public double Yuvarlama { get; set; }
    [JsonPropertyName("tevkifatToplam")]
    public double TevkifatToplam { get; set; }
    /// <summary>
    /// Nullable, so an absent or null key stays null, unlike the int fields, which read 0.
    /// </summary>
    [JsonPropertyName("partiLotEksi")]
    public int? PartiLotEksi { get; set; }
}

/// <summary>
/// No JsonPropertyName attributes, so keys bind by property name ignoring case. norIade and
/// nor_iade, and sevkAdresNo and sevk_adres_no, are separate properties filled from separate keys.
/// </summary>
public class SalesInvoiceFormData
{
    public string? guid { get; set; }
    public string? seri { get; set; }
    /// <summary>
    /// Int fields go through FlexibleIntConverter, so "", null or false read as 0 and "7" reads as
    /// 7.
    /// </summary>
    public int sira { get; set; }
    public int evrak_sira { get; set; }
    public string? belge_no { get; set; }
    public DateTime? tarih { get; set; }
    public DateTime? belge_tarihi { get; set; }
    public string? cari_kodu { get; set; }
    public int norIade { get; set; }
    public int ticaret_tur { get; set; }
    public string? kapayan_hesap { get; set; }
    public string? depo { get; set; }
    public string? sorumlu { get; set; }
    public string? ihracat_kodu { get; set; }
    public string? proje { get; set; }
    public int fatura_tip { get; set; }
    public int nor_iade { get; set; }
    public int doviz { get; set; }
    public double doviz_kuru { get; set; }
    public int faturaAdresNo { get; set; }
    public int sevkAdresNo { get; set; }
    public string? sorumlulukMerkezi { get; set; }
    public int odemePlani { get; set; }
    public string? iade_fat_no { get; set; }
    public DateTime? iade_fatura_tarihi { get; set; }
    public string? ozel_matrah { get; set; }
    public string? kdv_istisna { get; set; }
    public string? tasiyici_firma { get; set; }
    public string? sofor_adi { get; set; }
    public string? sofor_soyad { get; set; }
    public string? sofor_tc { get; set; }
    public string? sofor_adi2 { get; set; }
    public string? sofor_soyad2 { get; set; }
    public string? sofor_tc2 { get; set; }
    public string? sofor_kod { get; set; }
    public string? sofor_kod2 { get; set; }
    public string? arac_plaka { get; set; }
    public string? dorse_plaka { get; set; }
    public string? dorse_plaka2 { get; set; }
    public string? zincir_toptanci { get; set; }
    public string? zincir_bayi { get; set; }
    public DateTime? matbu_tarihi { get; set; }
    public string? matbu_belge_no { get; set; }
    public string? kargo_no { get; set; }
    public string? asama_no { get; set; }
    public string? tasima_yontemi { get; set; }
    public string? arac_tip { get; set; }
    public string? guzergah_kodu { get; set; }
    public string? detay_bilgi { get; set; }
    public DateTime? baslama_zamani { get; set; }
    public DateTime? bitis_zamani { get; set; }
    public DateTime? asil_teslim_tarihi { get; set; }
    public int senaryo_turu { get; set; }
    public int irsaliye_tipi { get; set; }
    public string? sevk_yetkilisi { get; set; }
    public int sevk_adres_no { get; set; }
    public DateTime? sevk_tarihi { get; set; }
}

/// <summary>
/// One invoice line. It carries its own TaxInfo, TevkifatData and BeyannameData, which keeps the
/// factory from handling this class itself.
/// </summary>
public class SalesInvoiceGridItem
{
    public string? guid { get; set; }
    public string? cha_guid { get; set; }
    public string? irsaliye_guid { get; set; }
    public string? sip_Guid { get; set; }
    public string? tkl_guid { get; set; }
    public string? cinsi { get; set; }
    public string? kodu { get; set; }
    public string? isim { get; set; }
    public string? birim { get; set; }
    public double miktar { get; set; }
    public double miktar2 { get; set; }
    public double birimFiyat { get; set; }
    public int birimNumarasi { get; set; }
    public TaxInfo? vergi { get; set; }
    public double vergi_fiyati { get; set; }
    public double tutar { get; set; }
    public double aratoplam { get; set; }
    public double otvTutar { get; set; }
    public double oivTutar { get; set; }
    public string? aciklama { get; set; }
    public string? partiLot { get; set; }
    public int lotNo { get; set; }
    public string? srm_merkezi { get; set; }
    public string? proje { get; set; }
    public double iskonto1 { get; set; }
    public double iskonto2 { get; set; }
    public double iskonto3 { get; set; }
    public double iskonto4 { get; set; }
    public double iskonto5 { get; set; }
    public double iskonto6 { get; set; }
    public int sira_no { get; set; }
    public int depo { get; set; }
    public TevkifatData? tevkifatData { get; set; }
    public double teslim_miktar { get; set; }
    public double sip_teslim_miktar { get; set; }
    /// <summary>
    /// Non-nullable, unlike the DateTime? fields, so a missing key leaves default(DateTime), that
    /// is DateTime.MinValue.
    /// </summary>
    public DateTime asil_teslim_tarihi { get; set; }
    public BeyannameData? beyannameData { get; set; }
}

/// <summary>
/// Has no nested model property, so Deserialize routes it through EmptyArrayToNullConverter.
/// </summary>
public class BeyannameData
{
    public string? beyanname_guid { get; set; }
    public string? beyanname_no { get; set; }
    public DateTime? beyanname_acilis_tarihi { get; set; }
    public string? beyanname_sira_no { get; set; }
    /// <summary>
    /// object? properties have no concrete type, so System.Text.Json reads any non-null value into
    /// a JsonElement holding the raw JSON.
    /// </summary>
    public object? olcu_birimi { get; set; }
    public object? kabin_cinsi_nevi { get; set; }
    public string? kabin_numarasi { get; set; }
    public double kabin_adedi { get; set; }
    public string? kabin_markasi { get; set; }
    public object? teslim_bedelinin_odeme_adresi { get; set; }
    public object? imalatci_kodu { get; set; }
    public object? muafiyet_kodu_1 { get; set; }
    public string? muafiyet_kod_detay_1 { get; set; }
    public string? muafiyet_aciklama_1 { get; set; }
    public object? muafiyet_kodu_2 { get; set; }
    public string? muafiyet_kod_detay_2 { get; set; }
    public string? muafiyet_aciklama_2 { get; set; }
    public object? muafiyet_kodu_3 { get; set; }
    public string? muafiyet_kod_detay_3 { get; set; }
    public string? muafiyet_aciklama_3 { get; set; }
    public object? ek_bilgi_belge_kodu_1 { get; set; }
    public string? referans_1 { get; set; }
    public string? aciklama_bilgi_belge_1 { get; set; }
    public object? ek_bilgi_belge_kodu_2 { get; set; }
    public string? referans_2 { get; set; }
    public string? aciklama_bilgi_belge_2 { get; set; }
    public object? ek_bilgi_belge_kodu_3 { get; set; }
    public string? referans_3 { get; set; }
    public string? aciklama_bilgi_belge_3 { get; set; }
    public object? ek_bilgi_belge_kodu_4 { get; set; }
    public string? referans_4 { get; set; }
    public string? aciklama_bilgi_belge_4 { get; set; }
    public object? ek_bilgi_belge_kodu_5 { get; set; }
    public string? referans_5 { get; set; }
    public string? aciklama_bilgi_belge_5 { get; set; }
    public string? kota { get; set; }
    public object? ek_kod { get; set; }
    public object? e_bir_ambalaj_kd { get; set; }
    public string? iplik_kodu { get; set; }
    public bool? ozellik { get; set; }
}

public class TaxInfo
{
    public int kdvNo { get; set; }
    public double kdvYuzde { get; set; }
    public double kdvFiyat { get; set; }
}

/// <summary>
/// Used both once per request and once per grid line.
/// </summary>
public class TevkifatData
{
    public int tefikatNo { get; set; }
    public double tefikatOrani { get; set; }
    public string? tevNo { get; set; }
}

public class EkVergilerData
{
    /// <summary>
    /// A list, so it does not prevent EkVergilerData from being handled by the factory. It starts
    /// empty when the key is absent.
    /// </summary>
    public List<EkVergiItem> uniqueArray { get; set; } = new();
}

public class EkVergiItem
{
    public int satirNo { get; set; }
    public double tutar { get; set; }
}

public class InternetSatisData
{
    public bool internetSatis { get; set; }
    public int onlineOdemeSekli { get; set; }
    public string? odemeAciklamasi { get; set; }
    public string? odemeAracisi { get; set; }
    public string? satisWebAdresi { get; set; }
    public DateTime? gonderiTarihi { get; set; }
    public string? gonderiTasiyan { get; set; }
    public string? gonderiNo { get; set; }
}

public class EvrakAciklamaItem
{
    public string? aciklama { get; set; }
    public string? guid { get; set; }
}
