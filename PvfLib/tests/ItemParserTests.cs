/*
 * Runs each item-related parser on small inline scripts and checks both the values read and the
 * failure behaviour. Some parsers collect diagnostics in order and keep going, while others throw
 * InvalidDataException. The covered parsers are upgrade chronicles, experience and recovery
 * consumables, item and expert recipes, item-making skills, creatures and creature groups, runes,
 * skins, random-option rows and amplification rows. Row-level readers are fed a single token
 * section built by the Section helper.
 */
namespace PvfLib.Tests;

/// <summary>Item, recipe, creature, rune and option scripts.</summary>
public class ItemParserTests
{
    /// <summary>
    /// Tokenizes the text and passes the tokens and the string resolver to the parser under test.
    /// Parsers with this two-argument shape can be passed as method groups.
    /// </summary>
    private static T Parse<T>(string text, Func<PvfToken[], Func<int, string>, T> parse)
    {
        var script = new Script(text);
        return parse(script.Tokens, script.Resolve);
    }

    /// <summary>
    /// Requires the script to produce exactly one top-level section, and hands back the resolver
    /// for readers that must turn string tokens into text.
    /// </summary>
    private static PvfTokenSection Section(string text, out Func<int, string> resolve)
    {
        var script = new Script(text);
        resolve = script.Resolve;
        return Assert.Single(new PvfTokenDocument(script.Tokens, script.Resolve).Sections);
    }

    [Fact]
    public void UpgradeChronicleReadsGroupsAndReportsIncompleteOnes()
    {
        // There are three groups. The first is valid, the second has no index, and the third has a
        // two-value input that is not a triple. Only the first survives, and diagnostics follow
        // group order.
        var file = Parse("[emancipate group] 1 [input item] 10 1 2 [/input item] [output item] 20 2 [/output item] [/emancipate group] [emancipate group] [input item] [/input item] [output item] [/output item] [/emancipate group] [emancipate group] 3 [input item] 10 1 [/input item] [output item] 20 2 [/output item] [/emancipate group]", (tokens, resolve) => UpgradeChronicleFile.Parse(4, "a.chr", tokens, resolve));
        var group = Assert.Single(file.Groups);
        // Input `10 1 2` becomes item 10, count 1, slot 2. Output `20 2` gets slot 0.
        Assert.Equal((1, new EmancipateEntry(10, 1, 2), new EmancipateEntry(20, 2, 0)), (group.Index, Assert.Single(group.Inputs), Assert.Single(group.Outputs)));
        Assert.Equal(["设计图配方组缺少序号", "设计图配方组的输入输出声明不完整"], file.Diagnostics.ToArray());
    }

    [Fact]
    public void ExperienceConsumableReadsEffectCoolGroupAndJobs()
    {
        // [levelUp] takes a single parameter, and the impossible-jobs block supplies the excluded
        // jobs.
        var file = Parse("[stackable type] `[exp]` 0 [increase status type] `[levelUp]` 5 [cooltime group] 3 [impossible jobs] `[priest]` [/impossible jobs]", (tokens, resolve) => ExperienceConsumableFile.Parse(1, "a.stk", tokens, resolve));
        Assert.Equal(("[levelUp]", 5, 3, "[priest]"), (file.Effect.Label, Assert.Single(file.Effect.Parameters), file.CoolGroup, Assert.Single(file.ExcludedJobs)));
        Assert.Equal("[exp]", file.Stackable.TypeDeclaration.Label);
        Assert.Empty(file.Diagnostics);
        // [levelUpByTable] accepts six parameters. The repeated cooltime group leaves CoolGroup
        // null and adds a duplicate diagnostic and an invalid-group diagnostic, in that order.
        var table = Parse("[stackable type] `[exp]` 0 [increase status type] `[levelUpByTable]` 1 2 3 4 5 6 [cooltime group] -1 [cooltime group] 2", (tokens, resolve) => ExperienceConsumableFile.Parse(1, "a.stk", tokens, resolve));
        Assert.Equal(6, table.Effect.Parameters.Count);
        Assert.Null(table.CoolGroup);
        Assert.Equal(["重复经验物品字段：cooltime group", "经验物品冷却组无效"], table.Diagnostics.ToArray());
        // Two values under [levelUp] are neither a single value nor a full table, so only a
        // diagnostic is recorded.
        var broken = Parse("[stackable type] `[exp]` 0 [increase status type] `[levelUp]` 5 6", (tokens, resolve) => ExperienceConsumableFile.Parse(1, "a.stk", tokens, resolve));
        Assert.Equal(["经验增量声明不是单值或完整等级表"], broken.Diagnostics.ToArray());
    }

    [Fact]
    public void RecoveryConsumableReadsEveryDeclaration()
    {
        // This covers every recovery declaration in one script. Missing fields such as mp recovery
        // stay null.
        const string text = "[stackable type] `[recovery]` 0 [cool time] 1000 [cooltime group] 2 [sub type] 1 [total usable count] 3 [hp recovery] `[percent]` 50 0 `[myself]` [stat change duration] 60000 `myself` [effect maintenance] 1 0 1 1 [cooltime maintenance] 1 1 0 [exp bonus rate] 1.5 [quest exp bonus rate] 2 [limit dungeon] 10 11";
        var file = Parse(text, (tokens, resolve) => RecoveryConsumableFile.Parse(7, "a.stk", tokens, resolve));
        Assert.Equal((1000, 2, 1, 3), (file.CoolTime, file.CoolGroup, file.SubType, file.TotalUsableCount));
        Assert.Equal(new RecoveryDeclaration("[percent]", 50, 0, "[myself]"), file.HpRecovery);
        Assert.Null(file.MpRecovery);
        Assert.Equal(new StatChangeDurationDeclaration(60000, "myself", null), file.StatChangeDuration);
        // The experience bonus time comes from the stat change duration of 60000. Maintenance
        // flags pack in order starting from the lowest bit: `1 0 1 1` gives 1+4+8 = 13, and `1 1
        // 0` gives 3. Rates become permille, so 1.5 is 1500 and 2 is 2000.
        Assert.Equal((60000, (byte)13, (byte)3, 1500, 2000), (file.ExpBonusMilliseconds, file.EffectMaintenance, file.CooltimeMaintenance, file.ExpBonusPermille, file.QuestExpBonusPermille));
        Assert.Equal([10, 11], file.LimitDungeons.ToArray());
        Assert.Empty(file.Diagnostics);
        // A duplicated cool time yields both a duplicate and an incomplete diagnostic. Hp recovery
        // with one value, the flag tuple containing 2, and the exp bonus rate each add their own
        // diagnostic, in the asserted order.
        var broken = Parse("[stackable type] `[recovery]` 0 [cool time] 1 [cool time] 2 [hp recovery] 1 [exp bonus rate] 11 [effect maintenance] 1 2 0 0", (tokens, resolve) => RecoveryConsumableFile.Parse(7, "a.stk", tokens, resolve));
        Assert.Equal(["重复恢复物品字段：cool time", "恢复物品整数声明不完整：cool time", "恢复物品四元组不完整：hp recovery", "持续效果保留声明不完整：effect maintenance", "经验加成倍率不完整"], broken.Diagnostics.ToArray());
    }

    [Fact]
    public void ItemAndExpertRecipesReadTheirEntries()
    {
        // [maintain socket stat] with no values reads as true. Input, output, skill and bead
        // declarations each become entries of ID and count.
        var recipe = Parse("[stackable type] `[recipe]` 2 [maintain ability] `[all]` [maintain socket stat] [success rate] 80 [minimum itemmaking level] `[weapon]` 3 [input item] 100 2 [output item] 200 1 [need skill] 0 1 [bead item] 300 1", (tokens, resolve) => ItemRecipeFile.Parse(9, "a.stk", tokens, resolve));
        Assert.Equal((2, "[all]", true, 80, "[weapon]", 3), (recipe.SourceType, recipe.MaintainAbility, recipe.MaintainSocketStat, recipe.SuccessPercent, recipe.MakingType, recipe.MakingLevel));
        Assert.Equal([new(100, 2), new(200, 1), new(0, 1), new ItemRecipeEntry(300, 1)], recipe.Inputs.Concat(recipe.Outputs).Concat(recipe.Skills).Concat(recipe.BeadInputs));
        Assert.Empty(recipe.Diagnostics);
        // A non-recipe stackable type, a repeated success rate and an output ID of 0 each produce
        // a diagnostic. The asserted order differs from the order of the fields in the text.
        var broken = Parse("[stackable type] `[etc]` 2 [output item] 0 1 [success rate] 1 [success rate] 2", (tokens, resolve) => ItemRecipeFile.Parse(9, "a.stk", tokens, resolve));
        Assert.Equal(["非完整[recipe]声明", "配方声明重复或嵌套：success rate", "配方编号或数量无效：output item"], broken.Diagnostics.ToArray());

        // Expert recipes report Supported rather than throwing. Sub type 0 or a skill count of 0
        // each turn it false.
        const string expert = "[stackable type] `[recipe]` 0 [sub type] 1 [string data] `[enchant]` [/string data] [int data] 2 [/int data] [need skill] 5 1 [/need skill]";
        var file = Parse(expert, (tokens, resolve) => ExpertRecipeFile.Parse(3, tokens, resolve));
        Assert.Equal((true, "[enchant]", new ItemRecipeEntry(5, 1)), (file.Supported, file.RecipeKind, Assert.Single(file.Skills)));
        Assert.False(Parse(expert.Replace("[sub type] 1", "[sub type] 0"), (tokens, resolve) => ExpertRecipeFile.Parse(3, tokens, resolve)).Supported);
        Assert.False(Parse(expert.Replace("5 1 [/need skill]", "5 0 [/need skill]"), (tokens, resolve) => ExpertRecipeFile.Parse(3, tokens, resolve)).Supported);
    }

    [Fact]
    public void ItemMakingSkillReadsLimitsAndUpgrades()
    {
        // Exp limits come in pairs, the exp field must have exactly two values, and seven upgrade
        // values form one row. Dropping the level limit or adding exp values throws.
        const string text = "[itemmaking exp limit] 100 10 200 20 [itemmaking exp] 5 3 [itemmaking level limit] 4 [upgrade with compound] 1 2 3 4 5 6 7";
        var file = Parse(text, ItemMakingSkillFile.Parse);
        Assert.Equal([new(100, 10), new ItemMakingLimit(200, 20)], file.Limits.ToArray());
        Assert.Equal((5, 3, 4), (file.ExperienceBase, file.ExperienceRange, file.RecipeLevelGap));
        Assert.Equal(new ItemMakingUpgrade(1, 2, 3, 4, 5, 6, 7), Assert.Single(file.Upgrades));
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("[itemmaking level limit] 4", ""), ItemMakingSkillFile.Parse));
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("[itemmaking exp] 5 3", "[itemmaking exp] 5 3 6 7"), ItemMakingSkillFile.Parse));
    }

    [Fact]
    public void CreatureReadsLevelsSlotsAndSelectiveGrowth()
    {
        // Inside the selective grow block, the grow level gives SelectLevel and the A-type index
        // gives ItemA. The per-level item count is exposed on the creature itself, and GoalLevel
        // stays null when undeclared.
        var creature = Parse("[max level] 50 [selective grow creature] [grow level] 10 [grow Atype item index] 7 [item count for levelup] 2 [/selective grow creature] [artifact slot] `[red]` `[blue]` [evolution creature multy id] 7 8", CreatureFile.Parse);
        Assert.Equal((50, 2, 10, 7, null), (creature.MaximumLevel, creature.ItemsPerLevel, creature.SelectiveGrowth?.SelectLevel, creature.SelectiveGrowth?.ItemA, creature.SelectiveGrowth?.GoalLevel));
        Assert.Equal(["[red]", "[blue]"], creature.ArtifactSlots.ToArray());
        Assert.Equal([7, 8], creature.EvolutionChoices.ToArray());
        // Without a selective grow block the growth is null. Two max-level values, a repeated max
        // level and an integer artifact slot all throw.
        Assert.Null(Parse("[max level] 1", CreatureFile.Parse).SelectiveGrowth);
        Assert.Throws<InvalidDataException>(() => Parse("[max level] 1 2", CreatureFile.Parse));
        Assert.Throws<InvalidDataException>(() => Parse("[max level] 1 [max level] 1", CreatureFile.Parse));
        Assert.Throws<InvalidDataException>(() => Parse("[artifact slot] 1", CreatureFile.Parse));
    }

    [Fact]
    public void CreatureGroupsReadConversions()
    {
        // The conversion takes type 2 and item 300 from its header, and its one row comes from the
        // nested convert info block.
        var file = Parse("[creature growth group] 1 [convert type] 2 300 [convert info] 1 2 3 [/convert info] [/convert type] [/creature growth group]", CreatureGroupFile.Parse);
        var conversion = Assert.Single(Assert.Single(file.Groups).Conversions);
        Assert.Equal((2, 300, "1,2,3"), (conversion.Type, conversion.ItemId, string.Join(",", Assert.Single(conversion.Rows))));
        // A group without an index and a conversion without an item ID both throw.
        Assert.Throws<InvalidDataException>(() => Parse("[creature growth group] [/creature growth group]", CreatureGroupFile.Parse));
        Assert.Throws<InvalidDataException>(() => Parse("[creature growth group] 1 [convert type] 2 [/convert type] [/creature growth group]", CreatureGroupFile.Parse));
    }

    [Fact]
    public void RuneSystemAndRunesReadTheirTables()
    {
        // Each repeated compound info tag becomes its own row. The refine material counts come
        // from their own block.
        var system = Parse("[compound info] 1 2 3 [compound info] 4 5 [random choose info] 6 [talisman refine material index] 100 [talisman refine material count] 1 2 [/talisman refine material]", RuneSystemFile.Parse);
        Assert.Equal(["1,2,3", "4,5"], system.CompoundInfo.Select(row => string.Join(",", row)));
        Assert.Equal((100, "1,2"), (system.RefineMaterialId, string.Join(",", system.RefineMaterialCounts!.Value)));
        Assert.Throws<InvalidDataException>(() => Parse("[compound info] `x`", RuneSystemFile.Parse));

        // The rune option must be a string then an integer. The reversed order and a repeated
        // skill index both throw.
        var rune = Parse("[stackable type] `[rune]` 0 [rune skillindex] 5 [rune option] `red` 3 [usable job] `[all]` [/usable job]", (tokens, resolve) => RuneFile.Parse(8, "a.stk", tokens, resolve));
        Assert.Equal(("[rune]", 5, new RuneOptionDeclaration("red", 3)), (rune.Stackable.TypeDeclaration.Label, rune.DeclaredSkillIndex, rune.Option));
        Assert.Throws<InvalidDataException>(() => Parse("[stackable type] `[rune]` 0 [rune option] 3 `red`", (tokens, resolve) => RuneFile.Parse(8, "a.stk", tokens, resolve)));
        Assert.Throws<InvalidDataException>(() => Parse("[stackable type] `[rune]` 0 [rune skillindex] 5 [rune skillindex] 6", (tokens, resolve) => RuneFile.Parse(8, "a.stk", tokens, resolve)));
    }

    [Fact]
    public void SkinTypeAndWeaponSkinsReadTheirEntries()
    {
        Assert.Equal("[weapon]", Parse("[type] `[weapon]`", SkinStorageFile.ReadType));
        Assert.Throws<InvalidDataException>(() => Parse("[type] 1", SkinStorageFile.ReadType));
        // Only a `fixed` material is accepted, giving item 100 with count 2. A `random` material
        // throws.
        var recipe = Assert.Single(Parse("[make enchanted skin] [recipe] 1 [enchanted result] 500 [material] 100 `fixed` 2 [/recipe] [/make enchanted skin]", WeaponSkinFile.ReadRecipes));
        Assert.Equal((1, 500, new WeaponSkinMaterial(100, 2)), (recipe.Id, recipe.ResultItemId, Assert.Single(recipe.Materials)));
        Assert.Throws<InvalidDataException>(() => Parse("[make enchanted skin] [recipe] 1 [enchanted result] 500 [material] 100 `random` 2 [/recipe] [/make enchanted skin]", WeaponSkinFile.ReadRecipes));
        // Items are rows of five values. A repeated row or a trailing row with only four values
        // throws.
        Assert.Equal(new WeaponSkinItem(100, 10, "blade", 3, 1), Assert.Single(Parse("100 10 `blade` 3 1", WeaponSkinFile.ReadItems)));
        Assert.Throws<InvalidDataException>(() => Parse("100 10 `blade` 3 1 100 10 `blade` 3 1", WeaponSkinFile.ReadItems));
        Assert.Throws<InvalidDataException>(() => Parse("100 10 `blade` 3", WeaponSkinFile.ReadItems));
    }

    [Fact]
    public void RandomOptionsReadTheirRows()
    {
        // A six-value row gives Rarity from the first value, Level from the third and weights from
        // the last three. A five-value row throws.
        var type = Assert.Single(RandomOptionFiles.Types(Section("[types] 1 2 3 4 5 6", out _)));
        Assert.Equal((1, 3, "4,5,6"), (type.Rarity, type.Level, string.Join(",", type.Weights)));
        // After part and option type, the value 2 sets how many group IDs and weights follow, so
        // dropping the last weight throws.
        var group = Assert.Single(RandomOptionFiles.Groups(Section("[groups] 1 2 `weapon` 3 2 10 11 50 60", out var resolve), resolve));
        Assert.Equal(("weapon", 3, "10,11", "50,60"), (group.Part, group.OptionType, string.Join(",", group.Groups), string.Join(",", group.Weights)));
        Assert.Equal(new RandomOptionModificationCostRow(1, 100, 200), Assert.Single(RandomOptionFiles.ModificationCosts(Section("[costs] 1 100 200", out _))));
        Assert.Equal(new RandomOptionRangeRow(1, 2, 3, 4), Assert.Single(RandomOptionFiles.Ranges(Section("[ranges] 1 2 3 4", out _))));
        Assert.Equal(new RandomOptionValueRatio(0.5f, 1, 10), Assert.Single(RandomOptionFiles.ValueRatios(Section("[ratios] 0.5 1 10", out _))));
        Assert.Throws<InvalidDataException>(() => RandomOptionFiles.Types(Section("[types] 1 2 3 4 5", out _)));
        Assert.Throws<InvalidDataException>(() => RandomOptionFiles.Groups(Section("[groups] 1 2 `weapon` 3 2 10 11 50", out var broken), broken));
        // The ratio row rejects the non-integer 1.5 in its third position.
        Assert.Throws<InvalidDataException>(() => RandomOptionFiles.ValueRatios(Section("[ratios] 0.5 1 1.5", out _)));
    }

    [Fact]
    public void AmplificationReadsEachTableShape()
    {
        Assert.Equal([1f, 2.5f], AmplificationFiles.Numbers(Section("[rates] 1 2.5", out _)).ToArray());
        Assert.Equal([3, 4], AmplificationFiles.Integers(Section("[list] 3 4", out _)).ToArray());
        Assert.Equal(5, AmplificationFiles.Scalar(Section("[max] 5", out _)));
        // A label plus the integers 1 to 24 is one upgrade row. Because each value equals its
        // position, the record takes positions 9, 11, 12, 15 and 16.
        var upgrade = Assert.Single(AmplificationFiles.UpgradeRows(Section("[upgrade] `x` " + string.Join(" ", Enumerable.Range(1, 24)), out _)));
        Assert.Equal(new AmplificationUpgradeRow(9, 11, 12, 15, 16), upgrade);
        Assert.Equal(new LuckyUpgradeRow(1, 2, 3, 4), Assert.Single(AmplificationFiles.LuckyRows(Section("[lucky] `x` 1 2 3 4", out _))));
        Assert.Equal(new AmplificationOptionRow("[str]", 10, 2), Assert.Single(AmplificationFiles.Options(Section("[option] `[str]` 10 2", out var resolve), resolve)));
        // The boolean says whether a material row starts with a label. Without one, the name is
        // null and only the two numbers are read.
        Assert.Equal(new AmplificationMaterialRow("[str]", 100, 2), Assert.Single(AmplificationFiles.Materials(Section("[material] `[str]` 100 2", out resolve), resolve, true)));
        Assert.Equal(new AmplificationMaterialRow(null!, 100, 2), Assert.Single(AmplificationFiles.Materials(Section("[material] 100 2", out resolve), resolve, false)));
        Assert.Equal(new AmplificationNamedNumber("[rate]", 1.5f), Assert.Single(AmplificationFiles.NamedNumbers(Section("[named] `[rate]` 1.5", out resolve), resolve)));
        Assert.Equal(new AmplificationLevelRow(1, 50), Assert.Single(AmplificationFiles.Levels(Section("[levels] 1 50", out _))));
        // A float in an integer list, a short upgrade row and an option row without its label all
        // throw.
        Assert.Throws<InvalidDataException>(() => AmplificationFiles.Integers(Section("[list] 1.5", out _)));
        Assert.Throws<InvalidDataException>(() => AmplificationFiles.UpgradeRows(Section("[upgrade] `x` 1 2", out _)));
        Assert.Throws<InvalidDataException>(() => AmplificationFiles.Options(Section("[option] 1 10 2", out resolve), resolve));
    }
}
