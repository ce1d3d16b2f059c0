/*
 * Shows a five-step setup assistant as one page that clears and rebuilds all its controls on every
 * Reload, choosing the content from the private step counter. Button handlers only change step,
 * and sometimes test or editor, and then call Reload again through Fire, so moving between steps
 * is a state change followed by a full redraw. The config is fetched once and cached in cfg, the
 * chosen profile persists across steps, and the last connection test result decides which buttons
 * the test step offers. Any exception while building is reported and replaced by a notice, so the
 * page stays open.
 */
namespace JalreRel.App;

using System.Text.Json.Nodes;
using JalreRel.Core;
using JalreRel.Core.Profiles;

public sealed class WizardPage : Page
{
    /// <summary>
    /// Read only when a WizardPage is constructed, to initialise step, so setting it beforehand
    /// opens the assistant at that step.
    /// </summary>
    public static int StartStep = 0;

    private int step = StartStep;
    private ConnectorConfig? cfg;
    private ErpProfile? profile;
    private Parts.SettingsEditor? editor;
    private TestResult? test;

    public WizardPage(MainForm m) : base(m, "Assistente de instalação", "Cinco passos simples. Não precisa de conhecimentos técnicos.") { }

    private static readonly string[] Steps = { "Programa", "Dados de ligação", "Testar", "Ligar terminal", "Concluído" };

    public override async Task Reload()
    {
        try
        {
            // The ??= means the server config is loaded only on the first Reload, and later
            // redraws keep the in-memory copy. When Api.Config returns null, a default
            // ConnectorConfig is used so later steps never see null.
            cfg ??= await Api.Config() ?? new ConnectorConfig();
            // Resolved only while profile is still null; after that, only the picker callback
            // replaces it.
            profile ??= ProfileCatalog.Get(cfg.ProfileId);
            // Resets the static StartStep to 0 once this page shows step 2 without a result, so a
            // later WizardPage begins at the first step.
            if (step == 2 && test is null && StartStep == 2) StartStep = 0;
            // Paired with the ResumeLayout in finally, so layout resumes even if building throws
            // partway.
            SuspendLayout();
            try
            {
                Clear();
                var bar = Ui.Row(); bar.WrapContents = false;
                for (var i = 0; i < Steps.Length; i++)
                {
                    // For example, with step 2, indices 0 and 1 get a check mark on the Ok colour,
                    // index 2 shows "3" on navy, and indices 3 and 4 show muted numbers.
                    var ok = i < step;
                    var cur = i == step;
                    bar.Controls.Add(new Label { Text = ok ? "✓" : $"{i + 1}", Size = new Size(28, 28), TextAlign = ContentAlignment.MiddleCenter, Font = Ui.FB, ForeColor = cur || ok ? Color.White : Ui.Muted, BackColor = ok ? Ui.Ok : cur ? Ui.Navy : Ui.Line, Margin = new Padding(0, 4, 6, 4) });
                    bar.Controls.Add(Ui.L(Steps[i] + (i < Steps.Length - 1 ? "   ›   " : ""), cur ? Ui.FB : Ui.F, cur ? Ui.Navy : Ui.Muted));
                }
                Add(bar);
                Add(new Panel { Height = 8, Width = 10 });

                var card = Ui.Card(W);
                var body = card.Body;
                var w = W - 40;
                var nav = Ui.Row();
                switch (step)
                {
                case 0: // profile
                    body.Controls.Add(Ui.L("1. Que programa de faturação usa?", Ui.FH, Ui.Navy));
                    body.Controls.Add(Ui.Wrap("O Connector vai passar para este programa o que os terminais lerem (inventários, receções, expedições…). As faturas e guias são sempre emitidas no seu programa, não aqui. Escolha o programa na lista. Se não o encontrar, escolha «CSV · XML · TXT» — a maior parte dos programas importa um ficheiro.", w));
                    var lic = Main.Status?["licence"];
                    // A licence state of "ativa" gives the active message. Otherwise the trial
                    // days are shown, falling back to 30 when the status or the field is missing.
                    body.Controls.Add(Ui.Box(lic?["state"]?.ToString() == "ativa" ? "Licença ativa neste PC." : $"Tem {lic?["trialDaysLeft"] ?? 30} dias de teste gratuito, com todas as funções. Dúvidas: i@helpdesk.example.", Ui.Info, Ui.InfoBg, w, "ℹ"));
                    // Picking a profile only updates the field and redraws. Nothing is saved until
                    // the editor in step 1 saves.
                    body.Controls.Add(Parts.Picker(w, profile?.Id ?? "", p => { profile = p; Fire(Reload); }));
                    var next = Ui.Btn("Continuar  ›", true, (_, _) => { step = 1; editor = null; Fire(Reload); });
                    // The user cannot leave step 0 until a profile is chosen.
                    next.Enabled = profile is not null;
                    nav.Controls.Add(next);
                    break;
                case 1: // fields
                    // The null-forgiving operator relies on step 0 letting the user continue only
                    // after a profile is set.
                    body.Controls.Add(Ui.L("2. Dados para ligar ao " + profile!.Name, Ui.FH, Ui.Navy));
                    body.Controls.Add(Ui.Wrap("Preencha só o que aparece abaixo. Junto a cada campo está uma ajuda com o sítio onde encontrar o valor no seu programa. Os valores já sugeridos servem na maior parte dos casos.", w));
                    body.Controls.Add(Ui.Wrap(profile.Describe("inventario"), w, Ui.FS, Ui.Muted));
                    // A fresh editor is built from cfg and profile on every redraw of this step.
                    editor = await Parts.SettingsEditor.Create(Api, profile, cfg, w);
                    body.Controls.Add(editor.View);
                    body.Controls.Add(Ui.Wrap("As palavras-passe ficam guardadas em segurança no Windows (Gestor de Credenciais) e nunca aparecem no ecrã.", w, Ui.FS, Ui.Muted));
                    nav.Controls.Add(Ui.Btn("‹  Voltar", false, (_, _) => { step = 0; Fire(Reload); }));
                    nav.Controls.Add(Ui.Btn("Guardar e continuar  ›", true, (_, _) => Fire(async () =>
                    {
                        var e = await editor!.Save(Api);
                        // Save returns an error message or null. On an error, the page shows a
                        // toast and stays on step 1.
                        if (e is not null) { Main.Toast(e, false); return; }
                        // Clearing test ensures step 2 starts with only the test button and no
                        // stale result.
                        step = 2; test = null; await Reload();
                    })));
                    break;
                case 2: // test connection
                    body.Controls.Add(Ui.L("3. Testar a ligação ao programa", Ui.FH, Ui.Navy));
                    body.Controls.Add(Ui.Wrap("Vamos confirmar que o Connector consegue falar com o seu programa. Não se grava nada no programa — é só um teste. Se algo falhar, aparece em português o que deve corrigir.", w));
                    if (test is null)
                    {
                        // Redraws, runs the test, then redraws again so the result view replaces
                        // the button.
                        nav.Controls.Add(Ui.Btn("Testar ligação ao programa", true, (_, _) => Fire(async () => { await Reload(); test = await Api.Test(); await Reload(); })));
                    }
                    else body.Controls.Add(Parts.TestView(test, w, Api.LastError));
                    nav.Controls.Add(Ui.Btn("‹  Corrigir dados", false, (_, _) => { step = 1; test = null; Fire(Reload); }));
                    // Clears the old result and redraws before the new test runs, so the old
                    // outcome is not shown while it is pending.
                    if (test is not null) nav.Controls.Add(Ui.Btn("Testar de novo", false, (_, _) => Fire(async () => { test = null; await Reload(); test = await Api.Test(); await Reload(); })));
                    // A failed test still allows moving on, only with a different label. No test
                    // at all keeps the button disabled.
                    var cont = Ui.Btn(test?.Ok == false ? "Continuar mesmo assim  ›" : "Continuar  ›", true, (_, _) => { step = 3; Fire(Reload); });
                    cont.Enabled = test is not null;
                    nav.Controls.Add(cont);
                    break;
                case 3: // QR
                    body.Controls.Add(Ui.L("4. Ligar o terminal (PDA ou telemóvel)", Ui.FH, Ui.Navy));
                    body.Controls.Add(Ui.Wrap("Instale a app DC2 Inventory no terminal (helpdesk.example/app). Ligue o terminal à mesma rede Wi-Fi deste PC (não use a rede de convidados). Depois leia este QR. Sem câmara, escreva na app o IP, a porta e o código de 6 dígitos que aparecem abaixo, e confirme a impressão digital.", w));
                    // Asks for a new code, refreshes the main status, then redraws so QrView is
                    // rebuilt from the updated Main.Status.
                    body.Controls.Add(Parts.QrView(Main.Status, w, () => Fire(async () => { await Api.Post("newcode", null); await Main.Refresh(); await Reload(); })));
                    nav.Controls.Add(Ui.Btn("‹  Voltar", false, (_, _) => { step = 2; Fire(Reload); }));
                    nav.Controls.Add(Ui.Btn("Continuar  ›", true, (_, _) => { step = 4; Fire(Reload); }));
                    break;
                case 4: // done
                    // Re-reads config so the done flag is written onto the latest stored settings.
                    // This runs on every redraw of step 4, so each redraw saves again.
                    cfg = await Api.Config() ?? cfg;
                    cfg.WizardDone = true;
                    await Api.SaveConfig(cfg);
                    await Main.Refresh();
                    body.Controls.Add(Ui.L("5. Está pronto a usar", Ui.FH, Ui.Navy));
                    body.Controls.Add(Ui.Box("Instalação concluída. Pode fechar esta janela — o Connector continua a funcionar sozinho e arranca sempre que o PC liga.", Ui.Ok, Ui.OkBg, w, "✓"));
                    body.Controls.Add(Ui.Wrap("Para voltar a estes passos, abra Definições › «Voltar a correr o assistente». Se algo falhar, abra Diagnóstico ou, em Terminais, «Testar ligação» e «Reparar firewall». Para gravar um inventário em CSV, TXT ou PDF sem enviar ao programa, use Histórico › Exportar ficheiro.", w));
                    nav.Controls.Add(Ui.Btn("‹  Voltar ao QR", false, (_, _) => { step = 3; Fire(Reload); }));
                    nav.Controls.Add(Ui.Btn("Ir para o painel", true, (_, _) => Main.Go("painel")));
                    break;
                }
                body.Controls.Add(nav);
                Add(card);
            }
            finally { ResumeLayout(); }
        }
        catch (Exception exception)
        {
            // Reported as not restartable, and the page then tries to append a notice instead of
            // closing.
            Program.HandleUiException("Assistente.Reload", exception, terminating: false);
            // The empty catch keeps a failure in showing the notice from escaping Reload.
            try { Add(Ui.Box("Ocorreu um problema no assistente, mas a janela permanece aberta. Pode continuar a preencher os dados ou abrir Diagnóstico.", Ui.Error, Ui.ErrorBg, W, "✕")); }
            catch { }
        }
    }
}
