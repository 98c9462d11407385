/*
 * Reads AI character script tokens. MapRows splits them into eight-token spawn rows: positions
 * 0–3, 6 and 7 must be integers and become Values, and the strings at 4 and 5 are resolved into
 * Faction and Rank. MinimumInfo returns the tokens between the single [minimum info] tag and the
 * next tag, and rejects a section that is missing or repeated.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record PvfAiCharacterSpawn(ImmutableArray<int> Values, string Faction, string Rank);

public static class PvfAiCharacterScript
{
    /// <exception cref="InvalidDataException">The sequence is not an exact AIC row.</exception>
    public static ImmutableArray<PvfAiCharacterSpawn> MapRows(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        // Any count that is not a multiple of eight, such as 20, fails before any row is read; an
        // empty list gives no rows.
        if (tokens.Count % 8 != 0) throw new InvalidDataException("地图ai character不是完整八token行");
        var rows = ImmutableArray.CreateBuilder<PvfAiCharacterSpawn>();
        for (int i = 0; i < tokens.Count; i += 8)
        {
            if (Enumerable.Range(0, 4).Concat([6, 7]).Any(offset => tokens[i + offset].Type != PvfTokenType.Integer)
                || tokens[i + 4].Type != PvfTokenType.String || tokens[i + 5].Type != PvfTokenType.String) throw new InvalidDataException("地图ai character整数或字符串排列错误");
            rows.Add(new([.. Enumerable.Range(0, 4).Concat([6, 7]).Select(offset => tokens[i + offset].Value)], resolve(tokens[i + 4].Value), resolve(tokens[i + 5].Value)));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<PvfToken> MinimumInfo(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        ImmutableArray<PvfToken>? result = null;
        // After a match, i walks past the section's tokens and is then stepped back one, so the
        // loop's increment lands on the next tag and checks it too.
        for (int i = 0; i < tokens.Count; i++)
            if (tokens[i].Type == PvfTokenType.Tag && resolve(tokens[i].Value).Equals("[minimum info]", StringComparison.OrdinalIgnoreCase))
            { if (result is not null) throw new InvalidDataException("AIC最低信息重复"); int start = i = i + 1; while (i < tokens.Count && tokens[i].Type != PvfTokenType.Tag) i++; result = [.. tokens.Skip(start).Take(i - start)]; i--; }
        return result ?? throw new InvalidDataException("AIC缺少最低信息");
    }
}
