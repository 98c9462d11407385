namespace PvfLib;

/// <summary>脚本 token：类型字节与 32 位值（整数、浮点位、字符串 ID）。</summary>
public readonly record struct PvfToken(byte Type, int Value);

/// <summary>token 类型字节：0 整数、2 浮点、3 标签、6 字符串。</summary>
public static class PvfTokenType
{
    public const byte Integer = 0;
    /// <summary>
    /// Float tokens hold IEEE single-precision bits in Value. Read them with
    /// BitConverter.Int32BitsToSingle.
    /// </summary>
    public const byte Float = 2;
    public const byte Tag = 3;
    public const byte String = 6;
}

/// <summary>归档中的一个文件：规范化路径、数据类型与字节数。</summary>
public sealed record PvfFile(string Path, int DataType, int Size);
