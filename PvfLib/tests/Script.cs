/*
 * Turns short script text into PvfToken arrays for tests. Backtick strings and bracket tags get
 * string ids, and any other word is an integer or a float. With an intern function, such as
 * PvfBuilder.Ansi, ids come from that pool. Otherwise they index the local list that Resolve
 * reads, so Resolve works only when no intern function was given.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PvfLib.Tests;

/// <summary>把简短脚本文本转换成 token 流：`[tag]` 为标签，反引号为字符串，其余为整数或浮点数。</summary>
internal sealed class Script
{
    private readonly List<string> strings = [];
    private readonly Func<string, int>? intern;

    public PvfToken[] Tokens { get; }

    /// <param name="intern">Gives each string its id in an archive's string pool; by default the script keeps its own table.</param>
    public Script(string text, Func<string, int>? intern = null)
    {
        this.intern = intern;
        // Quoted and bracketed forms come first in the alternation, so `a b` or [basic action]
        // stays one token despite its spaces.
        Tokens = [.. Regex.Matches(text, @"`[^`]*`|\[[^\]]*\]|\S+").Select(match => Token(match.Value))];
    }

    public string Resolve(int value) => strings[value];

    /// <summary>
    /// A tag keeps its brackets, while a string loses its backticks. A word that is not an integer
    /// must parse as a float, or float.Parse throws.
    /// </summary>
    private PvfToken Token(string word) => word switch
    {
        ['`', .. var quoted, '`'] => new(PvfTokenType.String, Add(quoted)),
        ['[', .., ']'] => new(PvfTokenType.Tag, Add(word)),
        _ when int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) => new(PvfTokenType.Integer, value),
        _ => new(PvfTokenType.Float, BitConverter.SingleToInt32Bits(float.Parse(word, CultureInfo.InvariantCulture))),
    };

    private int Add(string value)
    {
        if (intern is not null) return intern(value);
        strings.Add(value);
        return strings.Count - 1;
    }
}
