/*
 * Immutable records holding altar monster value lists and per-phase spawn settings.
 */
namespace PvfLib;

using System.Collections.Immutable;

public sealed record PvfAltarMonster(ImmutableArray<int> Values);
public sealed record PvfAltarPhase(int Round, int MonsterOrdinal, int Time, float RawFactor, int SpawnOrder, int GroupCount, byte Difficulty);
