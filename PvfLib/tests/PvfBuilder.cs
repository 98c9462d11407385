/*
 * Builds a PVF archive in memory so that PvfArchive can be tested against known contents. Adding a
 * file records its folder in an ANSI string pool and its name in a wide string pool. Build then
 * packs files two to a zlib chunk and encrypts each part with PvfCodec.Crypt, using key strings
 * that depend on the chosen format. All Add calls must come before Build, which reads the file
 * list and both pools as they are at that moment.
 */
using System.IO.Compression;
using System.Text;
using PvfLib.Format;

namespace PvfLib.Tests;

/// <summary>Writes a PVF archive, plain (`nkpi`) or protected, with the keys that PvfArchive reads it with.</summary>
internal sealed class PvfBuilder
{
    /// <summary>
    /// The two pools assign ids differently. An ANSI id is twice the byte offset, so after "ab"
    /// plus its terminator the next id is 6. A wide id is the byte offset plus one, so after "ab"
    /// (4 bytes plus 2) the next id is 7.
    /// </summary>
    private readonly MemoryStream ansi = new(), wide = new();
    private readonly List<(int Root, int Folder, int Type, byte[] Data)> files = [];

    public int Ansi(string text)
    {
        var id = (int)ansi.Length * 2;
        ansi.Write([.. Encoding.UTF8.GetBytes(text), 0]);
        return id;
    }

    public int Wide(string text)
    {
        var id = (int)wide.Length + 1;
        wide.Write([.. Encoding.Unicode.GetBytes(text), 0, 0]);
        return id;
    }

    public PvfBuilder Add(string path, int type, byte[] data)
    {
        var split = path.LastIndexOf('/');
        // The path must contain '/'. The part before the last slash goes to the ANSI pool, the
        // part after it to the wide pool.
        files.Add((Ansi(path[..split]), Wide(path[(split + 1)..]), type, data));
        return this;
    }

    /// <summary>Adds a type 1 token script whose strings go into the archive's pool.</summary>
    public PvfBuilder AddScript(string path, string text) =>
        Add(path, 1, [.. new Script(text, Ansi).Tokens.SelectMany(token => new[] { token.Type }.Concat(BitConverter.GetBytes(token.Value)))]);

    public PvfBuilder AddText(string path, string text) => Add(path, 3, Encoding.Unicode.GetBytes(text));

    /// <summary>Two files to a body chunk.</summary>
    public byte[] Build(bool protectedFormat)
    {
        var body = new MemoryStream();
        var groups = new List<(int End, int Inflated)>();
        var table = new byte[files.Count * 24];
        // With five files, the chunks hold files 0–1, 2–3 and 4.
        for (var first = 0; first < files.Count; first += 2)
        {
            var chunk = new MemoryStream();
            for (var index = first; index < Math.Min(first + 2, files.Count); index++)
            {
                var (root, folder, type, data) = files[index];
                // Table entry: wide name id, ANSI folder id, chunk index, offset inside the
                // inflated chunk, size, type.
                foreach (var (offset, value) in new[] { (0, folder), (4, root), (8, groups.Count), (12, (int)chunk.Length), (16, data.Length), (20, type) })
                    BitConverter.GetBytes(value).CopyTo(table, index * 24 + offset);
                chunk.Write(data);
            }
            var packed = Deflate(chunk.ToArray());
            PvfCodec.Crypt(packed, protectedFormat ? "bODy" : "BodY", protectedFormat);
            body.Write(packed);
            // Each group stores the cumulative end offset of its encrypted chunk in the body and
            // the chunk's inflated size.
            groups.Add(((int)body.Length, (int)chunk.Length));
        }
        var pools = new MemoryStream();
        // Eight zero bytes come before the two pools.
        pools.Write(new byte[8]);
        Pool(pools, ansi.ToArray(), protectedFormat ? "StRa" : "sTrA", 0xaa74_472eu, protectedFormat);
        Pool(pools, wide.ToArray(), protectedFormat ? "StRw" : "sTrW", 0x9a82_f037u, protectedFormat);
        var groupTable = groups.SelectMany(group => BitConverter.GetBytes(group.End).Concat(BitConverter.GetBytes(group.Inflated))).ToArray();
        PvfCodec.Crypt(groupTable, protectedFormat ? "grpi" : "GRPI", protectedFormat);
        var header = new byte[48];
        foreach (var (offset, value) in new[] { (0, 1768975214), (24, files.Count), (32, (int)body.Length), (36, groups.Count), (40, 0), (44, (int)pools.Length) })
            BitConverter.GetBytes(value).CopyTo(header, offset);
        PvfCodec.Crypt(header, protectedFormat ? "hEAd" : "HeaD", protectedFormat);
        // In the plain format, the file-count bytes 24–27 are XORed with 0x55 after encryption.
        if (!protectedFormat) for (var i = 24; i < 28; i++) header[i] ^= 0x55;
        return [.. header, .. table, .. pools.ToArray(), .. groupTable, .. body.ToArray()];
    }

    /// <summary>
    /// A reader recovers the plain length by XORing the second word with the packed length taken
    /// from the first.
    /// </summary>
    private static void Pool(MemoryStream output, byte[] plain, string key, uint xor, bool protectedFormat)
    {
        var packed = Deflate(plain);
        PvfCodec.Crypt(packed, key, protectedFormat, 2531017u);
        output.Write(BitConverter.GetBytes((uint)packed.Length ^ xor));
        output.Write(BitConverter.GetBytes((uint)plain.Length ^ (uint)packed.Length));
        output.Write(packed);
    }

    private static byte[] Deflate(byte[] data)
    {
        var output = new MemoryStream();
        // leaveOpen keeps output usable, and disposing the zlib stream flushes the compressed tail
        // before ToArray.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true)) zlib.Write(data);
        return output.ToArray();
    }
}
