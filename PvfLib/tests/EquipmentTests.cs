/*
 * Checks two equipment parsers against inline scripts. TalismanFile.Parse must fill every declared
 * equipment field, and put fields whose values have the wrong shape into UnsupportedFields instead
 * of failing. EquipmentEmancipationFile.Parse must read integer input and output pairs, and return
 * null for any malformed block.
 */
namespace PvfLib.Tests;

public class EquipmentTests
{
    [Fact]
    public void TalismanParsesItsEquipmentTemplate()
    {
        // The script declares each equipment field the assertions below read, plus the
        // talisman-only grow types and skill index.
        var script = new Script("""
            [minimum level] 50 [durability] 30 [weight] 100 [price] 1000 [value] 200 [required skill] 12
            [usable job] `[swordman]` `[gunner]` [/usable job]
            [equipment type] `[talisman]` 1
            [useable growtype] 1 2 [/useable growtype]
            [rune skillindex] 7
            """);
        var talisman = TalismanFile.Parse(5, "equipment/talisman.equ", script.Tokens, script.Resolve);
        var equipment = talisman.Equipment;
        Assert.Equal((5, "equipment/talisman.equ"), (equipment.TemplateId, equipment.ScriptPath));
        // Durability is read as the maximum durability, and the value field is read as the sell
        // price.
        Assert.Equal((50, 30, 100, 1000, 200, 12), (equipment.DeclaredMinimumLevel, equipment.DeclaredMaximumDurability, equipment.DeclaredWeight, equipment.DeclaredPrice, equipment.DeclaredSellPrice, equipment.DeclaredRequiredSkill));
        Assert.Equal(["[swordman]", "[gunner]"], equipment.DeclaredUsableJobs);
        Assert.Equal(new EquipmentTypeDeclaration("[talisman]", 1), equipment.DeclaredEquipmentType);
        Assert.Empty(equipment.UnsupportedFields);
        Assert.Equal([1, 2], talisman.DeclaredGrowTypes!.Value.ToArray());
        Assert.Equal(7, talisman.DeclaredSkillIndex);

        // The equipment type lacks its integer and the weight has two values. Neither throws; each
        // field stays null and its name is listed as unsupported.
        var partial = new Script("[equipment type] `[talisman]` [weight] 1 2");
        var sparse = TalismanFile.Parse(6, "b.equ", partial.Tokens, partial.Resolve).Equipment;
        Assert.Null(sparse.DeclaredEquipmentType);
        Assert.Null(sparse.DeclaredWeight);
        Assert.Empty(sparse.DeclaredUsableJobs);
        Assert.Contains("equipment type", sparse.UnsupportedFields);
        Assert.Contains("weight", sparse.UnsupportedFields);
    }

    [Fact]
    public void EmancipationReadsIntegerEntries()
    {
        // Inputs and outputs are item-count pairs, so each entry gets slot 0.
        var script = new Script("[emancipate] [emancipate type] 2 [input] 100 1 200 2 [/input] [output] 300 1 [/output] [/emancipate]");
        var file = EquipmentEmancipationFile.Parse(script.Tokens, script.Resolve)!;
        Assert.Equal(2, file.Type);
        Assert.Equal([new(100, 1, 0), new(200, 2, 0)], file.Inputs.ToArray());
        Assert.Equal([new EmancipateEntry(300, 1, 0)], file.Outputs.ToArray());

        // Each variant returns null: a string type, an odd input count, a missing output block,
        // and an item ID of 0.
        foreach (var text in new[]
        {
            "[emancipate] [emancipate type] `2` [input] 100 1 [/input] [output] 300 1 [/output] [/emancipate]",
            "[emancipate] [emancipate type] 2 [input] 100 [/input] [output] 300 1 [/output] [/emancipate]",
            "[emancipate] [emancipate type] 2 [input] 100 1 [/input] [/emancipate]",
            "[emancipate] [emancipate type] 2 [input] 0 1 [/input] [output] 300 1 [/output] [/emancipate]",
        })
        {
            var broken = new Script(text);
            Assert.Null(EquipmentEmancipationFile.Parse(broken.Tokens, broken.Resolve));
        }
    }
}
