/*
 * Holds two independent entry points for equipment templates. Parse reads a template's tokens by
 * tag into optional typed fields, and names collected by PvfTokenFields, including a malformed
 * equipment type reported by hand, go into UnsupportedFields. ReadScript loads a template text,
 * follows its chain of single "import script" declarations under the equipment folder, and folds
 * the loaded documents so each importing document gets the next imported one as its parent.
 */
using System.Text.RegularExpressions;
using PvfLib.Scripting;

namespace PvfLib;

/// <summary>装备脚本顶层类型声明。</summary>
public sealed record EquipmentTypeDeclaration(string Label, int Parameter);

/// <summary>装备模板声明的字段。</summary>
public sealed record EquipmentFile(
    int TemplateId,
    string? ScriptPath,
    int? DeclaredMinimumLevel,
    int? DeclaredMaximumDurability,
    int? DeclaredWeight,
    int? DeclaredPrice,
    int? DeclaredSellPrice,
    int? DeclaredRequiredSkill,
    IReadOnlyList<string> DeclaredUsableJobs,
    EquipmentTypeDeclaration? DeclaredEquipmentType,
    IReadOnlyList<string> UnsupportedFields)
{
    /// <summary>
    /// Only these tags are handed to PvfTokenFields, so the reads below are limited to them.
    /// </summary>
    private static readonly string[] Tags = ["minimum level", "durability", "weight", "price", "value", "required skill", "usable job", "equipment type"];

    /// <summary>按标签读取装备模板的声明；缺失、重复或无法读取的字段记入 UnsupportedFields。</summary>
    public static EquipmentFile Parse(int templateId, string path, PvfToken[] tokens, Func<int, string> resolve)
    {
        var fields = new PvfTokenFields(tokens, resolve, Tags);
        EquipmentTypeDeclaration? type = null;
        if (fields.TryGet("equipment type", out var values))
        {
            // Accepted only as exactly a string label followed by an integer, for example a
            // resolved label and 3; any other shape is marked unsupported and leaves type null.
            if (values is [{ Type: PvfTokenType.String } label, { Type: PvfTokenType.Integer } parameter]) type = new(resolve(label.Value), parameter.Value);
            else fields.Unsupported("equipment type");
        }
        var minimum = Integer("minimum level"); var durability = Integer("durability"); var weight = Integer("weight"); var price = Integer("price"); var sell = Integer("value"); var skill = Integer("required skill");
        // A missing or unreadable job list becomes an empty array rather than null.
        var jobs = PvfFieldValues.Read(fields, "usable job", PvfTokenType.String)?.Select(value => resolve(value.Value)).ToArray() ?? [];
        return new(templateId, path, minimum, durability, weight, price, sell, skill, jobs, type, fields.UnsupportedFields);

        int? Integer(string tag) => PvfFieldValues.Single(fields, tag, PvfTokenType.Integer)?.Value;
    }

    /// <summary>读取装备模板及其导入脚本。</summary>
    public static PvfDocument? ReadScript(Func<string, string?> readText, string path)
    {
        static PvfDocument? Read(Func<string, string?> readText, string source)
        {
            // A missing file is rethrown as InvalidDataException carrying the path.
            try { return new PvfDocument(readText(source)!); }
            catch (FileNotFoundException exception) { throw new InvalidDataException("装备模板文件缺失: " + source, exception); }
        }
        path = PvfArchive.NormalizePath(path);
        var document = Read(readText, path);
        // A template without imports is returned as read, with no parent attached.
        if (document.DeclarationCount("import script") == 0)
            return document;
        // Seeded with the starting path so an import that leads back to it counts as a cycle.
        var seen = new HashSet<string>(StringComparer.Ordinal) { path };
        var documents = new List<PvfDocument> { document };
        while (document.DeclarationCount("import script") is var imports && imports != 0)
        {
            // The declaration must be one backquoted, non-blank path with only whitespace around
            // it.
            var match = Regex.Match(document.Section("import script")!, "^\\s*`([^`]+)`\\s*$");
            // More than one import declaration in a file is also rejected.
            if (imports != 1 || !match.Success || string.IsNullOrWhiteSpace(match.Groups[1].Value))
                throw new InvalidDataException("装备模板导入路径无效: " + path);
            // Import paths are taken relative to the equipment folder, so `a/b.equ` becomes the
            // normalized form of equipment/a/b.equ.
            path = PvfArchive.NormalizePath("equipment/" + match.Groups[1].Value);
            if (!seen.Add(path)) throw new InvalidDataException("装备模板循环导入: " + path);
            document = Read(readText, path)!;
            documents.Add(document);
        }
        var result = documents[^1];
        // Folds from the last import back: for a chain A→B→C the result is
        // A.WithParent(B.WithParent(C)).
        for (var index = documents.Count - 2; index >= 0; index--)
            result = documents[index].WithParent(result);
        return result;
    }
}
