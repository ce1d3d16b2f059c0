/*
 * Turns the service-state label and the API check into the banner texts: main text, short pill,
 * button caption, diagnosis and suggested fix. When the API answers, the banner is hidden whatever
 * the state. Otherwise the state picks one of five messages. The reason from ServiceDiagnosis is
 * appended only where the state alone does not explain the failure.
 */
namespace JalreRel.Core;

/// <summary>Conteúdo visual da faixa de serviço.</summary>
public sealed record ServiceBannerView(
    string Text,
    string Pill,
    string Button,
    string Diag,
    string Fix,
    bool ShowBanner)
{
    /// <summary>
    /// Every view, the hidden one included, carries this caption, so the repair action is always
    /// offered with the same wording.
    /// </summary>
    public const string RepairButton = "Reparar serviço";
}

public static class ServiceBanner
{
    /// <summary>
    /// <paramref name="serviceState"/> é o texto normalizado do estado do serviço (pt ou en).
    /// <paramref name="apiOk"/> quando a API respondeu.
    /// <paramref name="diagnoseReason"/> é o retorno de
    /// <see cref="ServiceDiagnosis.DescribeUnreachable"/> quando a API não responde.
    /// </summary>
    public static ServiceBannerView For(string serviceState, bool apiOk, string? diagnoseReason = null)
    {
        // A responding API wins over any state label: even "parado" produces a hidden banner.
        if (apiOk)
            return new ServiceBannerView("", "", ServiceBannerView.RepairButton, "O serviço responde.", "", false);

        // The leading space is added only when a reason exists, so a message without a reason ends
        // cleanly at its full stop.
        var reason = string.IsNullOrWhiteSpace(diagnoseReason) ? "" : " " + diagnoseReason.Trim();
        // Trimming and lower-casing let the Portuguese labels from ServiceQuery.Describe and the
        // English state names match alike. A null state becomes empty and falls through to the
        // last branch.
        var s = (serviceState ?? "").Trim().ToLowerInvariant();

        // This message ignores the reason, since a service that does not exist already explains
        // the failure.
        if (s == "não instalado" || s == "nao instalado")
            return new ServiceBannerView(
                "O serviço do Connector não está instalado neste PC.",
                "Serviço não instalado",
                ServiceBannerView.RepairButton,
                "O serviço do Windows ainda não foi criado.",
                "Volte a correr o instalador DC2InventoryConnector_Setup com um perfil de administrador, ou carregue em «Reparar serviço».",
                true);

        // A running but unreachable service is the case the state cannot explain, so the reason
        // appears in both the main text and the diagnosis.
        if (s == "a funcionar" || s == "running")
            return new ServiceBannerView(
                "O serviço está a funcionar, mas a interface não consegue falar com ele." + reason,
                "Sem ligação ao serviço",
                ServiceBannerView.RepairButton,
                "O serviço está a funcionar, mas a interface não consegue falar com ele." + reason,
                "Carregue em «Reparar serviço». Isto corrige permissões, o caminho do serviço e a porta, e confirma que o serviço responde.",
                true);

        if (s == "a arrancar" || s == "start_pending")
            return new ServiceBannerView(
                "O serviço do Connector está a arrancar…",
                "A arrancar",
                ServiceBannerView.RepairButton,
                "O serviço está a arrancar e ainda não responde." + reason,
                "Aguarde uns segundos. Se continuar, carregue em «Reparar serviço».",
                true);

        if (s == "a parar" || s == "stop_pending")
            return new ServiceBannerView(
                "O serviço do Connector está a parar…",
                "A parar",
                ServiceBannerView.RepairButton,
                "O serviço está a parar." + reason,
                "Aguarde uns segundos e, se não arrancar sozinho, carregue em «Reparar serviço».",
                true);

        // Unmatched labels such as "desconhecido" or "estado 7" also end here. They get the pill
        // "Serviço indisponível", and the diagnosis quotes the original, untrimmed state followed
        // by the reason.
        var pill = s == "parado" || s == "stopped" ? "Serviço parado" : "Serviço indisponível";
        return new ServiceBannerView(
            "O serviço do Connector está parado. Os terminais não conseguem enviar.",
            pill,
            ServiceBannerView.RepairButton,
            s == "parado" || s == "stopped"
                ? "O serviço do Windows está parado. Os terminais não conseguem enviar."
                : "O serviço do Windows está " + serviceState + "." + reason,
            "Carregue em «Reparar serviço». Se o Windows pedir autorização, confirme. Sem um perfil de administrador o serviço não pode arrancar.",
            true);
    }
}
