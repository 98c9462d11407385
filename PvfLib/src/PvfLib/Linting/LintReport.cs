namespace PvfLib;

/// <summary>
/// Immutable container for load-time and <see cref="PvfWorkspace.LintAll"/> diagnostics.
/// </summary>
/// <param name="Diagnostics">Sorted by file then byte offset (unknown location sorts last).</param>
public sealed record LintReport(IReadOnlyList<PvfLintDiagnostic> Diagnostics);
