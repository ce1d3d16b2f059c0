/*
 * Builds the terminals settings page from the status that MainForm refreshes: a QR card, a network
 * card, and one card per paired terminal. Every action follows the same pattern. It runs through
 * Fire, calls the local Api, then calls Reload, which fetches status again and rebuilds all
 * controls. RepairFirewall and TestLink are the network card's two callbacks, and TestLink only
 * reads the network section of the status.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.App;

/// <summary>Página "Terminais": QR inicial + lista dos PDAs/telemóveis emparelhados + desligar.</summary>
public sealed class TerminalsPage : Page
{
    public TerminalsPage(MainForm m) : base(m, "Terminais", "Ligar PDA e telemóveis a este PC com um QR") { }

    public override async Task Reload()
    {
        // Status is fetched first so that the rebuilt controls always reflect the server's current
        // view, including any change made by the action that triggered this reload.
        await Main.Refresh();
        var s = Main.Status;
        SuspendLayout();
        this.Clear();

        // QR inicial.
        var qrCard = Ui.Card(W);
        // Asking for a new code posts "newcode" and then reloads, so the QR view is redrawn from
        // the status that carries the new code.
        qrCard.Body.Controls.Add(Parts.QrView(s, W - 40, () => Fire(async () => { await Api.Post("newcode"); await Reload(); })));
        Add(qrCard);
        // When the status has no "network" object, the whole status is passed instead. If the
        // status itself is null, the card receives null.
        Add(Parts.NetworkCard(s?["network"] ?? s, W, () => Fire(RepairFirewall), () => Fire(TestLink)));

        // Terminais.
        Add(Ui.L("Terminais emparelhados", Ui.FH, Ui.Navy));
        var arr = s?["terminals"] as JsonArray ?? [];
        if (arr.Count == 0)
            Add(Ui.L("Ainda nenhum terminal. Leia o QR acima com a app BRIROREL Inventory.", Ui.F, Ui.Muted));
        foreach (var t in arr)
        {
            var card = Ui.Card(W);
            var row = Ui.Row();
            row.WrapContents = false;
            var col = Ui.Col();
            // The text column has a minimum width of W - 200 and the row does not wrap, so the
            // «Desligar» button stays on the same line to the right of the text.
            col.MinimumSize = new Size(W - 200, 0);
            col.Controls.Add(Ui.L(t?["name"]?.ToString() ?? "Terminal", Ui.FB, null));
            // A value that is missing or unparsable leaves the default DateTime. For "lastSeen",
            // that default is shown as "—".
            DateTime.TryParse(t?["lastSeen"]?.ToString(), out var seen);
            DateTime.TryParse(t?["pairedAt"]?.ToString(), out var paired);
            col.Controls.Add(Ui.L($"App {t?["appVersion"]}  ·  ligado em {paired.ToLocalTime():dd/MM/yyyy}  ·  visto {(seen == default ? "—" : seen.ToLocalTime().ToString("dd/MM HH:mm"))}", Ui.FS, Ui.Muted));
            row.Controls.Add(col);
            // The id is captured per card, so each button revokes its own terminal; a missing id
            // becomes "".
            var id = t?["deviceId"]?.ToString() ?? "";
            row.Controls.Add(Ui.Btn("Desligar", false, (_, _) => Fire(async () =>
            {
                if (MessageBox.Show("Desligar este terminal? Deixa de poder enviar até ler de novo o QR.", "Desligar terminal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The id is escaped so that it stays a single path segment of the revoke URL even
                // if it contains "/" or spaces.
                if (await Api.Post("terminals/" + Uri.EscapeDataString(id) + "/revoke") == null) { Main.Toast("Não foi possível desligar o terminal: " + Api.LastError, false); return; }
                Main.Toast("Terminal desligado.", true);
                await Reload();
            })));
            card.Body.Controls.Add(row);
            Add(card);
        }
        ResumeLayout();
    }

    async Task RepairFirewall()
    {
        // The API repair is tried first. A null reply or any "ok" other than true falls through to
        // the elevated relaunch.
        var res = await Api.Post("fix-firewall");
        if (res?["ok"]?.GetValue<bool>() != true)
        {
            try
            {
                // The app's own executable is relaunched with --fix-firewall and the "runas" verb,
                // which needs UseShellExecute, so Windows shows the administrator prompt. The wait
                // is capped at 20 seconds and runs away from the window's thread.
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--fix-firewall") { Verb = "runas", UseShellExecute = true };
                using var p = Process.Start(psi);
                if (p == null || !await Task.Run(() => p.WaitForExit(20_000)) || p.ExitCode != 0)
                { Main.Toast("Não foi possível reparar a firewall.", false); return; }
            }
            catch (Exception ex) { Main.Toast($"Não foi possível reparar a firewall: {ex.Message}", false); return; }
        }
        // This line is reached after an API success or after the relaunch ends in time with exit
        // code 0.
        Main.Toast("Regra da firewall recriada (Privada + Pública + Domínio).", true);
        await Reload();
    }

    async Task TestLink()
    {
        await Main.Refresh();
        var net = Main.Status?["network"];
        var ips = string.Join(", ", net?["ips"] as JsonArray ?? []);
        var port = net?["port"]?.ToString() ?? PortPicker.Default.ToString();
        var listen = net?["listenAddresses"]?.ToString() ?? "—";
        bool any = net?["listenAny"]?.GetValue<bool>() == true;
        var fw = net?["firewallDetail"]?.ToString() ?? "—";
        // The link counts as good only when the server listens on all interfaces and reports the
        // firewall as ok. For example, listenAny true with firewallOk false still produces the
        // warning text and icon.
        bool ok = any && net?["firewallOk"]?.GetValue<bool>() == true;
        MessageBox.Show(
            $"IPs deste PC (use estes no terminal se o QR falhar): {(ips.Length == 0 ? "nenhum IPv4 de LAN encontrado" : ips)}\n\n" +
            $"Porta: {port}\nA escuta: {listen}{(any ? " (todas as interfaces)" : "")}\n\nFirewall: {fw}\n\n" +
            (ok ? "O Connector está a aceitar ligações na rede. Se o telemóvel ainda não ligar, confirme que não está na rede de convidados do router e volte a ler o QR."
               : "Há um problema (escuta ou firewall). Carregue em «Reparar firewall» e aceite o pedido de administrador, depois teste outra vez."),
            "Testar ligação", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
