using System.Collections.Immutable;
using System.Runtime.InteropServices;
using PvfLib.Scripting;

namespace PvfLib;

public sealed record RuneSystemFile(ImmutableArray<ImmutableArray<int>> CompoundInfo, ImmutableArray<ImmutableArray<int>> RandomChooseInfo, int? RefineMaterialId, ImmutableArray<int>? RefineMaterialCounts)
{
    public static RuneSystemFile Parse(PvfToken[] tokens, Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve, new Dictionary<string, string> { ["talisman refine material count"] = "talisman refine material" });
        if (!document.Diagnostics.IsEmpty) { throw new InvalidDataException("符文系统声明结构无效: " + document.Diagnostics[0]); }
        static ImmutableArray<ImmutableArray<int>> Matrix(string name, PvfTokenDocument document)
        {
            if (document.Sections.Any(section => TalismanItemFields.ContainsNested(section, name))) { throw new InvalidDataException("符文系统表不能嵌套: " + name); }
            var rows = ImmutableArray.CreateBuilder<ImmutableArray<int>>();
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

public sealed record SkinStorageAction(int SkinId, string Target, string ExpirationMode, int Days, string Date, ImmutableArray<string> Places)
{
    public ImmutableArray<int> SkinIds { get; init; } = ImmutableCollectionsMarshal.AsImmutableArray([SkinId]);
}

public static partial class SkinStorageFile
{
    public static string ReadType(PvfToken[] tokens, Func<int, string> resolve)
    {
        var fields = new PvfTokenFields(tokens, resolve, "type");
        if (!fields.TryGet("type", out var values) || values.Length != 1 || values[0].Type != PvfTokenType.String) { throw new InvalidDataException("皮肤资源缺少唯一类型"); }
        return resolve(values[0].Value);
    }

    public static SkinStorageAction ReadAction(int id, string path, PvfToken[] tokens, Func<int, string> resolve)
    {
        return ReadAction(StackableFile.Parse(id, path, tokens, resolve), tokens, resolve);
    }
}
