/*
 * Reads avatar type selection rows and the avatar gift type from a PvfDocument. Parse splits the
 * single declared block into backtick-quoted labels and whitespace-separated words. It then
 * consumes the tokens row by row: seven integers, the last being a socket count, followed by that
 * many quoted socket labels. Malformed input throws InvalidDataException rather than producing
 * partial rows.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace PvfLib;

public sealed record AvatarTypeSelectionRow(int Days, int Gold, int WinPoints,
    int Cera, int Reserved4, int Reserved5, ImmutableArray<string> Sockets);

public static class AvatarTypeSelectionFile {
    public static ImmutableArray<AvatarTypeSelectionRow> Parse(PvfDocument document) {
        if (!document.Has("avatar type select")) {
            return [];
        }
        if (document.DeclarationCount("avatar type select") > 1) {
            throw new InvalidDataException("重复装扮期限类型声明");
        }
        // The alternation keeps a backtick-quoted label that contains spaces as one token.
        string[] tokens = Regex.Matches(document.Block("avatar type select"),
            "`[^`]*`|\\S+").Select(match => match.Value).ToArray();
        if (tokens.Length == 0) { throw new InvalidDataException("装扮期限类型为空或未闭合"); }
        var rows = ImmutableArray.CreateBuilder<AvatarTypeSelectionRow>();
        for (int at = 0; at < tokens.Length;) {
            var ints = new int[7];
            for (int i = 0; i < ints.Length; i++) {
                if (at == tokens.Length || !int.TryParse(tokens[at++],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out ints[i])) {
                    throw new InvalidDataException("装扮期限类型整数行不完整");
                }
            }
            // Example: tokens 30 100 0 0 0 0 2 followed by two quoted labels give Days 30, Gold
            // 100 and two sockets. The socket count must be 0 to 5 and no more than the tokens
            // left.
            if (ints[0] < 0 || ints[6] is < 0 or > 5 || tokens.Length - at < ints[6]) {
                throw new InvalidDataException("装扮期限或孔位数量无效");
            }
            var sockets = ImmutableArray.CreateBuilder<string>(ints[6]);
            for (int i = 0; i < ints[6]; i++) {
                string label = tokens[at++];
                // A label needs backticks at both ends and at least two characters between them;
                // the backticks are stripped.
                if (label.Length < 4 || label[0] != '`' || label[^1] != '`') {
                    throw new InvalidDataException("装扮孔位标签无效");
                }
                sockets.Add(label[1..^1]);
            }
            rows.Add(new(ints[0], ints[1], ints[2], ints[3], ints[4], ints[5],
                sockets.MoveToImmutable()));
        }
        return rows.ToImmutable();
    }

    public static int? GiftType(PvfDocument document) {
        // The gift type is read only when the stackable type section holds exactly the avatar gift
        // marker followed by 0; otherwise the result is null.
        if (!Regex.IsMatch(document.Section("stackable type"),
            @"^\s*`\[avatar gift\]`\s+0\s*$")) {
            return null;
        }
        if (!document.TryGetInt32("avatar gift type", out int value) || value < 0) {
            throw new InvalidDataException("装扮兑换券类型缺失或无效");
        }
        return value;
    }
}
