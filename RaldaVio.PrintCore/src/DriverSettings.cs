/*
 * Reads a printer's DEVMODE byte block into a DriverState, interprets that state as paper,
 * orientation and quality, and writes chosen settings into a copy of the block. Read is the one
 * parser. Paper, Orientation and Quality interpret its result. Diverge compares it with a job, and
 * NotKept compares it with a DriverChange. Stamp and ToPayload build a fingerprint and a display
 * object. Patch calls Read first to reject unreadable blocks, then sets each value together with
 * its dmFields bit, and NotKept expects the state read after a change has been applied.
 */
using System.IO;

namespace RaldaVio.PrintCore;

/// <summary>
/// Cirurgia nas configurações do driver. Um DEVMODE são as configurações de
/// uma impressora, todas de uma vez: lê, grava apenas os campos escolhidos
/// e não mexe no resto nem nos drivers que usam os bytes além do cabeçalho.
/// </summary>
public static class DriverSettings
{
    /// <summary>
    /// Byte offsets follow the Unicode DEVMODEW layout, where 64 bytes of device name come before
    /// dmSpecVersion, so dmSize sits at 68 and dmFields at 72.
    /// </summary>
    private const int OffSize = 68;
    private const int OffFields = 72;
    private const int OffOrientation = 76;
    private const int OffPaperSize = 78;
    private const int OffPaperLength = 80;
    private const int OffPaperWidth = 82;
    private const int OffQuality = 90;
    private const int OffColor = 92;
    private const int OffDuplex = 94;
    private const int OffYResolution = 96;
    private const int OffForm = 102;
    /// <summary>
    /// dmFormName holds 32 UTF-16 characters, hence 64 bytes.
    /// </summary>
    private const int FormBytes = 64;
    private const int OffSource = 88;
    private const int OffMediaType = 196;
    private const int OffScale = 84;
    private const int OffCopies = 86;

    /// <summary>
    /// Bits of dmFields. A union field only counts when its bit is set, and Read returns null for
    /// any field whose bit is clear.
    /// </summary>
    private const uint DmScale = 0x0010;
    private const uint DmCopies = 0x0100;
    private const uint DmOrientation = 0x0001;
    private const uint DmPaperSize = 0x0002;
    private const uint DmPaperLength = 0x0004;
    private const uint DmPaperWidth = 0x0008;
    private const uint DmSource = 0x0200;
    private const uint DmQuality = 0x0400;
    private const uint DmColor = 0x0800;
    private const uint DmDuplex = 0x1000;
    private const uint DmYResolution = 0x2000;
    private const uint DmForm = 0x0001_0000;
    private const uint DmMedia = 0x0200_0000;
    /// <summary>
    /// DMPAPER_USER means the size comes from dmPaperWidth and dmPaperLength, in tenths of a
    /// millimetre.
    /// </summary>
    private const short DmPaperUser = 256;
    /// <summary>
    /// Per-side tolerance in millimetres under which Diverge and NotKept treat two sizes as equal:
    /// 210 against 211 matches, 210 against 215.9 does not.
    /// </summary>
    private const double PaperToleranceMm = 1.5;

    /// <summary>
    /// Driver paper code, job id, display name and size in mm, with width always the shorter side;
    /// Paper looks entries up by code, while JobPaperMm, JobPaperName and Patch look them up by id.
    /// </summary>
    private static readonly (short Code, string Id, string Name, double Width, double Height)[] Known =
    {
        (66, "a2", "A2", 420, 594),
        (8, "a3", "A3", 297, 420),
        (9, "a4", "A4", 210, 297),
        (11, "a5", "A5", 148, 210),
        (70, "a6", "A6", 105, 148),
        (1, "letter", "Carta", 215.9, 279.4),
        (5, "legal", "Ofício", 215.9, 355.6),
    };

    public static DriverState? Read(byte[]? devmode)
    {
        // The minimum length covers dmSize and dmFields, so a null or shorter block yields null
        // instead of an exception.
        if (devmode is null || devmode.Length < OffOrientation)
        {
            return null;
        }

        // dmSize is the size the structure declares for itself, without driver-private bytes;
        // below 76 no union field exists.
        var structure = BitConverter.ToUInt16(devmode, OffSize);
        if (structure < OffOrientation)
        {
            return null;
        }

        // Lê só o que o driver diz que é dele, sem estourar o buffer.
        var limit = Math.Min(devmode.Length, structure);
        var fields = BitConverter.ToUInt32(devmode, OffFields);
        // A field is returned only when both of its bytes lie inside the limit and its dmFields
        // bit is set, so unset fields come out as null rather than as leftover bytes.
        short? Short(int offset, uint flag) =>
            offset + 2 <= limit && (fields & flag) != 0 ? BitConverter.ToInt16(devmode, offset) : null;

        string? form = null;
        if (OffForm + FormBytes <= limit && (fields & DmForm) != 0)
        {
            // The UTF-16 name is cut at the first NUL and trimmed, and an empty result counts as
            // no form.
            var text = System.Text.Encoding.Unicode.GetString(devmode, OffForm, FormBytes);
            var zero = text.IndexOf('\0');
            form = (zero >= 0 ? text[..zero] : text).Trim();
            if (form.Length == 0)
            {
                form = null;
            }
        }

        // dmMediaType is four bytes wide, so it needs more room than the 2-byte fields read by
        // Short.
        var mediaType = OffMediaType + 4 <= limit && (fields & DmMedia) != 0
            ? BitConverter.ToUInt32(devmode, OffMediaType)
            : (uint?)null;

        return new DriverState(
            Short(OffPaperSize, DmPaperSize),
            Short(OffPaperLength, DmPaperLength),
            Short(OffPaperWidth, DmPaperWidth),
            form,
            Short(OffOrientation, DmOrientation),
            Short(OffQuality, DmQuality),
            Short(OffYResolution, DmYResolution),
            Short(OffColor, DmColor),
            Short(OffDuplex, DmDuplex),
            Short(OffSource, DmSource),
            mediaType,
            Short(OffCopies, DmCopies),
            Short(OffScale, DmScale));
    }

    /// Qual papel. O driver pode escolher pelo código, pelo nome do form ou
    /// pelo tamanho bruto.
    public static DriverPaper Paper(DriverState state)
    {
        // A miss in Known yields a default tuple with a null Name, which the next test detects. A
        // known code wins over raw sizes, and the driver's form name, if any, replaces the table
        // name for display.
        var known = state.PaperCode is { } code
            ? Known.FirstOrDefault(item => item.Code == code) : default;
        if (known.Name is not null)
        {
            return new(known.Id, state.FormName ?? known.Name, known.Width, known.Height);
        }

        // Without a known code, a positive width and length give a custom size. Example: width
        // 4000 and length 3000 become 400 and 300 mm, named "personalizado 400 x 300 mm" but
        // returned as 300 by 400, shorter side first.
        if (state.PaperLengthTenths is > 0 && state.PaperWidthTenths is > 0)
        {
            var width = state.PaperWidthTenths!.Value / 10.0;
            var height = state.PaperLengthTenths!.Value / 10.0;
            return new("custom", state.FormName ?? $"personalizado {Mm(width)} x {Mm(height)} mm", Math.Min(width, height), Math.Max(width, height));
        }

        // With neither code nor size usable there are no dimensions, so Diverge skips the paper
        // check and NotKept reports the paper as lost.
        return new(null, state.FormName ?? (state.PaperCode is { } raw ? $"papel #{raw}" : "padrão do driver"), null, null);
    }

    /// <summary>
    /// 1 and 2 are DMORIENT_PORTRAIT and DMORIENT_LANDSCAPE; any other value, including null, is
    /// unknown.
    /// </summary>
    public static string? Orientation(DriverState state) => state.Orientation switch
    {
        1 => "portrait",
        2 => "landscape",
        _ => null,
    };

    /// O preset a que devolve a resolução escolhida pelo operador.
    public static string? Quality(DriverState state, IReadOnlyList<PrintOptions.NativeQuality> offered)
    {
        // Negative values are DMRES presets: -4 maps to high, -3 to normal, and both -1 and -2 to
        // draft. Patch writes -1, -3 and -4, so its presets read back unchanged.
        if (state.PrintQuality is -4) return "high";
        if (state.PrintQuality is -3) return "normal";
        if (state.PrintQuality is -1 or -2) return "draft";
        if (state.PrintQuality is null or <= 0)
        {
            return null;
        }

        // A positive value is a dpi, and the vertical dpi falls back to it when dmYResolution is
        // absent. Example: quality 600 with no Y resolution matches only an offered option of 600
        // by 600; with no exact pair the result is null.
        var dpi = state.YResolution is > 0 ? state.YResolution!.Value : state.PrintQuality!.Value;
        return offered.FirstOrDefault(option => option.DpiX == state.PrintQuality!.Value && option.DpiY == dpi)?.Id;
    }

    public static string QualityText(DriverState state, IReadOnlyList<PrintOptions.NativeQuality> offered)
    {
        // The preset is put into Portuguese, and a positive dpi is appended, giving e.g. "alta
        // (600 dpi)", or just "300 dpi" when no offered option matched.
        var preset = Quality(state, offered) switch
        {
            "draft" => "rascunho",
            "normal" => "normal",
            "high" => "alta",
            _ => null,
        };
        if (state.PrintQuality is > 0)
        {
            return preset is not null ? $"{preset} ({state.PrintQuality} dpi)" : $"{state.PrintQuality} dpi";
        }

        // Reached for negative presets or a missing quality.
        return preset ?? "padrão do driver";
    }

    /// O que o driver já entrega de diferente do que a OS pediu. Impressora
    /// padrão do gerenciador entra aqui, porque aí nada foi gravado e ela
    /// entrega uma coisa lá e não grava nada antes.
    public static List<DriverDivergence> Diverge(
        DriverState state,
        string jobPaperId,
        double? jobWidthMm,
        double? jobHeightMm,
        string jobOrientation,
        string jobQuality,
        IReadOnlyList<PrintOptions.NativeQuality> offered)
    {
        var divergences = new List<DriverDivergence>();

        var paper = Paper(state);
        // Paper is compared only when the driver reports dimensions and the job paper resolves to
        // a size. Both sides are sorted shorter side first, so orientation never counts as a paper
        // difference. Example: job Letter 215.9 by 279.4 against driver A4 210 by 297 differs by
        // 5.9 mm, above the tolerance.
        if (paper.WidthMm is { } width && paper.HeightMm is { } height)
        {
            var want = JobPaperMm(jobPaperId, jobWidthMm, jobHeightMm);
            if (want is { } size)
            {
                var (jobWidth, jobHeight) = (Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height));
                if (Math.Abs(jobWidth - width) > PaperToleranceMm || Math.Abs(jobHeight - height) > PaperToleranceMm)
                {
                    divergences.Add(new("paper", JobPaperName(jobPaperId, jobWidth, jobHeight), paper.Name));
                }
            }
        }

        var orientation = Orientation(state);
        // Reported only when both sides name a known orientation.
        if (orientation is not null && jobOrientation is "portrait" or "landscape" && jobOrientation != orientation)
        {
            divergences.Add(new("orientation", OrientationName(jobOrientation), OrientationName(orientation)));
        }

        var quality = Quality(state, offered);
        // The job value is trimmed and lower-cased and must be one of the three presets; the
        // driver side goes through QualityText so the message carries its dpi.
        if (quality is not null && jobQuality.Trim().ToLowerInvariant() is ("draft" or "normal" or "high") and var wanted
            && wanted != quality)
        {
            divergences.Add(new("quality", QualityName(wanted), QualityText(state, offered)));
        }

        return divergences;
    }

    /// <summary>
    /// A known id gives its table size. "custom" needs both dimensions positive. Anything else
    /// returns null, which turns off the paper comparison in Diverge and NotKept.
    /// </summary>
    private static (double Width, double Height)? JobPaperMm(string paperId, double? width, double? height)
    {
        var id = paperId.Trim().ToLowerInvariant();
        var known = Known.FirstOrDefault(item => item.Id == id);
        if (known.Id is not null)
        {
            return (known.Width, known.Height);
        }

        return id == "custom" && width is > 0 && height is > 0 ? (width.Value, height.Value) : null;
    }

    private static string JobPaperName(string paperId, double w, double h)
    {
        var known = Known.FirstOrDefault(item => item.Id == paperId.Trim().ToLowerInvariant());
        // Unknown ids fall back to a custom label built from the already sorted sizes passed in.
        return known.Id is not null ? known.Name : $"personalizado {Mm(w)} x {Mm(h)} mm";
    }

    private static string OrientationName(string value) => value == "landscape" ? "paisagem" : "retrato";
    private static string QualityName(string value) => value switch
    {
        "draft" => "rascunho",
        "normal" => "normal",
        _ => "alta",
    };
    /// <summary>
    /// At most one decimal, in invariant culture so the separator is a dot: 215.9 stays "215.9",
    /// and 210.0 becomes "210".
    /// </summary>
    private static string Mm(double value) => Math.Round(value, 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// Grava só o que o operador escolheu e que o driver aceita. Folha vazia
    /// não passa aqui: aí a caixa nem abre.
    public static byte[] Patch(byte[] devmode, DriverChange change)
    {
        // Nada inventado: o DEVMODE tem que ser de uma impressora real.
        if (Read(devmode) is null)
        {
            throw new InvalidDataException("O driver não devolveu configurações legíveis.");
        }

        // All writes go to a clone, so an exception thrown partway leaves the caller's array
        // untouched. The limit is the same one Read uses.
        var copy = (byte[])devmode.Clone();
        var limit = Math.Min(copy.Length, BitConverter.ToUInt16(copy, OffSize));
        // Every write updates this local copy of dmFields, which is stored back only at the end.
        var fields = BitConverter.ToUInt32(copy, OffFields);

        // Writes a 2-byte field and sets its bit. A field beyond the limit fails the whole patch
        // rather than writing into driver-private bytes.
        void SetShort(int offset, short value, uint flag)
        {
            if (offset + 2 > limit)
            {
                throw new InvalidDataException("O driver desta impressora não tem esse campo nas configurações.");
            }

            BitConverter.GetBytes(value).CopyTo(copy, offset);
            fields |= flag;
        }

        if (change.PaperId is { } paperId)
        {
            var key = paperId.Trim().ToLowerInvariant();
            var known = Known.FirstOrDefault(item => item.Id == key);
            // Code 0 means the default tuple, an id not in the table.
            if (known.Code != 0)
            {
                SetShort(OffPaperSize, known.Code, DmPaperSize);
                // Papel certo, tamanho errado é o bug do 400 × 300 mm.
                fields &= ~(DmPaperLength | DmPaperWidth | DmForm);
                // The length, width and form bits are cleared in every case, but the form name
                // bytes are zeroed only when the structure reaches that far.
                if (OffForm + FormBytes <= limit)
                {
                    Array.Clear(copy, OffForm, FormBytes);
                }
            }
            else if (key == "custom" && change.WidthMm is > 0 && change.HeightMm is > 0)
            {
                // Custom paper is DMPAPER_USER plus sizes in tenths of a millimetre, shorter side
                // as width. Example: 400 by 300 mm writes width 3000 and length 4000.
                SetShort(OffPaperSize, DmPaperUser, DmPaperSize);
                SetShort(OffPaperWidth, (short)Math.Round(Math.Min(change.WidthMm.Value, change.HeightMm.Value) * 10), DmPaperWidth);
                SetShort(OffPaperLength, (short)Math.Round(Math.Max(change.WidthMm.Value, change.HeightMm.Value) * 10), DmPaperLength);
                fields &= ~DmForm;
                if (OffForm + FormBytes <= limit)
                {
                    Array.Clear(copy, OffForm, FormBytes);
                }
            }
            else
            {
                // An id that is neither known nor a custom size with both dimensions positive
                // aborts the whole patch.
                throw new InvalidDataException("Papel desconhecido para gravar no driver.");
            }
        }

        if (change.Orientation is "portrait" or "landscape")
        {
            // Any other orientation string leaves the driver's value as it was; colour and duplex
            // below follow the same rule.
            SetShort(OffOrientation, (short)(change.Orientation == "landscape" ? 2 : 1), DmOrientation);
        }

        // A measured native resolution takes precedence over a preset: dpi X goes into
        // dmPrintQuality and dpi Y into dmYResolution.
        if (change.Native is { } measured)
        {
            SetShort(OffQuality, (short)measured.DpiX, DmQuality);
            SetShort(OffYResolution, (short)measured.DpiY, DmYResolution);
        }
        else if (change.Quality is "draft" or "normal" or "high")
        {
            // Presets are written as -1, -3 or -4, and the dmYResolution bit is cleared so no
            // leftover Y resolution is paired with a negative quality.
            SetShort(OffQuality, (short)(change.Quality == "draft" ? -1 : change.Quality == "normal" ? -3 : -4), DmQuality);
            fields &= ~DmYResolution;
        }

        if (change.Color is "color" or "monochrome")
        {
            // 2 is colour and 1 is monochrome, the same mapping ToPayload and NotKept read back.
            SetShort(OffColor, (short)(change.Color == "color" ? 2 : 1), DmColor);
        }

        if (change.Duplex is "none" or "long" or "short")
        {
            // 1 is simplex, 2 long edge and 3 short edge, as ToPayload and NotKept read them.
            SetShort(OffDuplex, (short)(change.Duplex == "none" ? 1 : change.Duplex == "long" ? 2 : 3), DmDuplex);
        }

        // Only positive tray and media values are written; null or zero keeps the driver's value.
        if (change.Tray is > 0)
        {
            SetShort(OffSource, change.Tray.Value, DmSource);
        }

        if (change.MediaType is > 0)
        {
            // The media field needs four bytes inside the limit and is checked here, because
            // SetShort covers only 2-byte fields.
            if (OffMediaType + 4 > limit)
            {
                throw new InvalidDataException("O driver desta impressora não tem esse campo nas configurações.");
            }

            BitConverter.GetBytes(change.MediaType.Value).CopyTo(copy, OffMediaType);
            fields |= DmMedia;
        }

        // dmFields is written last, so every bit set or cleared above lands in one place.
        BitConverter.GetBytes(fields).CopyTo(copy, OffFields);
        return copy;
    }

    /// O que o driver deixou de fora, sem alarde e sem bloquear: quem manda
    /// é ele.
    public static List<string> NotKept(
        DriverState applied,
        DriverChange change,
        IReadOnlyList<PrintOptions.NativeQuality> offered)
    {
        // Holds one Portuguese label per requested setting the driver state does not match;
        // settings the change leaves out are not checked.
        var lost = new List<string>();

        if (change.PaperId is { } paperId)
        {
            var want = JobPaperMm(paperId, change.WidthMm, change.HeightMm);
            var actual = Paper(applied);
            // Paper counts as lost when the driver reports no dimensions or either sorted side
            // differs by more than the tolerance; an id that resolves to no size is not checked.
            if (want is { } expected
                && (actual.WidthMm is not { } actualWidth || actual.HeightMm is not { } actualHeight
                    || Math.Abs(Math.Min(expected.Width, expected.Height) - actualWidth) > PaperToleranceMm
                    || Math.Abs(Math.Max(expected.Width, expected.Height) - actualHeight) > PaperToleranceMm))
            {
                lost.Add("papel");
            }
        }

        if (change.Orientation is "portrait" or "landscape" && Orientation(applied) != change.Orientation)
        {
            lost.Add("orientação");
        }

        // A native choice is compared through its Id, otherwise through the preset. Only the three
        // preset words are compared, and a driver quality that resolves to null is not reported.
        var wantedQuality = change.Native?.Id ?? change.Quality;
        if (wantedQuality is "draft" or "normal" or "high" && Quality(applied, offered) is { } got && got != wantedQuality)
        {
            lost.Add("qualidade");
        }

        if (change.Color is "color" or "monochrome" && applied.Color != (change.Color == "color" ? 2 : 1))
        {
            lost.Add("cor");
        }

        if (change.Duplex is "none" or "long" or "short"
            && applied.Duplex != (change.Duplex == "none" ? 1 : change.Duplex == "long" ? 2 : 3))
        {
            lost.Add("frente e verso");
        }

        // The lifted nullable comparison is false for a null tray, so an absent tray is skipped.
        if (change.Tray > 0 && applied.DefaultSource != change.Tray)
        {
            lost.Add("bandeja");
        }

        if (change.MediaType is > 0 && applied.MediaType != change.MediaType)
        {
            lost.Add("tipo de mídia");
        }

        return lost;
    }

    /// Assinatura do estado do driver: o suficiente para saber se a caixa de
    /// propriedades mexeu em alguma coisa.
    public static string Stamp(DriverState state) =>
        $"{state.PaperCode}|{state.PaperLengthTenths}|{state.PaperWidthTenths}|{state.FormName?.ToLowerInvariant()}|{state.Orientation}|{state.PrintQuality}|{state.YResolution}";

    /// <summary>
    /// Builds an anonymous object with lower-case property names. Non-positive dpi, copies and
    /// scale become null, and colour and duplex codes become words or null. The stamp covers only
    /// paper, form, orientation and quality, so colour, duplex, tray or media changes do not alter
    /// it.
    /// </summary>
    public static object ToPayload(DriverState state, IReadOnlyList<PrintOptions.NativeQuality> offered, IReadOnlyList<DriverDivergence> divergences)
    {
        var paper = Paper(state);
        return new
        {
            paper = new { id = paper.Id, name = paper.Name, widthMm = paper.WidthMm, heightMm = paper.HeightMm, code = state.PaperCode },
            orientation = Orientation(state),
            quality = new
            {
                level = Quality(state, offered),
                text = QualityText(state, offered),
                dpiX = state.PrintQuality is > 0 ? state.PrintQuality : null,
                dpiY = state.YResolution is > 0 ? state.YResolution : null,
            },
            color = state.Color switch { 1 => "monochrome", 2 => "color", _ => null },
            duplex = state.Duplex switch { 1 => "none", 2 => "long", 3 => "short", _ => null },
            tray = state.DefaultSource,
            mediaType = state.MediaType,
            copies = state.Copies is > 0 ? state.Copies : null,
            scale = state.Scale is > 0 ? state.Scale : null,
            stamp = Stamp(state),
            divergences = divergences.Select(item => new { field = item.Field, job = item.Job, driver = item.Driver, message = item.Message }).ToArray(),
        };
    }

    /// <summary>dmColor values: DMCOLOR_MONOCHROME and DMCOLOR_COLOR.</summary>
    public enum Color : short { Mono = 1, Color = 2 }

    /// <summary>dmDuplex values: DMDUP_SIMPLEX, DMDUP_VERTICAL (long edge) and DMDUP_HORIZONTAL (short edge).</summary>
    public enum Duplex : short { Simplex = 1, Long = 2, Short = 3 }
}
