namespace PvfLib;

/// <summary>
/// Diagnostic from the weak-XML lexer, semantic validation, or light script checks (parity with legacy <c>Pvf.Data.PvfLintDiagnostic</c>).
/// </summary>
public sealed record PvfLintDiagnostic(
    PvfLintSeverity Severity,
    string Code,
    string Message,
    string? FileName,
    long? Offset,
    int? Length);
