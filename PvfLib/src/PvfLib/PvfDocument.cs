/*
 * Reads tagged PVF script text, where each line beginning with a bracketed name opens a section
 * that runs to the next such line. PvfDocument indexes those sections once in its constructor and
 * answers most lookups from that index, falling back to an optional parent document when a tag is
 * not declared locally, so a chain of documents acts like layered defaults. PvfScript offers the
 * same kind of extraction as stateless regex helpers over raw text, and PvfDocument.Block hands
 * off to it. Malformed input surfaces as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PvfLib;

public sealed class PvfDocument
{
	private readonly string text;
	private readonly PvfDocument parent;
	/// <summary>
	/// Maps each tag name, ignoring case, to the body span of its first declaration and to how many
	/// times it was declared. The span runs from just after ']' to the line break before the next
	/// '[' line. Closing tags are stored too, under names such as "/name".
	/// </summary>
	private readonly Dictionary<string, (int Start, int End, int Count)> fields;
	public PvfDocument(string text, PvfDocument parent = null)
	{
		ArgumentNullException.ThrowIfNull(text);
		this.text = text;
		this.parent = parent;
		fields = new(StringComparer.OrdinalIgnoreCase);
		// Sections start only at index 0 or right after a newline followed by '['. When neither
		// exists, IndexOf yields -1, so line becomes 0 and the check below returns with no fields.
		var line = text.StartsWith('[') ? 0 : text.IndexOf("\n[", StringComparison.Ordinal) + 1;
		if (line == 0 && !text.StartsWith('[')) return;
		while (line < text.Length)
		{
			var next = text.IndexOf("\n[", line, StringComparison.Ordinal);
			// The body stops before the "\n[" of the next section, and a preceding '\r' is dropped
			// too, so CRLF text gives the same spans.
			var end = next < 0 ? text.Length : next > 0 && text[next - 1] == '\r' ? next - 1 : next;
			var close = text.IndexOf(']', line + 1);
			// A header counts only when ']' closes a non-empty name on the same line inside this
			// section. For example, "[a]\n1\n[b]" records a as (3, 5, 1).
			if (close > line + 1 && close < end && text.AsSpan(line + 1, close - line - 1).IndexOfAny('\r', '\n') < 0)
			{
				var tag = text[(line + 1)..close];
				// A repeat keeps the first span and only raises the count, which the single-value
				// getters use to reject duplicates.
				if (fields.TryGetValue(tag, out var spans)) fields[tag] = (spans.Start, spans.End, spans.Count + 1);
				else fields.Add(tag, ((close + 1), end, 1));
			}
			if (next < 0) break;
			line = next + 1;
		}
	}
	private PvfDocument(PvfDocument own, PvfDocument parent) { text = own.text; fields = own.fields; this.parent = parent; }
	internal PvfDocument WithParent(PvfDocument value) => new(this, value);
	internal int DeclarationCount(string tag) => fields.TryGetValue(tag, out var span) ? span.Count : 0;
	public bool Has(string tag) => fields.ContainsKey(tag) || parent?.Has(tag) == true;
	/// <summary>
	/// A local declaration decides the result on its own: it succeeds only if the tag is declared
	/// once and its trimmed body is a whole invariant-culture integer. The parent is consulted only
	/// when the tag is absent.
	/// </summary>
	public bool TryGetInt32(string tag, out int value) { value = 0; return fields.TryGetValue(tag, out var span) ? span.Count == 1 && int.TryParse(text.AsSpan(span.Start, span.End - span.Start).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) : parent?.TryGetInt32(tag, out value) == true; }
	/// <summary>
	/// The trimmed body must be exactly one backquoted string. For "`abc`" the first inner
	/// backquote is at index 3, which equals length minus 2, so value is "abc"; "`a` `b`" fails.
	/// Duplicates fail without consulting the parent.
	/// </summary>
	public bool TryGetString(string tag, out string value) { value = ""; if (!fields.TryGetValue(tag, out var span)) return parent?.TryGetString(tag, out value) == true; var trimmed = text.AsSpan(span.Start, span.End - span.Start).Trim(); if (span.Count != 1 || trimmed.Length < 2 || trimmed[0] != '`' || trimmed[1..].IndexOf('`') != trimmed.Length - 2) return false; value = trimmed[1..^1].ToString(); return true; }
	/// <summary>
	/// Scans the whole text as nested tags instead of using the index. The tag must be declared at
	/// root level, outside every block, with an integer between it and the next tag.
	/// </summary>
	public int? ReadRootInt32(string tag, bool allowIdenticalDuplicates = false)
	{
		// Text with neither "[tag" nor "[/tag" is left to the parent, or gives null when there is
		// none.
		if (text.IndexOf("[" + tag, StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf("[/" + tag, StringComparison.OrdinalIgnoreCase) < 0) return parent?.ReadRootInt32(tag, allowIdenticalDuplicates);
		if (text.Count(value => value == '`') % 2 != 0) throw new InvalidDataException("PVF根整数声明的字符串未闭合");
		// Replaces backquoted strings with spaces of equal length, so brackets inside strings are
		// ignored while match indices still point into the original text.
		var masked = Regex.Replace(text, @"`[^`]*`", match => new string(' ', match.Length));
		var matches = Regex.Matches(masked, @"\[(/?)([^\[\]\r\n]+)\]");
		var found = matches.Any(token => string.Equals(token.Groups[2].Value, tag, StringComparison.OrdinalIgnoreCase));
		// Throws when the tag's bracket is left open to the end of a line, as in "[count 5".
		if (Regex.IsMatch(masked, @"\[/?" + Regex.Escape(tag) + @"(?:[ \t][^\]\r\n]*)?(?:\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)) throw new InvalidDataException("PVF根整数声明不完整");
		if (!found)
		{
			if (masked.IndexOf("[" + tag + "]", StringComparison.OrdinalIgnoreCase) >= 0 || masked.IndexOf("[/" + tag + "]", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("PVF根整数声明的标签结构无效");
			return parent?.ReadRootInt32(tag, allowIdenticalDuplicates);
		}
		// Once every well-formed tag is removed, no stray bracket may remain.
		if (Regex.Replace(masked, @"\[(/?)([^\[\]\r\n]+)\]", "").IndexOfAny(['[', ']']) >= 0) throw new InvalidDataException("PVF根整数声明包含残缺标签");
		// Any name that ever appears in closing form is treated as a block, so its opening tags
		// are pushed and must be closed in order.
		var blocks = matches.Where(token => token.Groups[1].Length != 0).Select(token => token.Groups[2].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var stack = new Stack<string>();
		int? result = null;
		for (var index = 0; index < matches.Count; index++)
		{
			var token = matches[index];
			var name = token.Groups[2].Value;
			if (token.Groups[1].Length != 0)
			{
				if (stack.Count == 0 || !string.Equals(stack.Pop(), name, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PVF根整数声明的块闭合冲突");
				continue;
			}
			if (string.Equals(name, tag, StringComparison.OrdinalIgnoreCase))
			{
				var rawEnd = index + 1 < matches.Count ? matches[index + 1].Index : text.Length;
				// The declaration must sit outside all blocks and must not itself be a block; its
				// value is the text up to the next tag. For "[a]\n[n]\n5\n[/a]", reading n throws
				// because a is still open.
				if (stack.Count != 0 || blocks.Contains(name) || !int.TryParse(text.AsSpan(token.Index + token.Length, rawEnd - token.Index - token.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) throw new InvalidDataException("PVF根整数声明必须唯一且完整");
				if (result.HasValue && (!allowIdenticalDuplicates || result.Value != value)) throw new InvalidDataException("PVF根整数声明重复或冲突");
				result = value;
			}
			if (blocks.Contains(name)) stack.Push(name);
		}
		if (stack.Count != 0 || !result.HasValue) throw new InvalidDataException("PVF根整数声明结构无效");
		return result;
	}
	/// <summary>
	/// Every section whose line starts with "[tag]" is searched, across all declarations, for a
	/// backquoted string equal to value ignoring case. A section ends before the next line that
	/// starts with '['.
	/// </summary>
	public bool ContainsString(string tag, string value) { if (!fields.ContainsKey(tag)) return parent?.ContainsString(tag, value) == true; foreach (Match block in Regex.Matches(text, @"^\[" + Regex.Escape(tag) + @"\](.*?)(?=\r?\n\[|\z)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline)) foreach (Match quoted in Regex.Matches(block.Groups[1].Value, "`([^`]*)`")) if (string.Equals(quoted.Groups[1].Value, value, StringComparison.OrdinalIgnoreCase)) return true; return false; }
	public string Section(string tag) => fields.TryGetValue(tag, out var span) ? text.AsSpan(span.Start, span.End - span.Start).TrimStart().ToString() : parent?.Section(tag) ?? "";
	/// <summary>
	/// Presence is checked in the index, but the block is extracted from the whole text as
	/// [tag]…[/tag].
	/// </summary>
	public string Block(string tag) => fields.ContainsKey(tag) ? PvfScript.BlockAllowingIdenticalDuplicates(text, tag) : parent?.Block(tag) ?? "";
}

public static partial class PvfScript
{
	/// <summary>
	/// Takes the first "[tag]" anywhere in the text, skips whitespace, and captures lazily up to
	/// the next "\n[" or the end. A missing tag gives an empty string.
	/// </summary>
	public static string Section(string text, string tag) => Regex.Match(text, $@"\[{Regex.Escape(tag)}\]\s*(.*?)(?=\n\[|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
	public static string Block(string text, string tag)
	{
		var matches = Regex.Matches(text, $@"\[{Regex.Escape(tag)}\](.*?)\[/{Regex.Escape(tag)}\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		// A second [tag]…[/tag] pair is an error; none gives an empty string.
		if (matches.Count > 1) throw new InvalidDataException("重复 PVF 块: " + tag);
		return matches.Count == 0 ? "" : matches[0].Groups[1].Value;
	}
	public static string BlockAllowingIdenticalDuplicates(string text, string tag)
	{
		var matches = Regex.Matches(text, $@"\[{Regex.Escape(tag)}\](.*?)\[/{Regex.Escape(tag)}\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (matches.Count <= 1) return matches.Count == 0 ? "" : matches[0].Groups[1].Value;
		if (string.Equals(tag, "impossible contents", StringComparison.OrdinalIgnoreCase)) return string.Join("\n", matches.Select(match => match.Groups[1].Value));
		// Other duplicates are allowed only if their bodies match after whitespace runs collapse
		// to one space and the ends are trimmed; the first raw body is returned. For example, "1
		// 2\n" and " 1 2" both become "1 2".
		var first = Regex.Replace(matches[0].Groups[1].Value, @"\s+", " ").Trim();
		if (matches.Skip(1).Any(match => !string.Equals(Regex.Replace(match.Groups[1].Value, @"\s+", " ").Trim(), first, StringComparison.Ordinal))) throw new InvalidDataException("重复 PVF 块: " + tag);
		return matches[0].Groups[1].Value;
	}
	/// <summary>
	/// Parses every optionally negative digit run; a run outside int range makes int.Parse throw.
	/// </summary>
	public static int[] Integers(string text) { var result = new List<int>(); foreach (var match in IntegerPattern().EnumerateMatches(text.AsSpan())) result.Add(int.Parse(text.AsSpan(match.Index, match.Length), CultureInfo.InvariantCulture)); return [.. result]; }
	/// <summary>
	/// Returns the first number in the section, so "-1.5 2" gives -1.5.
	/// </summary>
	public static float Number(string text, string tag, float fallback = 0) { var match = NumberPattern().Match(Section(text, tag)); return match.Success ? float.Parse(match.Value, CultureInfo.InvariantCulture) : fallback; }
	public static IReadOnlyDictionary<int, string> List(string text)
	{
		var result = new Dictionary<int, string>();
		// Each entry is a digit run, whitespace, then a non-empty backquoted path, as in "12 `x`".
		// A repeated ID throws instead of overwriting.
		foreach (Match match in ListPattern().Matches(text))
		{
			var id = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
			var path = PvfArchive.NormalizePath(match.Groups[2].Value);
			if (!result.TryAdd(id, path)) throw new InvalidDataException("重复 PVF 列表 ID: " + id);
		}
		return result.AsReadOnly();
	}
	[GeneratedRegex(@"-?\d+")]
	private static partial Regex IntegerPattern();
	[GeneratedRegex(@"[-+]?\d+(?:\.\d+)?")]
	private static partial Regex NumberPattern();
	[GeneratedRegex(@"(\d+)\s+`([^`]+)`")]
	private static partial Regex ListPattern();
}
