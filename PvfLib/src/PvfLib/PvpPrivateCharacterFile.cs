/*
 * Walks a flat token list, resolving each tag token to text, and builds one declaration per
 * growtype branch. A "[growtype N]" tag calls Finish on the previous branch and opens a new one.
 * The equipment-list and recreate-penalty tags fill the current branch's equipment builder and
 * penalty, which are shared local state that Finish resets. Tokens that are not tags and sit
 * outside those blocks are skipped, and a malformed layout throws InvalidDataException.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace PvfLib;

public sealed record PvpPrivateEquipmentDeclaration(string Slot, int TemplateId, int RawFlag);

public sealed record PvpPrivateCharacterDeclaration(int GrowthType, ImmutableArray<PvpPrivateEquipmentDeclaration> Equipment, int? RecreatePenaltyPeriod);

public static class PvpPrivateCharacterFile
{
    public static ImmutableArray<PvpPrivateCharacterDeclaration> Parse(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        var result = ImmutableArray.CreateBuilder<PvpPrivateCharacterDeclaration>();
        var equipment = ImmutableArray.CreateBuilder<PvpPrivateEquipmentDeclaration>();
        var growthTypes = new HashSet<int>();
        var growthType = 0;
        int? penalty = null;
        var declared = false;
        // Emits a record only if the branch declared an equipment list or a penalty, so a growtype
        // with neither yields nothing. Per-branch state is reset, but growthType is kept until the
        // next growtype overwrites it.
        void Finish()
        {
            if (declared || penalty is not null)
                result.Add(new PvpPrivateCharacterDeclaration(growthType, equipment.ToImmutable(), penalty));
            equipment.Clear();
            penalty = null;
            declared = false;
        }
        for (var at = 0; at < tokens.Count; at++)
        {
            if (tokens[at].Type != PvfTokenType.Tag)
                continue;
            var instruction = resolve(tokens[at].Value);
            // The number is sliced from index 10, just after "[growtype ", and the closing bracket
            // is dropped. NumberStyles.None rejects signs and spaces, so "[growtype 3]" gives 3,
            // while "[growtype -1]" fails to parse and is treated as an unrecognised tag.
            if (instruction.StartsWith("[growtype ", StringComparison.Ordinal) && instruction.EndsWith(']') &&
                int.TryParse(instruction.AsSpan(10, instruction.Length - 11), NumberStyles.None, CultureInfo.InvariantCulture, out var nextGrowth))
            {
                Finish();
                // Growth types must be positive and unique across the whole token list, so a
                // second "[growtype 3]" throws.
                if (nextGrowth < 1 || !growthTypes.Add(nextGrowth)) throw new InvalidDataException("决斗角色资源分支重复或非法");
                growthType = nextGrowth;
                continue;
            }
            if (instruction == "[pvp private create equipment list]")
            {
                // A growthType of 0 means no growtype tag has been seen yet.
                if (growthType == 0 || declared) throw new InvalidDataException("决斗创建装备缺少分支或重复声明");
                declared = true;
                // 三元组必须直接仍留在指令列表内；反注释或脚本漂移都不能被跳过成“空装备”
                for (at++; at < tokens.Count && tokens[at].Type != PvfTokenType.Tag; at += 3)
                {
                    // Each step consumes one triple: a slot string, a positive template id and a
                    // raw flag integer. The loop stops at the next tag, which must then be the
                    // closing tag.
                    if (at + 2 >= tokens.Count || tokens[at].Type != PvfTokenType.String ||
                        tokens[at + 1].Type != PvfTokenType.Integer || tokens[at + 1].Value <= 0 || tokens[at + 2].Type != PvfTokenType.Integer)
                        throw new InvalidDataException("决斗创建装备必须为部位、模板、原始标记三元组");
                    var slot = resolve(tokens[at].Value);
                    if (slot.Length < 3 || slot[0] != '[' || slot[^1] != ']') throw new InvalidDataException("决斗创建装备部位格式非法");
                    equipment.Add(new PvpPrivateEquipmentDeclaration(slot, tokens[at + 1].Value, tokens[at + 2].Value));
                }
                // After the loop, at points at the closing tag, and the outer loop's at++ steps
                // past it.
                if (at >= tokens.Count || resolve(tokens[at].Value) != "[/pvp private create equipment list]" || equipment.Count == 0)
                    throw new InvalidDataException("决斗创建装备列表缺失闭合或为空");
                continue;
            }
            if (instruction == "[pvp private recreate penaly period]")
            {
                // The tag must be followed by exactly one non-negative integer, and any token
                // after that must be a tag. For example, a tag followed by 5 and then 7 throws.
                if (growthType == 0 || penalty is not null || at + 1 >= tokens.Count ||
                    tokens[at + 1].Type != PvfTokenType.Integer || tokens[at + 1].Value < 0 || (at + 2 < tokens.Count && tokens[at + 2].Type != PvfTokenType.Tag))
                    throw new InvalidDataException("决斗角色重建惩罚必须为单个非负整数");
                // The pre-increment consumes the value, so the outer loop resumes after it.
                penalty = tokens[++at].Value;
            }
        }
        // Flushes the last open branch, which no later growtype tag would close.
        Finish();
        return result.ToImmutable();
    }
}
