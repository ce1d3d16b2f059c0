/*
 * Lets the user choose the invoicing program's profile, edit its connection settings and run a
 * connection test. The config and the selected profile are loaded once and kept in fields across
 * reloads. The settings editor and every control are rebuilt on each Reload. The "Guardar e
 * testar" button saves through the editor, reloads twice around the test so the button label
 * reflects the testing flag, and finally shows the test result.
 */
using JalreRel.Core;
using JalreRel.Core.Profiles;

namespace JalreRel.App;

/// <summary>Programa de faturação: escolher perfil, configurar a ligação e testar.</summary>
public sealed class ProfilePage : Page
{
    /// <summary>Se ativo, testa a ligação no próximo carregamento da aba (uma vez).</summary>
    public static bool AutoTest;
    ErpProfile? sel;
    ConnectorConfig? cfg;
    Parts.SettingsEditor? ed;
    TestResult? test;
    bool testing;

    public ProfilePage(MainForm m) : base(m, "Programa de faturação", "Escolha o programa, preencha a ligação e carregue em «Testar»") { }

    public override async Task Reload()
    {
        // The ??= loads the config only on the first Reload, so later reloads keep the picker's
        // choice and the in-memory config.
        cfg ??= await Api.Config() ?? new ConnectorConfig();
        sel ??= ProfileCatalog.Get(cfg.ProfileId);
        // The flag is cleared before the test runs, so the automatic test happens once per
        // setting, not on every reload.
        if (AutoTest)
        {
            AutoTest = false;
            test = await Api.Test();
        }
        SuspendLayout();
        Clear();

        // Choosing another profile drops the old test result, because that result belonged to the
        // previous profile.
        Add(Parts.Picker(W, sel?.Id ?? "", p => { sel = p; test = null; Fire(Reload); }));
        // When ProfileCatalog finds no profile for the config's id, only the picker is shown.
        if (sel != null)
        {
            var card = Ui.Card(W);
            int iw = W - 40;
            var head = Ui.Row();
            head.Controls.Add(Ui.L(sel.Name, Ui.FH, Ui.Navy));
            var (ver, vc, vb) = Parts.VerificationBadge(sel);
            head.Controls.Add(Ui.Badge(ver, vc, vb));
            card.Body.Controls.Add(head);
            if (sel.VerificationNote != "") card.Body.Controls.Add(Ui.Wrap(sel.VerificationNote, iw, Ui.FS, Ui.Muted));
            foreach (var typ in sel.SupportedTypes)
                card.Body.Controls.Add(Ui.Wrap("• " + DocTypes.Label(typ) + ": " + sel.Describe(typ), iw, Ui.FS));

            // The editor is recreated on every reload from the current profile and config, and the
            // save handler uses this new instance.
            ed = await Parts.SettingsEditor.Create(Api, sel, cfg, iw);
            card.Body.Controls.Add(ed.View);

            var actions = Ui.Row();
            actions.Controls.Add(Ui.Btn(testing ? "A testar…" : "Guardar e testar", true, (_, _) => Fire(async () =>
            {
                var err = await ed.Save(Api);
                // A save error stops the flow before the test, and the previous test result stays
                // on screen.
                if (err != null) { Main.Toast(err, false); return; }
                // This first reload only redraws the button as "A testar…". The reload after the
                // test shows the result and the normal label again.
                testing = true;
                await Reload();
                test = await Api.Test();
                testing = false;
                await Main.Refresh();
                await Reload();
            })));
            card.Body.Controls.Add(actions);
            if (test != null) card.Body.Controls.Add(Parts.TestView(test, iw, Api.LastError));
            Add(card);
        }
        ResumeLayout();
    }
}
