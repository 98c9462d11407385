/*
 * Runs the parsers that read decoded script text instead of token arrays. CustomAbilityFile.Parse
 * takes the raw string, and the other readers take a PvfDocument built from it.
 * ActionTypeTextKeepsArgumentTypes mirrors the token test in StackableTests, so the text reader of
 * [action type] is expected to give the same labels and argument types. Each test also feeds in
 * broken variants that must throw InvalidDataException.
 */
namespace PvfLib.Tests;

/// <summary>Parsers that read decoded script text.</summary>
public class TextParserTests
{
    /// <summary>
    /// One ability type with one [group] and one [info], whose [material] lists item and count
    /// pairs.
    /// </summary>
    private const string Ability = """
        [custom ability type]
        `weapon`
        [group]
        [key]
        `atk`
        [indexes]
        1 2
        [/indexes]
        [/group]
        [info]
        [index]
        5
        [material]
        [grade]
        `rare`
        [list]
        100 2 101 3
        [/list]
        [/material]
        [/info]
        """;

    [Fact]
    public void CustomAbilityReadsGroupsAndOptions()
    {
        var file = CustomAbilityFile.Parse(Ability);
        Assert.Equal("weapon", file.Type);
        var group = Assert.Single(file.Groups);
        Assert.Equal(("atk", "1,2"), (group.Key, string.Join(",", group.Indexes)));
        var option = Assert.Single(file.Options);
        var material = Assert.Single(option.Materials);
        // The list 100 2 101 3 is read as pairs (100, 2) and (101, 3).
        Assert.Equal((5, "rare", "(100, 2),(101, 3)"), (option.Index, material.Grade, string.Join(",", material.Items)));
        // Rejected: an odd count in [list], a missing [/group], an unquoted key, and two values
        // under [index].
        foreach (var broken in new[] { Ability.Replace("100 2 101 3", "100 2 101"), Ability.Replace("[/group]", ""), Ability.Replace("`atk`", "atk"), Ability.Replace("[index]\n5", "[index]\n5 6") })
            Assert.Throws<InvalidDataException>(() => CustomAbilityFile.Parse(broken));
    }

    [Fact]
    public void AuraAbilityReadsLabelAndParameter()
    {
        // The integer parameter is optional and reads as null when left out. An empty block reads
        // as the label [none].
        Assert.Equal(new EquipmentAuraAbility("[strength]", 3), EquipmentAuraAbility.Read(new PvfDocument("[aura ability]\n`[strength]` 3\n[/aura ability]")));
        Assert.Equal(new EquipmentAuraAbility("[speed]", null), EquipmentAuraAbility.Read(new PvfDocument("[aura ability]\n`[speed]`\n[/aura ability]")));
        Assert.Equal(new EquipmentAuraAbility("[none]", null), EquipmentAuraAbility.Read(new PvfDocument("[aura ability]\n[/aura ability]")));
        // A document with no [aura ability] gives null.
        Assert.Null(EquipmentAuraAbility.Read(new PvfDocument("[weight]\n1")));
        // A block without its closing tag throws, and so does a parameter placed before the label.
        Assert.Throws<InvalidDataException>(() => EquipmentAuraAbility.Read(new PvfDocument("[aura ability]\n`[strength]` 3")));
        Assert.Throws<InvalidDataException>(() => EquipmentAuraAbility.Read(new PvfDocument("[aura ability]\n3 `[strength]`\n[/aura ability]")));
    }

    [Fact]
    public void AvatarTypeSelectionReadsRowsAndGiftType()
    {
        var rows = AvatarTypeSelectionFile.Parse(new PvfDocument("[avatar type select]\n7 100 0 0 0 0 1 `[socket]`\n0 5 1 2 3 4 0\n[/avatar type select]"));
        // The seventh value matches the number of socket labels that follow, so the row with 0 has
        // no sockets.
        Assert.Equal([(7, 100, "[socket]"), (0, 5, "")], rows.Select(row => (row.Days, row.Gold, string.Join(",", row.Sockets))));
        Assert.Empty(AvatarTypeSelectionFile.Parse(new PvfDocument("[name]\n`x`")));
        // Rejected: a 1 with no socket label, a 6, a short row, and an empty block.
        foreach (var broken in new[] { "[avatar type select]\n7 100 0 0 0 0 1\n[/avatar type select]", "[avatar type select]\n7 100 0 0 0 0 6\n[/avatar type select]", "[avatar type select]\n7 100 0\n[/avatar type select]", "[avatar type select]\n[/avatar type select]" })
            Assert.Throws<InvalidDataException>(() => AvatarTypeSelectionFile.Parse(new PvfDocument(broken)));

        // GiftType reads [avatar gift type] only when the stackable label is [avatar gift]; other
        // labels give null, and a negative type throws.
        Assert.Equal(2, AvatarTypeSelectionFile.GiftType(new PvfDocument("[stackable type]\n`[avatar gift]` 0\n[avatar gift type]\n2")));
        Assert.Null(AvatarTypeSelectionFile.GiftType(new PvfDocument("[stackable type]\n`[etc]` 0\n[avatar gift type]\n2")));
        Assert.Throws<InvalidDataException>(() => AvatarTypeSelectionFile.GiftType(new PvfDocument("[stackable type]\n`[avatar gift]` 0\n[avatar gift type]\n-1")));
    }

    [Fact]
    public void ActionTypeTextKeepsArgumentTypes()
    {
        // The trailing // note is skipped, and reading stops at the next tag, [price]. A string
        // argument from text has value 0 and keeps its text.
        var action = StackableActionDeclaration.Read(new PvfDocument("[action type]\n`[heal]` 1 -2 2.5 `hp` // note\n[price]\n5"))!;
        Assert.Equal("[heal]", action.Label);
        Assert.Equal([new(ActionArgumentType.Integer, 1), new(ActionArgumentType.Integer, -2), new(ActionArgumentType.Float, BitConverter.SingleToInt32Bits(2.5f)), new StackableActionArgument(ActionArgumentType.String, 0, "hp")], action.Arguments.ToArray());
        // TryRead reports success through its return value, and Parameters holds the integer
        // arguments 3 and 4.
        Assert.True(StackableActionDeclaration.TryRead(new PvfDocument("[action type]\n`[warp]` 3 4"), out var warp));
        Assert.Equal([3, 4], warp!.Parameters);
        Assert.Null(StackableActionDeclaration.Read(new PvfDocument("[price]\n5")));
        Assert.False(StackableActionDeclaration.TryRead(new PvfDocument("[price]\n5"), out _));
        // For each broken text, Read throws, while TryRead returns false and sets the output to
        // null rather than throwing.
        foreach (var broken in new[] { "[action type]\n5", "[action type]\n`[a]`x", "[action type]\n`[a]` 1x", "[action type]\n`[a]", "[action type]\n`[a]`\n[action type]\n`[b]`" })
        {
            Assert.Throws<InvalidDataException>(() => StackableActionDeclaration.Read(new PvfDocument(broken)));
            Assert.False(StackableActionDeclaration.TryRead(new PvfDocument(broken), out var none));
            Assert.Null(none);
        }
    }
}
