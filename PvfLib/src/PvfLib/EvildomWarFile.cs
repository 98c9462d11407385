using System.Collections.Immutable;
using System.IO;

namespace PvfLib;

/// <summary>An Evildom war resource: its dungeon list, party member counts, waiting areas and entry limits.</summary>
public sealed record EvildomWarFile(ImmutableArray<int> Dungeons, ImmutableArray<int> PartyMembers, ImmutableArray<int> WaitingArea, int LimitTime, int IncountDungeon, int DailyLimit, int WeeklyLimit, int NeedFatigue) {
    /// <summary>Parses the token stream; every field must appear exactly once and hold only integers.</summary>
    public static EvildomWarFile Parse(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve) {
        var document = new PvfTokenDocument(tokens, resolve);
        // Any structural diagnostic aborts the parse.
        if (!document.Diagnostics.IsEmpty) throw new InvalidDataException("魔界大战资源块未闭合");
        return new(RequiredMany("dungeon list"), RequiredMany("party member count"), RequiredMany("waiting area"), RequiredOne("limit time"), RequiredOne("incount dungeon index"), RequiredOne("limit daily enter count"), RequiredOne("limit weekly enter count"), RequiredOne("need fatigue"));

        // Exactly one section, with no children and only integers; an empty value list is
        // accepted.
        ImmutableArray<int> RequiredMany(string name) { var sec=document.Sections.Where(row => row.Name==name).ToArray();if(sec is not [var row]||row.Children.Length>0||row.Values.Any(t=>t.Type!=PvfTokenType.Integer))throw new InvalidDataException($"魔界大战字段缺失、重复或包含非整数: {name}");return row.Values.Select(t=>t.Value).ToImmutableArray(); }
        // Same checks as RequiredMany, plus exactly one value.
        int RequiredOne(string name){var v=RequiredMany(name);return v is [var x]?x:throw new InvalidDataException($"魔界大战单值字段宽度无效: {name}");}
    }
}
