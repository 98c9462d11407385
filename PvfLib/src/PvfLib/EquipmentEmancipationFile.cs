/*
 * Parses a token stream into a type number plus input and output lists of integer pairs, returning
 * null on any shape violation instead of throwing. The public Parse builds a token document,
 * requires no diagnostics and exactly one "emancipate" block, checks that block's children, then
 * calls the private Parse once for inputs and once for outputs. Both lists must succeed for a
 * record to be built.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>
/// 装备洗炼表。
/// </summary>
public sealed record EquipmentEmancipationFile(
    int Type, ImmutableArray<EmancipateEntry> Inputs, ImmutableArray<EmancipateEntry> Outputs)
{
    public static EquipmentEmancipationFile? Parse(PvfToken[] tokens, Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve);
        if (!document.Diagnostics.IsDefaultOrEmpty)
            return null;
        var top = document.Sections.Where(section => section.Name == "emancipate").ToArray();
        if (top.Length != 1)
            return null;
        var block = top[0];
        var type = block.Children.Where(section => section.Name == "emancipate type").ToArray();
        // The block may hold only input, output and exactly one "emancipate type" child; that
        // child must be a non-block section with exactly one integer value of zero or more.
        if (!block.IsBlock || !block.Values.IsEmpty || block.Children.Any(section => section.Name is not ("input" or "output" or "emancipate type"))
            || type.Length != 1 || type[0].IsBlock || type[0].Children.Any() || type[0].Values.Length != 1
            || type[0].Values[0].Type != PvfTokenType.Integer || type[0].Values[0].Value < 0)
            return null;
        var inputs = Parse(block, "input");
        var outputs = Parse(block, "output");
        // A null from either list rejects the whole file.
        return inputs is null || outputs is null ? null : new EquipmentEmancipationFile(type[0].Values[0].Value, inputs.Value, outputs.Value);
    }

    private static ImmutableArray<EmancipateEntry>? Parse(PvfTokenSection block, string name)
    {
        var sections = block.Children.Where(section => section.Name == name).ToArray();
        // The named section must occur exactly once as a block without children, holding a
        // non-empty, even number of values that are all integers above zero.
        if (sections.Length != 1 || !sections[0].IsBlock || sections[0].Children.Any() || sections[0].Values.Length == 0
            || sections[0].Values.Length % 2 != 0 || sections[0].Values.Any(token => token.Type != PvfTokenType.Integer || token.Value <= 0))
            return null;
        var result = ImmutableArray.CreateBuilder<EmancipateEntry>();
        // Values are taken in pairs, so 3 5 7 9 yields entries (3, 5, 0) and (7, 9, 0); the third
        // field is always 0.
        for (var index = 0; index < sections[0].Values.Length; index += 2)
            result.Add(new EmancipateEntry(sections[0].Values[index].Value, sections[0].Values[index + 1].Value, 0));
        return result.ToImmutable();
    }
}
