/*
 * Parses a strictly nested layout into records of the same shape: creature growth group sections
 * hold convert type children, which hold convert info rows. Any section with an unexpected name or
 * value layout throws InvalidDataException. Section names are compared exactly, including case.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>
/// Type and ItemId come from the two integers of a convert type declaration. Rows holds one integer
/// array per convert info child, in order.
/// </summary>
public sealed record CreatureGroupConversion(
    int Type,
    int ItemId,
    ImmutableArray<ImmutableArray<int>> Rows);

public sealed record CreatureGrowthGroup(
    int Id,
    ImmutableArray<CreatureGroupConversion> Conversions);

public sealed record CreatureGroupFile(
    ImmutableArray<CreatureGrowthGroup> Groups)
{
    public static CreatureGroupFile Parse(
        IReadOnlyList<PvfToken> tokens,
        Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve);
        var groups = ImmutableArray.CreateBuilder<CreatureGrowthGroup>();
        foreach (var group in document.Sections)
        {
            // Every document section must be a group. Groups keep their listed order, and groups
            // with repeated ids are all kept.
            if (group.Name != "creature growth group" || group.Values is not [{ Type: PvfTokenType.Integer } id])
            {
                throw new InvalidDataException("宠物转换组必须声明单个整数编号");
            }
            var conversions = ImmutableArray.CreateBuilder<CreatureGroupConversion>();
            foreach (var child in group.Children)
            {
                if (child.Name != "convert type" || child.Values is not [{ Type: PvfTokenType.Integer } type, { Type: PvfTokenType.Integer } item])
                {
                    throw new InvalidDataException("宠物转换类型必须声明类型和道具编号");
                }
                var rows = ImmutableArray.CreateBuilder<ImmutableArray<int>>();
                foreach (var convert in child.Children)
                {
                    // A convert info row may be empty, because Any over no values is false, but it
                    // may not have children of its own.
                    if (convert.Name != "convert info" || !convert.Children.IsEmpty ||
                        convert.Values.Any(value => value.Type != PvfTokenType.Integer))
                    {
                        throw new InvalidDataException("宠物转换行必须为完整整数数组");
                    }
                    rows.Add(convert.Values.Select(value => value.Value).ToImmutableArray());
                }
                conversions.Add(new CreatureGroupConversion(type.Value, item.Value, rows.ToImmutable()));
            }
            groups.Add(new CreatureGrowthGroup(id.Value, conversions.ToImmutable()));
        }
        return new CreatureGroupFile(groups.ToImmutable());
    }
}
