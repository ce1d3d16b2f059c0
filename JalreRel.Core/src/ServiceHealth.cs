/*
 * Polls a caller-supplied probe until it reports success or the deadline passes, and returns the
 * outcome as a value instead of throwing. Each round runs the probe and keeps its detail as the
 * latest reason. It then sleeps for the interval, clipped to the time that is left. Only
 * cancellation leaves the method as an exception.
 */
namespace JalreRel.Core;

using System.Diagnostics;

/// <summary>
/// Resultado da espera por disponibilidade. Não lança: a quem chama pergunta
/// apenas se abriu (<see cref="Ok"/>) e, se não abriu, por quê.
/// </summary>
public sealed record ServiceHealthResult(bool Ok, string Reason, string Detail, int Attempts);

/// <summary>
/// Espera de forma previsível que aquilo que se arrancou abra.
///
/// Um arranque assíncrono não se comprova olhando para o retorno do arranque
/// nem um instante depois de pedir: o que está a arrancar ainda não abriu. Esta
/// primitiva decide se abriu, e prefere esperar a concluir cedo de mais.
/// </summary>
public static class ServiceHealth
{
    /// <summary>
    /// Prazo por omissão da espera. Tem de cobrir o atraso do arranque e o
    /// arranque do próprio serviço.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(90);

    /// <summary>Entre tentativas, para não martelar o serviço que ainda arranca.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Repete <paramref name="probe"/> até o serviço abrir ou até
    /// <paramref name="timeout"/> expirar. Pedir o arranque ao gestor de serviços
    /// nunca conta como verificado: só o <paramref name="probe"/> o faz.
    /// </summary>
    /// <param name="probe">
    /// Uma sondagem. O <c>ok</c> é o resultado do teste; o <c>detail</c> é o
    /// que o explica, usado como razão se o tempo se esgotar sem se abrir.
    /// </param>
    public static async Task<ServiceHealthResult> WaitAsync(
        Func<CancellationToken, Task<(bool ok, string detail)>> probe,
        TimeSpan? timeout = null,
        TimeSpan? interval = null,
        CancellationToken ct = default)
    {
        // A null argument takes the 90 s or 500 ms default. A zero or negative timeout still
        // allows exactly one probe, because the deadline is checked only after probing.
        var limit = timeout ?? DefaultTimeout;
        var step = interval ?? DefaultInterval;
        var sw = Stopwatch.StartNew();
        var attempts = 0;
        // This is reported as the detail only if no probe ever completes, for example when every
        // probe throws an exception with an empty message.
        var last = "sem resposta";

        while (true) {
            ct.ThrowIfCancellationRequested();
            attempts++;
            try {
                var r = await probe(ct).ConfigureAwait(false);
                // A blank detail becomes "ok" or "falhou", so the result always carries a
                // non-empty explanation.
                last = string.IsNullOrWhiteSpace(r.detail) ? (r.ok ? "ok" : "falhou") : r.detail;
                if (r.ok)
                    return new ServiceHealthResult(true, "ok", last, attempts);
            }
            catch (OperationCanceledException)
            {
                throw; // cancelar não é um "ainda não abriu": quem chama sabe que pediu
            }
            catch (Exception e)
            {
                last = e.Message; // uma sonda que rebenta não pode abortar a espera
            }

            // The deadline is checked after the probe, so a probe that succeeds on the last
            // attempt still counts as a success.
            if (sw.Elapsed >= limit)
                break;

            // a última espera não precisa passar do prazo
            var delay = step;
            var left = limit - sw.Elapsed;
            // Example: with a 90 s limit, 89.8 s elapsed and a 0.5 s step, the delay is 0.2 s, and
            // then one final probe runs before the loop breaks.
            if (left < delay)
                delay = left;
            if (delay <= TimeSpan.Zero)
                break;

            // Cancellation during the sleep throws from Task.Delay and propagates, the same way a
            // cancelled probe does.
            await Task.Delay(delay, ct).ConfigureAwait(false);
        }

        // Attempts counts every probe call, including the ones that threw.
        return new ServiceHealthResult(false, "timeout", last, attempts);
    }
}
