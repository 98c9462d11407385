/*
 * Models a labelled action declaration whose arguments keep their integer, float or string type.
 * It can be read from a token document, whose tokens are already typed, or from raw section text,
 * which is tokenized here by hand. Both readers return null when there is no action type section
 * and throw InvalidDataException when it is malformed. TryRead folds both outcomes into false.
 */
using System.Buffers;
using System.Collections.Immutable;
using PvfLib.Scripting;
using System.Runtime.CompilerServices;

namespace PvfLib;

/// <summary>动作参数保留的原始类型。</summary>
public enum ActionArgumentType { Integer, Float, String }

/// <summary>动作声明的单个类型化参数。</summary>
public readonly record struct StackableActionArgument(ActionArgumentType Type, int Value, string? Text = null);

/// <summary>保留声明原始类型的已验证标签动作。</summary>
public sealed record StackableActionDeclaration
{
    public string Label { get; }
    public ImmutableArray<StackableActionArgument> Arguments { get; }
    public bool HasIntegerArguments { get; }
    public IReadOnlyList<int> Parameters { get; }
    /// <summary>
    /// Wraps every integer as an Integer argument, so HasIntegerArguments is always true for
    /// declarations built this way.
    /// </summary>
    public StackableActionDeclaration(string label, IReadOnlyList<int> parameters) : this(label, parameters.Select(value => new StackableActionArgument(ActionArgumentType.Integer, value)).ToImmutableArray()) { }
    private StackableActionDeclaration(string label, ImmutableArray<StackableActionArgument> arguments)
    {
        Label = label;
        Arguments = arguments;
        HasIntegerArguments = arguments.All(value => value.Type == ActionArgumentType.Integer);
        // Example: arguments 10 and -2 give Parameters [10, -2]. Adding one float or string
        // argument makes Parameters empty rather than partial.
        Parameters = HasIntegerArguments ? arguments.Select(value => value.Value).ToImmutableArray() : ImmutableArray<int>.Empty;
    }

    /// <summary>只读取唯一的裸顶层 <c>action type</c>；没有动作声明时返回空值。</summary>
    public static StackableActionDeclaration? Read(PvfTokenDocument document, Func<int, string> resolve)
    {
        var declarations = document.Sections.Where(value => value.Name == "action type").ToArray();
        if (declarations.Length == 0) { return null; }
        // Succeeds only for exactly one section with no children whose values ReadValues accepts.
        // Zero sections already returned null, and every other shape falls through to the throw.
        if (declarations is [{ Children.Length: 0 } declaration] && ReadValues(declaration.Values.AsSpan(), resolve) is { } result) { return result; }
        throw new InvalidDataException("动作声明必须唯一且以字符串标签开头");
    }

    /// <summary>首个值为字符串标签；其后的整数、浮点数与字符串参数保留原类型，其他 token 返回空值。</summary>
    internal static StackableActionDeclaration? ReadValues(ReadOnlySpan<PvfToken> values, Func<int, string> resolve)
    {
        // Returning null here and in the default branch lets Read turn an unlabelled or
        // unsupported token list into its single exception.
        if (values is not [{ Type: PvfTokenType.String } label, .. var rest]) { return null; }
        var arguments = ImmutableArray.CreateBuilder<StackableActionArgument>(rest.Length);
        foreach (var value in rest)
        {
            switch (value.Type)
            {
                case PvfTokenType.Integer: arguments.Add(new(ActionArgumentType.Integer, value.Value)); break;
                // The float token's Value is kept unconverted.
                case PvfTokenType.Float: arguments.Add(new(ActionArgumentType.Float, value.Value)); break;
                case PvfTokenType.String: arguments.Add(new(ActionArgumentType.String, value.Value, resolve(value.Value))); break;
                default: return null;
            }
        }
        return new(resolve(label.Value), arguments.MoveToImmutable());
    }

    /// <summary>只读取顶层 <c>action type</c> 的父级值；文本子项不会改变父级语义。</summary>
    public static StackableActionDeclaration? Read(PvfDocument document)
    {
        if (!document.Has("action type")) { return null; }
        if (document.DeclarationCount("action type") > 1) { throw new InvalidDataException("重复动作声明"); }
        var values = document.Section("action type").AsSpan();
        var arguments = ImmutableArray.CreateBuilder<StackableActionArgument>();
        for (var index = 0; index < values.Length;)
        {
            if (char.IsWhiteSpace(values[index])) { index++; continue; }
            // A comment is only recognised where a token would start. With no newline after it,
            // the rest of the text is skipped.
            if (values[index..].StartsWith("//".AsSpan(), StringComparison.Ordinal))
            {
                var newline = values[index..].IndexOf('\n');
                if (newline < 0) { break; }
                index += newline + 1;
                continue;
            }
            if (values[index] == '`')
            {
                var quoted = values[(index + 1)..].IndexOf('`');
                if (quoted < 0) { throw new InvalidDataException("动作字符串未闭合"); }
                // A quoted string carries its text with Value 0. The backticks are dropped and
                // there is no escape, so the next backtick always ends the string.
                arguments.Add(new(ActionArgumentType.String, 0, values.Slice(index + 1, quoted).ToString()));
                index += quoted + 2;
                // Example: `a`5 throws here, while `a` 5 yields a string and then an integer.
                if (index < values.Length && !char.IsWhiteSpace(values[index])) { throw new InvalidDataException("动作参数缺少分隔符"); }
                continue;
            }
            var start = index;
            while (index < values.Length && !char.IsWhiteSpace(values[index])) { index++; }
            var token = values[start..index];
            // Integers are tried first and allow only a leading sign, so "-2" becomes Integer -2.
            // "1e3" fails here and is tried as a float below.
            if (int.TryParse(token, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var integer))
            {
                arguments.Add(new(ActionArgumentType.Integer, integer));
            }
            else if (token.IndexOfAny('.', 'e', 'E') >= 0 && float.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && float.IsFinite(number))
            {
                arguments.Add(new(ActionArgumentType.Float, BitConverter.SingleToInt32Bits(number)));
            }
            else { throw new InvalidDataException("动作参数不是完整整数、浮点数或引号字符串"); }
        }
        // The first argument must be a quoted string. It becomes the label and is removed from the
        // list, so "`attack` 10 0.5" gives label attack with Integer 10 and Float 0.5.
        if (arguments.Count == 0 || arguments[0] is not { Type: ActionArgumentType.String, Text: { } label }) { throw new InvalidDataException("动作声明缺少字符串标签"); }
        return new(label, arguments.Skip(1).ToImmutableArray());
    }

    /// <summary>判断文本是否是自洽、可重写的动作声明。</summary>
    public static bool TryRead(PvfDocument document, out StackableActionDeclaration? declaration)
    {
        // False covers both a missing declaration and a malformed one. Only InvalidDataException
        // is caught; any other exception still propagates.
        try { declaration = Read(document); return declaration != null; }
        catch (InvalidDataException) { declaration = null; return false; }
    }
}
