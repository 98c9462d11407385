/*
 * Exercises PvfArchive against archives built in memory by PvfBuilder from one four-file sample.
 * The tests cover both formats from a file and from bytes, path normalization and refusal, tokens
 * resolved through the string pool, raw scanning, and cache budgets. They also check disposal and
 * rejection of short, empty or truncated headers.
 */
using System.Text;

namespace PvfLib.Tests;

public class ArchiveTests
{
    /// <summary>
    /// The sample mixes two token scripts, one text file and one raw file with data type 7.
    /// Upper-case path characters let the tests check lowercasing.
    /// </summary>
    private static PvfBuilder Sample() => new PvfBuilder()
        .AddScript("Stackable/Skin.stk", "[stack limit] 10 [usable job] `[all]` [/usable job] [rate] 1.5")
        .AddText("etc/readme.txt", "说明 text")
        .Add("sound/a.ogg", 7, [1, 2, 3])
        .AddScript("equipment/b.equ", "[weight] 5");

    [Theory]
    [InlineData(false, "nkpi")]
    [InlineData(true, "protected_nkpi")]
    public void OpenReadsBothFormatsFromBytesAndFiles(bool protectedFormat, string format)
    {
        // The same bytes are written to a temp file and also opened directly, so both opening
        // paths must agree on every assertion.
        var bytes = Sample().Build(protectedFormat);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        try
        {
            using var file = PvfArchive.Open(path);
            using var memory = PvfArchive.OpenBytes(bytes);
            foreach (var archive in new[] { file, memory })
            {
                Assert.Equal((format, 4, 2), (archive.Format, archive.FileCount, archive.GroupCount));
                // Stored paths come back lowercased, so "Stackable/Skin.stk" is listed as
                // "stackable/skin.stk". Order() makes the check independent of enumeration order.
                Assert.Equal(["equipment/b.equ", "etc/readme.txt", "sound/a.ogg", "stackable/skin.stk"], archive.Files.Select(entry => entry.Path).Order());
                Assert.Equal(new PvfFile("sound/a.ogg", 7, 3), archive.FindFile("sound/a.ogg"));
                Assert.Equal([1, 2, 3], archive.ReadRaw("sound/a.ogg"));
                Assert.Equal("说明 text", archive.ReadText("etc/readme.txt"));
                // Script text is rendered from tokens with each tag on its own line after a
                // newline, and each value followed by a space. The float 1.5 prints as "1.50".
                Assert.Equal("\n[stack limit]\n10 \n[usable job]\n`[all]` \n[/usable job]\n\n[rate]\n1.50 ", archive.ReadText("stackable/skin.stk"));
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LookupsNormalizePathsAndRefuseEscapes()
    {
        using var archive = PvfArchive.OpenBytes(Sample().Build(false));
        // Backslashes, mixed case, "." and ".." segments, doubled slashes, surrounding spaces and
        // a trailing slash all resolve to the same stored path.
        foreach (var path in new[] { "Stackable\\SKIN.stk", "./stackable/../stackable//skin.stk", " /stackable/skin.stk/ " })
        {
            Assert.True(archive.Contains(path));
            Assert.Equal("stackable/skin.stk", archive.FindFile(path)?.Path);
        }
        Assert.False(archive.Contains("stackable/none.stk"));
        // A bare file name does not match a file inside a directory.
        Assert.Null(archive.FindFile("skin.stk"));
        // A path that climbs above the root throws, while a merely missing path returns false.
        Assert.Throws<InvalidDataException>(() => archive.Contains("../stackable/skin.stk"));
        Assert.Throws<FileNotFoundException>(() => archive.ReadRaw("stackable/none.stk"));
    }

    [Fact]
    public void TokensTextAndStringsResolveThroughThePool()
    {
        using var archive = PvfArchive.OpenBytes(Sample().Build(true));
        var tokens = archive.ReadTokens("stackable/skin.stk");
        // Seven tokens come from the sample script, in this order: tag, integer, tag, string, tag
        // (the closing tag), tag, float.
        Assert.Equal([3, 0, 3, 6, 3, 3, 2], tokens.Select(token => (int)token.Type));
        // Tags resolve with their brackets. The string token is wrapped in backticks here only so
        // all three expected values read as in the script.
        Assert.Equal(["[stack limit]", "[usable job]", "`[all]`"], new[] { tokens[0], tokens[2], tokens[3] }.Select(token => token.Type == PvfTokenType.String ? $"`{archive.ResolveString(token.Value)}`" : archive.ResolveString(token.Value)));
        // The ID -1 resolves to an empty string rather than throwing.
        Assert.Equal("", archive.ResolveString(-1));
        // ReadTokens rejects a text file and a missing path with InvalidDataException, while
        // ReadText on a missing path throws FileNotFoundException.
        Assert.Throws<InvalidDataException>(() => archive.ReadTokens("etc/readme.txt"));
        Assert.Throws<InvalidDataException>(() => archive.ReadTokens("stackable/none.stk"));
        Assert.Throws<InvalidDataException>(() => archive.ReadText("sound/a.ogg"));
        Assert.Throws<FileNotFoundException>(() => archive.ReadText("none.txt"));
    }

    [Fact]
    public void ScanVisitsEveryFileWithItsBytes()
    {
        using var archive = PvfArchive.OpenBytes(Sample().Build(false));
        var seen = new Dictionary<string, byte[]>();
        // The callback gets a delegate rather than the bytes, and invoking it yields the same
        // bytes as ReadRaw.
        archive.ScanRawFiles(archive.Files.ToArray(), (file, read) => seen.Add(file.Path, read()));
        Assert.Equal(4, seen.Count);
        Assert.Equal([1, 2, 3], seen["sound/a.ogg"]);
        Assert.Equal(archive.ReadRaw("stackable/skin.stk"), seen["stackable/skin.stk"]);
        // An unknown file in the scan list throws FileNotFoundException even though the callback
        // does nothing.
        Assert.Throws<FileNotFoundException>(() => archive.ScanRawFiles([new PvfFile("none", 1, 0)], (_, _) => { }));
    }

    [Fact]
    public void CachesKeepWithinTheirBudgets()
    {
        var bytes = Sample().Build(false);
        int chunk;
        // The chunk budget is the skin script's raw size plus the UTF-16 size of the readme text,
        // measured on a separate archive so that archive's cache does not count.
        using (var probe = PvfArchive.OpenBytes(bytes)) chunk = probe.ReadRaw("stackable/skin.stk").Length + Encoding.Unicode.GetByteCount("说明 text");
        // With zero budgets, reads still succeed but nothing stays cached.
        using (var archive = PvfArchive.OpenBytes(bytes, new() { ChunkCacheBytes = 0, TextCacheBytes = 0 }))
        {
            archive.ReadText("stackable/skin.stk");
            archive.ReadRaw("equipment/b.equ");
            Assert.Equal((0, 0L, 0L), (archive.CachedChunks, archive.CachedChunkBytes, archive.CachedTextBytes));
        }
        // The budget is at least 64 bytes and sized around one chunk, so after two raw reads
        // exactly one chunk remains cached.
        using (var archive = PvfArchive.OpenBytes(bytes, new() { ChunkCacheBytes = Math.Max(64, chunk), TextCacheBytes = 200 }))
        {
            archive.ReadRaw("stackable/skin.stk");
            archive.ReadRaw("equipment/b.equ");
            Assert.Equal(1, archive.CachedChunks);
            Assert.InRange(archive.CachedChunkBytes, 1, Math.Max(64, chunk));
            archive.ReadText("stackable/skin.stk");
            archive.ReadText("etc/readme.txt");
            Assert.InRange(archive.CachedTextBytes, 1, 200);
        }
        // A negative budget is rejected when the archive is opened.
        Assert.Throws<ArgumentOutOfRangeException>(() => PvfArchive.OpenBytes(bytes, new() { ChunkCacheBytes = -1 }));
    }

    [Fact]
    public void DisposedArchivesAndBadHeadersAreRefused()
    {
        var archive = PvfArchive.OpenBytes(Sample().Build(false));
        // The enumerator is started before disposal, so the archive must also invalidate
        // iterations already in progress.
        var files = archive.Files.GetEnumerator();
        files.MoveNext();
        archive.Dispose();
        Assert.Throws<ObjectDisposedException>(() => archive.ReadRaw("sound/a.ogg"));
        Assert.Throws<ObjectDisposedException>(() => archive.ResolveString(0));
        Assert.Throws<ObjectDisposedException>(() => files.MoveNext());
        // A 47-byte buffer and a 64-byte buffer, both all zeros, are each rejected as invalid
        // data.
        Assert.Throws<InvalidDataException>(() => PvfArchive.OpenBytes(new byte[47]));
        Assert.Throws<InvalidDataException>(() => PvfArchive.OpenBytes(new byte[64]));
        var truncated = Sample().Build(true);
        // Dropping the last 10 bytes of a valid archive is detected when it is opened.
        Assert.Throws<InvalidDataException>(() => PvfArchive.OpenBytes(truncated.AsSpan(0, truncated.Length - 10)));
        Assert.Throws<FileNotFoundException>(() => PvfArchive.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pvf")));
    }
}
