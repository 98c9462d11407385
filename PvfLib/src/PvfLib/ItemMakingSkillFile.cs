/*
 * Parses the item-making proficiency resource from PVF tokens, throwing InvalidDataException on
 * any structural problem. The local Values helper checks one named section and returns its
 * integers. Parse slices those integers into fixed-width groups: pairs for limits, and rows of
 * seven for upgrades.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>制作熟练度经验上限：点数与角色等级成对声明。</summary>
public sealed record ItemMakingLimit(int Points, int CharacterLevel);

/// <summary>熟练度升级组：普通与稀有各自的最小值、最大值与权重。</summary>
public sealed record ItemMakingUpgrade(
    int Level, int CommonMinimum, int CommonMaximum, int CommonWeight,
    int RareMinimum, int RareMaximum, int RareWeight);

/// <summary>
/// 制作熟练度资源由经验上限、经验基数与范围、配方等级差与升级组组成。
/// </summary>
public sealed record ItemMakingSkillFile(
    ImmutableArray<ItemMakingLimit> Limits, int ExperienceBase, int ExperienceRange,
    int RecipeLevelGap,
    ImmutableArray<ItemMakingUpgrade> Upgrades) {
    /// <summary>解析制作熟练度资源，字段缺失或重复时抛出异常。</summary>
    public static ItemMakingSkillFile Parse(PvfToken[] tokens, Func<int, string> resolve) {
        var document = new PvfTokenDocument(tokens, resolve);
        // Any diagnostic stops parsing before any field is read.
        if (!document.Diagnostics.IsEmpty) throw new InvalidDataException("制作熟练度资源结构无效");
        var limits = Values("itemmaking exp limit", 2);
        var scalar = Values("itemmaking exp", 2); var level = Values("itemmaking level limit", 1);
        var upgrades = Values("upgrade with compound", 7);
        // Values only guarantees a multiple of the width, so exact counts are checked here; four
        // values under "itemmaking exp" would pass Values but fail this check.
        if (scalar.Length != 2 || level.Length != 1) throw new InvalidDataException("制作熟练度标量重复");
        // Values 10 20 30 40 become limits (10,20) and (30,40). scalar[0] and scalar[1] become the
        // base and range, and level[0] becomes the gap.
        return new(ImmutableArray.ToImmutableArray(Enumerable.Range(0, limits.Length / 2)
            .Select(i => new ItemMakingLimit(limits[i * 2], limits[i * 2 + 1]))),
            scalar[0], scalar[1], level[0], ImmutableArray.ToImmutableArray(Enumerable.Range(0, upgrades.Length / 7)
            .Select(i => new ItemMakingUpgrade(upgrades[i * 7], upgrades[i * 7 + 1],
                upgrades[i * 7 + 2], upgrades[i * 7 + 3], upgrades[i * 7 + 4], upgrades[i * 7 + 5],
                upgrades[i * 7 + 6]))));
        int[] Values(string name, int width) {
            var fields = document.Sections.Where(section => section.Name == name).ToArray();
            // The section must appear exactly once, have no children, be non-empty, have a length
            // that is a multiple of width, and hold only integers. Otherwise the thrown message
            // names the section.
            if (fields is not [{ Children.Length: 0, Values.IsEmpty: false } field]
                || field.Values.Length % width != 0 || field.Values.Any(value => value.Type != PvfTokenType.Integer))
                throw new InvalidDataException($"制作熟练度字段不完整：{name}");
            return field.Values.Select(value => value.Value).ToArray();
        }
    }
}
