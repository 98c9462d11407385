/*
 * Reads a map's NPC placements. A tag-counting pass checks for a single [NPC] block, then the
 * parsed npc section's values are cut into five-cell rows of id, direction and three coordinates.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System;
using System.Linq;

namespace PvfLib;

public sealed record PvfMapNpc(int Id,string Direction,int X,int Y,int Z);

public static class MapNpcs
{
    public static ImmutableArray<PvfMapNpc> Read(IReadOnlyList<PvfToken> tokens, Func<int,string> resolve)
    {
        int opens = 0, closes = 0;
        foreach (var token in tokens)
        {
            if (token.Type != PvfTokenType.Tag) continue;
            var label = resolve(token.Value);
            if (label.Equals("[NPC]", StringComparison.OrdinalIgnoreCase)) opens++;
            if (label.Equals("[/NPC]", StringComparison.OrdinalIgnoreCase)) closes++;
        }
        // A map with no NPC tags yields an empty array. Tag matching ignores case.
        if (opens == 0 && closes == 0) return [];
        if (opens != 1 || closes != 1) throw new InvalidDataException("地图 NPC 块重复或缺少闭合标签");
        var document = new PvfTokenDocument(tokens, resolve, null, true);
        var rows = document.Sections.Where(row=>row.Name=="npc").ToArray();
        // The block must be a single section with no nested sections, because its values are read
        // flat.
        if (rows.Length != 1 || !rows[0].Children.IsEmpty) throw new InvalidDataException("地图 NPC 来源包含尚未解析的嵌套条件");
        var values = rows[0].Values;
        // Ten values give two NPCs, while seven throw. An empty block yields an empty array.
        if (values.Length % 5 != 0) throw new InvalidDataException("地图 NPC 行被截断");
        var builder = ImmutableArray.CreateBuilder<PvfMapNpc>();
        for(int i=0;i<values.Length;i+=5)
        {
            if (values[i].Type != PvfTokenType.Integer || values[i+1].Type != PvfTokenType.String
                || values[i+2].Type != PvfTokenType.Integer || values[i+3].Type != PvfTokenType.Integer
                || values[i+4].Type != PvfTokenType.Integer)
                throw new InvalidDataException("地图 NPC 行不是完整的编号、方向和三坐标");
            // The direction cell is a string index resolved to text.
            builder.Add(new PvfMapNpc(values[i].Value,resolve(values[i+1].Value),values[i+2].Value,values[i+3].Value,values[i+4].Value));
        }
        return builder.ToImmutable();
    }
}
