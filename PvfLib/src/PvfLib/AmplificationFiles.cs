/*
 * Turns the flat token sections of amplification declarations into typed immutable rows. Each
 * public reader first checks the section's shape through Require: no child sections, a value count
 * that splits into whole rows, and the expected token types. Require throws InvalidDataException
 * on any mismatch, so a caller gets either a complete array or an exception, never partial rows.
 * String tokens carry an id that the caller's resolve delegate turns into text. Float tokens carry
 * raw bits that are reinterpreted rather than converted.
 */
using System.Collections.Immutable;
using System.IO;

namespace PvfLib;

public static class AmplificationFiles {
    public static ImmutableArray<int> Integers(PvfTokenSection section) {
        Require(section.Children.IsEmpty);
        // Integer rejects float and string tokens, so a single non-integer value fails the whole
        // section; an empty section yields an empty array.
        return section.Values.Select(Integer).ToImmutableArray();
    }

    public static ImmutableArray<float> Numbers(PvfTokenSection section) {
        Require(section.Children.IsEmpty
            && section.Values.All(token => token.Type is PvfTokenType.Integer or PvfTokenType.Float));
        return section.Values.Select(token =>
            token.Type == PvfTokenType.Float ? BitConverter.Int32BitsToSingle(token.Value) : token.Value).ToImmutableArray();
    }

    public static ImmutableArray<AmplificationUpgradeRow> UpgradeRows(PvfTokenSection section) {
        // The layout is one leading string token followed by blocks of 24 numbers: 49 values give
        // two rows, starting at indexes 1 and 25.
        Require(section.Children.IsEmpty
            && section.Values.Length > 1
            && section.Values[0].Type == PvfTokenType.String
            && (section.Values.Length - 1) % 24 == 0);
        var rows = ImmutableArray.CreateBuilder<AmplificationUpgradeRow>();
        for (int at = 1; at < section.Values.Length; at += 24) {
            Require(section.Values.Skip(at).Take(24)
                .All(token => token.Type is PvfTokenType.Integer or PvfTokenType.Float));
            // Only five positions of each block are kept, and those five must be integers even
            // though the rest of the block may hold floats.
            rows.Add(new AmplificationUpgradeRow(
                Integer(section.Values[at + 8]), Integer(section.Values[at + 10]),
                Integer(section.Values[at + 11]), Integer(section.Values[at + 14]),
                Integer(section.Values[at + 15])));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<LuckyUpgradeRow> LuckyRows(PvfTokenSection section) {
        // One leading string, then groups of four integers: 9 values give rows starting at indexes
        // 1 and 5.
        Require(section.Children.IsEmpty
            && section.Values.Length > 1
            && section.Values[0].Type == PvfTokenType.String
            && (section.Values.Length - 1) % 4 == 0);
        var rows = ImmutableArray.CreateBuilder<LuckyUpgradeRow>();
        for (int at = 1; at < section.Values.Length; at += 4) {
            rows.Add(new LuckyUpgradeRow(
                Integer(section.Values[at]), Integer(section.Values[at + 1]),
                Integer(section.Values[at + 2]), Integer(section.Values[at + 3])));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<AmplificationOptionRow> Options(
        PvfTokenSection section, Func<int, string> resolve) {
        // Rows are triples of string id, integer and integer; the string type is checked per row
        // inside the loop.
        Require(section.Children.IsEmpty && section.Values.Length % 3 == 0);
        var rows = ImmutableArray.CreateBuilder<AmplificationOptionRow>();
        for (int at = 0; at < section.Values.Length; at += 3) {
            Require(section.Values[at].Type == PvfTokenType.String);
            rows.Add(new AmplificationOptionRow(
                resolve(section.Values[at].Value), Integer(section.Values[at + 1]),
                Integer(section.Values[at + 2])));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<AmplificationMaterialRow> Materials(
        PvfTokenSection section, Func<int, string> resolve, bool withOption) {
        // With an option, each row is a string id plus two integers; without one, a row is just
        // the two integers and the option is null. So 6 values give two rows or three rows.
        int width = withOption ? 3 : 2;
        Require(section.Children.IsEmpty && section.Values.Length % width == 0);
        var rows = ImmutableArray.CreateBuilder<AmplificationMaterialRow>();
        for (int at = 0; at < section.Values.Length; at += width) {
            if (withOption) {
                Require(section.Values[at].Type == PvfTokenType.String);
            }
            // offset skips the option string when it is present, so both layouts read the two
            // integers from the same relative place.
            int offset = at + (withOption ? 1 : 0);
            rows.Add(new AmplificationMaterialRow(
                withOption ? resolve(section.Values[at].Value) : null,
                Integer(section.Values[offset]),
                Integer(section.Values[offset + 1])));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<AmplificationNamedNumber> NamedNumbers(
        PvfTokenSection section, Func<int, string> resolve) {
        Require(section.Children.IsEmpty && section.Values.Length % 2 == 0);
        var rows = ImmutableArray.CreateBuilder<AmplificationNamedNumber>();
        for (int at = 0; at < section.Values.Length; at += 2) {
            // Each pair is a string id followed by an integer or float, which is converted the
            // same way as in Numbers.
            Require(section.Values[at].Type == PvfTokenType.String
                && section.Values[at + 1].Type is PvfTokenType.Integer or PvfTokenType.Float);
            var value = section.Values[at + 1];
            rows.Add(new AmplificationNamedNumber(resolve(
                section.Values[at].Value), value.Type == PvfTokenType.Float
                    ? BitConverter.Int32BitsToSingle(value.Value) : value.Value));
        }
        return rows.ToImmutable();
    }

    public static ImmutableArray<AmplificationLevelRow> Levels(PvfTokenSection section) {
        // Pairs of integers with no leading string; the even-count check keeps at + 1 in range.
        Require(section.Children.IsEmpty && section.Values.Length % 2 == 0);
        var rows = ImmutableArray.CreateBuilder<AmplificationLevelRow>();
        for (int at = 0; at < section.Values.Length; at += 2) {
            rows.Add(new AmplificationLevelRow(Integer(section.Values[at]),
                Integer(section.Values[at + 1])));
        }
        return rows.ToImmutable();
    }

    public static int Scalar(PvfTokenSection section) {
        // The section must hold exactly one integer value.
        Require(section.Children.IsEmpty && section.Values.Length == 1);
        return Integer(section.Values[0]);
    }

    private static int Integer(PvfToken value) {
        Require(value.Type == PvfTokenType.Integer);
        return value.Value;
    }

    private static void Require(bool valid) {
        if (!valid) {
            throw new InvalidDataException("异次元属性声明字段数量或token类型无效");
        }
    }
}
