namespace RaldaVio.PrintCore;

/// <summary>
/// One field's current state, decoupled from the byte representation.
/// </summary>
public sealed record DevmodeFieldState(
    string Field,
    string Label,
    string Display,
    long?  Raw);
