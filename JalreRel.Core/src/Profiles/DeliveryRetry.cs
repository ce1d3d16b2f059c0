/*
 * Espera entre tentativas de entrega depois de uma falha passageira, e o texto do limite de
 * pedidos (HTTP 429) de um programa de faturação quando as repetições de Api se esgotam.
 */
namespace JalreRel.Core.Profiles;

public static class DeliveryRetry
{
    /// <summary>30 s depois da 1.ª falha, a duplicar a cada falha, no máximo 30 minutos.</summary>
    public static TimeSpan Delay(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(1800, 30 * Math.Pow(2, Math.Max(0, attempts - 1))));

    public static string RateLimitMessage(string erp) =>
        $"O {erp} está a limitar os pedidos (demasiados pedidos seguidos).";

    public const string RateLimitFix = "O Connector volta a tentar sozinho daqui a pouco; o documento fica em fila.";

    /// <summary>A exceção passageira criada com RateLimitMessage/RateLimitFix.</summary>
    public static bool IsRateLimit(FriendlyException e) => e.Transient && e.Fix == RateLimitFix;
}
