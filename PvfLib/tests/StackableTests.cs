/*
 * Tests StackableFile, SkinStorageFile and StackableActionDeclaration on token scripts built by
 * Script. Skin declares every tag that the first test reads back, and the skin-storage cases
 * change it with a single Replace. Absent, repeated or mistyped optional fields are expected to
 * come back null and be named in UnsupportedFields. A malformed [stackable type] or [action type],
 * or a script with no [stackable type], throws InvalidDataException.
 */
namespace PvfLib.Tests;

public class StackableTests
{
    /// <summary>
    /// [action type] carries five arguments after its label, read back as skin id, target,
    /// expiration mode, days and a date string. Most integer-list tags end at their closing tag,
    /// but [need material] and the limit indexes run until the next tag.
    /// </summary>
    private const string Skin = """
        [stackable type] `[skin storage]` 1 2
        [stack limit] 10 [price] 100 [value] 50 [minimum level] 5 [maximum level] 70
        [item group name] `skin`
        [action type] `[add skin]` 7 `myself` `days` 30 `2027-01-01`
        [use action packet] 3
        [usable job] `[all]` [/usable job]
        [action usable place] `[town]` `[dungeon]` [/action usable place]
        [action usable server type] `[normal]` [/action usable server type]
        [need material] 1001 2
        [dont change growtype] 1 2 [/dont change growtype]
        [usable first growtype] 3 [/usable first growtype]
        [class change growtype check off]
        [action limit index] 4 5 [action result limit index] 6
        [creature minimum level] 10 [level up range] 2 [cool time] 3000
        [booster info] 1 [booster etc] 1 2 3
        """;

    [Fact]
    public void ParseReadsEveryStackableTag()
    {
        var script = new Script(Skin);
        var file = StackableFile.Parse(9, "stackable/skin.stk", script.Tokens, script.Resolve);
        Assert.Equal("[skin storage]", file.TypeDeclaration.Label);
        Assert.Equal([1, 2], file.TypeDeclaration.Parameters);
        Assert.Equal((10, 100, 50, 5, 70, "skin"), (file.DeclaredStackLimit, file.DeclaredPrice, file.DeclaredSellPrice, file.DeclaredMinimumLevel, file.DeclaredMaximumLevel, file.DeclaredItemGroupName));
        Assert.Equal(("[add skin]", 5), (file.ActionDeclaration?.Label, file.ActionDeclaration?.Arguments.Length));
        Assert.Equal((3, 10, 2, 3000), (file.DeclaredUseActionPacket, file.DeclaredCreatureMinimumLevel, file.DeclaredLevelUpRange, file.DeclaredCoolTime));
        Assert.Equal(["[all]"], file.DeclaredUsableJobs!);
        Assert.Equal(["[town]", "[dungeon]"], file.DeclaredActionUsablePlaces!);
        Assert.Equal(["[normal]"], file.DeclaredActionUsableServerTypes!);
        // Each list is compared in declaration order; [need material] keeps its item and count as
        // a flat pair.
        Assert.Equal([[1001, 2], [1, 2], [3], [4, 5], [6], [1, 2, 3]], new[] { file.DeclaredNeededMaterials!, file.DeclaredDontChangeGrowTypes!, file.DeclaredUsableFirstGrowTypes!, file.DeclaredActionLimitIndexes!, file.DeclaredActionResultLimitIndexes!, file.DeclaredBoosterEtc! });
        Assert.True(file.HasActionType && file.HasMaximumLevel && file.HasMinimumLevel && file.HasUseActionPacket && file.HasUsableJobs && file.HasActionUsablePlace
            && file.ClassChangeGrowTypeCheckOff && file.HasCreatureMinimumLevel && file.HasCoolTime && file.HasBoosterInfo);
        // A script that uses only supported tags leaves UnsupportedFields empty.
        Assert.Empty(file.UnsupportedFields);
    }

    [Fact]
    public void ParseMarksAbsentDuplicatedAndMistypedFields()
    {
        // `many` is the wrong type and [price] appears twice, so both read as null. [action type]
        // 3 has no label, so HasActionType is true while ActionDeclaration is null.
        var script = new Script("[stackable type] `[etc]` 0 [stack limit] `many` [price] 1 [price] 2 [action type] 3");
        var file = StackableFile.Parse(1, "a.stk", script.Tokens, script.Resolve);
        Assert.Null(file.DeclaredStackLimit);
        Assert.Null(file.DeclaredPrice);
        Assert.Null(file.ActionDeclaration);
        Assert.True(file.HasActionType);
        Assert.False(file.HasCoolTime);
        Assert.Contains("stack limit", file.UnsupportedFields);
        Assert.Contains("price", file.UnsupportedFields);
        Assert.Contains("action type", file.UnsupportedFields);
        // [cool time] never appears, yet it is still listed, so absent fields are reported too.
        Assert.Contains("cool time", file.UnsupportedFields);
        // These throw instead of being marked: no [stackable type], a type without a label, and a
        // non-integer parameter.
        foreach (var text in new[] { "[stack limit] 1", "[stackable type] 3", "[stackable type] `[etc]` `x`" })
        {
            var broken = new Script(text);
            Assert.Throws<InvalidDataException>(() => StackableFile.Parse(1, "a.stk", broken.Tokens, broken.Resolve));
        }
    }

    [Fact]
    public void ReadActionBuildsSkinStorageFromTheStackable()
    {
        var script = new Script(Skin);
        var action = SkinStorageFile.ReadAction(9, "stackable/skin.stk", script.Tokens, script.Resolve);
        Assert.Equal((7, "myself", "days", 30, "2027-01-01"), (action.SkinId, action.Target, action.ExpirationMode, action.Days, action.Date));
        Assert.Equal(["[town]", "[dungeon]"], action.Places.ToArray());
        // SkinIds is expected to hold only the one skin id from [action type].
        Assert.Equal([7], action.SkinIds.ToArray());

        // The variants are a float for days, a missing date, and an integer inside the places
        // list. Parse still succeeds on each, and the ReadAction overload that takes the parsed
        // StackableFile is what rejects them.
        foreach (var text in new[] { Skin.Replace("`days` 30", "`days` 1.5"), Skin.Replace(" `2027-01-01`", ""), Skin.Replace("[action usable place]", "[action usable place] 1 ") })
        {
            var broken = new Script(text);
            var stackable = StackableFile.Parse(9, "stackable/skin.stk", broken.Tokens, broken.Resolve);
            Assert.Throws<InvalidDataException>(() => SkinStorageFile.ReadAction(stackable, broken.Tokens, broken.Resolve));
        }
    }

    [Fact]
    public void TokenReadKeepsArgumentTypes()
    {
        var script = new Script("[action type] `[heal]` 1 2.5 `hp`");
        var action = StackableActionDeclaration.Read(new PvfTokenDocument(script.Tokens, script.Resolve), script.Resolve)!;
        Assert.Equal("[heal]", action.Label);
        // A string argument keeps its token id and the resolved text. With a float and a string
        // present, HasIntegerArguments is false.
        Assert.Equal([new(ActionArgumentType.Integer, 1), new(ActionArgumentType.Float, BitConverter.SingleToInt32Bits(2.5f)), new StackableActionArgument(ActionArgumentType.String, script.Tokens[4].Value, "hp")], action.Arguments.ToArray());
        Assert.False(action.HasIntegerArguments);
        var plain = new Script("[price] 1");
        // No [action type] gives null, not an error.
        Assert.Null(StackableActionDeclaration.Read(new PvfTokenDocument(plain.Tokens, plain.Resolve), plain.Resolve));
        // Rejected: a label that is not a string, a tag with nothing after it, and two
        // declarations.
        foreach (var text in new[] { "[action type] 5", "[action type]", "[action type] `[a]` [action type] `[b]`" })
        {
            var broken = new Script(text);
            Assert.Throws<InvalidDataException>(() => StackableActionDeclaration.Read(new PvfTokenDocument(broken.Tokens, broken.Resolve), broken.Resolve));
        }
    }
}
