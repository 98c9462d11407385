/*
 * Turns a recipe script's token stream into an immutable record, collecting validation messages
 * instead of throwing. Parse wraps the tokens and resolver in a PvfTokenDocument and starts its
 * error list from that document's diagnostics. It then reads each known section through the local
 * Section helper; the Pairs helper uses Section to read integer pairs. A missing section leaves
 * its default value.
 */
namespace PvfLib;

using System.Buffers;
using System.Collections.Immutable;

public sealed record ItemRecipeEntry(int ItemId, int Count);

/// <summary>
/// ItemMaking/BeadMaking 配方。
/// </summary>
public sealed record ItemRecipeFile(
    int TemplateId,
    string ScriptPath,
    int SourceType,
    ImmutableArray<ItemRecipeEntry> Inputs,
    ImmutableArray<ItemRecipeEntry> Outputs,
    string? MaintainAbility,
    bool MaintainSocketStat,
    int SuccessPercent,
    string? MakingType,
    int MakingLevel,
    ImmutableArray<ItemRecipeEntry> Skills,
    ImmutableArray<string> Diagnostics
)
{
    /// <summary>
    /// Set only through the object initializer in Parse, since it sits outside the positional
    /// parameters; it is empty unless a bead section parses.
    /// </summary>
    public ImmutableArray<ItemRecipeEntry> BeadInputs { get; init; } = [];

    public static ItemRecipeFile Parse(int id, string path, PvfToken[] tokens, Func<int, string> resolve)
    {
        PvfTokenDocument document = new(tokens, resolve);
        ImmutableArray<string>.Builder errors = document.Diagnostics.ToBuilder();

        int type = -1;
        PvfTokenSection? stackable = Section("stackable type");
        // Needs exactly a string that resolves to "[recipe]" followed by an integer. For example,
        // values ["[recipe]", 3] give type 3; anything else keeps -1 and logs an error.
        if (stackable is not null && stackable.Values is [{ Type: PvfTokenType.String } item, { Type: PvfTokenType.Integer } typeValue] && resolve(item.Value) == "[recipe]")
            type = typeValue.Value;
        else errors.Add("非完整[recipe]声明");

        string? maintainAbility = null;
        if (Section("maintain ability") is PvfTokenSection ability)
        {
            if (ability.Values is [{ Type: PvfTokenType.String } value])
                maintainAbility = resolve(value.Value);
            else errors.Add("配方属性保留声明无效");
        }

        bool maintainSocket = false;
        if (Section("maintain socket stat") is PvfTokenSection socket)
        {
            // A bare flag: present with no values means true, while any value makes it false and
            // records an error.
            maintainSocket = socket.Values.IsEmpty;
            if (!maintainSocket) errors.Add("配方孔位保留声明无效");
        }

        int success = 0;
        if (Section("success rate") is PvfTokenSection ratio)
        {
            if (ratio.Values is [{ Type: PvfTokenType.Integer } value])
                success = value.Value;
            else errors.Add("配方成功率声明无效");
        }

        string? making = null;
        int level = 0;
        if (Section("minimum itemmaking level") is PvfTokenSection minimum)
        {
            if (minimum.Values is [{ Type: PvfTokenType.String } kind, { Type: PvfTokenType.Integer } value])
            { making = resolve(kind.Value); level = value.Value; }
            else errors.Add("制作熟练度声明无效");
        }

        // Inputs and skills accept id 0, while outputs and bead items need an id of at least 1.
        ImmutableArray<ItemRecipeEntry> inputs = Pairs("input item", true), outputs = Pairs("output item", false), skills = Pairs("need skill", true), beads = Pairs("bead item", false);
        return new(id, path, type,
            inputs, outputs, maintainAbility, maintainSocket, success, making, level, skills, errors.ToImmutable())
        { BeadInputs = beads };

        PvfTokenSection? Section(string name)
        {
            PvfTokenSection[] matches = [.. document.Sections.Where(section => section.Name == name)];
            if (matches.Length == 0) return null;
            // Only one match with no children is accepted. Duplicates or nesting log an error and
            // return null, so the caller keeps its default as if the section were absent.
            if (matches is [{ Children.Length: 0 } section]) return section;
            errors.Add("配方声明重复或嵌套：" + name);
            return null;
        }
        ImmutableArray<ItemRecipeEntry> Pairs(string name, bool allowZero)
        {
            PvfTokenSection? section = Section(name);
            if (section is null) return [];
            // An odd count or any non-integer value rejects the whole section with an empty
            // result.
            if (section.Values.Length % 2 != 0 || section.Values.Any(value => value.Type != PvfTokenType.Integer)) { errors.Add("配方二元组不完整：" + name); return []; }
            ImmutableArray<ItemRecipeEntry>.Builder builder = ImmutableArray.CreateBuilder<ItemRecipeEntry>();
            for (int index = 0; index < section.Values.Length; index += 2)
            {
                int itemId = section.Values[index].Value, count = section.Values[index + 1].Value;
                // Bad entries are logged but still added. For example, "output item" values [0, 2]
                // record an error yet yield the entry (0, 2).
                if (itemId < (allowZero ? 0 : 1) || count <= 0) errors.Add("配方编号或数量无效：" + name);
                builder.Add(new(itemId, count));
            }
            return builder.ToImmutable();
        }
    }
}
