/*
 * Reads skin-storage data from a stackable item's tokenized script. ReadType requires the type
 * field to hold exactly one string token and resolves it to text. The ReadAction overload that
 * takes raw tokens first parses the script with StackableFile.Parse. It then hands the result to
 * the second overload, which requires a fixed five-argument action declaration plus declared
 * usable places. Any mismatch throws InvalidDataException instead of producing a partial result.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using PvfLib.Scripting;

namespace PvfLib;

public sealed record SkinStorageAction(int SkinId, string Target, string ExpirationMode, int Days, string Date, ImmutableArray<string> Places)
{
    /// <summary>
    /// Defaults to a one-element array holding SkinId, wrapped without a copy. The init accessor
    /// lets a caller replace it with several IDs.
    /// </summary>
    public ImmutableArray<int> SkinIds { get; init; } = ImmutableCollectionsMarshal.AsImmutableArray([SkinId]);
}

public static class SkinStorageFile
{
    public static string ReadType(PvfToken[] tokens, Func<int, string> resolve)
    {
        var fields = new PvfTokenFields(tokens, resolve, "type");
        // Fails when the field is absent, holds zero or several values, or holds a non-string
        // token. So `[type] 1` is rejected.
        if (!fields.TryGet("type", out var values) || values.Length != 1 || values[0].Type != PvfTokenType.String) { throw new InvalidDataException("皮肤资源缺少唯一类型"); }
        return resolve(values[0].Value);
    }

    public static SkinStorageAction ReadAction(int id, string path, PvfToken[] tokens, Func<int, string> resolve)
    {
        return ReadAction(StackableFile.Parse(id, path, tokens, resolve), tokens, resolve);
    }

    /// <summary>由皮肤物品的动作声明读取皮肤编号、目标、期限方式、天数与日期，由动作可用场所读取场所。</summary>
    public static SkinStorageAction ReadAction(StackableFile stackable, PvfToken[] tokens, Func<int, string> resolve)
    {
        // The list pattern requires exactly five arguments in this order: integer, string, string,
        // integer, string. Each string must carry non-null Text. A list with any other length or
        // order, or missing usable places, throws with the script path in the message.
        if (stackable.ActionDeclaration?.Arguments is not
            [
                { Type: ActionArgumentType.Integer } skin,
                { Type: ActionArgumentType.String, Text: { } target },
                { Type: ActionArgumentType.String, Text: { } expiration },
                { Type: ActionArgumentType.Integer } days,
                { Type: ActionArgumentType.String, Text: { } date },
            ] || stackable.DeclaredActionUsablePlaces is not { } places)
            throw new InvalidDataException("皮肤动作声明缺少编号、目标、期限或使用场所: " + stackable.ScriptPath);
        // The declared places are copied into the record's immutable array.
        return new(skin.Value, target, expiration, days.Value, date, [.. places]);
    }
}
