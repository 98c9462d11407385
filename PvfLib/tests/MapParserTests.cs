/*
 * Runs the tutorial, town, map, dungeon and character parsers over short scripts written as text.
 * Each test checks the values read from a well-formed script, the null or empty result when the
 * block is absent, and variants that must throw InvalidDataException. Most broken variants come
 * from a single Replace on the accepted text, so each one changes only one thing. Every case goes
 * through Parse, so a parser sees a token array and a string resolver, just as it would when
 * reading an archive.
 */
namespace PvfLib.Tests;

/// <summary>Tutorial, town, map, dungeon and character scripts.</summary>
public class MapParserTests
{
    /// <summary>
    /// Fits any parser that takes (tokens, resolver). The resolver is Script.Resolve, so each
    /// string or tag token value is an index into the script's own list, not an archive pool id.
    /// </summary>
    private static T Parse<T>(string text, Func<PvfToken[], Func<int, string>, T> parse)
    {
        var script = new Script(text);
        return parse(script.Tokens, script.Resolve);
    }

    [Fact]
    public void TutorialSceneReadsBasicActionActionAndCinematic()
    {
        Assert.Equal("walk", Parse("[map] 1 [basic action] `walk`", TutorialSceneFile.BasicAction));
        // A script without [basic action] yields null, but a second [basic action] is an error
        // rather than a later value replacing the first.
        Assert.Null(Parse("[map] 1", TutorialSceneFile.BasicAction));
        Assert.Throws<InvalidDataException>(() => Parse("[basic action] `a` [basic action] `b`", TutorialSceneFile.BasicAction));

        // Monster 6's trigger has no [do behavior], and DestroySelectedMonsters is expected to
        // hold only 4 and 5. Cinematic 2 comes from the [behavior] block that follows both
        // triggers.
        var action = Parse("[behavior] [destroy] [/behavior] [trigger] [monster] [is index] 4 5 [do behavior] [me] 0 [/trigger] [trigger] [monster] [is index] 6 [/trigger] [behavior] [cinematic] 2 [/behavior]", TutorialSceneFile.Action);
        Assert.Equal([2], action.Cinematics.ToArray());
        Assert.Equal([4, 5], action.DestroySelectedMonsters.ToArray());
        // A cinematic id of 0 is rejected, so valid ids here start above zero.
        Assert.Throws<InvalidDataException>(() => Parse("[behavior] [cinematic] 0 [/behavior]", TutorialSceneFile.Action));

        // Both [monster] actors are listed in MonsterActors, but DestroyTargets is expected to
        // hold only 3, not 8.
        var cinematic = Parse("[map] 100 [scene] [behavior] [actor] [type] [monster] [index] 3 [/actor] [actor] [type] [monster] [index] 8 [/actor] [destroy] [/behavior]", TutorialSceneFile.Cinematic);
        Assert.Equal(100, cinematic.MapId);
        Assert.Equal([3, 8], cinematic.MonsterActors.ToArray());
        Assert.Equal([3], cinematic.DestroyTargets.ToArray());
        // An [actor] with no [type] and no closing [/actor] fails instead of being skipped.
        Assert.Throws<InvalidDataException>(() => Parse("[behavior] [actor] [index] 1", TutorialSceneFile.Cinematic));
    }

    [Fact]
    public void TutorialFlowsReadEachJob()
    {
        const string flow = "[tutorial flow] `swordman` [dungeon index] 1 [intro] [intro path] `a.ani` [after tutorial] 2 [/intro] [go town] [town] 3 4 [startpos] 5 6 [/go town] [/tutorial flow]";
        // The record's arguments run job, dungeon index, after tutorial, intro path, town pair,
        // startpos pair, which is not the order these fields have in the text.
        Assert.Equal([new PvfTutorialFlow("swordman", 1, 2, "a.ani", 3, 4, 5, 6)], Parse(flow, TutorialFile.Flows).ToArray());
        // The same flow declared twice is rejected.
        Assert.Throws<InvalidDataException>(() => Parse(flow + " " + flow, TutorialFile.Flows));
        // [startpos] needs both of its integers.
        Assert.Throws<InvalidDataException>(() => Parse(flow.Replace("[startpos] 5 6", "[startpos] 5"), TutorialFile.Flows));
    }

    [Fact]
    public void TownEpisodeReadsItsRootBlock()
    {
        var town = Parse("[town] 1 [episode town] [return npc] 5 [town go guide quest] 1 2 [/town go guide quest] [/episode town]", TownEpisodeFile.Parse)!;
        Assert.Equal(5, town.ReturnNpc);
        Assert.Equal([1, 2], town.GuideQuests.ToArray());
        // With no [episode town] block the result is null, so the caller must handle a null town.
        Assert.Null(Parse("[town] 1", TownEpisodeFile.Parse));
        // The block counts only at root level; nested inside another block it throws.
        Assert.Throws<InvalidDataException>(() => Parse("[outer] [episode town] [/episode town] [/outer]", TownEpisodeFile.Parse));
        // [return npc] must be an integer, and a string there throws.
        Assert.Throws<InvalidDataException>(() => Parse("[episode town] [return npc] `x` [/episode town]", TownEpisodeFile.Parse));
    }

    [Fact]
    public void MapAltarWavesReadBloodAndUltimateTables()
    {
        // The ten monster values form a single row. The six phase numbers fill PvfAltarPhase, and
        // a blood phase has difficulty 0 because its row has no grade string.
        var blood = Parse("[blood monster] 1 2 3 4 5 6 7 8 9 10 [/blood monster] [blood phase time] 1 0 30 1.5 2 3 [/blood phase time]", MapAltarWaves.Read)!;
        Assert.False(blood.Ultimate);
        Assert.Equal(Enumerable.Range(1, 10), Assert.Single(blood.Monsters).Values);
        Assert.Equal(new PvfAltarPhase(1, 0, 30, 1.5f, 2, 3, 0), Assert.Single(blood.Phases));
        // An ultimate phase row ends in a grade string, and the test expects `C` to give
        // Difficulty 3.
        var ultimate = Parse("[ultimate monster] 1 2 3 4 5 6 7 8 9 10 [/ultimate monster] [ultimate phase time] 1 0 30 2 2 3 `C` [/ultimate phase time]", MapAltarWaves.Read)!;
        Assert.True(ultimate.Ultimate);
        Assert.Equal(3, Assert.Single(ultimate.Phases).Difficulty);
        // A script with neither table yields null.
        Assert.Null(Parse("[npc] [/npc]", MapAltarWaves.Read));
        // Changing the phase row's second value from 0 to 1 makes the read fail.
        Assert.Throws<InvalidDataException>(() => Parse("[blood monster] 1 2 3 4 5 6 7 8 9 10 [/blood monster] [blood phase time] 1 1 30 1 2 3 [/blood phase time]", MapAltarWaves.Read));
        // A grade outside the accepted set, here `F`, is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[ultimate monster] 1 2 3 4 5 6 7 8 9 10 [/ultimate monster] [ultimate phase time] 1 0 30 2 2 3 `F` [/ultimate phase time]", MapAltarWaves.Read));
    }

    [Fact]
    public void MapNpcsAndSpecialObjectsReadTheirRows()
    {
        // A row is an id, a side string and three integers; a row one integer short throws
        // (checked two lines down).
        Assert.Equal([new PvfMapNpc(5, "left", 1, 2, 3)], Parse("[NPC] 5 `left` 1 2 3 [/NPC]", MapNpcs.Read).ToArray());
        // No [NPC] block gives an empty result, not null.
        Assert.Empty(Parse("[map] 1", MapNpcs.Read));
        Assert.Throws<InvalidDataException>(() => Parse("[NPC] 5 `left` 1 2 [/NPC]", MapNpcs.Read));

        // These rows have no tags: each object is four integers, then 1, then a kind string.
        // [hellparty] takes values up to its closing string, while [trap] takes five values and
        // has no closing string.
        var objects = Parse("1 2 3 4 1 `[hellparty]` 7 8 9 `[/hellparty]` 5 6 7 8 1 `[trap]` 1 2 3 4 5", MapSpecialObjects.Read);
        Assert.Equal(2, objects.Length);
        Assert.Equal(("[hellparty]", "7,8,9"), (objects[0].Children[0].Kind, string.Join(",", objects[0].Children[0].Values)));
        Assert.Equal(("[trap]", 5), (objects[1].Children[0].Kind, objects[1].Children[0].Values.Length));
        // [hellparty] with only two values before its closing string is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("1 2 3 4 1 `[hellparty]` 7 8 `[/hellparty]`", MapSpecialObjects.Read));
        // Four integers with nothing after them do not make an object.
        Assert.Throws<InvalidDataException>(() => Parse("1 2 3 4", MapSpecialObjects.Read));
    }

    [Fact]
    public void AiCharacterReadsMapRowsAndMinimumInfo()
    {
        // A map row is four integers, a faction label, a rank label and two more integers. Values
        // joins all six integers, leaving out the two labels.
        var row = Assert.Single(Parse("1 2 3 4 `[enemy]` `[boss]` 7 8", PvfAiCharacterScript.MapRows));
        Assert.Equal(("1,2,3,4,7,8", "[enemy]", "[boss]"), (string.Join(",", row.Values), row.Faction, row.Rank));
        // An integer where the faction label belongs is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("1 2 3 4 5 `[boss]` 7 8", PvfAiCharacterScript.MapRows));
        // MinimumInfo returns only the tokens between [minimum info] and the next tag, here 1 and
        // 2.
        Assert.Equal([1, 2], Parse("[name] `a` [minimum info] 1 2 [level] 3", PvfAiCharacterScript.MinimumInfo).Select(token => token.Value));
        // [minimum info] must occur exactly once: a repeat throws, and so does its absence.
        Assert.Throws<InvalidDataException>(() => Parse("[minimum info] 1 [minimum info] 2", PvfAiCharacterScript.MinimumInfo));
        Assert.Throws<InvalidDataException>(() => Parse("[level] 3", PvfAiCharacterScript.MinimumInfo));
    }

    [Fact]
    public void OperationHopeReadsMazesAndWarps()
    {
        // Two [maze info] blocks get ordinals 0 and 1, and only the first has [hidden boss maze].
        // In `list` 2 10 11 5, the 2 counts the map ids 10 and 11, and 5 becomes DeclaredCount.
        const string text = "[operation hope dungeon] 1 [continuous dungeon] 0 [maze info] [hidden boss maze] [clear condition] [clear map] `list` 2 10 11 5 [/clear condition] [maze info] [clear condition] [clear map] `list` 1 12 1 [/clear condition] [warp map condition] [source grid pos] 1 2 [dest grid pos] 3 4 [/warp map condition]";
        var dungeon = Parse(text, OperationHopeDungeonFile.Parse);
        Assert.Equal(0, dungeon.ContinuousDungeon);
        Assert.Equal([(0, true, 2, 5), (1, false, 1, 1)], dungeon.Mazes.Select(maze => (maze.Ordinal, maze.HiddenBoss, maze.ClearMaps.Length, maze.DeclaredCount)));
        Assert.Equal([new OperationHopeWarpFile(1, 2, 3, 4)], dungeon.Warps.ToArray());
        // An [operation hope dungeon] value of 0 is rejected.
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("[operation hope dungeon] 1", "[operation hope dungeon] 0"), OperationHopeDungeonFile.Parse));
        // A count of 3 with fewer ids than that throws.
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("`list` 2 10 11 5", "`list` 3 10 11 5"), OperationHopeDungeonFile.Parse));
    }

    [Fact]
    public void EvildomWarReadsEveryField()
    {
        const string text = "[dungeon list] 1 2 [party member count] 4 [waiting area] 7 8 [limit time] 60 [incount dungeon index] 1 [limit daily enter count] 2 [limit weekly enter count] 5 [need fatigue] 8";
        var war = Parse(text, EvildomWarFile.Parse);
        Assert.Equal(("1,2", 60, 1, 2, 5, 8), (string.Join(",", war.Dungeons), war.LimitTime, war.IncountDungeon, war.DailyLimit, war.WeeklyLimit, war.NeedFatigue));
        // Every field is required; dropping [need fatigue] fails the read.
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("[need fatigue] 8", ""), EvildomWarFile.Parse));
        // A field with one value extra is rejected, not truncated.
        Assert.Throws<InvalidDataException>(() => Parse(text.Replace("[limit time] 60", "[limit time] 60 61"), EvildomWarFile.Parse));
    }

    [Fact]
    public void PvpPrivateCharactersReadEachGrowType()
    {
        var characters = Parse("[growtype 1] [pvp private create equipment list] `[weapon]` 100 0 `[coat]` 200 1 [/pvp private create equipment list] [pvp private recreate penaly period] 3 [growtype 2] [pvp private recreate penaly period] 0", PvpPrivateCharacterFile.Parse);
        // [growtype 2] has no equipment list, so it reads as zero equipment rows while still
        // keeping its penalty period of 0.
        Assert.Equal([(1, 2, (int?)3), (2, 0, 0)], characters.Select(row => (row.GrowthType, row.Equipment.Length, row.RecreatePenaltyPeriod)));
        Assert.Equal(new PvpPrivateEquipmentDeclaration("[coat]", 200, 1), characters[0].Equipment[1]);
        // A repeated growtype number is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[growtype 1] [growtype 1]", PvpPrivateCharacterFile.Parse));
        // Each equipment row is a label and two integers, so a row missing its last integer
        // throws.
        Assert.Throws<InvalidDataException>(() => Parse("[growtype 1] [pvp private create equipment list] `[weapon]` 100 [/pvp private create equipment list]", PvpPrivateCharacterFile.Parse));
    }

    [Fact]
    public void CharacterEquipmentReadsDefaultTables()
    {
        // Only the tables named `defaultEquipment` are read; `other` is skipped. The expected six
        // values keep 100 and -1 first, then 200 and 300 at separate places with zeros in between.
        Assert.Equal([100, -1, 0, 200, 0, 300], Parse("[equipment index] `defaultEquipment` 100 -1 [key value index] `defaultEquipment` 0 3 300 1 200 [equipment index] `other` 5", CharacterEquipmentFile.ReadDefaultEquipment).ToArray());
        Assert.Throws<InvalidDataException>(() => Parse("[key value index] `defaultEquipment` 0 1 200 1 300", CharacterEquipmentFile.ReadDefaultEquipment));
        // -1 is accepted as a value, but -2 is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[equipment index] `defaultEquipment` -2", CharacterEquipmentFile.ReadDefaultEquipment));
    }

    [Fact]
    public void EmotionsReadEachDeclaration()
    {
        var emotions = Parse("[emotion info] 1 0 1 `name` `desc` 0 1 0 `icon` `/smile` `$END` 2 4 0 7 `n` `d` 1 1 1 `i` `/a` `/b` `$END`", EmotionExpressionFile.Read);
        // Each declaration ends at `$END`. Only its first three numbers reach the definition, and
        // the third becomes a bool (1 true, 0 false).
        Assert.Equal([new(1, 0, true), new EmotionExpressionDefinition(2, 4, false)], emotions.ToArray());
        // A declaration with no command string before `$END` is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[emotion info] 1 0 1 `name` `desc` 0 1 0 `icon` `$END`", EmotionExpressionFile.Read));
        // A 2 where the accepted rows have 1 is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[emotion info] 1 0 1 `name` `desc` 0 2 0 `icon` `/a` `$END`", EmotionExpressionFile.Read));
    }

    [Fact]
    public void TitleBookReadsCategoriesSectionsAndAdjustments()
    {
        // The category's rows follow its name and capacity 2; Rows[1] is expected to hold one
        // item, 100.
        var book = Parse("[title collection info] `cat` 2 0 -1 1 0 1 1 100 [/title collection info] [section] `cat` [section name] [lock message] `locked` [reward type] [give emotion] 3 [send postal] 500 2 `gm` `hi` [/reward type] [/section] [adjust list] 1 2 3 [/adjust list]", TitleBookFile.Read);
        var category = Assert.Single(book.Categories);
        Assert.Equal(("cat", 2, 100), (category.Name, category.Capacity, Assert.Single(category.Rows[1].Items)));
        // The [section] fields fill TitleBookSection in text order, with 0 for the section name.
        Assert.Equal(new TitleBookSection("cat", 0, "locked", 3, 500, 2, "gm", "hi"), Assert.Single(book.Sections));
        Assert.Equal(new TitleBookAdjustment(1, 2, 3), Assert.Single(book.Adjustments));
        // A category whose rows stop short of the expected values is rejected.
        Assert.Throws<InvalidDataException>(() => Parse("[title collection info] `cat` 2 0 -1 [/title collection info]", TitleBookFile.Read));
    }
}
