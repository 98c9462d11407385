/*
 * Parses a tagged text catalogue into groups, options and materials, and throws
 * InvalidDataException on any malformed part instead of skipping it. Parse drives the helpers:
 * Blocks extracts text between matching open and close tags, RequiredBlock demands exactly one
 * such block, Numbers reads whitespace-separated integers, and Quoted reads one backtick-quoted
 * value.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PvfLib;

public sealed record CustomAbilityOption(int Index, ImmutableArray<CustomAbilityMaterial> Materials);

public sealed record CustomAbilityFile(string Type, ImmutableArray<CustomAbilityGroup> Groups, ImmutableArray<CustomAbilityOption> Options)
{
    /// <summary>解析自定义属性值目录。每个档位必须恰好声明一个 index。</summary>
    public static CustomAbilityFile Parse(string text)
    {
        ImmutableArray<CustomAbilityGroup> groups = Blocks(text, "group").Select(body => new CustomAbilityGroup(Quoted(body, "key"), Numbers(RequiredBlock(body, "indexes")).ToImmutableArray())).ToImmutableArray();
        ImmutableArray<CustomAbilityOption> options = Blocks(text, "info").Select(body =>
        {
            // Counts literal [index] tags across the whole info body, including inside material
            // blocks, so a second one anywhere fails.
            if (Regex.Matches(body, @"\[index\]").Count != 1) throw Invalid();
            int[] owned = Numbers(PvfScript.Section(body, "index"));
            if (owned.Length != 1) throw Invalid();
            ImmutableArray<CustomAbilityMaterial> direct = Blocks(body, "material").Select(material =>
            {
                int[] pairs = Numbers(RequiredBlock(material, "list"));
                // Lists are flat pairs, so "1 2 3 4" becomes (1, 2) and (3, 4), while an odd count
                // is rejected.
                if (pairs.Length % 2 != 0) throw Invalid();
                return new CustomAbilityMaterial(Quoted(material, "grade"), Enumerable.Range(0, pairs.Length / 2).Select(i => (pairs[i * 2], pairs[i * 2 + 1])).ToImmutableArray());
            }).ToImmutableArray();
            return new CustomAbilityOption(owned[0], direct);
        }).ToImmutableArray();
        return new CustomAbilityFile(Quoted(text, "custom ability type"), groups, options);
    }

    private static IEnumerable<string> Blocks(string text, string tag)
    {
        string open = Regex.Escape("[" + tag + "]"), close = Regex.Escape("[/" + tag + "]");
        MatchCollection blocks = Regex.Matches(text, open + "(.*?)" + close, RegexOptions.Singleline);
        // Comparing tag counts with matched pairs rejects a stray open or close tag that the
        // non-greedy match would otherwise ignore.
        if (Regex.Matches(text, open).Count != blocks.Count || Regex.Matches(text, close).Count != blocks.Count) throw Invalid();
        return blocks.Select(match => match.Groups[1].Value);
    }

    private static int[] Numbers(string text)
    {
        // An empty separator array splits on whitespace, and empty text yields an empty array.
        string[] parts = text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        int[] values = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++) if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) throw Invalid();
        return values;
    }

    private static string RequiredBlock(string text, string tag) => Blocks(text, tag).ToArray() is [string value] ? value : throw Invalid();

    private static string Quoted(string text, string tag)
    {
        if (Regex.Matches(text, Regex.Escape("[" + tag + "]")).Count != 1) throw Invalid();
        string value = PvfScript.Section(text, tag).Trim();
        // The value must start and end with a backtick and contain none inside, so "`abc`" gives
        // "abc" and "``" gives an empty string.
        return value.Length >= 2 && value[0] is '`' && value[^1] is '`' && !value[1..^1].Contains('`') ? value[1..^1] : throw Invalid();
    }

    private static InvalidDataException Invalid() => new("自定义属性资源声明不完整");
}
