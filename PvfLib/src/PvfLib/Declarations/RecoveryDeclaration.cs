namespace PvfLib;

/// <summary>
/// A recovery-by-declaration: a side-effect-free declaration of restoration
/// naming the operation, the amount, an auxiliary value and the target.
/// </summary>
public sealed record RecoveryDeclaration(
    string Operation, 
    int Amount, 
    int Auxiliary,
    string Target);
