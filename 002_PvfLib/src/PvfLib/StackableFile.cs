using PvfLib.Scripting;

namespace PvfLib;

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
}
