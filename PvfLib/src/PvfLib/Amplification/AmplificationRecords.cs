/*
 * Declares immutable positional record structs that group row values such as labels, weights, item
 * ids, counts and levels, compared by value.
 */
namespace PvfLib;

public readonly record struct AmplificationOptionRow(string Label, int Weight, int BaseValue);

public readonly record struct AmplificationMaterialRow(string Option, int ItemId, int Count);

public readonly record struct AmplificationNamedNumber(string Label, float Value);

public readonly record struct AmplificationLevelRow(int Level, int Weight);

public readonly record struct AmplificationUpgradeRow(
    int FailureWeight,
    int PenaltyType,
    int PenaltyValue,
    int MaterialId,
    int MaterialCount);

/// <summary>
/// Holds three separate weights for one level; nothing here checks or normalizes their sum.
/// </summary>
public readonly record struct LuckyUpgradeRow(
    int Level,
    int DownWeight,
    int SameWeight,
    int UpWeight);
