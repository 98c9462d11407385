/*
 * Reads an expert recipe resource from PVF tokens into a record without throwing. A shape or value
 * mismatch only clears the Supported flag, while the recipe kind text and every need-skill pair
 * that was read are still returned.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>
/// 专家合成配方资源。
/// </summary>
public sealed record ExpertRecipeFile(
    int TemplateId, bool Supported, string RecipeKind,
    ImmutableArray<ItemRecipeEntry> Skills) {
    /// <summary>
    /// 解析专家配方资源。
    /// </summary>
    public static ExpertRecipeFile Parse(int id, PvfToken[] tokens, Func<int, string> resolve) {
        var document = new PvfTokenDocument(tokens, resolve);
        PvfTokenSection? Find(string name) {
            var sections = document.Sections.Where(section => section.Name == name).ToArray();
            // A missing name, a repeated name or a section with children all yield null, so a
            // duplicated field counts as absent.
            return sections is [{ Children.Length: 0 } section] ? section : null;
        }
        var type = Find("stackable type");
        var stringData = Find("string data");
        var kind = stringData?.Values is [{ Type: PvfTokenType.String } text] ? resolve(text.Value) : null;
        // Supported also needs an empty diagnostics list, stackable type "[recipe]" followed by 0,
        // and int data of exactly 2. The sub type must match the kind: 1 for "[enchant]" and 0 for
        // "[craftmanship]".
        var supported = document.Diagnostics.IsEmpty && stringData?.IsBlock == true
            && Find("int data")?.IsBlock == true && Find("need skill")?.IsBlock == true
            && type?.Values is [{ Type: PvfTokenType.String } marker, { Type: PvfTokenType.Integer, Value: 0 }]
            && resolve(marker.Value) == "[recipe]" && Find("int data")?.Values is [{ Type: PvfTokenType.Integer, Value: 2 }]
            && ((kind == "[enchant]" && Find("sub type")?.Values is [{ Type: PvfTokenType.Integer, Value: 1 }])
                || (kind == "[craftmanship]" && Find("sub type")?.Values is [{ Type: PvfTokenType.Integer, Value: 0 }]));
        var entries = ImmutableArray.CreateBuilder<ItemRecipeEntry>();
        var need = Find("need skill");
        // Values are read as (item, amount) pairs, so an empty or odd-length list is unsupported;
        // values 1001 3 1002 1 give two entries.
        if (need is not null && need.Values.Length > 0 && need.Values.Length % 2 == 0) {
            for (var i = 0; i < need.Values.Length; i += 2) {
                var item = need.Values[i]; var amount = need.Values[i + 1];
                // An item outside 1..65535 or an amount outside 1..255 clears Supported, but the
                // pair is still added below.
                if (item.Type != PvfTokenType.Integer || amount.Type != PvfTokenType.Integer
                    || item.Value is < 1 or > ushort.MaxValue || amount.Value is < 1 or > byte.MaxValue)
                    supported = false;
                entries.Add(new(item.Value, amount.Value));
            }
        } else supported = false;
        return new(id, supported, kind!, entries.ToImmutable());
    }
}
