namespace PvfLib;

/// <summary> These types are defined in stackabletype.stk
/// </summary>
/// <param name="Label">Type identifier</param>
/// <param name="Parameters">Number of parameters needed at pdata
/// </param>
public sealed record StackableTypeDeclaration(string Label, IReadOnlyList<int> Parameters)
{
}
