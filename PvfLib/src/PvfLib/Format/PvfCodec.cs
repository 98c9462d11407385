/*
 * Helpers for the PVF byte format. Crypt XORs data in place with a keystream from a seeded linear
 * congruential generator, Inflate decompresses zlib data under a size cap, and U32, I32 and Size
 * read little-endian fields. PvfStringPool uses them to decode two string pools, one single-byte
 * and one UTF-16, from a names block. Each pool is read from a header of XOR-masked sizes,
 * decrypted and then inflated, and Resolve maps an encoded integer to a string in one of the
 * pools.
 */
using System.Buffers.Binary;

namespace PvfLib.Format;

internal static class PvfCodec
{
    /// <summary>
    /// Upper bound for any declared or decompressed size: 512 &lt;&lt; 20, which is 512 MiB.
    /// </summary>
    internal const int MaxBytes = 512 << 20;

    internal static void Crypt(Span<byte> bytes, string key, bool protectedKey, uint magic = 2531011u)
    {
        var seed = (uint)(protectedKey ? 915 : 449);
        // The seed mixes key[0] to key[3], so a key shorter than four characters throws. The
        // arithmetic wraps in uint.
        var state = (uint)((protectedKey ? 866031377 : 1988257537) * key[0]) + seed * (key[3] + seed * (key[2] + seed * key[1]));
        for (var i = 0; i < bytes.Length; i += 4)
        {
            // Each 4-byte step advances the generator twice. The high half of the first output and
            // the high half of the second form one 32-bit keystream word.
            var low = 214013u * state + magic;
            state = 214013u * low + magic;
            var stream = (low & 0xffff_0000u) + (state >> 16);
            // Because this is an XOR, the same call both encodes and decodes. A tail of 1 to 3
            // bytes uses the word's low bytes in little-endian order, which matches the full-word
            // path.
            if (bytes.Length - i >= 4)
                BinaryPrimitives.WriteUInt32LittleEndian(bytes[i..], BinaryPrimitives.ReadUInt32LittleEndian(bytes[i..]) ^ stream);
            else for (var byteIndex = 0; byteIndex < bytes.Length - i; byteIndex++) bytes[i + byteIndex] ^= (byte)(stream >> (8 * byteIndex));
        }
    }

    internal static byte[] Inflate(byte[] compressed, int? expected)
    {
        using var input = new MemoryStream(compressed, false);
        using var inflater = new System.IO.Compression.ZLibStream(input, System.IO.Compression.CompressionMode.Decompress);
        // When a size is declared, the output must match it exactly: running short throws, and so
        // does any extra byte.
        if (expected is { } size)
        {
            if (size is < 0 or > MaxBytes) throw new InvalidDataException("PVF 解压长度无效");
            var data = GC.AllocateUninitializedArray<byte>(size, false);
            for (var total = 0; total < data.Length;)
            {
                var read = inflater.Read(data.AsSpan(total));
                if (read == 0) throw new InvalidDataException("PVF 解压长度不符");
                total += read;
            }
            if (inflater.ReadByte() != -1) throw new InvalidDataException("PVF 解压数据超过声明长度");
            return data;
        }
        using var output = new MemoryStream();
        // Without a declared size, data is read in pooled 80 KiB chunks, and reading stops with an
        // error once the total would pass MaxBytes.
        var chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(80 << 10);
        try
        {
            while (inflater.Read(chunk) is var count && count > 0)
            {
                if (output.Length + count > MaxBytes) throw new InvalidDataException("PVF 解压数据超过上限");
                output.Write(chunk, 0, count);
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(chunk); }
        return output.ToArray();
    }

    internal static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
    internal static int I32(ReadOnlySpan<byte> bytes, int offset) => (int)U32(bytes, offset);
    internal static int Size(ReadOnlySpan<byte> bytes, int offset)
    {
        // A stored value with the high bit set reads as negative here and is rejected.
        var value = I32(bytes, offset);
        if (value is < 0 or > MaxBytes) throw new InvalidDataException("PVF 声明大小无效");
        return value;
    }
}

internal sealed class PvfStringPool
{
    private readonly byte[] ansi;
    private readonly byte[] wide;
    private static readonly System.Text.Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
    private static readonly Lazy<System.Text.Encoding> FallbackEncoding = new(() =>
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding("GB18030");
    });

    internal PvfStringPool(ReadOnlySpan<byte> names, bool protectedFormat)
    {
        // The pool headers start at byte 8 of the names block. The single-byte pool comes first
        // and the wide pool follows it directly.
        var cursor = 8;
        ansi = ReadPool(names, ref cursor, protectedFormat ? "StRa" : "sTrA", 0xaa74_472eu, protectedFormat);
        wide = ReadPool(names, ref cursor, protectedFormat ? "StRw" : "sTrW", 0x9a82_f037u, protectedFormat);
    }

    internal string Resolve(int value)
    {
        // Odd values point into the wide pool at value - 1, and even values point into the
        // single-byte pool at value / 2. For example, 7 reads the wide pool at offset 6, and 10
        // reads the single-byte pool at offset 5.
        if (value < 0) return "";
        var isWide = (value & 1) != 0;
        var pool = isWide ? wide : ansi;
        var offset = isWide ? value - 1 : value / 2;
        var width = isWide ? 2 : 1;
        if (offset >= pool.Length) throw new InvalidDataException("PVF 字符串偏移越界");
        var end = offset;
        while (end + width <= pool.Length && (pool[end] != 0 || (isWide && pool[end + 1] != 0))) end += width;
        // Scanning goes one unit at a time up to a zero byte, or up to a zero byte pair for wide
        // strings. Reaching the end without one throws.
        if (end + width > pool.Length) throw new InvalidDataException("PVF 字符串未终止");
        if (isWide) return System.Text.Encoding.Unicode.GetString(pool, offset, end - offset);
        // Single-byte text is tried as strict UTF-8 first. Invalid bytes fall back to GB18030,
        // whose code-page provider is registered on first use.
        try { return StrictUtf8.GetString(pool, offset, end - offset); }
        catch (System.Text.DecoderFallbackException) { return FallbackEncoding.Value.GetString(pool, offset, end - offset); }
    }

    private static byte[] ReadPool(ReadOnlySpan<byte> names, ref int cursor, string key, uint xor, bool protectedFormat)
    {
        if (cursor + 8L > names.Length) throw new InvalidDataException("PVF 字符串池头不完整");
        var packedSize = PvfCodec.U32(names, cursor) ^ xor;
        // The packed size is masked with a constant, and the plain size is masked with the packed
        // size.
        var plainSize = PvfCodec.U32(names, cursor + 4) ^ packedSize;
        cursor += 8;
        // The plain size is checked and enforced only for the protected format. Otherwise Inflate
        // runs without a declared size but is still capped at MaxBytes.
        if (packedSize == 0 || cursor + packedSize > names.Length || protectedFormat && plainSize > PvfCodec.MaxBytes)
            throw new InvalidDataException("PVF 字符串池长度无效");
        var packed = names.Slice(cursor, (int)packedSize).ToArray();
        cursor += (int)packedSize;
        PvfCodec.Crypt(packed, key, protectedFormat, 2531017u);
        return PvfCodec.Inflate(packed, protectedFormat ? (int)plainSize : null);
    }
}
