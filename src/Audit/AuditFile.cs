using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix.Audit;

/// <summary>
/// Denetim defterinin ikilik (binary) biçiminin başlığı.
///
/// Biçim:
/// <code>
///   [8]  Magic "IYBDNT" 0x01 0x00
///   [4]  başlık uzunluğu (LE int32)
///   [n]  başlık JSON
///
///   Ardışık kayıtlar:
///   [4]  kayıt uzunluğu (LE int32)
///   [12] AES-256-GCM nonce
///   [n]  şifreli içerik
///   [16] GCM etiketi
/// </code>
///
/// Zincir ilk kayıttan önce Magic ve başlık JSON'unun SHA-256'sıyla başlar; her kayıttan
/// sonra önceki zincir + nonce + içerik + etiketin SHA-256'sı olur. Sıra numarası ve
/// zincir her kaydın ek doğrulama verisine girer.
/// </summary>
internal sealed class AuditFileHeader
{
    public string? OncekiZincir { get; set; }

    public string? YerelSarim { get; set; }

    public string? UreticiSarim { get; set; }

    /// <summary>Biçim revizyonu.</summary>
    public int Surum { get; set; } = 1;

    public string Alg { get; set; } = "AES-256-GCM";

    public string Olusturma { get; set; } = "";
}

internal static class AuditFile
{
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int HashSize = 32;
    public const int LengthPrefixSize = 4;
    public const int MaxRecordSize = 1048576;

    /// <summary>
    /// The last two bytes belong to the magic and to the chain seed, so changing them breaks
    /// verification of every existing file.
    /// </summary>
    public static readonly byte[] Magic = new byte[] { (byte)'I', (byte)'Y', (byte)'B', (byte)'D', (byte)'N', (byte)'T', 1, 0 };

    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Zincirin başlangıç değeri: Magic + başlık JSON'unun SHA-256'sı.</summary>
    private static byte[] Seed(byte[] headerJson)
    {
        using var sha = SHA256.Create();
        sha.TransformBlock(Magic, 0, Magic.Length, null, 0);
        // The seed covers the header bytes exactly as stored; re-serialising the header for a
        // check may give different bytes and a different chain.
        sha.TransformFinalBlock(headerJson, 0, headerJson.Length);
        return sha.Hash!;
    }

    /// <summary>
    /// Başlığı yazar: Magic, uzunluk (LE), JSON. İlk kaydın kullanacağı zincir değerini döndürür.
    /// </summary>
    public static byte[] WriteHeader(Stream s, AuditFileHeader header)
    {
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, Json);
        s.Write(Magic, 0, Magic.Length);
        WriteInt32(s, headerBytes.Length);
        s.Write(headerBytes, 0, headerBytes.Length);
        return Seed(headerBytes);
    }

    /// <summary>
    /// Dosyanın başlığını okur; başlık eksik ya da tanınmıyorsa <c>InvalidDataException</c>.
    /// Başlıkla birlikte zincirin başlangıç değerini döndürür.
    /// </summary>
    public static (AuditFileHeader Header, byte[] Chain) ReadHeader(Stream s)
    {
        var magic = ReadExactly(s, Magic.Length)
            ?? throw new InvalidDataException("Denetim dosyası boş ya da kesik (sihirli sayı yok).");
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Denetim dosyası tanınmıyor — sihirli sayı uyuşmuyor.");

        var lengthBytes = ReadExactly(s, LengthPrefixSize)
            ?? throw new InvalidDataException("Denetim dosyası kesik (başlık uzunluğu yok).");
        var len = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // The header length uses the same 1 MiB cap as records, so a corrupt length cannot cause a
        // huge allocation.
        if (len <= 0 || len > MaxRecordSize)
            throw new InvalidDataException($"Denetim başlık uzunluğu geçersiz: {len}");

        var headerJson = ReadExactly(s, len)
            ?? throw new InvalidDataException("Denetim dosyası kesik (başlık gövdesi yok).");
        var header = JsonSerializer.Deserialize<AuditFileHeader>(headerJson, Json)
            ?? throw new InvalidDataException("Denetim başlığı çözümlenemedi.");

        return (header, Seed(headerJson));
    }

    /// <summary>
    /// Kaydı şifreleyip yazar; <b>yeni zincir değeri döner</b>. Çağıran bunu bir sonraki
    /// kayıtta zincir olarak geçmelidir.
    /// </summary>
    public static byte[] AppendRecord(Stream s, AesGcm gcm, long seq, byte[] chain, byte[] plaintext)
    {
        // A random 12-byte nonce per record; the key is never used with a counter nonce, so
        // uniqueness depends on the random source.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        gcm.Encrypt(nonce, plaintext, cipher, tag, Aad(seq, chain));

        // The prefix counts nonce, ciphertext and tag but not itself; a 100-byte record is stored
        // as 128 after a 4-byte prefix.
        WriteInt32(s, NonceSize + cipher.Length + TagSize);
        s.Write(nonce, 0, nonce.Length);
        s.Write(cipher, 0, cipher.Length);
        s.Write(tag, 0, tag.Length);

        // The chain hashes ciphertext and tag, not plaintext, so it can be checked without the key
        // material for the content.
        return NextChain(chain, nonce, cipher, tag);
    }

    public enum ReadStatus { Ok, EndOfFile, Incomplete, Tampered }

    /// <summary>
    /// Sonraki kaydı okur ve şifresini çözer.
    ///
    /// <c>EndOfFile</c>: uzunluk alanı bile okunamadı, gerçek dosya sonu.
    /// <c>Incomplete</c>: kaydın uzunluk alanı ya da gövdesi ortada kesilmiş.
    /// <c>Tampered</c>: uzunluk geçersiz ya da doğrulama etiketi tutmuyor.
    /// </summary>
    /// <param name="newChain">Ok ise, bir sonraki kaydın zincir değeri.</param>
    public static ReadStatus TryReadRecord(Stream s, AesGcm gcm, long seq, byte[] chain,
        out byte[]? plaintext, out byte[] newChain, out string? problem)
    {
        plaintext = null;
        newChain = chain;
        problem = null;

        var first = s.ReadByte();
        if (first < 0)
            return ReadStatus.EndOfFile;

        var rest = ReadExactly(s, LengthPrefixSize - 1);
        if (rest is null)
            return ReadStatus.Incomplete;
        var lengthBytes = new byte[] { (byte)first, rest[0], rest[1], rest[2] };

        var len = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // The lower bound 28 allows an empty plaintext; anything shorter cannot hold a nonce and
        // tag.
        if (len < NonceSize + TagSize || len > MaxRecordSize)
        {
            problem = $"{seq}. kaydın uzunluk alanı geçersiz ({len}).";
            return ReadStatus.Tampered;
        }

        var body = ReadExactly(s, len);
        if (body is null)
            return ReadStatus.Incomplete;

        var nonce = body.AsSpan(0, NonceSize);
        var cipher = body.AsSpan(NonceSize, len - NonceSize - TagSize);
        var tag = body.AsSpan(len - TagSize, TagSize);

        var plain = new byte[cipher.Length];
        try
        {
            // seq and the previous chain are in the AAD, so moving, dropping or reordering a
            // record makes the tag fail even when its bytes are intact.
            gcm.Decrypt(nonce, cipher, tag, plain, Aad(seq, chain));
        }
        catch (CryptographicException)
        {
            problem = $"{seq}. kaydın doğrulama etiketi tutmuyor — içerik ya da sıra değiştirilmiş.";
            return ReadStatus.Tampered;
        }

        plaintext = plain;
        // The chain advances only on success; on failure newChain stays the input value.
        newChain = NextChain(chain, nonce, cipher, tag);
        return ReadStatus.Ok;
    }

    /// <summary>Sıra numarası + zincir ikisi de kimlik doğrulamasına giriyor.</summary>
    private static byte[] Aad(long seq, byte[] chain)
    {
        var aad = new byte[8 + HashSize];
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(0, 8), seq);
        // Only the first 32 bytes of the chain are used; a shorter chain array throws.
        chain.AsSpan(0, HashSize).CopyTo(aad.AsSpan(8));
        return aad;
    }

    private static byte[] NextChain(byte[] prev, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag)
    {
        var buffer = new byte[prev.Length + nonce.Length + cipher.Length + tag.Length];
        var span = buffer.AsSpan();
        prev.CopyTo(span);
        nonce.CopyTo(span.Slice(prev.Length));
        cipher.CopyTo(span.Slice(prev.Length + nonce.Length));
        tag.CopyTo(span.Slice(prev.Length + nonce.Length + cipher.Length));
        return SHA256.HashData(buffer);
    }

    public static byte[] Serialize(AuditRecord record) => JsonSerializer.SerializeToUtf8Bytes(record, Json);

    /// <summary>Çözülen içerik JSON olarak ayrıştırılamazsa <c>null</c> döner.</summary>
    public static AuditRecord? Deserialize(byte[] plaintext)
    {
        try { return JsonSerializer.Deserialize<AuditRecord>(plaintext, Json); }
        catch (JsonException) { return null; }
    }

    private static void WriteInt32(Stream s, int value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buf, value);
        s.Write(buf);
    }

    /// <summary>Akış erken biterse <c>null</c> döner.</summary>
    private static byte[]? ReadExactly(Stream s, int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            var read = s.Read(buffer, offset, count - offset);
            // Read returning 0 means end of stream; a partial read before that still returns null,
            // so callers cannot tell part-filled from empty.
            if (read == 0) return null;
            offset += read;
        }
        return buffer;
    }

    public static string ToBase64(byte[] hash) => Convert.ToBase64String(hash);

    public static byte[]? FromBase64(string? value)
    {
        // Null, empty and malformed Base64 all give null, so callers must treat null as "no value
        // or unreadable".
        if (string.IsNullOrEmpty(value)) return null;
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { return null; }
    }

    public static string Utf8(byte[] data) => Encoding.UTF8.GetString(data);
}
