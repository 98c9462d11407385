using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PvfLib.Caching;
using PvfLib.Format;
using PvfLib.IO;
using PvfLib.Scripting;

namespace PvfLib;

/// <param name="ChunkCacheBytes">解压分块缓存字节上限；0 表示每次读取都解压分块。</param>
/// <param name="TextCacheBytes">脚本名字、条件、参数等解码文本的缓存字节上限；0 表示不缓存。</param>
public sealed record PvfReadOptions
{
    public long ChunkCacheBytes { get; init; } = 64L << 20;
    public long TextCacheBytes { get; init; } = 16L << 20;

    internal void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ChunkCacheBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(TextCacheBytes);
    }
}

/// <summary>
/// Provides validated random access to one PVF archive.
/// The default caches retain up to 64 MiB of inflated chunks and 16 MiB of decoded text.
/// </summary>
/// <remarks>Do not dispose an instance while it or an enumerator is still in use.</remarks>
public sealed class PvfArchive : IDisposable
{
    private readonly PvfSource source;
    private readonly bool protectedFormat;
    private readonly int bodyOffset;
    private readonly (int End, int Inflated)[] groups;
    private readonly Dictionary<PvfPathKey, Entry> entries;
    private PvfStringPool? strings;
    private readonly ByteBudgetCache<int, byte[]> chunks;
    private readonly ByteBudgetCache<string, string> texts;
    private bool disposed;

    /// <summary>Returns the wire-format family.</summary>
    public string Format => protectedFormat ? "protected_nkpi" : "nkpi";
    public int FileCount => entries.Count;
    public int GroupCount => groups.Length;
    public int CachedChunks => chunks.Count;
    public long CachedChunkBytes => chunks.Bytes;
    public long CachedTextBytes => texts.Bytes;

    /// <summary>Enumerates a snapshot of normalized paths and data types without resolving StringIDs.</summary>
    public IEnumerable<PvfFile> Files
    {
        get
        {
            EnsureOpen();
            // Checking after each yield makes an enumerator resumed after Dispose throw
            // ObjectDisposedException instead of walking the cleared dictionary.
            foreach (var entry in entries) { yield return new(entry.Key.Path, entry.Value.DataType, entry.Value.Size); EnsureOpen(); }
        }
    }

    /// <summary>Parses and indexes a PVF file using default read options.</summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="DirectoryNotFoundException">A component of the path does not exist.</exception>
    /// <exception cref="InvalidDataException">The file is invalid or exceeds 512 MiB.</exception>
    public static PvfArchive Open(string path) => Open(path, new());

    /// <summary>Parses and indexes a PVF file using validated options.</summary>
    /// <param name="options">Finite byte limits for separate inflated-chunk and decoded-text caches.</param>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="DirectoryNotFoundException">A component of the path does not exist.</exception>
    /// <exception cref="InvalidDataException">The file is invalid or exceeds 512 MiB.</exception>
    public static PvfArchive Open(string path, PvfReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        return Create(new(path), options);
    }

    /// <summary>Parses and indexes bytes without taking ownership of the supplied span's storage.</summary>
    /// <exception cref="InvalidDataException">The length is below 48 bytes or above 512 MiB, or the bytes are invalid.</exception>
    public static PvfArchive OpenBytes(ReadOnlySpan<byte> bytes) => OpenBytes(bytes, new());

    /// <inheritdoc cref="OpenBytes(ReadOnlySpan{byte})"/>
    public static PvfArchive OpenBytes(ReadOnlySpan<byte> bytes, PvfReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        if (bytes.Length is < 48 or > PvfCodec.MaxBytes) throw new InvalidDataException("PVF 长度无效");
        return Create(new(bytes), options);
    }

    /// <summary>
    /// The constructor owns the source only once it succeeds. On failure nothing else could dispose
    /// it, so it is released here.
    /// </summary>
    private static PvfArchive Create(PvfSource source, PvfReadOptions options)
    {
        try { return new(source, options); }
        catch { source.Dispose(); throw; }
    }

    private PvfArchive(PvfSource source, PvfReadOptions options)
    {
        this.source = source;
        // Repeats the OpenBytes length check so that path-based sources are bounded as well.
        if (source.Length is < 48L or > PvfCodec.MaxBytes) throw new InvalidDataException("PVF 文件长度无效或超过 512 MiB");
        chunks = new(options.ChunkCacheBytes, static value => value.Length);
        // Text cost is estimated as 24 bytes of overhead plus two bytes per UTF-16 char, so a
        // 100-char string counts as 224 bytes.
        texts = new(options.TextCacheBytes, static value => 24L + value.Length * 2L);
        byte[] header = source.Read(0, 48);
        // The standard attempt mutates the buffer in place. If its magic check fails, the header
        // is read again fresh before the protected decode is tried.
        for (int i = 24; i < 28; i++) header[i] ^= 0x55;
        PvfCodec.Crypt(header, "HeaD", false);
        if (PvfCodec.U32(header, 0) != 1768975214u)
        {
            header = source.Read(0, 48);
            PvfCodec.Crypt(header, "hEAd", true);
            if (PvfCodec.U32(header, 0) != 1768975214u) throw new InvalidDataException("不支持的 PVF 格式");
            protectedFormat = true;
        }
        int fileCount = PvfCodec.Size(header, 24), bodySize = PvfCodec.Size(header, 32), groupCount = PvfCodec.Size(header, 36), reservedSize = PvfCodec.Size(header, 40), stringSize = PvfCodec.Size(header, 44);
        // Layout: 48-byte header, 24-byte file records, reserved area, string table, 8-byte group
        // entries, then the body. Example: 10 files, reserved 0, strings 100, 2 groups put strings
        // at 288, groups at 388 and the body at 404. The sums use long to avoid overflow.
        long stringOffset = 48L + fileCount * 24L + reservedSize, groupOffset = stringOffset + stringSize, end = groupOffset + groupCount * 8L;
        // Because the source is at most 512 MiB, passing this check also keeps end small enough
        // for the int cast below.
        if (end + bodySize > source.Length) throw new InvalidDataException("PVF 表范围越界");
        bodyOffset = (int)end;
        // idx starts at file offset 48, so every table offset into it subtracts 48.
        byte[] idx = source.Read(48, bodyOffset - 48);
        strings = new(idx.AsSpan((int)stringOffset - 48, stringSize), protectedFormat);
        Span<byte> groupTable = idx.AsSpan((int)groupOffset - 48);
        PvfCodec.Crypt(groupTable, protectedFormat ? "grpi" : "GRPI", protectedFormat);
        groups = new (int, int)[groupCount];
        int previous = 0;
        for (int i = 0; i < groupCount; i++)
        {
            int next = PvfCodec.Size(groupTable, i * 8), inflated = PvfCodec.Size(groupTable, i * 8 + 4);
            // Group ends must strictly increase and stay within the body. Group i spans from the
            // previous end to its own end, so ends 100 and 250 give group 1 the range 100..250,
            // and an empty group is rejected.
            if (next <= previous || next > bodySize) throw new InvalidDataException("PVF 分块压缩范围无效");
            groups[i] = (next, inflated); previous = next;
        }
        entries = new(fileCount, new PvfPathKey.Comparer());
        Dictionary<string, string> directories = new(StringComparer.Ordinal);
        Dictionary<int, string> roots = [];
        for (int i = 0; i < fileCount; i++)
        {
            int record = i * 24;
            int rootRef = PvfCodec.I32(idx, record + 4);
            // Root strings are cached per StringID because many records share the same root.
            if (!roots.TryGetValue(rootRef, out string? root)) roots.Add(rootRef, root = strings.Resolve(rootRef));
            string folder = strings.Resolve(PvfCodec.I32(idx, record)), path = NormalizePath($"{root}/{folder}");
            int group = PvfCodec.Size(idx, record + 8), offset = PvfCodec.Size(idx, record + 12), size = PvfCodec.Size(idx, record + 16), type = PvfCodec.Size(idx, record + 20);
            // offset + size is computed in long and must fit inside the group's inflated size,
            // which keeps the slice in ReadEntry in range.
            if (path.Length == 0 || group >= groups.Length || offset + (long)size > groups[group].Inflated) throw new InvalidDataException($"PVF 文件范围无效: {path}");
            int split = path.LastIndexOf('/');
            ReadOnlySpan<char> directory = split < 0 ? [] : path.AsSpan(0, split);
            // Directory strings are interned, so entries in the same folder share one instance.
            // The span lookup avoids allocating a string for names already seen.
            if (!directories.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(directory, out string? stored)) directories.Add(stored = new(directory), stored);
            string name = path[(split + 1)..];
            // When two records normalize to the same path, the first is kept. FileCount can
            // therefore be lower than the header count.
            entries.TryAdd(new(stored, name), new(type, size, group, offset));
        }
    }

    /// <summary>Normalizes a path for archive lookups.</summary>
    public static string NormalizePath(string path) => PvfPath.Normalize(path);
    public bool Contains(string path) { EnsureOpen(); return TryFindEntry(NormalizePath(path), out _); }
    public PvfFile? FindFile(string path) { EnsureOpen(); string normalized = NormalizePath(path); return TryFindEntry(normalized, out Entry entry) ? new(normalized, entry.DataType, entry.Size) : null; }
    /// <exception cref="FileNotFoundException">No matching file exists.</exception>
    /// <exception cref="ObjectDisposedException">This archive has been disposed.</exception>
    private Entry FindEntry(string path) { EnsureOpen(); return TryFindEntry(NormalizePath(path), out Entry entry) ? entry : throw new FileNotFoundException("PVF 内文件不存在", path); }
    private bool TryFindEntry(string normalized, out Entry entry) => entries.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(normalized.AsSpan(), out entry);
    private ReadOnlySpan<byte> ReadEntry(Entry entry) => chunks.GetOrAdd(entry.Group, ReadChunk).AsSpan(entry.Offset, entry.Size);
    public byte[] ReadRaw(string path) => ReadEntry(FindEntry(path)).ToArray();

    /// <summary>Decompresses each referenced body group at most once while iterating all selected files.</summary>
    /// <remarks>Files are visited grouped by body chunk; each callback returns a fresh copy of the file bytes.</remarks>
    /// <exception cref="FileNotFoundException">A selected file does not exist.</exception>
    public void ScanRawFiles(IEnumerable<PvfFile> files, Action<PvfFile, Func<byte[]>> inspect)
    {
        EnsureOpen();
        // Grouping by chunk inflates each chunk at most once per scan. FindEntry throws for a
        // missing file during grouping, before any callback runs for that file's group.
        foreach (IGrouping<int, PvfFile> group in files.GroupBy(file => FindEntry(file.Path).Group))
        {
            // The chunk is inflated only if a callback asks for bytes. A cached copy is reused,
            // but a freshly read chunk is not added, so a full scan does not evict the cache.
            Lazy<byte[]> chunk = new(() => chunks.TryGet(group.Key, out byte[]? cached) ? cached! : ReadChunk(group.Key));
            foreach (PvfFile file in group)
            {
                Entry entry = FindEntry(file.Path);
                // Every call returns a new copy, so callers may keep or modify the array.
                inspect(file, () => { EnsureOpen(); return chunk.Value.AsSpan(entry.Offset, entry.Size).ToArray(); });
            }
        }
    }
    /// <exception cref="InvalidDataException">The file does not exist or is not a token script.</exception>
    /// <exception cref="ObjectDisposedException">This archive has been disposed.</exception>
    public PvfToken[] ReadTokens(string path) { EnsureOpen(); return TryFindEntry(NormalizePath(path), out var entry) && entry.DataType == 1 ? PvfTokenDecoder.Tokens(ReadEntry(entry)) : throw new InvalidDataException($"PVF 文件不是 token 脚本: {path}"); }

    /// <summary>Decodes a type 1 or 3 file, resolving StringIDs to text.</summary>
    /// <exception cref="FileNotFoundException">No matching file exists.</exception>
    /// <exception cref="InvalidDataException">The file exists but is not of type 1 or 3.</exception>
    /// <exception cref="ObjectDisposedException">This archive has been disposed.</exception>
    public string ReadText(string path) { EnsureOpen(); return texts.GetOrAdd(NormalizePath(path), DecodeText); }
    /// <summary>
    /// Decoded text is cached under the normalized path, so differently written paths share one
    /// entry.
    /// </summary>
    private string DecodeText(string path) { var entry = FindEntry(path); return entry.DataType is 1 or 3 ? PvfTokenDecoder.Text(ReadEntry(entry), entry.DataType, ResolveString) : throw new InvalidDataException($"PVF 文件不支持文本解码: {path}"); }

    /// <summary>Resolves one StringID.</summary>
    /// <exception cref="ObjectDisposedException">This archive has been disposed.</exception>
    public string ResolveString(int value) { EnsureOpen(); return strings!.Resolve(value); }

    private byte[] ReadChunk(int index)
    {
        EnsureOpen();
        // A group's compressed bytes run from the previous group's end to its own end, relative to
        // bodyOffset. Group 0 starts at 0.
        int start = index is 0 ? 0 : groups[index - 1].End; byte[] compressed = source.Read(bodyOffset + start, groups[index].End - start); PvfCodec.Crypt(compressed, protectedFormat ? "bODy" : "BodY", protectedFormat); return PvfCodec.Inflate(compressed, groups[index].Inflated);
    }
    private void EnsureOpen() => ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>Releases file handles, string references, and caches; enumerators then fail when they next resume.</summary>
    public void Dispose()
    {
        // Calling Dispose more than once has no further effect.
        if (disposed) return;
        disposed = true;
        source.Dispose();
        chunks.Clear();
        texts.Clear();
        entries.Clear();
        entries.TrimExcess();
        // Later ResolveString calls hit EnsureOpen before this null is dereferenced.
        strings = null;
    }

    private readonly record struct Entry(int DataType, int Size, int Group, int Offset);
}
