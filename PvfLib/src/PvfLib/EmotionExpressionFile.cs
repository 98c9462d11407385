/*
 * Walks the values of the single emotion info section as one flat token stream, decoding
 * consecutive records with a cursor that Require and Text advance. Every record must be complete
 * and correctly typed, ids must be unique, and the stream must end exactly after a record.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>心情目录中的一条声明。</summary>
public readonly record struct EmotionExpressionDefinition(int Id, int Kind, bool Visible);

/// <summary>读取和校验心情目录，编号、类型、任务数量和行终止都必须完整。</summary>
public static class EmotionExpressionFile
{
    public static ImmutableArray<EmotionExpressionDefinition> Read(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        PvfTokenSection[] sections = new PvfTokenDocument(tokens, resolve).Sections.Where(s => s.Name == "emotion info").ToArray();
        if (sections.Length != 1 || sections[0].Children.Length != 0) throw new InvalidDataException("心情普通目录缺失或重复");
        ImmutableArray<PvfToken> values = sections[0].Values;
        ImmutableArray<EmotionExpressionDefinition>.Builder declarations = ImmutableArray.CreateBuilder<EmotionExpressionDefinition>();
        HashSet<int> seen = new();
        int at = 0;
        while (at < values.Length)
        {
            int id = Require(values, ref at), kind = Require(values, ref at), visibility = Require(values, ref at);
            // Ids span 0 to 32767, kinds 0 to 7, visibility is 0 or 1, and the seen set rejects a
            // repeated id.
            if (id is < 0 or > 32767 || kind is < 0 or > 7 || visibility is not (0 or 1) || !seen.Add(id)) throw new InvalidDataException("心情编号、类型或显示声明无效");
            // Kind 4 carries one extra integer that is read and discarded.
            if (kind == 4) Require(values, ref at);
            if (kind == 5)
            {
                int count = Require(values, ref at);
                // The count is checked against the tokens left before reading; for example kind 5
                // with count 2 consumes the count and two more integers after the three header
                // values.
                if (count is < 0 or > 30000 || count > values.Length - at) throw new InvalidDataException("心情任务声明数量越界");
                for (int i = 0; i < count; i++) Require(values, ref at);
            }
            Text(values, resolve, ref at);
            Text(values, resolve, ref at);
            for (int i = 0; i < 3; i++)
            {
                int flag = Require(values, ref at);
                if (flag is not (0 or 1)) throw new InvalidDataException("心情开关不是布尔值");
            }
            Text(values, resolve, ref at);
            int commands = 0;
            while (Text(values, resolve, ref at) != "$END") commands++;
            if (commands == 0) throw new InvalidDataException("心情快捷指令缺失");
            declarations.Add(new EmotionExpressionDefinition(id, kind, visibility == 1));
        }
        return declarations.ToImmutable();
    }

    private static int Require(ImmutableArray<PvfToken> values, ref int at)
    {
        // A missing or non-integer token throws instead of yielding a default value.
        if (at >= values.Length || values[at].Type != PvfTokenType.Integer) throw new InvalidDataException("心情整数声明缺失");
        return values[at++].Value;
    }

    private static string Text(ImmutableArray<PvfToken> values, Func<int, string> resolve, ref int at)
    {
        if (at >= values.Length || values[at].Type != PvfTokenType.String) throw new InvalidDataException("心情字符串或行终止标记缺失");
        return resolve(values[at++].Value);
    }
}
