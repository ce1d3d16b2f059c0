/*
 * Lets one request run at a time and pauses after each one while still holding the slot. When
 * pacing is off, calls run at once with no lock and no pause.
 */
namespace JalreRel.Core.Profiles;

/// Serializa os pedidos e faz uma pausa depois de cada um (maior depois de escritas).
public static class NetboTraffic
{
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

    public static bool PacingEnabled { get; set; } = true;
    public static TimeSpan AfterWrite { get; set; } = TimeSpan.FromSeconds(1.5);
    public static TimeSpan AfterRead { get; set; } = TimeSpan.FromMilliseconds(80);
    public static Func<TimeSpan, CancellationToken, Task> Sleep { get; set; } = Task.Delay;

    public static void ResetTestHooks()
    {
        PacingEnabled = false;
        AfterWrite = TimeSpan.FromSeconds(1.5);
        AfterRead = TimeSpan.FromMilliseconds(80);
        Sleep = Task.Delay;
    }

    /// <summary>
    /// The pause sits in finally, so it follows failed and cancelled calls too. It ignores ct and
    /// its own errors, so Release always runs. A zero or negative pause is skipped.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> op, bool highVolume, CancellationToken ct)
    {
        if (!PacingEnabled) return await op();
        await Gate.WaitAsync(ct);
        try
        {
            return await op();
        }
        finally
        {
            var pause = highVolume ? AfterWrite : AfterRead;
            if (pause > TimeSpan.Zero)
            {
                try { await Sleep(pause, CancellationToken.None); }
                catch { }
            }
            Gate.Release();
        }
    }
}
