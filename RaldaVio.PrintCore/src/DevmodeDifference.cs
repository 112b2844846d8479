#nullable enable

namespace RaldaVio.PrintCore;

/// <summary>
/// Diferenca entre o DEVMODE guardado na calibracao e o que a impressora esta
/// devolvendo AGORA.
/// </summary>
public sealed record DevmodeDifference(
    string Field,
    string Label,
    string? Saved,
    string? Live,
    long? SavedRaw,
    long? LiveRaw,
    string Message);
