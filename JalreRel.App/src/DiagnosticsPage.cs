/*
 * Builds a diagnostics page that first shows a waiting label, then fetches check results and the
 * service log tail from Api, and rebuilds the page with a row of repair buttons, one card per
 * check and a combined log box. Each repair button runs its action through Fire and ends by
 * calling Reload, so the page always redraws with fresh results. When Api.Diag yields null, a
 * single made-up check describing the unreachable service replaces the list. Check turns one
 * DiagCheck into a card with a state symbol and optional repair advice.
 */
using System.Diagnostics;
using JalreRel.Core;

namespace JalreRel.App;

/// <summary>Diagnóstico: verificações com ícone de estado e instruções de reparação.</summary>
public sealed class DiagnosticsPage : Page
{
    public DiagnosticsPage(MainForm m) : base(m, "Diagnóstico",
        "Verifica serviço, rede, firewall, licença, ligação ao programa e últimos envios")
    {
    }

    public override async Task Reload()
    {
        // The placeholder is laid out and shown with ResumeLayout before the awaits, so the user
        // sees it while the checks run.
        SuspendLayout();
        Clear();
        Add(Ui.L("A verificar…", Ui.F, Ui.Muted, true));
        ResumeLayout();
        var checks = await Api.Diag();
        var tail = await Api.LogTail(40);
        SuspendLayout();
        Clear();
        var row = Ui.Row();
        row.Controls.Add(Ui.Btn("Testar novamente", true, (_, _) => Fire(Reload)));
        row.Controls.Add(Ui.Btn("Reparar firewall", false, (_, _) => Fire(async () =>
        {
            // A null reply from the service triggers a fallback: the app relaunches itself
            // elevated with --fix-firewall and waits up to 20 seconds away from the window's
            // thread; a failure, such as a declined elevation prompt, is shown as such.
            var res = await Api.Post("fix-firewall");
            var done = res is not null;
            if (res is null)
            {
                try
                {
                    var psi = new ProcessStartInfo(Application.ExecutablePath, "--fix-firewall")
                    {
                        Verb = "runas",
                        UseShellExecute = true,
                    };
                    using var p = Process.Start(psi);
                    done = p != null && await Task.Run(() => p.WaitForExit(20000)) && p.ExitCode == 0;
                }
                catch
                {
                }
            }
            if (!done) { Main.Toast("Não foi possível recriar a regra da firewall.", false); return; }
            Main.Toast("Regra da firewall recriada (Privada + Pública + Domínio).", true);
            await Reload();
        })));
        row.Controls.Add(Ui.Btn("Reparar serviço", false, (_, _) => Fire(async () =>
        {
            var ok = await AdminClient.StartServiceAsync(true);
            Main.Api.Reset();     // nova tentativa de ligação
            if (!ok) Main.Toast("É preciso autorização de administrador para reparar o serviço.", false);
            // The pause gives the started service time to come up before Main.Refresh and Reload
            // query it again.
            await Task.Delay(1500);
            await Main.Refresh();
            await Reload();
        })));
        row.Controls.Add(Ui.Btn("Enviar Reports à Lumentra", false, (_, _) => Main.Go("reports")));
        Add(row);
        if (checks is null)
        {
            // The banner's Diag and Fix texts fill a single failed check, so the page still
            // explains why the service cannot be reached.
            var banner = ServiceBanner.For(AdminClient.ServiceState(), false, ServiceEnsure.DiagnoseUnreachable(Main.Api.LastError));
            Add(Check(new DiagCheck("Serviço do Connector", banner.Diag, false, banner.Fix)));
        }
        else
        {
            foreach (var c in checks) Add(Check(c));
        }

        var installTail = JalreRel.Core.Log.InstallTail(30);
        var startupTail = JalreRel.Core.Log.StartupTail(30);
        var uiTail = JalreRel.Core.Log.UiTail(30);
        var mainTail = JalreRel.Core.Log.Tail(30);
        var lines = new List<string>();
        if (installTail.Length > 0) { lines.Add("=== instalacao.log ==="); lines.AddRange(installTail); }
        if (startupTail.Length > 0) { lines.Add("=== arranque.log ==="); lines.AddRange(startupTail); }
        if (uiTail.Length > 0) { lines.Add("=== ui.log ==="); lines.AddRange(uiTail); }
        // The service's own log is preferred, and the local registo.log tail is shown only when
        // the service returned no lines.
        if (tail is { Count: > 0 }) { lines.Add("=== serviço ==="); lines.AddRange(tail); }
        else if (mainTail.Length > 0) { lines.Add("=== registo.log ==="); lines.AddRange(mainTail); }
        Add(Ui.L("Registo (instalacao.log, arranque.log, ui.log e serviço; sem palavras-passe)",
            Ui.FH, Ui.Navy, true));
        var logbox = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = Ui.FMono, Width = W, Height = 200, BackColor = Color.White,
            Text = string.Join(Environment.NewLine, lines),
        };
        Add(logbox);
        ResumeLayout();
    }

    private Control Check(DiagCheck c)
    {
        var (sym, fg, bg) = Ui.StateStyle(c.Ok);
        var card = Ui.Card(W);
        var row = Ui.Row();
        row.WrapContents = false;
        row.Controls.Add(new Label
        {
            Text = sym, Font = Ui.FH, ForeColor = fg, BackColor = bg,
            Size = new Size(34, 34), TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0, 0, 12, 0),
        });
        var col = Ui.Col(0);
        col.Controls.Add(Ui.L(c.Title, Ui.FB, null, true));
        col.Controls.Add(Ui.Wrap(c.Detail, W - 100, Ui.F, Ui.Muted));
        // Advice appears when Ok is false or null, Fix is not empty and Fix differs from Detail. A
        // false check is coloured Error and a null one Warn, so Ok null with a distinct Fix gives
        // Warn-coloured advice.
        if (c.Ok != true && c.Fix != "" && !string.Equals(c.Fix, c.Detail, StringComparison.Ordinal))
            col.Controls.Add(Ui.Wrap("O que fazer: " + c.Fix, W - 100, Ui.F, c.Ok == false ? Ui.Error : Ui.Warn));
        row.Controls.Add(col);
        card.Body.Controls.Add(row);
        return card;
    }
}
