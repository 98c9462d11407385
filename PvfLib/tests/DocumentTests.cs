/*
 * Tests the script document layers. PvfTokenDocument builds nested sections from tokens and
 * reports unbalanced tags. EquipmentFile.ReadScript yields a text document that falls back to
 * imported scripts. ReadRootInt32 applies duplicate rules, and the PvfScript helpers extract
 * blocks, numbers, integers and path lists from raw text.
 */
namespace PvfLib.Tests;

public class DocumentTests
{
    /// <summary>
    /// Builds a token document straight from script text. A null alias map is passed through when
    /// none is given, and preserve controls whether stray closing tags are kept as sections.
    /// </summary>
    private static PvfTokenDocument Document(string text, IReadOnlyDictionary<string, string>? aliases = null, bool preserve = false)
    {
        var script = new Script(text);
        return new PvfTokenDocument(script.Tokens, script.Resolve, aliases!, preserve);
    }

    [Fact]
    public void TokenDocumentNestsBlocksByTheirClosingTags()
    {
        // A tag becomes a block only when its closing tag appears. Values before a child tag
        // belong to the parent and later ones to the child. Names are lowercased, so "Plain"
        // becomes "plain".
        var document = Document("[group] 1 [item] 2 3 [/group] [Plain] `x`");
        Assert.Equal(["group", "plain"], document.Sections.Select(section => section.Name));
        var group = document.Sections[0];
        Assert.True(group.IsBlock);
        Assert.Equal([1], group.Values.Select(value => value.Value));
        Assert.Equal("item", Assert.Single(group.Children).Name);
        Assert.Equal([2, 3], group.Children[0].Values.Select(value => value.Value));
        Assert.False(document.Sections[1].IsBlock);
        Assert.Empty(document.Diagnostics);

        // The alias maps "count" to "material", so "[/material]" closes "[count]" without a
        // diagnostic.
        var aliased = Document("[count] 1 2 [/material]", new Dictionary<string, string> { ["count"] = "material" });
        Assert.True(Assert.Single(aliased.Sections).IsBlock);
        Assert.Empty(aliased.Diagnostics);
    }

    [Fact]
    public void TokenDocumentReportsMissingAndExtraClosingTags()
    {
        // The unclosed inner [b] is reported but kept, and the later [b] ... [/b] still closes
        // normally. So only the names a and b appear at the top level.
        var missing = Document("[a] [b] 1 [/a] [b] [/b]");
        Assert.Equal(["缺少闭合标签: b"], missing.Diagnostics.ToArray());
        Assert.Equal(["a", "b"], missing.Sections.Select(section => section.Name));

        Assert.Equal(["多余闭合标签: /a"], Document("[a] [/a] [/a]").Diagnostics.ToArray());
        // Without preserve, extra closing tags are only reported. With preserve they are also kept
        // as sections whose names start with a slash.
        var preserved = Document("[a] [/a] [/a] [/z]", preserve: true);
        Assert.Equal(["多余闭合标签: /a", "多余闭合标签: /z"], preserved.Diagnostics.ToArray());
        Assert.Equal(["a", "/a", "/z"], preserved.Sections.Select(section => section.Name));

        // These three inputs throw instead of producing diagnostics: a closing tag with nothing
        // open, a tag reopened after its block, and a value before any tag.
        Assert.Throws<InvalidDataException>(() => Document("[/z]"));
        Assert.Throws<InvalidDataException>(() => Document("[a] [/a] [a]"));
        Assert.Throws<InvalidDataException>(() => Document("1 [a]"));
        // A nesting depth of 32 is accepted and a depth of 34 is rejected.
        Assert.Null(Record.Exception(() => Document(string.Concat(Enumerable.Repeat("[n] ", 32)) + string.Concat(Enumerable.Repeat("[/n] ", 32)))));
        Assert.Throws<InvalidDataException>(() => Document(string.Concat(Enumerable.Repeat("[n] ", 34)) + string.Concat(Enumerable.Repeat("[/n] ", 34))));
    }

    [Fact]
    public void TextDocumentReadsFieldsAndFallsBackToItsImports()
    {
        var files = new Dictionary<string, string>
        {
            ["equipment/a.equ"] = "[name]\n`Sword`\n[import script]\n`base/b.equ`\n[weight]\n5",
            ["equipment/base/b.equ"] = "[weight]\n9\n[durability]\n30\n[grade]\n7\n[grade]\n8\n[Aura Ability]\n`[strength]` 3",
        };
        // The input path "Equipment\\A.equ" is normalized, and "base/b.equ" resolves relative to
        // the importing file's directory. Fields in the importing file win, so weight is 5, not 9.
        // Durability comes from the import, lookups ignore case, and the duplicated grade makes
        // TryGetInt32 return false.
        var document = EquipmentFile.ReadScript(path => files.TryGetValue(path, out var text) ? text : throw new FileNotFoundException(path), "Equipment\\A.equ")!;
        Assert.True(document.TryGetInt32("weight", out var weight) && weight == 5);
        Assert.True(document.TryGetInt32("DURABILITY", out var durability) && durability == 30);
        Assert.False(document.TryGetInt32("grade", out _));
        Assert.True(document.TryGetString("name", out var name) && name == "Sword");
        Assert.True(document.Has("durability") && !document.Has("price"));
        Assert.Equal(30, document.ReadRootInt32("durability"));
        Assert.Equal("`[strength]` 3", document.Section("aura ability"));

        // A cycle of imports and a missing imported file both surface as InvalidDataException, the
        // latter even though the lookup throws FileNotFoundException.
        files["equipment/base/b.equ"] = "[import script]\n`a.equ`";
        Assert.Throws<InvalidDataException>(() => EquipmentFile.ReadScript(path => files[path], "equipment/a.equ"));
        files["equipment/a.equ"] = "[import script]\n`none.equ`";
        Assert.Throws<InvalidDataException>(() => EquipmentFile.ReadScript(path => files.TryGetValue(path, out var text) ? text : throw new FileNotFoundException(path), "equipment/a.equ"));
    }

    [Fact]
    public void RootIntegersFollowTheDuplicateRules()
    {
        // "[level]" inside a backtick string is not counted as a second level field.
        Assert.Equal(3, new PvfDocument("[level]\n3\n[name]\n`[level]`").ReadRootInt32("level"));
        Assert.Equal(3, new PvfDocument("[level]\n3\n[level]\n3").ReadRootInt32("level", allowIdenticalDuplicates: true));
        Assert.Null(new PvfDocument("[name]\n`x`").ReadRootInt32("level"));
        Assert.Throws<InvalidDataException>(() => new PvfDocument("[level]\n3\n[level]\n3").ReadRootInt32("level"));
        // Each of these throws even with duplicates allowed: differing duplicates, a field that
        // appears only inside a block, a non-integer value, an unterminated tag and an
        // unterminated string.
        foreach (var text in new[] { "[level]\n3\n[level]\n4", "[block]\n[level]\n3\n[/block]", "[level]\nx", "[level\n3", "[level]\n`3" })
            Assert.Throws<InvalidDataException>(() => new PvfDocument(text).ReadRootInt32("level", allowIdenticalDuplicates: true));
    }

    [Fact]
    public void BlocksNumbersAndListsComeFromScriptText()
    {
        // The two blocks differ only in spacing, so PvfDocument.Block treats them as identical and
        // returns the first body.
        var identical = new PvfDocument("[list]\n1 2\n[/list]\n[list]\n1  2\n[/list]");
        Assert.Equal("\n1 2\n", identical.Block("list"));
        // PvfScript.Block rejects a repeated block even when both copies are identical.
        Assert.Throws<InvalidDataException>(() => PvfScript.Block("[list]\n1\n[/list]\n[list]\n1\n[/list]", "list"));
        Assert.Throws<InvalidDataException>(() => new PvfDocument("[list]\n1\n[/list]\n[list]\n2\n[/list]").Block("list"));
        Assert.Equal("", PvfScript.Block("[other]\n1", "list"));
        // Signed digit runs are taken even when glued to letters, so "b20" yields 20.
        Assert.Equal([-1, 20, 3], PvfScript.Integers("a -1 b20 3"));
        // Only the first value after the tag is used, so 2.5 is returned and 1 is ignored.
        Assert.Equal(2.5f, PvfScript.Number("[rate]\n2.5 1\n[next]\n9", "rate"));
        Assert.Equal(7f, PvfScript.Number("[next]\n`x`", "rate", 7));
        // Keys map to normalized paths: lowercased, with backslashes turned to slashes and a
        // leading "./" removed. Tabs separate entries like spaces do.
        Assert.Equal(new Dictionary<int, string> { [1] = "monster/a.mob", [2] = "b.mob" }, PvfScript.List("1 `Monster\\A.mob`\n2\t`./b.mob`"));
        Assert.Throws<InvalidDataException>(() => PvfScript.List("1 `a`\n1 `b`"));
    }
}
