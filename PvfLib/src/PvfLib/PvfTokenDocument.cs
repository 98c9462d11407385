/*
 * Rebuilds the nesting of a decoded token stream. A recursive local parser walks the tokens
 * through one shared position, attaches each tag's following non-tag tokens as its values, and
 * parses children until the matching closing tag. Recoverable mismatches are recorded as
 * diagnostics instead of exceptions.
 */
using System.Collections.Immutable;
using System.IO;

namespace PvfLib;

/// <summary>递归解释已解密的结构化脚本 token，恢复块层级而不替换脚本内容。</summary>
public sealed record PvfTokenSection(string Name, ImmutableArray<PvfToken> Values, ImmutableArray<PvfTokenSection> Children, bool IsBlock = false);

public sealed class PvfTokenDocument
{
	public ImmutableArray<PvfTokenSection> Sections { get; }
	public ImmutableArray<string> Diagnostics { get; }
	public PvfTokenDocument(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve, IReadOnlyDictionary<string, string> blockEndAliases = null, bool preserveExtraEndTags = false)
	{
		ArgumentNullException.ThrowIfNull(tokens); ArgumentNullException.ThrowIfNull(resolve);
		// A name that appears anywhere as a closing tag, lower-cased, marks that name as a block.
		var blocks = tokens.Where(token => token.Type == PvfTokenType.Tag)
			.Select(token => resolve(token.Value)).Where(tag => tag.StartsWith("[/", StringComparison.Ordinal) && tag.EndsWith(']'))
			.Select(tag => tag[2..^1].Trim().ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
		var position = 0; var diagnostics = ImmutableArray.CreateBuilder<string>();
		var closedBlocks = new HashSet<string>(StringComparer.Ordinal);
		Sections = parse(null, 0);
		Diagnostics = diagnostics.ToImmutable();
		ImmutableArray<PvfTokenSection> parse(string end, int depth)
		{
			if (depth > 32) throw new InvalidDataException("PVF声明嵌套超过32层");
			var result = ImmutableArray.CreateBuilder<PvfTokenSection>();
			while (position < tokens.Count)
			{
				if (tokens[position].Type != PvfTokenType.Tag) throw new InvalidDataException("PVF声明存在无标签token");
				var tag = resolve(tokens[position++].Value);
				if (tag.Length < 3 || tag[0] != '[' || tag[^1] != ']') throw new InvalidDataException("PVF声明标签无效");
				var name = tag[1..^1].Trim().ToLowerInvariant();
				if (name.StartsWith('/'))
				{
					var actual = name[1..];
					// A closing tag ends the current block when it matches the block's name or the
					// alias that blockEndAliases holds for that name.
					if (end != null && (actual == end || blockEndAliases?.TryGetValue(end, out var alias) == true && actual == alias)) { closedBlocks.Add(end); return [.. result]; }
					// A mismatched closing tag is put back for the enclosing level. With blocks a
					// and c, "[a][c][/a]" records c as unclosed, and then [/a] closes a.
					if (end != null) { position--; diagnostics.Add("缺少闭合标签: " + end); return [.. result]; }
					// At root, an extra closing tag is kept as an empty section only with
					// preserveExtraEndTags. Otherwise it is just reported if that block already
					// closed, and it is fatal if not.
					if (!preserveExtraEndTags && closedBlocks.Contains(actual))
						diagnostics.Add("多余闭合标签: " + name);
					else if (preserveExtraEndTags)
					{
						diagnostics.Add("多余闭合标签: " + name);
						result.Add(new(name, [], [], false));
					}
					else throw new InvalidDataException("PVF声明闭合标签不匹配: " + name);
					continue;
				}
				var start = position;
				while (position < tokens.Count && tokens[position].Type != PvfTokenType.Tag) position++;
				var values = tokens.Skip(start).Take(position - start).ToImmutableArray();
				// For example, "[a] 1 [b] 2 [/a]" gives section a with value 1 and a child b with
				// value 2.
				var blockEnd = blocks.Contains(name) || blockEndAliases?.ContainsKey(name) == true ? name : null;
				var child = blockEnd != null ? parse(blockEnd, depth + 1) : [];
				result.Add(new(name, values, child, blockEnd != null));
			}
			if (end != null) throw new InvalidDataException("PVF声明块未闭合: " + end);
			return [.. result];
		}
	}
}
