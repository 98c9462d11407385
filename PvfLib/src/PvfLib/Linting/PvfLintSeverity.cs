namespace PvfLib;

/// <summary>Severity for lint diagnostics from the weak-XML lexer and semantic validator.</summary>
public enum PvfLintSeverity
{
    /// <summary>Non-fatal observation (e.g. trailing content after the root tag).</summary>
    Warning,

    /// <summary>Well-formedness or semantic error in scanned XML.</summary>
    Error
}
