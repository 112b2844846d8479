/*
 * Collects paths from repeated Add calls into one deduplicated list and hands it to the callback
 * once arrivals stop. Each Add that accepts a new path re-arms a one-shot timer to the shorter of
 * the quiet delay and the time left until the maximum wait, counted from the batch's first path.
 * When the timer fires, Flush takes and clears the list under the lock, sorts it in Explorer order
 * and calls the callback outside the lock. After Dispose, Add and Flush do nothing.
 */
namespace RaldaVio.PrintCore.Shell;

/// <summary>
/// Junta os arquivos de um arraste num só lote.
///
/// O Explorer dispara o verbo uma vez por arquivo. Selecionar 30 e arrastar não pode virar 30 impressões:
/// este componente espera o fluxo encerrar (<see cref="quietMs"/>) e entrega a lista na ordem do Explorer.
/// <see cref="maxWaitMs"/> evita ficar segurando um lote enorme para sempre se o último evento se atrasar.
/// </summary>
public sealed class FileBatcher : IDisposable
{
    /// <summary>Teto da fila pendente. Um arraste de pasta inteira não deve virar lista infinita.</summary>
    public const int MaxPending = 2000;

    /// <summary>
    /// Guards pending, seen, firstAtUtc and disposed, because Add runs on caller threads while
    /// Flush runs on the timer thread.
    /// </summary>
    private readonly object gate = new();
    private readonly Action<IReadOnlyList<string>> onBatch;
    private readonly int quietMs;
    private readonly int maxWaitMs;
    private readonly System.Threading.Timer timer;

    private readonly List<string> pending = [];
    /// <summary>
    /// Holds normalized keys compared case-insensitively, so "C:\a.pdf" and "\"c:\A.PDF\"" count
    /// once within a batch.
    /// </summary>
    private readonly HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
    private DateTime firstAtUtc;
    private bool disposed;

    public FileBatcher(Action<IReadOnlyList<string>> onBatch, int quietMs = 1000, int maxWaitMs = 8000)
    {
        this.onBatch = onBatch;
        // Clamps the delays. For example, (5, 3) yields a quiet delay of 10 and a maximum wait of
        // 10.
        this.quietMs = Math.Max(10, quietMs);
        this.maxWaitMs = Math.Max(this.quietMs, maxWaitMs);
        // The timer starts disarmed; only Add arms it, and an infinite period makes each arming
        // fire once.
        timer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Add(IEnumerable<string> paths)
    {
        lock (gate)
        {
            if (disposed) return;
            var added = false;
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Once 2000 paths are pending, further paths are dropped until the next flush.
                if (pending.Count >= MaxPending) break;
                var key = Normalize(path);
                if (seen.Add(key))
                {
                    pending.Add(key);
                    added = true;
                }
            }

            if (!added) return;
            if (pending.Count == 1 || firstAtUtc == default) firstAtUtc = DateTime.UtcNow;

            // Example with quiet 1000 and max 8000: an Add 7500 ms after the first path sets the
            // timer to 500 ms. At 8200 ms the value is -200, which is clamped to 1 ms.
            var untilForced = maxWaitMs - (int)(DateTime.UtcNow - firstAtUtc).TotalMilliseconds;
            timer.Change(Math.Max(1, Math.Min(quietMs, untilForced)), Timeout.Infinite);
        }
    }

    private static string Normalize(string path)
    {
        // If GetFullPath throws on the trimmed text, that text is kept as the key.
        var trimmed = path.Trim().Trim('"');
        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch
        {
            return trimmed;
        }
    }

    private void Flush()
    {
        string[] batch;
        lock (gate)
        {
            if (disposed || pending.Count == 0) return;
            // Sorts into a fresh array before clearing, so the callback never sees the shared
            // list.
            batch = pending.OrderBy(path => path, ExplorerOrder.Instance).ToArray();
            pending.Clear();
            // Clearing seen lets the same file be accepted again in a later drag.
            seen.Clear();
            firstAtUtc = default;
        }

        // A chamada fica fora do lock: o processamento pode demorar e não deve travar arrastes simultâneos.
        try { onBatch(batch); }
        catch { /* falha no processamento do lote não deve derrubar o temporizador */ }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            pending.Clear();
        }

        // A Flush that starts after this point returns at the disposed check.
        timer.Dispose();
    }
}

/// <summary>Ordena nomes como o Explorer: teste2 antes de teste12 (<c>StrCmpLogicalW</c>).</summary>
internal sealed class ExplorerOrder : IComparer<string>
{
    public static readonly ExplorerOrder Instance = new();

    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string left, string right);

    /// <summary>
    /// A null argument compares as an empty string; StrCmpLogicalW compares digit runs by numeric
    /// value.
    /// </summary>
    public int Compare(string? left, string? right) => StrCmpLogicalW(left ?? "", right ?? "");
}
