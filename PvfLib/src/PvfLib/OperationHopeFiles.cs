/*
 * Turns a token stream from a PVF dungeon script into immutable records for an Operation Hope
 * dungeon: its ordered mazes with their clear-map lists, its warp coordinate pairs and a
 * continuous-dungeon switch. Parse builds a PvfTokenDocument and then makes several passes over
 * its sections. Two passes check single header declarations, one walks the sections in order as a
 * small state machine that pairs maze markers with clear conditions, and one reads the warp rows
 * in pairs. Any structural deviation throws InvalidDataException rather than returning partial
 * data.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record OperationHopeWarpFile(int SourceX, int SourceY, int DestinationX, int DestinationY);

/// <summary>
/// DeclaredCount is taken from the last value of the clear-map list, which comes after the counted
/// map ids.
/// </summary>
public sealed record OperationHopeMazeFile(
    int Ordinal,
    bool HiddenBoss,
    ImmutableArray<int> ClearMaps,
    int DeclaredCount);

public sealed record OperationHopeDungeonFile(
    ImmutableArray<OperationHopeMazeFile> Mazes,
    ImmutableArray<OperationHopeWarpFile> Warps,
    int ContinuousDungeon)
{
    public static OperationHopeDungeonFile Parse(
        IReadOnlyList<PvfToken> tokens,
        Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve);
        // Any diagnostic raised while building the document stops parsing before any section is
        // inspected.
        if (!document.Diagnostics.IsEmpty)
            throw new InvalidDataException("代号希望副本声明未正确闭合");

        var sections = document.Sections;
        var declarations = sections
            .Where(row => row.Name == "operation hope dungeon")
            .ToArray();
        // Exactly one such section must exist, its only value must be the integer 1, and it must
        // have no children. Zero or duplicate declarations are rejected.
        if (declarations.Length != 1
            || declarations[0] is not
            {
                Values:
                [
                    { Type: PvfTokenType.Integer, Value: 1 }
                ],
                Children: []
            })
        {
            throw new InvalidDataException("副本不是显式代号希望声明");
        }

        var continuousDeclarations = sections
            .Where(row => row.Name == "continuous dungeon")
            .ToArray();
        // Exactly one declaration with a single integer value, of any number, is required; that
        // value becomes ContinuousDungeon.
        if (continuousDeclarations.Length != 1
            || continuousDeclarations[0] is not
            {
                Values: [{ Type: PvfTokenType.Integer } continuousSwitch],
                Children: []
            })
        {
            throw new InvalidDataException("代号希望连续副本声明无效");
        }

        var mazes = ImmutableArray.CreateBuilder<OperationHopeMazeFile>();
        // currentOrdinal is -1 until the first "maze info" section and then counts mazes from
        // zero. hiddenBoss and clearParsed apply only to the currently open maze. Section names
        // not handled by the switch are ignored.
        var currentOrdinal = -1;
        var hiddenBoss = false;
        var clearParsed = false;
        foreach (var section in sections)
        {
            switch (section.Name)
            {
                case "maze info":
                    // A new maze may start only after the previous one has its clear condition, so
                    // each maze yields exactly one record.
                    if (currentOrdinal >= 0 && !clearParsed)
                        throw new InvalidDataException("代号希望迷宫缺少通关声明");
                    if (!section.Values.IsEmpty || !section.Children.IsEmpty)
                        throw new InvalidDataException("代号希望迷宫分段无效");
                    currentOrdinal++;
                    hiddenBoss = false;
                    clearParsed = false;
                    break;
                case "hidden boss maze":
                    // A hidden-boss marker must appear inside an open maze, before its clear
                    // condition and at most once.
                    if (currentOrdinal < 0 || clearParsed || hiddenBoss ||
                        !section.Values.IsEmpty || !section.Children.IsEmpty)
                        throw new InvalidDataException("代号希望隐藏迷宫标记无效");
                    hiddenBoss = true;
                    break;
                case "clear condition":
                    // The clear condition must be a block with no values and exactly one childless
                    // "clear map" child.
                    if (currentOrdinal < 0 || clearParsed ||
                        !section.IsBlock || !section.Values.IsEmpty ||
                        section.Children is not
                        [
                            {
                                Name: "clear map",
                                Children: []
                            } clearMap
                        ])
                        throw new InvalidDataException("代号希望迷宫通关声明缺失或重复");

                    var values = clearMap.Values;
                    // The expected layout is a string resolving to "list", a positive count n, and
                    // then n+1 integers. For example, list,2,10,11,5 has length 5 = 2+3, which
                    // gives ClearMaps [10,11] and DeclaredCount 5. Adding 3L compares in long, so
                    // a huge count cannot overflow.
                    if (values.Length < 4 ||
                        values[0] is not { Type: PvfTokenType.String } keyword ||
                        resolve(keyword.Value) != "list" ||
                        values[1] is not
                        {
                            Type: PvfTokenType.Integer,
                            Value: var clearCount and > 0
                        } clearCountToken ||
                        clearCount + 3L != values.Length ||
                        values.Skip(2).Any(value => value.Type != PvfTokenType.Integer))
                        throw new InvalidDataException("代号希望清图列表长度或类型无效");

                    mazes.Add(new OperationHopeMazeFile(
                        currentOrdinal,
                        hiddenBoss,
                        ImmutableArray.ToImmutableArray(values
                            .Skip(2)
                            .Take(clearCount)
                            .Select(value => value.Value)),
                        values[^1].Value));
                    clearParsed = true;
                    break;
            }
        }

        // This rejects input with no maze, or input whose last maze lacks a clear condition, a
        // case the loop cannot catch.
        if (currentOrdinal < 0 || !clearParsed)
            throw new InvalidDataException("代号希望迷宫缺少通关声明");

        var warpDeclarations = sections
            .Where(row => row.Name == "warp map condition")
            .ToArray();
        // There must be one valueless warp block, and its children must come in source/dest pairs,
        // so their count must be even. A block with no children gives empty Warps.
        if (warpDeclarations.Length != 1 ||
            warpDeclarations[0] is not
            {
                IsBlock: true,
                Values: [],
                Children: var warpRows
            } ||
            warpRows.Length % 2 != 0)
            throw new InvalidDataException("代号希望全局传送声明无效");

        var warps = ImmutableArray.CreateBuilder<OperationHopeWarpFile>();
        for (var index = 0; index < warpRows.Length; index += 2)
        {
            // In each pair, the source row must come first and the destination row second, and
            // each row must hold exactly two integers.
            if (warpRows[index] is not
                {
                    Name: "source grid pos",
                    Children: [],
                    Values:
                    [
                        { Type: PvfTokenType.Integer } sourceX,
                        { Type: PvfTokenType.Integer } sourceY
                    ]
                }
                || warpRows[index + 1] is not
                {
                    Name: "dest grid pos",
                    Children: [],
                    Values:
                    [
                        { Type: PvfTokenType.Integer } destinationX,
                        { Type: PvfTokenType.Integer } destinationY
                    ]
                })
                throw new InvalidDataException("代号希望全局传送坐标对无效");

            warps.Add(new OperationHopeWarpFile(
                sourceX.Value,
                sourceY.Value,
                destinationX.Value,
                destinationY.Value));
        }

        return new OperationHopeDungeonFile(mazes.ToImmutable(), warps.ToImmutable(), continuousSwitch.Value);
    }
}

public sealed record OperationHopeMapFile(int MapId, ImmutableArray<int> NextAreas);

public sealed record OperationHopeAreaFile(
    int Id,
    ImmutableArray<OperationHopeMapFile> Maps,
    int QuestId,
    int MissionValue);
