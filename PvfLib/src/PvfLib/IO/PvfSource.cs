/*
 * Handles paths and raw reads for a PVF archive. PvfPath.Normalize lowercases a path, turns
 * backslashes into slashes and resolves empty, "." and ".." segments. PvfPathKey splits a
 * normalized path at its last slash into directory and name, and its Comparer lets a dictionary
 * keyed by PvfPathKey be searched with a character span. PvfSource returns bounds-checked byte
 * ranges, read either from a read-only file handle or from an in-memory copy.
 */
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;
using PvfLib.Caching;
using PvfLib.Format;

namespace PvfLib.IO;

internal static class PvfPath
{
    internal static string Normalize(string path)
    {
        // Example: " Data\Foo/./Bar.txt " becomes "data/foo/./bar.txt" here, and the slow path
        // below turns it into "data/foo/bar.txt".
        var trimmed = path.Trim().Replace('\\', '/').ToLowerInvariant().Trim('/');
        var canonical = true;
        // Fast path: a path with no empty, "." or ".." segment is returned as trimmed, without
        // splitting.
        for (var start = 0; start < trimmed.Length;)
        {
            var slash = trimmed.IndexOf('/', start);
            var end = slash < 0 ? trimmed.Length : slash;
            var part = trimmed.AsSpan(start, end - start);
            if (part.IsEmpty || part.SequenceEqual(".".AsSpan()) || part.SequenceEqual("..".AsSpan()))
            {
                canonical = false;
                break;
            }
            start = end + 1;
        }
        if (canonical) return trimmed;

        var parts = new List<string>();
        foreach (var part in trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
            {
                // A ".." with nothing left to drop would go above the root and throws. For
                // example, "a/../.." fails and "a/../b" gives "b".
                if (parts.Count == 0) throw new InvalidDataException("PVF 路径越过归档根");
                parts.RemoveAt(parts.Count - 1);
            }
            else if (part != ".") parts.Add(part);
        }
        return string.Join('/', parts);
    }
}

internal readonly record struct PvfPathKey(string Directory, string Name)
{
    internal string Path => Directory.Length == 0 ? Name : Directory + '/' + Name;

    internal sealed class Comparer :
        IEqualityComparer<PvfPathKey>,
        IAlternateEqualityComparer<ReadOnlySpan<char>, PvfPathKey>
    {
        public bool Equals(PvfPathKey left, PvfPathKey right) => left == right;
        /// <summary>
        /// These hashes must match the span overloads below, so that a span lookup finds entries
        /// that were added as strings.
        /// </summary>
        public int GetHashCode(PvfPathKey key) => HashCode.Combine(
            string.GetHashCode(key.Directory.AsSpan(), StringComparison.Ordinal),
            string.GetHashCode(key.Name.AsSpan(), StringComparison.Ordinal));
        public bool Equals(ReadOnlySpan<char> path, PvfPathKey key)
        {
            var slash = path.LastIndexOf('/');
            // A path with no slash gets an empty directory, which matches how Path leaves out the
            // slash for names at the root.
            var parent = slash >= 0 ? path[..slash] : [];
            return parent.SequenceEqual(key.Directory.AsSpan()) && path[(slash + 1)..].SequenceEqual(key.Name.AsSpan());
        }
        public int GetHashCode(ReadOnlySpan<char> path)
        {
            var slash = path.LastIndexOf('/');
            var parent = slash >= 0 ? path[..slash] : [];
            return HashCode.Combine(string.GetHashCode(parent, StringComparison.Ordinal), string.GetHashCode(path[(slash + 1)..], StringComparison.Ordinal));
        }
        public PvfPathKey Create(ReadOnlySpan<char> path)
        {
            var slash = path.LastIndexOf('/');
            // Splits the span the same way as the span Equals and GetHashCode, so a key created
            // from a span compares equal to later span lookups.
            return new PvfPathKey((slash >= 0 ? path[..slash] : []).ToString(), path[(slash + 1)..].ToString());
        }
    }
}

/// <summary>PVF 源文件句柄；流只表达随机读取，不暴露任何磁盘写入 API。</summary>
internal sealed class PvfSource : IDisposable
{
    private readonly SafeFileHandle? handle;
    private byte[]? bytes;
    private bool disposed;
    public long Length { get; }

    public PvfSource(string path)
    {
        // The handle is opened for shared reading with a random-access hint, and it is disposed if
        // reading the length throws.
        handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        try { Length = RandomAccess.GetLength(handle); }
        catch { handle.Dispose(); throw; }
    }

    public PvfSource(ReadOnlySpan<byte> data)
    {
        bytes = data.ToArray();
        Length = bytes.Length;
    }

    public byte[] Read(int offset, int length)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The sum is done as a long so that offset + length cannot overflow int before it is
        // compared with Length.
        if (offset < 0 || length < 0 || (long)offset + length > Length)
            throw new InvalidDataException("PVF 读取范围越界");
        if (bytes is not null) return bytes.AsSpan(offset, length).ToArray();
        var data = GC.AllocateUninitializedArray<byte>(length, false);
        // RandomAccess.Read may return fewer bytes than requested, so the read loops. A zero read
        // means the file is now shorter than Length.
        for (var done = 0; done < length;)
        {
            var read = RandomAccess.Read(handle!, data.AsSpan(done), offset + (long)done);
            if (read == 0) throw new EndOfStreamException("PVF 文件被截断");
            done += read;
        }
        return data;
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing, and every later Read throws ObjectDisposedException.
        if (disposed) return;
        disposed = true;
        handle?.Dispose();
        bytes = null;
    }
}
