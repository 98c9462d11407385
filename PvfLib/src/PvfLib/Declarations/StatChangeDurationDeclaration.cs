namespace PvfLib;

/// <summary>
/// A statChange-duration probe: a side-effect-free declaration of how long a
/// named stat-change status persists, with an optional parameter.
/// </summary>
public sealed record StatChangeDurationDeclaration(
    int Milliseconds,
    string Target,
    int? Parameter);
