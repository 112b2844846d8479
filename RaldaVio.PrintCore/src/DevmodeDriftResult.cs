/*
 * Packages one saved-versus-live driver settings comparison as a positional record.
 */
namespace RaldaVio.PrintCore;

/// <summary>
/// Record equality compares the list properties by reference, not by their contents.
/// </summary>
public sealed record DevmodeDriftResult(
    DevmodeDriftStatus          Status,
    IReadOnlyList<DevmodeDifference> Differences,
    string?                     Reason,
    bool                        PrivateDataDiffers,
    string?                     SavedHash,
    string?                     LiveHash,
    IReadOnlyList<DevmodeFieldState> Live,
    IReadOnlyList<string>       Skipped);
