/*
 * Turns a token stream into a rune system record. PvfTokenDocument groups the tokens into
 * sections, and any structural diagnostic stops parsing. The two integer tables are then gathered
 * row by row, and the refine material fields are read through the shared talisman helpers.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record RuneSystemFile(ImmutableArray<ImmutableArray<int>> CompoundInfo, ImmutableArray<ImmutableArray<int>> RandomChooseInfo, int? RefineMaterialId, ImmutableArray<int>? RefineMaterialCounts)
{
    public static RuneSystemFile Parse(PvfToken[] tokens, Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve, new Dictionary<string, string> { ["talisman refine material count"] = "talisman refine material" });
        // Only the first diagnostic is reported, even when there are several.
        if (!document.Diagnostics.IsEmpty) { throw new InvalidDataException("符文系统声明结构无效: " + document.Diagnostics[0]); }
        static ImmutableArray<ImmutableArray<int>> Matrix(string name, PvfTokenDocument document)
        {
            // A table name found nested inside any section is rejected before any rows are read.
            if (document.Sections.Any(section => TalismanItemFields.ContainsNested(section, name))) { throw new InvalidDataException("符文系统表不能嵌套: " + name); }
            var rows = ImmutableArray.CreateBuilder<ImmutableArray<int>>();
            // Each top-level section with this name becomes one row, in document order. With no
            // such section the table is empty, not an error.
            foreach (var section in document.Sections.Where(section => section.Name == name))
            {
                if (section.Values.IsEmpty || !section.Children.IsEmpty || section.Values.Any(token => token.Type != PvfTokenType.Integer)) { throw new InvalidDataException("符文系统表必须为非空整数序列: " + name); }
                rows.Add(section.Values.Select(token => token.Value).ToImmutableArray());
            }
            return rows.ToImmutable();
        }
        return new(Matrix("compound info", document), Matrix("random choose info", document), TalismanItemFields.Integer(document, "talisman refine material index"), TalismanItemFields.Integers(document, "talisman refine material count"));
    }
}
