/*
 * Extracts the single root-level "[episode town]" block from a token stream and exposes its
 * optional return NPC, its guide quest list and all its child sections. Tag names are resolved,
 * trimmed and lowercased before matching. The block is sliced out and parsed on its own by
 * PvfTokenDocument. Any structural violation throws InvalidDataException, while input with neither
 * the opening nor the closing tag yields null.
 */
using System.Collections.Immutable;
using System.IO;
namespace PvfLib;
public sealed record TownEpisodeFile(int? ReturnNpc, ImmutableArray<int> GuideQuests, ImmutableArray<PvfTokenSection> Fields) {
    public static TownEpisodeFile? Parse(IReadOnlyList<PvfToken> tokens, Func<int,string> resolve) {
        var marks=tokens.Select((t,i)=>(t,i)).Where(row=>row.t.Type==PvfTokenType.Tag).Select(row=>(resolve(row.t.Value).Trim().ToLowerInvariant(),row.i)).ToArray();
        var starts=marks.Where(row=>row.Item1=="[episode town]").ToArray(); var ends=marks.Where(row=>row.Item1=="[/episode town]").ToArray();
        if(starts.Length==0&&ends.Length==0) return null;
        // A tag counts as a block opener only if its closing form appears somewhere in the file,
        // so tags that are never closed are not tracked for depth.
        if(starts.Length!=1||ends.Length!=1||ends[0].i<=starts[0].i) throw new InvalidDataException("剧情城镇块重复、缺失闭合或顺序非法"); var closes=marks.Where(row=>row.Item1.StartsWith("[/",StringComparison.Ordinal)).Select(row=>"["+row.Item1[2..]).ToHashSet(); var depth=new Stack<string>();
        foreach(var mark in marks.TakeWhile(row=>row.i<starts[0].i)) if(mark.Item1.StartsWith("[/",StringComparison.Ordinal)){ if(depth.Count==0||depth.Pop()!="["+mark.Item1[2..]) throw new InvalidDataException("剧情城镇前的块结构不匹配"); } else if(closes.Contains(mark.Item1)) depth.Push(mark.Item1);
        if(depth.Count!=0) throw new InvalidDataException("剧情城镇只能声明在根层");
        // The slice includes both tags: a start at index 4 and an end at 9 take 6 tokens.
        var document=new PvfTokenDocument(tokens.Skip(starts[0].i).Take(ends[0].i-starts[0].i+1).ToArray(),resolve); var episode=document.Sections; if(!document.Diagnostics.IsEmpty||episode.Length!=1||episode[0].Name!="episode town"||!episode[0].IsBlock||episode[0].Values.Length!=0) throw new InvalidDataException("剧情城镇必须为无值的闭合块");
        // A return NPC is optional, but if present it must appear once, with no children and
        // exactly one integer value.
        int? ret=null; var returnNpcs=episode[0].Children.Where(row=>row.Name=="return npc").ToArray(); if(returnNpcs.Length!=0) { if(returnNpcs is not [{Children.Length:0,Values:[{Type:PvfTokenType.Integer} npc]}]) throw new InvalidDataException("剧情城镇返回NPC必须为单个整数"); ret=npc.Value; }
        // Absent guide quests leave an empty array rather than failing.
        var quests=ImmutableArray<int>.Empty; var guideQuests=episode[0].Children.Where(row=>row.Name=="town go guide quest").ToArray(); if(guideQuests.Length!=0) { if(guideQuests is not [{IsBlock:true,Children.Length:0} node]||node.Values.Any(value=>value.Type!=PvfTokenType.Integer)) throw new InvalidDataException("剧情城镇引导任务必须为闭合整数列表"); quests=node.Values.Select(value=>value.Value).ToImmutableArray(); }
        return new TownEpisodeFile(ret,quests,episode[0].Children);
    }
}
