using System.Collections.Immutable;

namespace PvfLib;

public static partial class SkinStorageFile
{
    /// <summary>由皮肤物品的动作声明读取皮肤编号、目标、期限方式、天数与日期，由动作可用场所读取场所。</summary>
    public static SkinStorageAction ReadAction(StackableFile stackable, PvfToken[] tokens, Func<int, string> resolve)
    {
        if (stackable.ActionDeclaration?.Arguments is not
            [
                { Type: ActionArgumentType.Integer } skin,
                { Type: ActionArgumentType.String, Text: { } target },
                { Type: ActionArgumentType.String, Text: { } expiration },
                { Type: ActionArgumentType.Integer } days,
                { Type: ActionArgumentType.String, Text: { } date },
            ] || stackable.DeclaredActionUsablePlaces is not { } places)
            throw new InvalidDataException("皮肤动作声明缺少编号、目标、期限或使用场所: " + stackable.ScriptPath);
        return new(skin.Value, target, expiration, days.Value, date, [.. places]);
    }
}
