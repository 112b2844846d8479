/*
 * Describes one document-conversion request: an engine name, an optional request id and export
 * options whose fields can each be left unset as null.
 */
namespace RaldaVio.PrintCore;

public sealed class OfficeOptions
{
    public string? PageRange;
    public bool? Landscape;
    public bool? SinglePageSheets;
    public bool? ExportFormFields;
    public int? PdfA;
    public bool? PdfUa;
    public bool? Lossless;
    public int? Quality;
    public bool? ReduceImageResolution;
    public int? MaxImageResolution;
}
public sealed record OfficeRequest(string Engine, string? RequestId, OfficeOptions Options)
{
    /// <summary>
    /// Uses engine "auto", no request id and options with every field null.
    /// </summary>
    public static OfficeRequest Default { get; } = new("auto", null, new OfficeOptions());
}
