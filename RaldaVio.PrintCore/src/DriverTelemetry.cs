/*
 * Immutable records carry a printer driver's reported settings, the papers it offers, each field
 * where it differs from the job, and the settings to write back. Most members are nullable, so an
 * absent value stays null.
 */
using System.Runtime.InteropServices;

namespace RaldaVio.PrintCore;

/// <summary>
/// Estado devolvido pelo driver: exatamente aquilo que a fila vai imprimir.
///</summary>
public sealed record DriverState(
    short? PaperCode,
    short? PaperLengthTenths,
    short? PaperWidthTenths,
    string? FormName,
    short? Orientation,
    short? PrintQuality,
    short? YResolution,
    short? Color,
    short? Duplex,
    short? DefaultSource,
    uint? MediaType,
    short? Copies = null,
    short? Scale = null);

/// <summary>Papel do catálogo nativo do driver, tal como o sistema o anuncia.</summary>
public sealed record DriverPaper(string Id, string Name, double? WidthMm, double? HeightMm);

/// <summary>Uma dimensão em que o driver se afasta do que a edição pediu.</summary>
public sealed record DriverDivergence(string Field, string Job, string Driver)
{
    /// <summary>
    /// Built on each read, so it always reflects the current values. Label maps only the exact,
    /// case-sensitive names "paper", "quality" and "orientation"; any other field passes through as
    /// is. For example, ("paper", "A4", "Letter") gives "papel: o trabalho está em A4, o driver em
    /// Letter".
    /// </summary>
    public string Message => $"{Label}: o trabalho está em {Job}, o driver em {Driver}";

    // Os nomes internos dos campos não dizem nada ao operador.
    private string Label => Field switch
    {
        "paper"       => "papel",
        "quality"     => "qualidade",
        "orientation" => "orientação",
        _             => Field,
    };
}

/// <summary>
/// O que o Elevador pede escrever no driver.
/// </summary>
public sealed record DriverChange(
    string PaperId,
    double? WidthMm,
    double? HeightMm,
    string Orientation,
    string Quality,
    PrintOptions.NativeQuality Native,
    string? Color = null,
    string? Duplex = null,
    short? Tray = null,
    uint? MediaType = null);
