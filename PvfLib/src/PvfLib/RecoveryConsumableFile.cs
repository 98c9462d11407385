/*
 * Parses a tokenized recovery-item script into an immutable record. A PvfTokenDocument groups the
 * tokens into named sections, and per-field helpers each find one section name, check its shape,
 * and return either a typed value or null. When a field is malformed, the helper also appends a
 * message to a shared error list. That list starts as a copy of the structural diagnostics, so
 * Diagnostics holds structural and field problems while StructureDiagnostics keeps only the
 * structural ones. A missing field yields null without any error, and the stackable data is parsed
 * separately from the same tokens.
 */
using System.Collections.Immutable;

namespace PvfLib;
/// <summary>恢复物品。</summary>
public sealed record RecoveryConsumableFile(
    int TemplateId,
    string ScriptPath,
    StackableFile Stackable,
    int? CoolTime,
    int? CoolGroup,
    RecoveryDeclaration? HpRecovery,
    RecoveryDeclaration? MpRecovery,
    ImmutableArray<string> DeclaredFields,
    ImmutableArray<string> Diagnostics) {
    public int? SubType { get; init; }
    public int? TotalUsableCount { get; init; }
    /// <summary>
    /// Defaults to an empty array so a record built without Parse never holds a default
    /// ImmutableArray, which throws when enumerated.
    /// </summary>
    public ImmutableArray<string> StructureDiagnostics { get; init; } =
        ImmutableArray<string>.Empty;
    /// <summary>
    /// The multiplier times 1000, rounded; for example, a rate of 1.5 is stored as 1500.
    /// </summary>
    public int? ExpBonusPermille { get; init; }
    public int? QuestExpBonusPermille { get; init; }
    /// <summary>
    /// Copied from StatChangeDuration only when its Target is "myself"; otherwise it is null.
    /// </summary>
    public int? ExpBonusMilliseconds { get; init; }
    public StatChangeDurationDeclaration? StatChangeDuration { get; init; }
    /// <summary>
    /// A bit mask of 0/1 flags built by Maintenance, with the first value in bit 0.
    /// </summary>
    public byte? EffectMaintenance { get; init; }
    public byte? CooltimeMaintenance { get; init; }
    public ImmutableArray<int> LimitDungeons { get; init; } =
        ImmutableArray<int>.Empty;
    public static RecoveryConsumableFile Parse(int id, string path, PvfToken[] tokens, Func<int, string> resolve) {
        var document = new PvfTokenDocument(tokens, resolve);
        var structureDiagnostics = document.Diagnostics.ToList();
        // Nested children are never read by the helpers, so any section that has them is reported
        // as a structural problem.
        if (document.Sections.Any(section => section.Children.Length != 0))
            structureDiagnostics.Add("恢复物品含未确认的嵌套声明");
        // A separate copy, so field errors do not leak into StructureDiagnostics.
        var errors = new List<string>(structureDiagnostics);
        // A repeated name gets one message here, and its helper adds a second one, because every
        // helper rejects more than one matching section.
        foreach (var group in document.Sections.GroupBy(section => section.Name).Where(group => group.Count() != 1))
            errors.Add("重复恢复物品字段：" + group.Key);
        int? cool = Integer("cool time", document, errors);
        int? coolGroup = Integer("cooltime group", document, errors);
        int? sub = Integer("sub type", document, errors);
        int? total = Integer("total usable count", document, errors);
        RecoveryDeclaration? hp = Recovery("hp recovery", document, resolve, errors);
        RecoveryDeclaration? mp = Recovery("mp recovery", document, resolve, errors);
        var stat = Duration(document, resolve, errors);
        byte? effect = Maintenance(document, "effect maintenance", 4, errors);
        byte? cooldown = Maintenance(document, "cooltime maintenance", 3, errors);
        int? exp = ExpBonus(document, "exp bonus rate", errors);
        int? questExp = ExpBonus(document, "quest exp bonus rate", errors);
        // Unlike the other fields, limit dungeon may repeat: values from all such sections are
        // merged, and non-integer tokens are silently dropped instead of reported.
        var dungeons = document.Sections.Where(section => section.Name == "limit dungeon").SelectMany(section => section.Values)
            .Where(token => token.Type == PvfTokenType.Integer).Select(token => token.Value).ToImmutableArray();
        return new RecoveryConsumableFile(id, path, StackableFile.Parse(id, path, tokens, resolve), cool, coolGroup,
            hp, mp, document.Sections.Select(section => section.Name).ToImmutableArray(), errors.ToImmutableArray()) {
            SubType = sub,
            TotalUsableCount = total,
            StructureDiagnostics = structureDiagnostics.ToImmutableArray(),
            ExpBonusPermille = exp,
            QuestExpBonusPermille = questExp,
            ExpBonusMilliseconds = stat is { Target: "myself" } ? stat.Milliseconds : null,
            StatChangeDuration = stat,
            EffectMaintenance = effect,
            CooltimeMaintenance = cooldown,
            LimitDungeons = dungeons
        };
    }
    /// <summary>
    /// Accepts one section with a single Float or Integer value in the range (0, 10]. Any other
    /// token type becomes NaN and fails the range test. For example, 0.0015 becomes 1.5 permille,
    /// which rounds away from zero to 2.
    /// </summary>
    static int? ExpBonus(PvfTokenDocument document, string field, List<string> errors) {
        var sections = document.Sections.Where(section => section.Name == field).ToArray();
        if (sections.Length == 0) return null;
        if (sections.Length == 1 && sections[0] is { Children.Length: 0, Values.Length: 1 } section
            && section.Values[0] is { } token) {
            // Float tokens carry the IEEE single-precision bits in Value, so the bits are
            // reinterpreted rather than converted.
            var multiplier = token.Type == PvfTokenType.Float ? BitConverter.Int32BitsToSingle(token.Value)
                : token.Type == PvfTokenType.Integer ? token.Value : float.NaN;
            if (float.IsFinite(multiplier) && multiplier > 0 && multiplier <= 10)
                return checked((int)Math.Round(multiplier * 1000, MidpointRounding.AwayFromZero));
        }
        errors.Add("经验加成倍率不完整");
        return null;
    }

    /// <summary>
    /// Expects a positive integer (milliseconds), a string index resolved through resolve into the
    /// target, and an optional integer third value, which is null when absent.
    /// </summary>
    static StatChangeDurationDeclaration? Duration(PvfTokenDocument document, Func<int, string> resolve,
        List<string> errors) {
        var sections = document.Sections.Where(section => section.Name == "stat change duration").ToArray();
        if (sections.Length == 0) return null;
        if (sections.Length == 1 && sections[0] is { Children.Length: 0, Values.Length: 2 or 3 } section
            && section.Values[0] is { Type: PvfTokenType.Integer, Value: > 0 }
            && section.Values[1] is { Type: PvfTokenType.String }
            && (section.Values.Length == 2 || section.Values[2].Type == PvfTokenType.Integer))
            return new StatChangeDurationDeclaration(section.Values[0].Value, resolve(section.Values[1].Value),
                section.Values.Length == 3 ? section.Values[2].Value : null);
        errors.Add("持续效果时间声明不完整");
        return null;
    }
    /// <summary>
    /// Requires exactly count values, each 0 or 1, and packs value i into bit i. For example, 1, 0,
    /// 1 gives 1 | 0 | 4 = 5. With a count of at most 4, the result is at most 15, so the checked
    /// cast cannot overflow.
    /// </summary>
    static byte? Maintenance(PvfTokenDocument document, string name, int count, List<string> errors) {
        var sections = document.Sections.Where(section => section.Name == name).ToArray();
        if (sections.Length == 0) return null;
        if (sections.Length == 1 && sections[0] is { Children.Length: 0 } maintenance
            && maintenance.Values.Length == count
            && maintenance.Values.All(token => token.Type == PvfTokenType.Integer && token.Value is 0 or 1)) {
            byte value = 0;
            for (var index = 0; index < count; index++)
                value |= checked((byte)(maintenance.Values[index].Value << index));
            return value;
        }
        errors.Add("持续效果保留声明不完整：" + name);
        return null;
    }
    /// <summary>
    /// Shared by the four scalar fields: a single section with one Integer value is returned as is;
    /// anything else is recorded as an error.
    /// </summary>
    static int? Integer(string name, PvfTokenDocument document, List<string> errors) {
        var sections = document.Sections.Where(section => section.Name == name).ToArray();
        if (sections.Length == 0) return null;
        if (sections is { Length: 1 } && sections[0] is { Children.Length: 0, Values.Length: 1 } && sections[0].Values[0].Type == PvfTokenType.Integer)
            return sections[0].Values[0].Value;
        errors.Add("恢复物品整数声明不完整：" + name);
        return null;
    }
    /// <summary>
    /// Expects string, integer, integer, string; both strings are pool indices turned into text by
    /// resolve before the declaration is built.
    /// </summary>
    static RecoveryDeclaration? Recovery(string name, PvfTokenDocument document, Func<int, string> resolve, List<string> errors) {
        var sections = document.Sections.Where(section => section.Name == name).ToArray();
        if (sections.Length == 0) return null;
        if (sections is { Length: 1 }
            && sections[0] is { Children.Length: 0, Values.Length: 4 }
            && sections[0].Values[0].Type == PvfTokenType.String
            && sections[0].Values[1].Type == PvfTokenType.Integer && sections[0].Values[2].Type == PvfTokenType.Integer
            && sections[0].Values[3].Type == PvfTokenType.String) {
            var values = sections[0].Values;
            return new(resolve(values[0].Value), values[1].Value, values[2].Value, resolve(values[3].Value));
        }
        errors.Add("恢复物品四元组不完整：" + name);
        return null;
    }
}
