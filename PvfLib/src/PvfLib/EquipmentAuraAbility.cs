/*
 * Reads an optional aura ability section as a backtick-quoted label followed by an optional signed
 * integer, and returns null when the section is absent.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PvfLib;

/// <summary>解析装备光环能力声明：标签及可选整数参数。</summary>
public sealed record EquipmentAuraAbility(string Label, int? Parameter)
{
    public static EquipmentAuraAbility? Read(PvfDocument document)
    {
        if (!document.Has("aura ability")) return null;
        string raw = document.Section("aura ability"), body = document.Block("aura ability");
        // Blank body with non-blank raw text is rejected; when both are blank, the label "[none]"
        // with no parameter is returned.
        if (string.IsNullOrWhiteSpace(body))
        {
            if (!string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("光环能力块未闭合");
            return new EquipmentAuraAbility("[none]", null);
        }
        Match match = Regex.Match(body, @"\A\s*`([^`]+)`(?:\s+([+-]?\d+))?\s*\z", RegexOptions.CultureInvariant);
        // Digits can match yet overflow int, as 99999999999 does, so TryParse rejects them;
        // "`Fire` -3" yields label Fire and parameter -3.
        if (!match.Success || match.Groups[2].Success && !int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("光环能力声明必须是标签及可选整数");
        return new(match.Groups[1].Value, match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : null);
    }
}
