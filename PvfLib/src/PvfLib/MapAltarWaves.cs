/*
 * Reads a map's altar-wave declaration, which is either the blood pair of blocks or the ultimate
 * pair, each holding monster rows and phase rows. A first pass only counts open and close tags. It
 * uses those counts to pick the variant and to reject duplicates or mixes. The tokens are then
 * parsed as a PvfTokenDocument, and the two chosen sections are cut into fixed-width rows.
 * Monsters are built first because each phase row refers to a monster row by index.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System;
using System.Linq;

namespace PvfLib;

public sealed record PvfMapAltarWaves(bool Ultimate, ImmutableArray<PvfAltarMonster> Monsters, ImmutableArray<PvfAltarPhase> Phases);

public static class MapAltarWaves
{
    /// <summary>
    /// Returns null when none of the eight altar tags occur, so a map without an altar is not an
    /// error. Any other bad layout throws InvalidDataException.
    /// </summary>
    public static PvfMapAltarWaves? Read(IReadOnlyList<PvfToken> tokens, Func<int,string> resolve)
    {
        string[] names = ["blood monster","blood phase time","ultimate monster","ultimate phase time"];
        int[] openCounts = new int[4], closeCounts = new int[4];
        foreach (var token in tokens)
        {
            if (token.Type == PvfTokenType.Tag)
            {
                int index = resolve(token.Value).ToLowerInvariant() switch
                {
                    "[blood monster]" => 0,
                    "[blood phase time]" => 1,
                    "[ultimate monster]" => 2,
                    "[ultimate phase time]" => 3,
                    "[/blood monster]" => 4,
                    "[/blood phase time]" => 5,
                    "[/ultimate monster]" => 6,
                    "[/ultimate phase time]" => 7,
                    _ => -1,
                };
                if (index >= 4) closeCounts[index-4]++;
                else if (index >= 0) openCounts[index]++;
            }
        }
        if (openCounts.All(value=>value==0) && closeCounts.All(value=>value==0)) return null;
        // Any ultimate open tag selects the ultimate variant. A stray ultimate close tag on its
        // own leaves this false and then fails the pair check below.
        bool ultimate = openCounts[2] != 0 || openCounts[3] != 0;
        int expectedOffset = ultimate ? 2 : 0;
        for (int i=0;i<names.Length;i++)
        {
            // For example, ultimate gives an offset of 2. Slots 2 and 3 then need exactly one open
            // and one close tag each, while slots 0 and 1 must be absent, so a repeated block or a
            // leftover blood tag throws.
            int expected = i==expectedOffset || i==expectedOffset+1 ? 1 : 0;
            if (openCounts[i] != expected || closeCounts[i] != expected)
                throw new InvalidDataException("祭坛怪物与阶段块必须成对、唯一且完整闭合");
        }
        var sections = new PvfTokenDocument(tokens,resolve,null,true).Sections;
        ImmutableArray<PvfToken> Rows(string name)
        {
            var matches = sections.Where(row=>row.Name==name).ToArray();
            // The section must occur once, be a block and have no nested sections, because its
            // values are read as one flat cell list.
            if (matches.Length != 1 || matches[0] is not {IsBlock:true, Children:{IsEmpty:true}}) throw new InvalidDataException("祭坛声明不在地图顶层或包含未解析条件");
            return matches[0].Values;
        }
        var monsterCells = Rows(names[expectedOffset]);
        var rawPhases = Rows(names[expectedOffset+1]);
        if (monsterCells.Length == 0 || monsterCells.Length % 10 != 0 || monsterCells.Any(token=>token.Type != PvfTokenType.Integer))
            throw new InvalidDataException("祭坛怪物行必须为完整十整数");
        var monsters = ImmutableArray.CreateBuilder<PvfAltarMonster>(monsterCells.Length/10);
        for (int offset=0; offset<monsterCells.Length; offset+=10)
            monsters.Add(new PvfAltarMonster(monsterCells.Skip(offset).Take(10).Select(token=>token.Value).ToImmutableArray()));
        int width = ultimate ? 7 : 6;
        if (rawPhases.Length == 0 || rawPhases.Length % width != 0) throw new InvalidDataException("祭坛阶段行被截断或为空");
        var phases = ImmutableArray.CreateBuilder<PvfAltarPhase>(rawPhases.Length/width);
        for(int offset=0;offset<rawPhases.Length;offset+=width)
        {
            for (int col=0;col<6;col++) if ((col == 3 ? rawPhases[offset+col].Type is not (PvfTokenType.Integer or PvfTokenType.Float) : rawPhases[offset+col].Type != PvfTokenType.Integer)) throw new InvalidDataException("祭坛阶段字段类型错误");
            // Float tokens carry the bit pattern in Value, so the bits are reinterpreted. An
            // integer cell such as 2 becomes 2.0.
            float factor = rawPhases[offset+3].Type == PvfTokenType.Float
                ? BitConverter.Int32BitsToSingle(rawPhases[offset+3].Value)
                : rawPhases[offset+3].Value;
            // Cell 1 is a zero-based monster row index, so with three monster rows only 0 to 2
            // pass.
            if (!float.IsFinite(factor) || rawPhases[offset+1].Value<0 || rawPhases[offset+1].Value>=monsters.Count) throw new InvalidDataException("祭坛阶段浮点数或怪物索引无效");
            byte hell = 0;
            if (ultimate)
            {
                var difficulty = rawPhases[offset+6].Type==PvfTokenType.String ? resolve(rawPhases[offset+6].Value) : null;
                if (difficulty == null || difficulty.Length!=1 || difficulty[0] is < 'A' or > 'E') throw new InvalidDataException("极限祭坛难度标签必须为A至E");
                // A maps to 1 and E to 5, so "C" gives 3. Blood phases keep 0.
                hell = (byte)(difficulty[0]-'A'+1);
            }
            phases.Add(new PvfAltarPhase(rawPhases[offset].Value,rawPhases[offset+1].Value,rawPhases[offset+2].Value,factor,rawPhases[offset+4].Value,rawPhases[offset+5].Value,hell));
        }
        return new PvfMapAltarWaves(ultimate,monsters.MoveToImmutable(),phases.MoveToImmutable());
    }
}
