/*
 * Static readers that turn a flat PvfTokenSection into typed rows for random-option tables. The
 * fixed-width tables (type rows of 6 integers, cost rows of 3, range rows of 4) go through
 * Integers, which requires no child sections and only integer values, then slice the values by
 * that stride. Groups reads variable-length rows with a cursor, and ValueRatios accepts either
 * integer or float bounds. Every check goes through Require, which throws the same
 * InvalidDataException for any count or token-type mismatch.
 */
using System.Collections.Immutable;
using System.IO;

namespace PvfLib;

public readonly record struct RandomOptionTypeRow(int Rarity, int ItemType, int Level, ImmutableArray<int> Weights);

public readonly record struct RandomOptionGroupRow(int Rarity, int ItemType, string Part, int OptionType, ImmutableArray<int> Groups, ImmutableArray<int> Weights);

public readonly record struct RandomOptionModificationCostRow(int Level, int CommonGold, int UniqueGold);

public readonly record struct RandomOptionRangeRow(int Rarity, int OptionType, int Minimum, int Maximum);

/// <summary>三元值容器</summary>
public readonly record struct RandomOptionValueRatio(float Lower, float Upper, int Weight);

public static class RandomOptionFiles
{
    /// <summary>
    /// Each row is six integers: rarity, item type and level, then three weights. A section of 12
    /// integers gives two rows, and one of 13 throws.
    /// </summary>
    public static ImmutableArray<RandomOptionTypeRow> Types(PvfTokenSection section)
    {
        var values = Integers(section);
        Require(values.Length % 6 == 0);
        return Enumerable.Range(0, values.Length / 6).Select(row => row * 6).Select(at =>
            new RandomOptionTypeRow(values[at], values[at + 1], values[at + 2], [values[at + 3], values[at + 4], values[at + 5]])).ToImmutableArray();
    }

    public static ImmutableArray<RandomOptionGroupRow> Groups(PvfTokenSection section, Func<int, string> resolve)
    {
        Require(section.Children.IsEmpty);
        var values = section.Values;
        var result = ImmutableArray.CreateBuilder<RandomOptionGroupRow>();
        var at = 0;
        // Reads the integer token at the cursor and advances the cursor. It throws if the cursor
        // is past the end or the token is not an integer.
        int Integer()
        {
            Require(at < values.Length && values[at].Type == PvfTokenType.Integer);
            return values[at++].Value;
        }
        // A row is rarity, item type, a string part, option type and count, then count group ids
        // followed by count weights. For example, a count of 2 consumes four more integers.
        while (at < values.Length)
        {
            var rarity = Integer();
            var itemType = Integer();
            Require(at < values.Length && values[at].Type == PvfTokenType.String);
            var part = resolve(values[at++].Value);
            var optionType = Integer();
            var count = Integer();
            // Count must be between 1 and 255, and the remaining tokens must cover both lists
            // before any are read, so a truncated row fails here rather than partway through.
            Require(count > 0 && count <= byte.MaxValue && values.Length - at >= count * 2);
            var groups = ImmutableArray.CreateBuilder<int>(count);
            var weights = ImmutableArray.CreateBuilder<int>(count);
            // All group ids come first and all weights after them; the two lists are not
            // interleaved.
            for (var group = 0; group < count; group++) groups.Add(Integer());
            for (var weight = 0; weight < count; weight++) weights.Add(Integer());
            // MoveToImmutable needs each builder to hold exactly its capacity, which holds because
            // exactly count items were added to each.
            result.Add(new RandomOptionGroupRow(rarity, itemType, part, optionType, groups.MoveToImmutable(), weights.MoveToImmutable()));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Each row is three integers: level, common gold and unique gold.
    /// </summary>
    public static ImmutableArray<RandomOptionModificationCostRow> ModificationCosts(PvfTokenSection section)
    {
        var values = Integers(section);
        Require(values.Length % 3 == 0);
        return Enumerable.Range(0, values.Length / 3).Select(row => row * 3).Select(at =>
            new RandomOptionModificationCostRow(values[at], values[at + 1], values[at + 2])).ToImmutableArray();
    }

    /// <summary>
    /// Each row is four integers: rarity, option type, minimum and maximum. Nothing checks that
    /// minimum does not exceed maximum.
    /// </summary>
    public static ImmutableArray<RandomOptionRangeRow> Ranges(PvfTokenSection section)
    {
        var values = Integers(section);
        Require(values.Length % 4 == 0);
        return Enumerable.Range(0, values.Length / 4).Select(row => row * 4).Select(at =>
            new RandomOptionRangeRow(values[at], values[at + 1], values[at + 2], values[at + 3])).ToImmutableArray();
    }

    public static ImmutableArray<RandomOptionValueRatio> ValueRatios(PvfTokenSection section)
    {
        // Float tokens carry IEEE single-precision bits in their int Value, which
        // Int32BitsToSingle reinterprets. Integer tokens are converted numerically, so 3 becomes
        // 3.0f.
        static float Number(PvfToken token) => token.Type == PvfTokenType.Float ? BitConverter.Int32BitsToSingle(token.Value) : token.Value;
        // The length is checked up front, so reading at + 1 and at + 2 in the loop stays in range.
        Require(section.Children.IsEmpty && section.Values.Length % 3 == 0);
        var values = section.Values;
        var result = ImmutableArray.CreateBuilder<RandomOptionValueRatio>();
        for (var at = 0; at < values.Length; at += 3)
        {
            // The lower and upper bounds may each be integer or float, but the weight must be an
            // integer.
            Require((values[at].Type is PvfTokenType.Integer or PvfTokenType.Float) &&
                (values[at + 1].Type is PvfTokenType.Integer or PvfTokenType.Float) && values[at + 2].Type == PvfTokenType.Integer);
            result.Add(new RandomOptionValueRatio(Number(values[at]), Number(values[at + 1]), values[at + 2].Value));
        }
        return result.ToImmutable();
    }

    private static int[] Integers(PvfTokenSection section)
    {
        Require(section.Children.IsEmpty && section.Values.All(token => token.Type == PvfTokenType.Integer));
        return section.Values.Select(token => token.Value).ToArray();
    }

    /// <summary>
    /// One message covers every failure, so the exception does not say which field or row was
    /// wrong.
    /// </summary>
    private static void Require(bool valid)
    {
        if (!valid) throw new InvalidDataException("随机属性脚本字段数量或token类型无效");
    }
}
