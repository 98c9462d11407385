/*
 * Record types pairing a string key with integer indexes, and a grade with Id and Count item
 * pairs.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record CustomAbilityGroup(string Key, ImmutableArray<int> Indexes);
public sealed record CustomAbilityMaterial(
    string Grade, ImmutableArray<(int Id, int Count)> Items);
