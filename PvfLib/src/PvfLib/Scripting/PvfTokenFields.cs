/*
 * Indexes a PVF token array by tag. For each requested tag, the constructor records the run of
 * tokens between that tag and the next Tag token. PvfFieldValues then reads those runs as arrays,
 * or as single tokens, of one required type. Every failed lookup and every type or count mismatch
 * is recorded by name, and UnsupportedFields reports each name once.
 */
using System.Buffers.Binary;

namespace PvfLib.Scripting;

/// <summary>PVF 脚本按 `[tag]` 标签索引字段，解析过程不执行任何脚本。</summary>
internal sealed class PvfTokenFields
{
    private readonly PvfToken[] tokens;
    private readonly Dictionary<string, (int Start, int Length)> fields = new(StringComparer.Ordinal);
    private readonly List<string> unsupported = [];

    internal PvfTokenFields(PvfToken[] tokens, Func<int, string> resolve, params ReadOnlySpan<string> tags)
    {
        this.tokens = tokens;
        for (var index = 0; index < tokens.Length; index++)
        {
            if (tokens[index].Type != PvfTokenType.Tag) continue;
            var value = resolve(tokens[index].Value);
            // A tag token only counts if it resolves to a bracketed string such as "[name]" whose
            // inner name was requested.
            if (value.Length < 2 || value[0] != '[' || value[^1] != ']') continue;
            var tag = value[1..^1];
            if (!tags.Contains(tag)) continue;
            var start = ++index;
            while (index < tokens.Length && tokens[index].Type != PvfTokenType.Tag) index++;
            // A tag that appears twice gets start -1, so TryGet treats it as missing.
            if (!fields.TryAdd(tag, (start, index - start))) fields[tag] = (-1, 0);
            // Steps back so that the loop's increment lands on the next Tag token.
            index--;
        }
    }

    internal bool TryGet(string name, out ReadOnlySpan<PvfToken> values)
    {
        if (fields.TryGetValue(name, out var location) && location.Start >= 0)
        {
            values = new ReadOnlySpan<PvfToken>(tokens, location.Start, location.Length);
            return true;
        }
        Unsupported(name);
        values = [];
        return false;
    }

    internal void Unsupported(string name) => unsupported.Add(name);
    internal IReadOnlyList<string> UnsupportedFields => unsupported.Distinct(StringComparer.Ordinal).ToArray().AsReadOnly();
}

/// <summary>读取同一类型 token 组成的字段值；类型或数量不符时记为不支持的字段。</summary>
internal static class PvfFieldValues
{
    internal static PvfToken[]? Read(PvfTokenFields fields, string tag, byte type)
    {
        if (!fields.TryGet(tag, out var values)) return null;
        if (values.ToArray() is var array && array.All(value => value.Type == type)) return array;
        fields.Unsupported(tag);
        return null;
    }

    internal static PvfToken? Single(PvfTokenFields fields, string tag, byte type)
    {
        var values = Read(fields, tag, type);
        // Succeeds only with exactly one token. An empty field or several tokens are recorded as
        // unsupported, and a null from Read was already recorded there.
        if (values is null or [_]) return values?[0];
        fields.Unsupported(tag);
        return null;
    }
}
