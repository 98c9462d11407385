/*
 * Reads special map objects from a flat token stream that has no surrounding block tags. Each
 * object is five integers, and the last of them gives how many typed child entries follow. The
 * Integers helper and the loop share one cursor, so every read advances the same position.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System;

namespace PvfLib;

public sealed record PvfMapSpecialChild(string Kind, ImmutableArray<int> Values);
public sealed record PvfMapSpecialObject(ImmutableArray<int> Values, ImmutableArray<PvfMapSpecialChild> Children);

public static class MapSpecialObjects
{
    public static ImmutableArray<PvfMapSpecialObject> Read(IReadOnlyList<PvfToken> tokens, Func<int,string> resolve)
    {
        var builder = ImmutableArray.CreateBuilder<PvfMapSpecialObject>();
        int i = 0;
        ImmutableArray<int> Integers(int count)
        {
            if (tokens.Count - i < count) throw new InvalidDataException("特殊对象整数行被截断");
            var result = ImmutableArray.CreateBuilder<int>(count);
            for(int k=0;k<count;k++) { if (tokens[i].Type != PvfTokenType.Integer) throw new InvalidDataException("特殊对象整数行的token类型无效"); result.Add(tokens[i++].Value); }
            return result.MoveToImmutable();
        }
        // An empty stream gives an empty array. Reading runs to the end, so trailing tokens must
        // form another whole object.
        while (i < tokens.Count)
        {
            var values = Integers(5);
            // Each child uses at least two tokens, either a kind and its close tag or a kind and
            // five integers, so the count is capped at half of what remains. With 12 tokens left,
            // at most 6 children are allowed.
            if (values[4] < 0 || values[4] > (tokens.Count - i)/2) throw new InvalidDataException("特殊被动对象的子数量越过资源块");
            var children = ImmutableArray.CreateBuilder<PvfMapSpecialChild>();
            for(int child=0;child<values[4];child++)
            {
                if (i >= tokens.Count || tokens[i].Type != PvfTokenType.String) throw new InvalidDataException("特殊对象子类型不是字符串");
                string kind = resolve(tokens[i++].Value);
                ImmutableArray<int> childValues;
                // The comparison is exact and case-sensitive. Integers are collected up to the
                // next non-integer token, which must be the string [/hellparty]. Six integers make
                // two triples, while four throw.
                if (kind == "[hellparty]")
                {
                    var subvalues = ImmutableArray.CreateBuilder<int>();
                    while (i < tokens.Count && tokens[i].Type == PvfTokenType.Integer) subvalues.Add(tokens[i++].Value);
                    if (subvalues.Count % 3 != 0 || i >= tokens.Count || tokens[i++].Type != PvfTokenType.String || resolve(tokens[i-1].Value) != "[/hellparty]") throw new InvalidDataException("特殊hellparty子块不成三元组或缺少闭合标签");
                    childValues = subvalues.ToImmutable();
                }
                else childValues = Integers(5);
                children.Add(new PvfMapSpecialChild(kind,childValues));
            }
            builder.Add(new PvfMapSpecialObject(values,children.ToImmutable()));
        }
        return builder.ToImmutable();
    }
}
