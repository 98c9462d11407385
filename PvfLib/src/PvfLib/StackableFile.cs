/*
 * Builds an immutable description of a stackable item from a script's token array. Parse wraps the
 * tokens in PvfTokenFields with the Tags list and requires a "stackable type" entry, throwing when
 * it is absent or malformed. Every other field goes through local helpers that yield null when no
 * value is read, while the Has flags record only whether the tag was found. The unsupported-field
 * list is read from the field reader last, after every helper call has run.
 */
using PvfLib.Scripting;

namespace PvfLib;

/// <summary>
/// The constructor receives an empty UnsupportedFields list, and Parse's initializer replaces it
/// with the reader's list.
/// </summary>
public sealed record StackableFile(
    int TemplateId,
    string ScriptPath,
    StackableTypeDeclaration TypeDeclaration,
    int? DeclaredStackLimit,
    int? DeclaredPrice,
    int? DeclaredSellPrice,
    int? DeclaredMinimumLevel,
    string? DeclaredItemGroupName,
    IReadOnlyList<string> UnsupportedFields)
{
    public StackableActionDeclaration? ActionDeclaration { get; init; }
    public bool HasActionType { get; init; }
    /// <summary>
    /// Each Declared value can be null while its Has flag is true, for example when the tag exists
    /// but Single yields no token of the expected type.
    /// </summary>
    public int? DeclaredMaximumLevel { get; init; }
    public bool HasMaximumLevel { get; init; }
    public bool HasMinimumLevel { get; init; }
    public int? DeclaredUseActionPacket { get; init; }
    public bool HasUseActionPacket { get; init; }
    public IReadOnlyList<string>? DeclaredUsableJobs { get; init; }
    public bool HasUsableJobs { get; init; }
    public IReadOnlyList<string>? DeclaredActionUsablePlaces { get; init; }
    public bool HasActionUsablePlace { get; init; }
    public IReadOnlyList<string>? DeclaredActionUsableServerTypes { get; init; }
    public IReadOnlyList<int>? DeclaredNeededMaterials { get; init; }
    public IReadOnlyList<int>? DeclaredDontChangeGrowTypes { get; init; }
    public IReadOnlyList<int>? DeclaredUsableFirstGrowTypes { get; init; }
    /// <summary>
    /// Only the tag's presence is recorded, and any value after it is not read.
    /// </summary>
    public bool ClassChangeGrowTypeCheckOff { get; init; }
    public IReadOnlyList<int>? DeclaredActionLimitIndexes { get; init; }
    public IReadOnlyList<int>? DeclaredActionResultLimitIndexes { get; init; }
    public int? DeclaredCreatureMinimumLevel { get; init; }
    public bool HasCreatureMinimumLevel { get; init; }
    public int? DeclaredLevelUpRange { get; init; }
    public int? DeclaredCoolTime { get; init; }
    public bool HasCoolTime { get; init; }
    public bool HasBoosterInfo { get; init; }
    public IReadOnlyList<int>? DeclaredBoosterEtc { get; init; }

    /// <summary>
    /// The list is handed to PvfTokenFields, and every tag Parse looks up appears here.
    /// </summary>
    private static readonly string[] Tags = ["stackable type", "stack limit", "price", "value", "minimum level", "maximum level", "item group name", "action type", "use action packet", "usable job", "action usable place", "action usable server type", "need material", "dont change growtype", "usable first growtype", "class change growtype check off", "action limit index", "action result limit index", "creature minimum level", "level up range", "cool time", "booster info", "booster etc"];

    /// <summary>按标签读取可堆叠物品的声明；缺失、重复或无法读取的字段记入 UnsupportedFields。</summary>
    public static StackableFile Parse(int id, string path, PvfToken[] tokens, Func<int, string> resolve)
    {
        var fields = new PvfTokenFields(tokens, resolve, Tags);
        // The entry must start with a string token, bound as label, followed only by integers,
        // possibly none. For example, tokens [String 12, Integer 3, Integer 0] give label value 12
        // and parameters [3, 0]. A leading integer, an empty entry or a string among the
        // parameters throws.
        if (!fields.TryGet("stackable type", out var type) || type is not [{ Type: PvfTokenType.String } label, .. var parameters] || parameters.ToArray().Any(value => value.Type != PvfTokenType.Integer))
            throw new InvalidDataException("可堆叠物品类型声明缺失或不是字符串标签及整数: " + path);
        // The action is read only when the tag exists, so an absent tag leaves it null without
        // marking anything.
        var action = fields.TryGet("action type", out var actionValues) ? StackableActionDeclaration.ReadValues(actionValues, resolve) : null;
        // A present tag whose values ReadValues cannot turn into a declaration is recorded as
        // unsupported. HasActionType still reports true in that case.
        if (action is null && Has("action type")) fields.Unsupported("action type");
        // The label's integer value is passed through resolve to get the type name, and the
        // parameters become a plain int array.
        return new(id, path, new(resolve(label.Value), parameters.ToArray().Select(value => value.Value).ToArray()), Integer("stack limit"), Integer("price"), Integer("value"), Integer("minimum level"), Text("item group name"), [])
        {
            ActionDeclaration = action,
            HasActionType = Has("action type"),
            DeclaredMaximumLevel = Integer("maximum level"),
            HasMaximumLevel = Has("maximum level"),
            HasMinimumLevel = Has("minimum level"),
            DeclaredUseActionPacket = Integer("use action packet"),
            HasUseActionPacket = Has("use action packet"),
            DeclaredUsableJobs = Texts("usable job"),
            HasUsableJobs = Has("usable job"),
            DeclaredActionUsablePlaces = Texts("action usable place"),
            HasActionUsablePlace = Has("action usable place"),
            DeclaredActionUsableServerTypes = Texts("action usable server type"),
            DeclaredNeededMaterials = Integers("need material"),
            DeclaredDontChangeGrowTypes = Integers("dont change growtype"),
            DeclaredUsableFirstGrowTypes = Integers("usable first growtype"),
            ClassChangeGrowTypeCheckOff = Has("class change growtype check off"),
            DeclaredActionLimitIndexes = Integers("action limit index"),
            DeclaredActionResultLimitIndexes = Integers("action result limit index"),
            DeclaredCreatureMinimumLevel = Integer("creature minimum level"),
            HasCreatureMinimumLevel = Has("creature minimum level"),
            DeclaredLevelUpRange = Integer("level up range"),
            DeclaredCoolTime = Integer("cool time"),
            HasCoolTime = Has("cool time"),
            HasBoosterInfo = Has("booster info"),
            DeclaredBoosterEtc = Integers("booster etc"),
            UnsupportedFields = fields.UnsupportedFields,
        };

        // This checks presence only and discards whatever values the tag holds.
        bool Has(string tag) => fields.TryGet(tag, out _);
        int? Integer(string tag) => Single(tag, PvfTokenType.Integer)?.Value;
        // The token's integer value is passed to resolve, so the resulting text comes from the
        // caller's lookup.
        string? Text(string tag) => Single(tag, PvfTokenType.String) is { } value ? resolve(value.Value) : null;
        // A null from PvfFieldValues.Read passes through as null. Otherwise the token values are
        // copied into a new array.
        IReadOnlyList<int>? Integers(string tag) => PvfFieldValues.Read(fields, tag, PvfTokenType.Integer)?.Select(value => value.Value).ToArray();
        IReadOnlyList<string>? Texts(string tag) => PvfFieldValues.Read(fields, tag, PvfTokenType.String)?.Select(value => resolve(value.Value)).ToArray();
        // Both scalar helpers delegate here with the token type they expect, Integer or String.
        PvfToken? Single(string tag, byte kind) => PvfFieldValues.Single(fields, tag, kind);
    }
}
