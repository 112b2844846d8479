/*
 * Validates print options read from a JSON request and derives printer settings from them:
 * borderless compensation, booklet binding and the PDF requirement, per-side or uniform margins
 * checked against the paper size, and a draft/normal/high ladder built from reported resolutions.
 * Each reader takes the message element and returns a value, returns null when the feature is off,
 * or throws. PrintExecutors throws PrintOptionException with a machine-readable code, while
 * PrintOptions throws InvalidDataException with only a message. MapParallel runs one read per
 * distinct queue name with bounded parallelism, and IsThermalPos classifies a queue by its name.
 */
using System.Text.RegularExpressions;

namespace RaldaVio.PrintCore;

/// <summary>
/// Leituras de várias impressoras do Windows. As consultas são independentes entre si,
/// por isso podem correr em paralelo em vez de uma após a outra.
/// </summary>
public static class PrinterReads
{
    /// <summary>
    /// Limite padrão de leituras em voo ao mesmo tempo, sem arrancar uma thread por
    /// impressora num parque grande.
    /// </summary>
    public const int MaxParallel = 6;

    /// <summary>
    /// Lê uma propriedade de cada impressora numa chamada, em paralelo, limitado a
    /// <paramref name="degree"/> leituras em voo (entre 1 e 16). Nomes repetidos (podendo
    /// diferir só na capitalização) são lidos uma vez só; uma leitura que falhe fica com o
    /// <paramref name="fallback"/>, sem derrubar as outras.
    /// </summary>
    public static Dictionary<string, T> MapParallel<T>(
        IReadOnlyList<string> names, Func<string, T> read, T fallback, int degree = MaxParallel)
    {
        // Case-insensitive Distinct keeps the first spelling seen, so ["HP", "hp"] gives one read,
        // keyed "HP".
        var unique = names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each worker writes only its own slot of this array, so the parallel loop needs no lock;
        // results stay aligned with unique by index.
        var results = new T[unique.Length];
        // Clamp maps 0 or a negative degree to 1 and anything above 16 to 16, so 50 runs at most
        // 16 reads at once.
        Parallel.For(0, unique.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(degree, 1, 16) },
            index =>
            {
                // The bare catch swallows every exception from read, so one unreachable printer
                // yields fallback for that name while the other slots still fill.
                try { results[index] = read(unique[index]); }
                catch { results[index] = fallback; }
            });
        // The map is built after the parallel loop ends and uses the same case-insensitive
        // comparer, so a lookup with any casing of a de-duplicated name finds its entry. Empty
        // names give an empty map.
        var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < unique.Length; i++) map[unique[i]] = results[i];
        return map;
    }
}

/// <summary>Erro de validação de um parâmetro; o <see cref="Code"/> identifica o motivo.</summary>
public sealed class PrintOptionException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Codes raised in this file are invalid_borderless, borderless_with_margins, invalid_binding
    /// and booklet_needs_pdf.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Validação das opções de impressão pedidas pela UI: limites de sangria e expansão do
/// driver, exclusão mútua entre compensação sem borda e margens, encadernação do livreto
/// e identificação de impressoras térmicas pelo nome da fila.
/// </summary>
public static class PrintExecutors
{
    /// <summary>Limite da sangria sem borda (5 mm). Valor maior é recusado, não clipado.</summary>
    public const double MaxBleedMm = 5.0;
    /// <summary>Limite da expansão do driver (10%).</summary>
    public const double MaxDriverExpansionPercent = 10.0;
    /// <summary>Padrões de nome de fila que indicam impressora térmica/de cupom.</summary>
    private static readonly Regex ThermalName =
        new(@"(^|[^a-z])(pos|thermal|t.rmica|receipt|cupom|ticket)([^a-z]|$)|(^|[^0-9])(58|80) ?mm|(^|[^a-z])tm-?t[0-9]|bematech|elgin",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Compensação sem borda: sangria em mm e expansão do driver em %.</summary>
    public readonly record struct BorderlessCompensation(double BleedMm, double DriverExpansionPercent);

    /// <summary>
    /// Lê e valida a compensação sem borda. <c>null</c>/ausente ou as duas zeradas = desligada.
    /// Não pode ser usada junto com margens.
    /// </summary>
    public static BorderlessCompensation? ReadBorderless(System.Text.Json.JsonElement message, bool hasMargins)
    {
        // Absent, null or undefined means the caller sent no compensation, which is distinct from
        // a present object whose two values are zero.
        if (!message.TryGetProperty("borderlessCompensation", out var value) ||
            value.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
            return null;
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new PrintOptionException("invalid_borderless",
                "A compensação sem borda deve ser um objeto com bleedMm e driverExpansionPercent.");
        // A missing or null field inside the object reads as 0, so {"bleedMm": 3} means 3 mm of
        // bleed with no driver expansion.
        var bleedMm = ReadNumber(value, "bleedMm", "sangria", MaxBleedMm, "mm");
        var expansion = ReadNumber(value, "driverExpansionPercent", "expansão do driver", MaxDriverExpansionPercent, "%");
        // Both numbers are validated before the margins check, so {bleedMm: 0,
        // driverExpansionPercent: 0} together with margins returns null instead of throwing
        // borderless_with_margins.
        if (bleedMm == 0.0 && expansion == 0.0) return null;       // as duas zeradas = desligada
        if (hasMargins)
            throw new PrintOptionException("borderless_with_margins",
                "A compensação sem borda não pode ser usada junto com margens. Zere as margens ou desligue a compensação.");
        return new BorderlessCompensation(bleedMm, expansion);
    }

    /// <summary>
    /// Shared range check for both compensation fields; the upper bound is inclusive, so exactly 5
    /// mm or 10% passes.
    /// </summary>
    private static double ReadNumber(System.Text.Json.JsonElement source, string property, string label,
        double max, string unit)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null)
            return 0.0;
        // Strings such as "3" are rejected, not parsed. A failed TryGetDouble leads to the same
        // invalid_borderless error as an out-of-range number. The 0.# format prints the limits as
        // "5" and "10".
        if (value.ValueKind != System.Text.Json.JsonValueKind.Number || !value.TryGetDouble(out var number)
            || double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > max)
            throw new PrintOptionException("invalid_borderless",
                $"O valor de {label} deve estar entre 0 e {max:0.#} {unit}.");
        return number;
    }

    /// <summary>Lê a encadernação do livreto: só esquerda ou direita; ausente = esquerda.</summary>
    public static string ReadBookletBinding(System.Text.Json.JsonElement message)
    {
        // A missing or null binding defaults to "left", but a present empty string does not.
        if (!message.TryGetProperty("binding", out var value) || value.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
            return "left";
        // Trimming and lower-casing accept " Right " as "right". A non-string value such as 1
        // becomes null and fails the next check, as does "".
        var binding = value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()?.Trim().ToLowerInvariant()
            : null;
        if (binding is not ("left" or "right"))
            throw new PrintOptionException("invalid_binding", "A encadernação do livreto deve ser esquerda ou direita.");
        return binding;
    }

    /// <summary>O livreto só funciona com arquivos PDF.</summary>
    public static void RequirePdfForBooklet(string extension)
    {
        // The extension must include the dot: ".PDF" passes, "pdf" does not.
        if (!extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new PrintOptionException("booklet_needs_pdf", "O livreto só funciona com PDF.");
    }

    /// <summary>Impressora térmica/de cupom pelo nome da fila (<c>TM-T20X</c>, Elgin etc.).</summary>
    public static bool IsThermalPos(string printerName)
    {
        // Null, empty or whitespace-only names return false before the regex runs.
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        // Word-like tokens need a non-letter or the string edge on each side, so "POS-58" matches
        // but "Compost" does not. The 58/80 mm tokens need a non-digit before them, so "180mm"
        // does not match.
        return ThermalName.IsMatch(printerName);
    }
}

/// <summary>
/// Margin, print-quality and job-status helpers; unlike PrintExecutors, these report bad input as
/// InvalidDataException without a code.
/// </summary>
public static class PrintOptions
{
    /// <summary>Teto da consulta ao status do trabalho, em milissegundos.</summary>
    public const int JobStatusTimeoutMs = 8000;

    /// <summary>
    /// Lê a margem do modo nativo em mm. <c>marginsMm</c> (objeto com os quatro lados, em
    /// mm) tem prioridade sobre o escalar <c>marginMm</c> legado, que vira os quatro lados
    /// iguais. Cada lado é validado (número, faixa 0–50 mm) e o total horizontal e o
    /// vertical não podem alcançar o tamanho do papel.
    /// </summary>
    public static MarginsMm ReadMarginsMm(System.Text.Json.JsonElement message, double paperWidthMm, double paperHeightMm)
    {
        // When marginsMm is present and not null, the legacy marginMm is ignored entirely, even if
        // it holds a value.
        if (message.TryGetProperty("marginsMm", out var sides) && sides.ValueKind != System.Text.Json.JsonValueKind.Null
            && sides.ValueKind != System.Text.Json.JsonValueKind.Undefined)
        {
            if (sides.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new InvalidDataException("As margens devem ser um objeto com top, right, bottom e left em mm.");
            var top = ReadSide(sides, "top", "superior");
            var right = ReadSide(sides, "right", "direita");
            var bottom = ReadSide(sides, "bottom", "inferior");
            var left = ReadSide(sides, "left", "esquerda");
            // Each axis is checked separately with >=, so on 210 mm wide paper left 60 plus right
            // 50 passes (110 < 210), but a total equal to the width throws.
            if (left + right >= paperWidthMm || top + bottom >= paperHeightMm)
                throw new InvalidDataException("As margens são grandes demais para o tamanho do papel.");
            // Uniform is 0 here, and Sides is set even when all four sides are 0, which tells
            // callers that the per-side form was used.
            return new MarginsMm(0, new MarginSides(top, right, bottom, left));
        }
        return new MarginsMm(ReadUniform(message, paperWidthMm, paperHeightMm), null);
    }

    /// <summary>
    /// Lê um lado das margens assimétricas. Ausente ou <c>null</c> = 0 (nenhum lado é
    /// obrigatório). Precisa ser um número finito entre 0 e 50 mm.
    /// </summary>
    private static double ReadSide(System.Text.Json.JsonElement sides, string property, string label)
    {
        // Unlike ReadUniform, a present non-number side such as "5" throws instead of becoming 0.
        if (!sides.TryGetProperty(property, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null)
            return 0.0;
        if (value.ValueKind != System.Text.Json.JsonValueKind.Number || !value.TryGetDouble(out var number))
            throw new InvalidDataException($"A margem {label} deve ser um número em mm.");
        if (double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > 50)
            throw new InvalidDataException($"A margem {label} deve estar entre 0 e 50 mm.");
        return number;
    }

    /// <summary>
    /// Escalar legado <c>marginMm</c>, validado — vira os quatro lados iguais. Ausente ou não
    /// numérico = 0.
    /// </summary>
    private static double ReadUniform(System.Text.Json.JsonElement message, double paperWidthMm, double paperHeightMm)
    {
        // A missing marginMm, or one that is not a number, silently yields 0 instead of an error.
        if (!message.TryGetProperty("marginMm", out var value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !value.TryGetDouble(out var margin))
            return 0;

        if (double.IsNaN(margin) || double.IsInfinity(margin) || margin < 0 || margin > 50)
            throw new InvalidDataException("A margem deve estar entre 0 e 50 mm.");
        // The margin is checked against the shorter side only, because it is applied twice on both
        // axes. On 58 × 200 mm paper, 29 mm gives 58 >= 58 and is rejected, and 28 mm passes.
        if (margin * 2 >= Math.Min(paperWidthMm, paperHeightMm))
            throw new InvalidDataException("A margem é grande demais para o tamanho do papel.");
        return margin;
    }

    /// <summary>Assimétricas · superior/direita/inferior/esquerda em mm, &gt;= 0</summary>
    public readonly record struct MarginSides(double Top, double Right, double Bottom, double Left);

    /// <summary>Escalar legado (0 = sem margem) OU os quatro lados.</summary>
    public readonly record struct MarginsMm(double Uniform, MarginSides? Sides);

    /// <summary>Qualidade nativa da impressora: id, nome exibido e resolução em DPI.</summary>
    public sealed record NativeQuality(string Id, string Name, int DpiX, int DpiY);

    /// <summary>
    /// Filtra resoluções ≤ 0, deduplica e ordena por DpiX,DpiY. Vazio quando resta menos de
    /// dois conjuntos distintos. Com 3+ conjuntos saem rascunho/normal/alta (normal = a
    /// intermediária mais próxima de 300 DPI); com 2, rascunho/alta.
    /// </summary>
    public static List<NativeQuality> NativeQualities(IEnumerable<(int DpiX, int DpiY)> resolutions)
    {
        // Example: [(600,600), (300,300), (150,150), (0,0), (300,300)] drops (0,0), merges the
        // repeated 300 pair and sorts to 150, 300, 600.
        var sorted = resolutions
            .Where(r => r.DpiX > 0 && r.DpiY > 0)
            .Distinct()
            .OrderBy(r => r.DpiX)
            .ThenBy(r => r.DpiY)
            .ToList();
        var qualities = new List<NativeQuality>();
        // With fewer than two distinct resolutions there is nothing to choose between, so the list
        // stays empty.
        if (sorted.Count < 2) return qualities;
        qualities.Add(new NativeQuality("draft", "Rascunho", sorted[0].DpiX, sorted[0].DpiY));
        if (sorted.Count >= 3)
        {
            // The candidates exclude the lowest and highest entries, and only DpiX is compared
            // with 300. OrderBy is stable, so with 200 and 400 both 100 away, the earlier, lower
            // 200 wins.
            var middle = sorted.Skip(1).Take(sorted.Count - 2).OrderBy(r => Math.Abs(r.DpiX - 300)).First();
            qualities.Add(new NativeQuality("normal", "Normal", middle.DpiX, middle.DpiY));
        }
        var highest = sorted[^1];
        qualities.Add(new NativeQuality("high", "Alta", highest.DpiX, highest.DpiY));
        return qualities;
    }

    /// <summary>
    /// Id pedido → qualidade nativa. Lista vazia = sem catálogo, sem seleção. Id que a
    /// impressora não oferece levanta exceção para a interface recarregar a lista.
    /// </summary>
    public static NativeQuality? ResolveNativeQuality(string quality, List<NativeQuality> offered)
    {
        // An empty catalogue returns null before the requested id is examined, so any id is
        // accepted when the printer offers no qualities.
        if (offered.Count == 0) return null;
        // Ids are compared ordinally after trimming and lower-casing, so " HIGH " selects "high".
        var id = quality.Trim().ToLowerInvariant();
        return offered.FirstOrDefault(option => option.Id == id)
               ?? throw new InvalidDataException("Esta impressora não oferece a qualidade escolhida. Atualize a lista e tente de novo.");
    }

    /// <summary>Resposta de erro quando a consulta ao status do trabalho passa do tempo limite.</summary>
    public static object JobStatusTimeoutError(string printer) => new
    {
        ok = false, code = "status_timeout", printer,
        error = $"A consulta ao status do trabalho demorou mais de {JobStatusTimeoutMs / 1000d:0} s e foi interrompida. A impressão não foi cancelada; confira a fila do Windows ou tente de novo.",
    };
}
