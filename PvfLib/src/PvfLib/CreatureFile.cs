/*
 * Builds a typed creature record from a PVF token stream. Parse wraps the tokens in a
 * PvfTokenDocument and looks up each declaration by name through One, which Scalar and Integers
 * also use. A missing declaration becomes null or an empty array. A duplicate name or a value of
 * the wrong token type throws InvalidDataException, so a result is returned only when every
 * declaration it looks up is well formed. Growth fields are read from the children of the
 * selective grow creature section, not from the document's own sections.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>可选成长宠物的成长声明。</summary>
public sealed record CreatureSelectiveGrowth
{
    public int? UsingExperienceItem { get; init; }
    public int? ItemA { get; init; }
    public int? ItemB { get; init; }
    public int? SpeciesA { get; init; }
    public int? SpeciesB { get; init; }
    public int? SelectLevel { get; init; }
    public int? GoalLevel { get; init; }
    public int? ExperienceItem { get; init; }
    public int? ExperienceSpecies { get; init; }
    public int? ExperienceValue { get; init; }
}

/// <summary>
/// A scalar field stays null and an array field stays empty when its declaration is absent.
/// </summary>
public sealed record CreatureFile
{
    public int? MaximumLevel { get; init; }
    public int? StartLevel { get; init; }
    public int? EvolutionLevel { get; init; }
    public int? EvolutionQuest { get; init; }
    public int? EvolutionSpecies { get; init; }
    public int? SkillRecoveryTime { get; init; }
    public int? OverSkillRecoveryTime { get; init; }
    public int? OverSkillLevel { get; init; }
    public int? ItemsPerLevel { get; init; }
    public ImmutableArray<int> EvolutionChoices { get; init; } = ImmutableArray<int>.Empty;
    public ImmutableArray<string> ArtifactSlots { get; init; } = ImmutableArray<string>.Empty;
    public CreatureSelectiveGrowth? SelectiveGrowth { get; init; }

    public static CreatureFile Parse(
        IReadOnlyList<PvfToken> tokens,
        Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve);
        var sections = document.Sections;
        var selective = One(sections, "selective grow creature");
        // When the section is missing, selectiveChildren is empty, so every lookup against it
        // yields null instead of throwing.
        var selectiveChildren = selective?.Children ?? ImmutableArray<PvfTokenSection>.Empty;
        var slots = One(sections, "artifact slot");
        // ItemsPerLevel prefers the copy nested under selective grow creature and reads the
        // document's sections only when that copy is absent. For example, nested 3 and top-level 5
        // give 3. Because ?? short-circuits, the top-level copy is then not checked for duplicates
        // or type.
        return new CreatureFile
        {
            MaximumLevel = Scalar(sections, "max level"),
            StartLevel = Scalar(sections, "start level"),
            EvolutionLevel = Scalar(sections, "evolution level"),
            EvolutionQuest = Scalar(sections, "evolution quest"),
            EvolutionSpecies = Scalar(sections, "evolution creature id"),
            SkillRecoveryTime = Scalar(sections, "skill recovery time"),
            OverSkillRecoveryTime = Scalar(sections, "over skill recovery time"),
            OverSkillLevel = Scalar(sections, "learn overskill level"),
            ItemsPerLevel = Scalar(selectiveChildren, "item count for levelup")
                ?? Scalar(sections, "item count for levelup"),
            EvolutionChoices = Integers(sections, "evolution creature multy id"),
            ArtifactSlots = slots is null
                ? ImmutableArray<string>.Empty
                : slots.Values.Select(value =>
                {
                    // Each artifact slot value must be a String token or carry type code 9. Its
                    // Value is handed to resolve to get the slot name.
                    if (value.Type is not (PvfTokenType.String or 9))
                    {
                        throw new InvalidDataException("CRE宠物装备槽不是字符串");
                    }
                    return resolve(value.Value);
                }).ToImmutableArray(),
            SelectiveGrowth = selective is null ? null : new CreatureSelectiveGrowth
            {
                UsingExperienceItem = Scalar(selectiveChildren, "using exp item"),
                ItemA = Scalar(selectiveChildren, "grow Atype item index"),
                ItemB = Scalar(selectiveChildren, "grow Btype item index"),
                SpeciesA = Scalar(selectiveChildren, "grow Atype creature id"),
                SpeciesB = Scalar(selectiveChildren, "grow Btype creature id"),
                SelectLevel = Scalar(selectiveChildren, "grow level"),
                GoalLevel = Scalar(selectiveChildren, "grow goal level"),
                ExperienceItem = Scalar(selectiveChildren, "grow EXPtype item index"),
                ExperienceSpecies = Scalar(selectiveChildren, "grow EXPtype creature id"),
                ExperienceValue = Scalar(selectiveChildren, "add EXPtype exp value"),
            },
        };
    }

    /// <summary>
    /// Names are matched ignoring case. Take(2) stops at the second hit, which is enough to reject
    /// a duplicate without scanning the rest. Returns null when nothing matches.
    /// </summary>
    private static PvfTokenSection? One(ImmutableArray<PvfTokenSection> sections, string name)
    {
        var matches = sections.Where(section =>
            section.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException("重复CRE声明: " + name);
        }
        return matches.FirstOrDefault();
    }

    private static int? Scalar(ImmutableArray<PvfTokenSection> sections, string name)
    {
        var section = One(sections, name);
        if (section is null)
        {
            return null;
        }
        // The list pattern requires exactly one value, and it must be of Integer type. An empty
        // declaration, or one with two numbers, throws just like a string value.
        if (section.Values is not [{ Type: PvfTokenType.Integer } value])
        {
            throw new InvalidDataException("CRE字段不是单个整数: " + name);
        }
        return value.Value;
    }

    /// <summary>
    /// Unlike Scalar, this accepts any number of values, and none yields an empty array. A single
    /// non-integer value rejects the whole declaration.
    /// </summary>
    private static ImmutableArray<int> Integers(ImmutableArray<PvfTokenSection> sections, string name)
    {
        var section = One(sections, name);
        return section is null
            ? ImmutableArray<int>.Empty
            : section.Values.Select(value =>
            {
                if (value.Type != PvfTokenType.Integer)
                {
                    throw new InvalidDataException("CRE字段不是整数数组: " + name);
                }
                return value.Value;
            }).ToImmutableArray();
    }
}
