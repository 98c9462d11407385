using System.Text.RegularExpressions;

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
    /// <summary>读取装备模板及其导入脚本。</summary>
    public static PvfDocument? ReadScript(Func<string, string?> readText, string path)
    {
        static PvfDocument? Read(Func<string, string?> readText, string source)
        {
            try { return new PvfDocument(readText(source)!); }
            catch (FileNotFoundException exception) { throw new InvalidDataException("装备模板文件缺失: " + source, exception); }
        }
        path = PvfArchive.NormalizePath(path);
        var document = Read(readText, path);
        if (document.DeclarationCount("import script") == 0)
            return document;
        var seen = new HashSet<string>(StringComparer.Ordinal) { path };
        var documents = new List<PvfDocument> { document };
        while (document.DeclarationCount("import script") is var imports && imports != 0)
        {
            var match = Regex.Match(document.Section("import script")!, "^\\s*`([^`]+)`\\s*$");
            if (imports != 1 || !match.Success || string.IsNullOrWhiteSpace(match.Groups[1].Value))
                throw new InvalidDataException("装备模板导入路径无效: " + path);
            path = PvfArchive.NormalizePath("equipment/" + match.Groups[1].Value);
            if (!seen.Add(path)) throw new InvalidDataException("装备模板循环导入: " + path);
            document = Read(readText, path)!;
            documents.Add(document);
        }
        var result = documents[^1];
        for (var index = documents.Count - 2; index >= 0; index--)
            result = documents[index].WithParent(result);
        return result;
    }
}
