/*
 * Decodes script bytes laid out as 5-byte records, each a type byte followed by a 32-bit value
 * read by PvfCodec.I32. The records become either tokens or readable text, where Tag and String
 * values are resolved through the given callback.
 */
using System.IO;

using PvfLib.Format;

namespace PvfLib.Scripting;

internal static class PvfTokenDecoder
{
	internal static PvfToken[] Tokens(ReadOnlySpan<byte> raw)
	{
		Validate(raw);
		var result = new PvfToken[raw.Length / 5];
		for (var offset = 0; offset < result.Length; offset++)
			result[offset] = new(raw[offset * 5], PvfCodec.I32(raw, offset * 5 + 1));
		return result;
	}
	internal static string Text(ReadOnlySpan<byte> raw, int dataType, Func<int, string> resolve)
	{
		// Data type 3 is read as plain UTF-16LE text, not as a token stream.
		if (dataType == 3) return System.Text.Encoding.Unicode.GetString(raw);
		Validate(raw);
		var sb = new System.Text.StringBuilder();
		for (var index = 0; index < raw.Length; index += 5)
		{
			var value = PvfCodec.I32(raw, index + 1);
			switch (raw[index])
			{
				case PvfTokenType.Integer: sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' '); break;
				// Reinterprets the value's bits as a float printed with two decimals, so
				// 0x3FC00000 prints 1.50. Type bytes not listed here add nothing.
				case PvfTokenType.Float: sb.Append(BitConverter.Int32BitsToSingle(value).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(' '); break;
				case PvfTokenType.Tag: sb.Append('\n').Append(resolve(value)).Append('\n'); break;
				case PvfTokenType.String: sb.Append('`').Append(resolve(value)).Append("` "); break;
				case 5: sb.Append("\n{5=``}"); break;
				case 7: sb.Append("\n{7=``}"); break;
			}
		}
		return sb.ToString();
	}
	private static void Validate(ReadOnlySpan<byte> raw) { if (raw.Length % 5 != 0) throw new InvalidDataException("PVF token 流长度不完整"); }
}
