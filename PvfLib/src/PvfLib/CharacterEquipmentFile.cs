/*
 * Collects the default equipment list from token sections tagged defaultEquipment, joining
 * matching sections in document order. An equipment index section contributes its integers
 * directly. A key value index section instead gives a fill value and index/value pairs, placed
 * relative to where that section's output starts.
 */
using System.Collections.Immutable;
using System.IO;

namespace PvfLib;

public static class CharacterEquipmentFile {
    public static ImmutableArray<int> ReadDefaultEquipment(
        IReadOnlyList<PvfToken> tokens, Func<int, string> resolve) {
        var defaults = ImmutableArray.CreateBuilder<int>();
        foreach (var section in new PvfTokenDocument(tokens, resolve).Sections) {
            if (section.Name is "equipment index" or "key value index"
                && section.Values.Length != 0
                && section.Values[0].Type == PvfTokenType.String
                && resolve(section.Values[0].Value) == "defaultEquipment") {
                // A child section, or any value that is not an integer of at least -1, rejects the
                // declaration.
                if (section.Children.Length != 0
                    || section.Values.Skip(1).Any(
                        token => token.Type != PvfTokenType.Integer || token.Value < -1)) {
                    throw new InvalidDataException("默认装扮装备声明不是整数表");
                }
                var values = section.Values;
                if (section.Name == "equipment index") {
                    defaults.AddRange(values.Skip(1).Select(token => token.Value));
                } else {
                    if (values.Length < 2 || (values.Length - 2) % 2 != 0) {
                        throw new InvalidDataException("默认装扮键值声明缺少缺省值或索引配对");
                    }
                    var indexes = new HashSet<int>();
                    var start = defaults.Count;
                    // Example: values defaultEquipment, -1, 2, 500, 0, 300. Index 2 pads the list
                    // to -1, -1, 500, then index 0 sets 300, giving 300, -1, 500. Gaps keep the
                    // fill value.
                    for (int i = 2; i < values.Length; i += 2) {
                        if (values[i].Value < 0 || !indexes.Add(values[i].Value)) {
                            throw new InvalidDataException("默认装扮键值索引重复或非法");
                        }
                        while (defaults.Count <= start + values[i].Value) {
                            defaults.Add(values[1].Value);
                        }
                        defaults[start + values[i].Value] = values[i + 1].Value;
                    }
                }
            }
        }
        return defaults.ToImmutable();
    }
}
