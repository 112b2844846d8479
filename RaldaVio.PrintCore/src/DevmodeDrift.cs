/*
 * Compares two DEVMODEW byte buffers, a batch's saved settings and the driver's current ones, and
 * reports what differs in Portuguese. Parse reads each buffer's header into a Parsed that holds an
 * effective read limit. ReadGroup then turns each of the nine groups into a normalized key, a
 * display text and a raw number. Compare and HashOf both walk Groups through that same ReadGroup,
 * so a comparison and a fingerprint read identical tokens. The ICC profile is compared only by
 * file name, the driver-private tail only byte by byte, and ToPayload flattens the result into
 * camelCase anonymous objects.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RaldaVio.PrintCore;

/// <summary>Detecta divergências de configuração de impressão entre o lote e o spooler.</summary>
public static class DevmodeDrift
{
    /// <summary>
    /// Prefix of every fingerprint input string, so changing it changes every hash that HashOf and
    /// ComputeHash produce.
    /// </summary>
    private const string HashVersion = "dmdrift-v1";

    // Tamanho mínimo: o buffer precisa conter ao menos até dmFields (inclusive).
    private const int MinimumSize = 76;

    /// <summary>
    /// Display text for a group whose dmFields bits are clear; PaperName and QualityName also fall
    /// back to it.
    /// </summary>
    private const string UnsetText = "padrão do driver";

    // Offsets de DEVMODEW (WinGDI.h).
    private const int OffDeviceName = 0;
    /// <summary>
    /// dmSize is read as an unsigned 16-bit value and, capped by the buffer length, becomes
    /// Parsed.Limit; dmDriverExtra is the private-data length that follows it.
    /// </summary>
    private const int OffSize = 68;
    private const int OffDriverExtra = 70;
    private const int OffFields = 72;
    private const int OffOrientation = 76;
    private const int OffPaperSize = 78;
    private const int OffPaperLength = 80;
    private const int OffPaperWidth = 82;
    private const int OffDefaultSource = 88;
    private const int OffPrintQuality = 90;
    private const int OffColor = 92;
    private const int OffDuplex = 94;
    private const int OffYResolution = 96;
    private const int OffFormName = 102;
    /// <summary>
    /// Length in bytes of dmFormName, which is 32 UTF-16 characters; ReadForm needs all of them
    /// inside the limit.
    /// </summary>
    private const int FormNameBytes = 64;
    private const int OffIcmMethod = 188;
    private const int OffIcmIntent = 192;
    private const int OffMediaType = 196;

    // Máscaras dmFields (WinGDI.h); cada grupo compara o offset do seu campo.
    private const uint DmOrientation = 0x00000001;
    private const uint DmPaperSize = 0x00000002;
    private const uint DmPaperLength = 0x00000004;
    private const uint DmPaperWidth = 0x00000008;
    private const uint DmDefaultSource = 0x00000200;
    private const uint DmPrintQuality = 0x00000400;
    private const uint DmColor = 0x00000800;
    private const uint DmDuplex = 0x00001000;
    private const uint DmYResolution = 0x00002000;
    private const uint DmFormName = 0x00010000;
    private const uint DmIcmMethod = 0x00800000;
    private const uint DmIcmIntent = 0x01000000;
    private const uint DmMediaType = 0x02000000;

    /// <summary>
    /// Ordem da comparação e nome do grupo: papel, tipo de mídia, qualidade,
    /// cor, frente e verso, bandeja, método de cor, intenção e orientação.
    /// COMO PARTE DA CHAVE, MUDAR A ORDEM OU ACRESCENTAR GRUPOS INVALIDA HASHES
    /// JÁ GUARDADOS.
    /// </summary>
    private static readonly (string Field, string Label)[] Groups =
    [
        ("paper", "papel"),
        ("mediaType", "tipo de mídia"),
        ("quality", "qualidade"),
        ("color", "cor"),
        ("duplex", "frente e verso"),
        ("tray", "bandeja"),
        ("icmMethod", "método de cor (ICM)"),
        ("icmIntent", "intenção de cor"),
        ("orientation", "orientação")
    ];

    /// <summary>
    /// Both buffers must parse, or the result is Unreadable with empty lists and a reason naming
    /// which side failed. Otherwise every group is read on both sides and compared by Key. The ICC
    /// file names and the private bytes are then checked, and both fingerprints are built.
    /// </summary>
    public static DevmodeDriftResult Compare(
        byte[] saved,
        byte[] live,
        string? savedIccPath = null,
        string? liveIccPath = null)
    {
        var savedParsed = Parse(saved);
        var liveParsed = Parse(live);
        if (savedParsed is null || liveParsed is null)
        {
            string reason =
                savedParsed is null && liveParsed is null
                    ? "As configurações guardadas e as atuais do driver não puderam ser lidas."
                    : savedParsed is null
                        ? "As configurações guardadas do lote não puderam ser lidas."
                        : "As configurações atuais do driver não puderam ser lidas.";
            return new DevmodeDriftResult(
                DevmodeDriftStatus.Unreadable,
                Array.Empty<DevmodeDifference>(),
                reason,
                false,
                null,
                null,
                Array.Empty<DevmodeFieldState>(),
                Array.Empty<string>());
        }

        // The ICC profile counts only when both paths are non-blank; with one missing, neither the
        // differences nor either hash include it.
        bool compareIcc = !string.IsNullOrWhiteSpace(savedIccPath) && !string.IsNullOrWhiteSpace(liveIccPath);
        var differences = new List<DevmodeDifference>();
        // Current driver values for every group the live buffer can read, whether or not they
        // differ from the saved ones.
        var liveStates = new List<DevmodeFieldState>();
        var skipped = new List<string>();

        foreach ((string field, string label) in Groups)
        {
            Group savedGroup = ReadGroup(savedParsed, field);
            Group liveGroup = ReadGroup(liveParsed, field);
            // A live group that is unset is still listed, showing the unset display text; only
            // unreadable ones are left out.
            if (liveGroup.State != GroupState.Unreadable)
            {
                liveStates.Add(new DevmodeFieldState(field, label, liveGroup.Display, liveGroup.Raw));
            }

            // If either side cannot reach the field because it lies past dmSize, the group is
            // neither compared nor reported as changed. Its name goes to the skipped list instead.
            if (savedGroup.State == GroupState.Unreadable ||
                liveGroup.State == GroupState.Unreadable)
            {
                skipped.Add(field);
                continue;
            }

            // Only Key is compared, and the paper form name is not part of Key. Two buffers that
            // differ only in dmFormName therefore produce no difference here, though their hashes
            // differ.
            if (savedGroup.Key != liveGroup.Key)
            {
                string savedText = savedGroup.Display;
                string liveText = liveGroup.Display;
                // Displays can match while keys differ. For example, size 9 with no dimensions and
                // size 9 with 2970 by 2100 both read "A4". That gives "papel: A4 → A4 (dimensões
                // ajustadas)".
                if (savedText == liveText)
                {
                    // Chaves diferentes sob o mesmo texto exibido: os valores
                    // brutos divergem mesmo que o rótulo seja igual.
                    liveText += " (dimensões ajustadas)";
                }

                differences.Add(new DevmodeDifference(
                    field,
                    label,
                    savedText,
                    liveText,
                    savedGroup.Raw,
                    liveGroup.Raw,
                    label + ": " + savedText + " → " + liveText));
            }
        }

        if (compareIcc)
        {
            string savedIcc = FileNameOf(savedIccPath!);
            string liveIcc = FileNameOf(liveIccPath!);
            // Case-insensitive comparison of file names only, so the same profile name in
            // different folders counts as equal.
            if (!savedIcc.Equals(liveIcc, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new DevmodeDifference(
                    "icc",
                    "perfil ICC",
                    savedIcc,
                    liveIcc,
                    null,
                    null,
                    "perfil ICC: " + savedIcc + " → " + liveIcc));
            }
        }

        // The private data is compared byte by byte, and a length difference alone also counts. It
        // never adds an entry to differences; it only sets the flag.
        bool privateDiffers = !savedParsed.PrivateData.AsSpan().SequenceEqual(liveParsed.PrivateData);
        // Status is Ok even when every group was skipped.
        return new DevmodeDriftResult(
            DevmodeDriftStatus.Ok,
            differences,
            null,
            privateDiffers,
            HashOf(savedParsed, compareIcc ? savedIccPath : null),
            HashOf(liveParsed, compareIcc ? liveIccPath : null),
            liveStates,
            skipped);
    }

    /// <summary>
    /// Impressão digital do conjunto normalizado; null quando a configuração
    /// não pode ser lida — não há nada confiável a guardar.
    /// </summary>
    public static string? ComputeHash(byte[] devmode, string? iccPath = null)
    {
        // To match a savedHash from Compare, the same ICC path must be passed here, or null when
        // Compare had no ICC pair.
        var parsed = Parse(devmode);
        return parsed is null ? null : HashOf(parsed, iccPath);
    }

    /// <summary>
    /// Any status other than Ok is written as "unreadable". Differences, live states and skipped
    /// names are copied into arrays, so the payload does not depend on later changes to the
    /// result's lists.
    /// </summary>
    public static object ToPayload(DevmodeDriftResult result)
    {
        return new
        {
            status = result.Status == DevmodeDriftStatus.Ok ? "ok" : "unreadable",
            reason = result.Reason,
            differences = result.Differences.Select(d => new
            {
                field = d.Field,
                label = d.Label,
                saved = d.Saved,
                live = d.Live,
                savedRaw = d.SavedRaw,
                liveRaw = d.LiveRaw,
                message = d.Message
            }).ToArray(),
            privateDataDiffers = result.PrivateDataDiffers,
            savedHash = result.SavedHash,
            liveHash = result.LiveHash,
            live = result.Live.Select(f => new
            {
                field = f.Field,
                label = f.Label,
                display = f.Display,
                raw = f.Raw
            }).ToArray(),
            skipped = result.Skipped.ToArray()
        };
    }

    /// <summary>
    /// Lê o cabeçalho de DEVMODEW; null quando o buffer é curto demais ou
    /// declara um dmSize menor que o mínimo.
    /// </summary>
    private static Parsed? Parse(byte[]? data)
    {
        // A null buffer, or one shorter than the header up to dmFields, cannot be parsed.
        if (data is null || data.Length < MinimumSize)
        {
            return null;
        }

        // The declared dmSize must also cover dmFields; the buffer length alone is not enough.
        int size = BitConverter.ToUInt16(data, OffSize);
        if (size < MinimumSize)
        {
            return null;
        }

        int driverExtra = BitConverter.ToUInt16(data, OffDriverExtra);
        // Limit is the smaller of the buffer length and dmSize. With dmSize 76, even dmOrientation
        // at 76 to 78 falls outside, so every group reads Unreadable.
        int limit = Math.Min(data.Length, size);
        // Private data starts at the same point as Limit and is clipped to the bytes actually
        // present. A buffer that ends at dmSize yields an empty array even when dmDriverExtra is
        // nonzero.
        int privateLength = Math.Max(0, Math.Min(driverExtra, data.Length - limit));
        return new Parsed
        {
            Data = data,
            Limit = limit,
            Fields = BitConverter.ToUInt32(data, OffFields),
            PrivateData = data.AsSpan(limit, privateLength).ToArray()
        };
    }

    /// <summary>Campos de DEVMODEW lidos do buffer; limite efetivo para campos opcionais.</summary>
    private sealed class Parsed
    {
        public required byte[] Data { get; init; }

        public required int Limit { get; init; }

        public required uint Fields { get; init; }

        public required byte[] PrivateData { get; init; }
    }

    private enum GroupState
    {
        Unreadable = 0,
        Unset = 1,
        Value = 2
    }

    /// <summary>
    /// Key is the token used for comparison and hashing: "?" when unreadable, "-" when unset,
    /// otherwise numbers. Display is the label shown to the user, and Raw is the primary number, or
    /// null.
    /// </summary>
    private readonly record struct Group(GroupState State, string Key, string Display, long? Raw);

    /// <summary>
    /// Leitura de um campo de 16 bits: sem a máscara dmFields correspondente o
    /// valor conta como “não ajustado”.
    /// </summary>
    private static (GroupState State, long Value) ReadShort(Parsed p, int offset, uint flag)
    {
        // The field must end within Limit; reading past dmSize is reported as Unreadable rather
        // than as a value.
        if (offset + 2 > p.Limit)
        {
            return (GroupState.Unreadable, 0);
        }

        // The value is read as signed, so print-quality presets such as -4 stay negative.
        return (p.Fields & flag) == 0
            ? (GroupState.Unset, 0)
            : (GroupState.Value, (long)BitConverter.ToInt16(p.Data, offset));
    }

    /// <summary>Idem para campo de 32 bits (MediaType, IcmMethod, IcmIntent).</summary>
    private static (GroupState State, long Value) ReadDword(Parsed p, int offset, uint flag)
    {
        if (offset + 4 > p.Limit)
        {
            return (GroupState.Unreadable, 0);
        }

        // The 32-bit fields are read as unsigned and widened to long, so no value turns negative.
        return (p.Fields & flag) == 0
            ? (GroupState.Unset, 0)
            : (GroupState.Value, (long)BitConverter.ToUInt32(p.Data, offset));
    }

    /// <summary>Texto publicado quando há formulário nomeado.</summary>
    private static string? ReadForm(Parsed p)
    {
        // Null when the 64 bytes do not fit inside Limit (which must reach 166) or when the
        // form-name bit is clear.
        if (OffFormName + FormNameBytes > p.Limit || (p.Fields & DmFormName) == 0)
        {
            return null;
        }

        string text = Encoding.Unicode.GetString(p.Data, OffFormName, FormNameBytes);
        int nul = text.IndexOf('\0');
        // Text is cut at the first NUL and then trimmed, so a blank or padded name becomes null.
        string trimmed = (nul >= 0 ? text[..nul] : text).Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Maps a single-field cell to a Group, with the cell's number as Key, display and Raw. The
    /// describe function is called only for Value cells.
    /// </summary>
    private static Group Simple((GroupState State, long Value) cell, Func<long, string> describe)
    {
        return cell.State switch
        {
            GroupState.Unreadable => new Group(GroupState.Unreadable, "?", "", null),
            GroupState.Unset => new Group(GroupState.Unset, "-", UnsetText, null),
            _ => new Group(GroupState.Value, cell.Value.ToString(), describe(cell.Value), cell.Value)
        };
    }

    /// <summary>
    /// Each group name picks its fields and label function. Compare and HashOf both rely on the
    /// keys built here being stable for the same bytes.
    /// </summary>
    private static Group ReadGroup(Parsed p, string field)
    {
        switch (field)
        {
            case "mediaType":
                return Simple(ReadDword(p, OffMediaType, DmMediaType), MediaTypeName);
            case "color":
                return Simple(ReadShort(p, OffColor, DmColor), ColorName);
            case "duplex":
                return Simple(ReadShort(p, OffDuplex, DmDuplex), DuplexName);
            case "tray":
                return Simple(ReadShort(p, OffDefaultSource, DmDefaultSource), TrayName);
            case "icmMethod":
                return Simple(ReadDword(p, OffIcmMethod, DmIcmMethod), IcmMethodName);
            case "icmIntent":
                return Simple(ReadDword(p, OffIcmIntent, DmIcmIntent), IcmIntentName);
            case "orientation":
                return Simple(ReadShort(p, OffOrientation, DmOrientation), OrientationName);
            case "quality":
            {
                // Qualidade e resolução vão juntas: sem nenhuma das duas o
                // campo é “não ajustado”; com uma só, a que falta aparece
                // como “-” na chave.
                var quality = ReadShort(p, OffPrintQuality, DmPrintQuality);
                var yRes = ReadShort(p, OffYResolution, DmYResolution);
                // Only dmPrintQuality decides readability. If dmYResolution lies past the limit,
                // it is treated like an unset field and appears as "-".
                if (quality.State == GroupState.Unreadable)
                {
                    return new Group(GroupState.Unreadable, "?", "", null);
                }

                if (quality.State == GroupState.Unset && yRes.State != GroupState.Value)
                {
                    return new Group(GroupState.Unset, "-", UnsetText, null);
                }

                // Example: quality -4 with resolution unset gives key "-4,-", display "alta" and
                // Raw -4. Quality unset with resolution 600 gives key "-,600", display "600 dpi"
                // and Raw null.
                long? qy = yRes.State == GroupState.Value ? yRes.Value : null;
                return new Group(
                    GroupState.Value,
                    (quality.State == GroupState.Value ? quality.Value.ToString() : "-") + "," +
                    (qy?.ToString() ?? "-"),
                    QualityName(quality.State == GroupState.Value ? quality.Value : null, qy),
                    quality.State == GroupState.Value ? quality.Value : null);
            }
            case "paper":
            {
                // Tamanho, dimensões e o formulário nomeado entram juntos:
                // basta um deles publicado para o grupo contar como ajustado,
                // e cada campo ausente é lido como “não ajustado” isoladamente.
                var sizeCell = ReadShort(p, OffPaperSize, DmPaperSize);
                var lengthCell = ReadShort(p, OffPaperLength, DmPaperLength);
                var widthCell = ReadShort(p, OffPaperWidth, DmPaperWidth);
                // Readability depends only on dmPaperSize. Length or width that fall outside the
                // limit are simply treated as absent.
                if (sizeCell.State == GroupState.Unreadable)
                {
                    return new Group(GroupState.Unreadable, "?", "", null);
                }

                string? form = ReadForm(p);
                if (sizeCell.State == GroupState.Unset &&
                    lengthCell.State != GroupState.Value &&
                    widthCell.State != GroupState.Value &&
                    form is null)
                {
                    return new Group(GroupState.Unset, "-", UnsetText, null);
                }

                long? size = sizeCell.State == GroupState.Value ? sizeCell.Value : null;
                long? length = lengthCell.State == GroupState.Value ? lengthCell.Value : null;
                long? width = widthCell.State == GroupState.Value ? widthCell.Value : null;
                // Key order is size, length, width, and a named form replaces the computed
                // display. Example: size 256, length 2970, width 2100 gives key "256,2970,2100"
                // and display "personalizado 210 x 297 mm".
                return new Group(
                    GroupState.Value,
                    (size?.ToString() ?? "-") + "," +
                    (length?.ToString() ?? "-") + "," +
                    (width?.ToString() ?? "-"),
                    form ?? PaperName(size, length, width),
                    size);
            }
            default:
                // Nome fora da lista: nenhum grupo lê campo errado por acidente.
                return new Group(GroupState.Unreadable, "?", "", null);
        }
    }

    // A chave concatena, para cada grupo em ordem, o nome do campo e a sua
    // chave; no papel entra também o nome do formulário, e por fim o nome
    // do arquivo do perfil ICC, quando houver.
    private static string HashOf(Parsed p, string? iccPath)
    {
        // The input string looks like "dmdrift-v1|paper=9,-,-,a4|mediaType=-|…", with unreadable
        // groups contributing "?".
        var sb = new StringBuilder(HashVersion);
        foreach ((string field, _) in Groups)
        {
            Group g = ReadGroup(p, field);
            sb.Append('|').Append(field).Append('=').Append(g.Key);
            if (field == "paper")
            {
                // Texto do formulário: dois formulários com as mesmas
                // medidas deixam de contar como o mesmo hash.
                string? form = ReadForm(p);
                if (form is not null)
                {
                    // The form name is lowercased, so names that differ only in case give the same
                    // hash.
                    sb.Append(',').Append(form.ToLowerInvariant());
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(iccPath))
        {
            sb.Append("|icc=").Append(FileNameOf(iccPath!).ToLowerInvariant());
        }

        // SHA-256 of the UTF-8 bytes, returned as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    private static string FileNameOf(string path)
    {
        string trimmed = path.Trim();
        // Both separators are accepted. For example, "C:\perfis\sRGB.icm" gives "sRGB.icm", and a
        // path ending in a separator gives an empty name.
        int cut = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        return cut < 0 ? trimmed : trimmed[(cut + 1)..];
    }

    /// <summary>Nome do papel; fora da tabela aparece pelo número.</summary>
    private static string PaperName(long? size, long? length, long? width)
    {
        // 256 = DMPAPER_USER: formato do usuário descrito pelos campos de
        // dimensão — é um papel ajustado, não “padrão”.
        if (size == 256 || size is null)
        {
            // Width is printed before length. A custom size is described only when both dimensions
            // are present; otherwise the text is the generic custom label or the unset label.
            return width is not null && length is not null
                ? "personalizado " + FormatMm(width.Value) + " x " + FormatMm(length.Value) + " mm"
                : size == 256 ? "personalizado" : UnsetText;
        }

        // Any size outside this table shows its number, for example "papel #42".
        return size switch
        {
            1 => "Carta",
            5 => "Ofício",
            7 => "Executivo",
            8 => "A3",
            9 => "A4",
            11 => "A5",
            12 => "B4",
            13 => "B5",
            20 => "Envelope nº 10",
            27 => "Envelope DL",
            28 => "Envelope C5",
            66 => "A2",
            70 => "A6",
            _ => "papel #" + size
        };
    }

    /// <summary>Converte décimos de milímetro em milímetros, com até uma casa decimal.</summary>
    private static string FormatMm(long tenths)
    {
        // Input is in tenths of a millimetre, using invariant culture so the decimal point is
        // always a dot: 2100 gives "210" and 2105 gives "210.5".
        return (tenths / 10.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string MediaTypeName(long value) =>
        value switch
        {
            1 => "padrão",
            2 => "transparência",
            3 => "brilhante",
            _ => "tipo #" + value
        };

    /// <summary>
    /// Positive quality is taken as a dpi value, and a null quality falls back to the resolution.
    /// Zero or negative values are named presets, so the resolution is not shown for them.
    /// </summary>
    private static string QualityName(long? quality, long? yResolution)
    {
        if (quality is > 0)
        {
            return yResolution is > 0 ? quality + " x " + yResolution + " dpi" : quality + " dpi";
        }

        if (quality is null)
        {
            return yResolution is > 0 ? yResolution + " dpi" : UnsetText;
        }

        // Example: -4 gives "alta", while 0 or any other non-positive value outside the table
        // gives "predefinição #0" and so on.
        return quality switch
        {
            -4 => "alta",
            -3 => "média",
            -2 => "baixa",
            -1 => "rascunho",
            _ => "predefinição #" + quality
        };
    }

    /// <summary>
    /// Like every label function here, unknown values show their number behind a short prefix, so
    /// no value is ever shown as blank.
    /// </summary>
    private static string ColorName(long value) =>
        value switch
        {
            1 => "preto e branco",
            2 => "colorido",
            _ => "cor #" + value
        };

    private static string DuplexName(long value) =>
        value switch
        {
            1 => "frente apenas",
            2 => "frente e verso (borda longa)",
            3 => "frente e verso (borda curta)",
            _ => "modo #" + value
        };

    /// <summary>
    /// Trays 8 to 13 are not in the table and appear as "bandeja #n".
    /// </summary>
    private static string TrayName(long value) =>
        value switch
        {
            1 => "superior",
            2 => "inferior",
            3 => "intermediária",
            4 => "manual",
            5 => "envelope",
            6 => "envelope manual",
            7 => "automática",
            14 => "cassete",
            15 => "da forma",
            _ => "bandeja #" + value
        };

    private static string IcmMethodName(long value) =>
        value switch
        {
            1 => "desligado",
            2 => "sistema",
            3 => "driver",
            4 => "dispositivo",
            _ => "método #" + value
        };

    private static string IcmIntentName(long value) =>
        value switch
        {
            1 => "saturação",
            2 => "contraste",
            3 => "colorimétrico relativo",
            4 => "colorimétrico absoluto",
            _ => "intenção #" + value
        };

    private static string OrientationName(long value) =>
        value switch
        {
            1 => "retrato",
            2 => "paisagem",
            _ => "orientação #" + value
        };
}
