/*
 * Builds the connector's settings screen from two sources: the configuration fetched through
 * Api.Config and the status snapshot in Main.Status. Reload rebuilds every card from scratch, and
 * the button handlers capture the controls of that build. Guardar writes the control values back
 * into the same cfg object and sends it with Api.SaveConfig. A changed port also triggers a
 * firewall request, a service start, Api.Reset and a pause. The contact card asks the service to
 * store the contact first and writes a local ContactInfo file only when that fails. Several
 * handlers end by calling Reload, which discards unsaved edits in every card.
 */
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.App;

public sealed class SettingsPage : Page
{
    public SettingsPage(MainForm m) : base(m, "Definições", "Rede, pastas, arranque, atualizações e licença") { }

    /// <summary>
    /// Each call clears the page and creates new controls, so handlers from an earlier build never
    /// see controls from a later one.
    /// </summary>
    public override async Task Reload()
    {
        // When the service returns null, the page shows the defaults of a new ConnectorConfig, and
        // Guardar will later send those defaults together with the user's edits.
        var cfg = await Api.Config() ?? new ConnectorConfig();
        // st is read once per build; the licence labels and the Copiar ID handler both use this
        // snapshot rather than any status fetched later.
        var st = Main.Status;
        // Clear stops repeated Reload calls from stacking cards, and SuspendLayout is paired with
        // the ResumeLayout at the very end of the method.
        SuspendLayout(); Clear();
        // inner is W minus 40 and is used as the wrap width and as the cap for the wide text
        // boxes.
        var inner = W - 40;

        // ---- assistente de instalação (repetível) ----
        var ai = Ui.Card(W);
        ai.Body.Controls.Add(Ui.L("Assistente de instalação", Ui.FH, Ui.Navy, true));
        ai.Body.Controls.Add(Ui.Wrap("Pode repetir os cinco passos (escolher o programa, preencher os dados, testar e ligar o terminal) sempre que quiser, sem conhecimentos técnicos.", inner, Ui.FS, Ui.Muted));
        // StartStep is set before Main.Go runs, so it is already 0 whenever the navigation reads
        // it.
        ai.Body.Controls.Add(Ui.Btn("Voltar a correr o assistente de instalação", true, (_, __) => { WizardPage.StartStep = 0; Main.Go("assistente"); }));

        // ---- rede ----
        ai.Body.Controls.Add(Ui.L("Rede", Ui.FH, Ui.Navy, true));
        ai.Body.Controls.Add(Ui.L("Porta para os terminais", Ui.FB));
        // Assigning Value outside Minimum..Maximum throws ArgumentOutOfRangeException, so a stored
        // port outside 1024–65535 stops Reload at this line.
        var port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = cfg.Port, Width = 120, Font = Ui.F };
        ai.Body.Controls.Add(port);
        ai.Body.Controls.Add(Ui.Wrap($"Normalmente não precisa de mudar ({PortPicker.Default}). Se mudar, o serviço reinicia, a regra da firewall é atualizada e os terminais têm de ler o QR de novo.", inner, Ui.FS, Ui.Muted));

        ai.Body.Controls.Add(Ui.L("Nome deste PC (aparece nos terminais)", Ui.FB));
        var pc = new TextBox { Text = cfg.PcName, Width = 300, Font = Ui.F };
        ai.Body.Controls.Add(pc);

        // ---- pasta de entrada ----
        ai.Body.Controls.Add(Ui.L("Pasta vigiada", Ui.FH, Ui.Navy, true));
        var watch = new CheckBox
        {
            Text = "Receber também documentos deixados numa pasta (*.json do DC2 Inventory, ex.: exportados por cabo/USB)",
            Checked = cfg.WatchInbox,
            AutoSize = true,
            Font = Ui.F,
        };
        ai.Body.Controls.Add(watch);
        // EffectiveInbox is shown rather than InboxDir, so the box is filled even when the stored
        // folder is empty; Guardar turns the default back into an empty string.
        var inbox = new TextBox { Text = cfg.EffectiveInbox, Width = Math.Min(520, inner), Font = Ui.F };
        ai.Body.Controls.Add(inbox);

        // ---- envio automático ----
        ai.Body.Controls.Add(Ui.L("Envio", Ui.FH, Ui.Navy, true));
        var auto = new CheckBox { Text = "Enviar para o programa logo que chega (recomendado)", Checked = cfg.AutoDeliver, AutoSize = true, Font = Ui.F };
        ai.Body.Controls.Add(auto);

        // ---- arranque ----
        ai.Body.Controls.Add(Ui.L("Arranque e atualizações", Ui.FH, Ui.Navy, true));
        // The service state is read once while building, so the text goes stale until the next
        // Reload.
        ai.Body.Controls.Add(Ui.Wrap($"O Connector é um serviço do Windows com arranque automático (estado: {AdminClient.ServiceState()}). Não precisa de deixar esta janela aberta.", inner, Ui.F, Ui.Muted));
        var upd = new CheckBox { Text = "Procurar atualizações automaticamente (orvalis.example)", Checked = cfg.CheckUpdates, AutoSize = true, Font = Ui.F };
        ai.Body.Controls.Add(upd);

        // ---- inventário ----
        ai.Body.Controls.Add(Ui.L("Inventário no terminal", Ui.FH, Ui.Navy, true));
        var theo = new CheckBox
        {
            Text = "Mostrar quantidade teórica no terminal durante o inventário",
            Checked = cfg.ShowTheoreticalDefault,
            AutoSize = true,
            Font = Ui.F,
        };
        ai.Body.Controls.Add(theo);
        ai.Body.Controls.Add(Ui.Wrap("Se desligar, o inventário no PDA é cego: o operador conta sem ver o stock do programa. Esta opção define-se só aqui, no Connector; o terminal não a altera. A consulta de artigos, as guias, as receções, a expedição e o picking continuam a mostrar o stock. A quantidade teórica e a diferença ficam sempre disponíveis no relatório PDF deste Connector.", inner, Ui.FS, Ui.Muted));

        // ---- exportação autónoma ----
        ai.Body.Controls.Add(Ui.L("Exportação autónoma", Ui.FH, Ui.Navy, true));
        ai.Body.Controls.Add(Ui.Wrap("Pode gravar qualquer inventário (ou outro documento) em CSV, TXT ou PDF pelo Histórico, sem enviar ao programa de faturação. O CSV e o TXT usam o mesmo mapeamento do perfil escolhido no assistente.", inner, Ui.FS, Ui.Muted));
        // The same default-folder pattern as the inbox applies: the default path is shown here and
        // stored as empty on save.
        var exportDir = new TextBox { Text = StandaloneExport.DefaultFolder(cfg), Width = Math.Min(520, inner), Font = Ui.F };
        ai.Body.Controls.Add(exportDir);
        ai.Body.Controls.Add(Ui.Btn("Escolher pasta por omissão…", false, (_, __) =>
        {
            // The dialog opens at the current text, only OK replaces it, and the using statement
            // disposes the dialog.
            using var dlg = new FolderBrowserDialog { SelectedPath = exportDir.Text, Description = "Pasta por omissão das exportações manuais" };
            if (dlg.ShowDialog() == DialogResult.OK) exportDir.Text = dlg.SelectedPath;
        }));
        var pdfDiff = new CheckBox
        {
            Text = "No PDF incluir quantidade teórica e diferença",
            Checked = cfg.PdfIncludeDiff,
            AutoSize = true,
            Font = Ui.F,
        };
        ai.Body.Controls.Add(pdfDiff);

        var save = Ui.Row();
        save.Controls.Add(Ui.Btn("Guardar", true, (_, __) => Fire(async () =>
        {
            // This comparison must happen before cfg.Port is overwritten on the next line,
            // otherwise it would always be false.
            var oldPort = cfg.Port;
            var portChanged = oldPort != (int)port.Value;
            cfg.Port = (int)port.Value;
            // A blank or whitespace-only name falls back to Environment.MachineName; for example,
            // "  " saves the machine's own name.
            cfg.PcName = pc.Text.Trim() == "" ? Environment.MachineName : pc.Text.Trim();
            cfg.WatchInbox = watch.Checked;
            // String == is an ordinal comparison: a trimmed path equal to Paths.DefaultInboxDir is
            // stored as "" and keeps following the default, while the same path in different
            // letter case is stored as a custom folder.
            cfg.InboxDir = inbox.Text.Trim() == Paths.DefaultInboxDir ? "" : inbox.Text.Trim();
            cfg.AutoDeliver = auto.Checked;
            cfg.CheckUpdates = upd.Checked;
            cfg.ShowTheoreticalDefault = theo.Checked;
            cfg.PdfIncludeDiff = pdfDiff.Checked;
            cfg.StandaloneExportDir = exportDir.Text.Trim() == Paths.DefaultExportDir ? "" : exportDir.Text.Trim();
            // A null result stops here, so neither the port steps nor the refresh run, and the
            // toast shows Api.LastError; the old port is put back so a later Guardar sees the change.
            if (await Api.SaveConfig(cfg) == null) { cfg.Port = oldPort; Main.Toast("Não foi possível guardar: " + Api.LastError, false); return; }
            if (portChanged)
            {
                // O serviço reinicia e a regra da firewall segue a porta nova.
                await Api.Post("fix-firewall");
                // After the firewall request the service is started, Api.Reset is called, and the
                // code waits 3000 ms before refreshing, giving the service time to come up on the
                // new port.
                await AdminClient.StartServiceAsync();
                Api.Reset();
                await Task.Delay(3000);
            }
            Main.Toast("Definições guardadas.");
            await Main.Refresh();
        })));
        ai.Body.Controls.Add(save);
        Add(ai);

        // ---- contacto para avisos ----
        Add(ContactCard(inner));

        // ---- licença ----
        var lic = Ui.Card(W);
        lic.Body.Controls.Add(Ui.L("Licença", Ui.FH, Ui.Navy, true));
        // st or its licence node may be null; each step of the chain then yields null, and the
        // label falls back to "—".
        var l = st?["licence"];
        lic.Body.Controls.Add(Ui.L(l?["label"]?.ToString() ?? "—", Ui.FB));
        var msg = l?["message"]?.ToString();
        if (!string.IsNullOrEmpty(msg)) lic.Body.Controls.Add(Ui.Wrap(msg, inner, Ui.F, Ui.Muted));
        // A missing machineId interpolates as an empty string after the colon.
        lic.Body.Controls.Add(Ui.L($"ID deste PC: {st?["machineId"]}", Ui.FMono, null, true));
        var licRow = Ui.Row();
        licRow.Controls.Add(Ui.Btn("Pagar licença", true, (_, __) => Main.Go("pagamento")));
        licRow.Controls.Add(Ui.Btn("Verificar licença", false, (_, __) => Fire(async () =>
        {
            // The order matters: the check runs first, Main.Refresh updates the status, and only
            // then does Reload rebuild this page from the fresh Main.Status.
            await Api.Post("licence/check"); await Main.Refresh(); await Reload(); Main.Toast("Licença verificada.");
        })));
        // The ID comes from the st snapshot taken when the page was built, with an empty string
        // when it is absent.
        licRow.Controls.Add(Ui.Btn("Copiar ID", false, (_, __) => { Clipboard.SetText(st?["machineId"]?.ToString() ?? ""); Main.Toast("ID copiado."); }));
        lic.Body.Controls.Add(licRow);
        lic.Body.Controls.Add(Ui.Wrap("Pode pagar aqui (MB WAY, Multibanco, cartão) — a licença ativa sozinha. Ou envie o ID para suporte@orvalis.example e a Orvalis ativa manualmente.", inner, Ui.FS, Ui.Muted));
        Add(lic);

        // ---- atualizações + info ----
        var upc = Ui.Card(W);
        upc.Body.Controls.Add(Ui.L("Atualizações", Ui.FH, Ui.Navy, true));
        upc.Body.Controls.Add(Ui.Wrap("O Connector verifica uma vez por dia e ao arrancar. Pode verificar agora. Se o manifesto ainda não estiver publicado, não aparece nenhum erro.", inner, Ui.FS, Ui.Muted));
        // upNode is built once per Reload; the Atualizar agora handler installs exactly this node,
        // not whatever PendingUpdate holds when it is clicked.
        var upNode = Main.PendingUpdate == null ? null : UpdateUi.ToNode(Main.PendingUpdate);
        // The title uses Ui.Error only when a pending update is marked Fix or Mandatory, and
        // Ui.Navy otherwise.
        upc.Body.Controls.Add(Ui.L(Main.PendingUpdate != null ? UpdateNotice.Title(Main.PendingUpdate) : $"Versão {ConnectorEngine.Version} — está atualizado.",
            Ui.FB, Main.PendingUpdate != null && (Main.PendingUpdate.Fix || Main.PendingUpdate.Mandatory) ? Ui.Error : Ui.Navy, true));
        var notes = Main.PendingUpdate?.Notes;
        if (!string.IsNullOrEmpty(notes)) upc.Body.Controls.Add(Ui.Wrap(notes, inner));
        var upRow = Ui.Row();
        upRow.Controls.Add(Ui.Btn("Procurar atualizações", false, (_, __) => Fire(async () =>
        {
            // The service is asked to check first, then Main.CheckUpdatesDirect runs; the toast
            // reads PendingUpdate only after both checks, Refresh and Reload have finished.
            await Api.Post("check-update");
            await Main.CheckUpdatesDirect();
            await Main.Refresh(); await Reload();
            Main.Toast(Main.PendingUpdate != null ? UpdateNotice.Title(Main.PendingUpdate) : "Tem a versão mais recente.");
        })));
        // The install button exists only when the node carries a "version" entry.
        if (upNode?["version"] != null)
            upRow.Controls.Add(Ui.Btn("Atualizar agora", true, (_, __) => Fire(async () => await UpdateUi.Install(Main, upNode))));
        upc.Body.Controls.Add(upRow);
        upc.Body.Controls.Add(Ui.Wrap($"DC2 Inventory Connector {ConnectorEngine.Version} · Orvalis Soluções Informáticas · suporte@orvalis.example · orvalis.example/app", inner, Ui.FS, Ui.Muted));
        Add(upc);
        ResumeLayout();
    }

    /// Contacto de quem instalou ou usa o Connector neste PC. Nunca guarda
    /// palavras-passe.
    Control ContactCard(int w)
    {
        var contact = ContactInfo.Load(null);
        var c = Ui.Card(W);
        c.Body.Controls.Add(Ui.L("Contacto para avisos da Orvalis", Ui.FH, Ui.Navy, true));
        c.Body.Controls.Add(Ui.Wrap("Nome e email de quem instalou ou usa o Connector neste PC. Seguem em todos os reports (também nos automáticos), para a Orvalis lhe responder e o avisar quando um problema estiver corrigido. Não são enviadas palavras-passe.", w, Ui.FS, Ui.Muted));

        // The warning box appears only while no email is stored; after a successful save, Reload
        // rebuilds the card.
        if (!contact.HasEmail) c.Body.Controls.Add(Ui.Box("Ainda não há email de contacto neste PC. Preencha e carregue em «Guardar contacto».", Ui.Warn, Ui.WarnBg, w, "ℹ"));
        var name = new TextBox { Text = contact.Name, Width = Math.Min(420, w), Font = Ui.F, MaxLength = 80 };
        c.Body.Controls.Add(Ui.L("Nome", Ui.FB));
        c.Body.Controls.Add(name);
        var email = new TextBox { Text = contact.Email, Width = Math.Min(420, w), Font = Ui.F, MaxLength = 120, PlaceholderText = "nome@empresa.pt" };
        c.Body.Controls.Add(Ui.L("Email", Ui.FB));
        c.Body.Controls.Add(email);
        var who = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F };
        // keys is index-aligned with the display items; index 0, "", means not indicated.
        var keys = new[] { "", "cliente", "parceiro", "agente" };
        who.Items.AddRange(new object[] { "Não indicar", "Cliente", "Parceiro/revendedor", "Agente Orvalis" });
        // IndexOf gives -1 for a null or unknown InstalledBy, and Math.Max turns that into 0; for
        // example, "agente" selects 3 and "outro" selects 0.
        who.SelectedIndex = Math.Max(0, Array.IndexOf(keys, contact.InstalledBy));
        c.Body.Controls.Add(Ui.L("Quem instalou", Ui.FB));
        c.Body.Controls.Add(who);
        c.Body.Controls.Add(Ui.Btn("Guardar contacto", true, (_, __) => Fire(async () =>
        {
            // Validate returns null when the input is acceptable, otherwise a message; nothing is
            // sent until validation passes.
            var erro = ContactInfo.Validate(name.Text, email.Text);
            if (erro != null) { Main.Toast(erro, false); return; }
            // Pede primeiro ao serviço; se não guardar, grava o ficheiro local.
            var r = await Api.Post("contact", new
            {
                name = name.Text.Trim(),
                email = email.Text.Trim(),
                installedBy = keys[Math.Max(0, who.SelectedIndex)],
            });
            // Any answer other than ok true, including a null response or a missing "ok", falls
            // through to the local save.
            if (r?["ok"]?.GetValue<bool>() != true)
            {
                // If the local save throws, the service's message is preferred over the exception
                // text, and the return skips the success toast.
                try { new ContactInfo { Name = name.Text.Trim(), Email = email.Text.Trim(), InstalledBy = keys[Math.Max(0, who.SelectedIndex)] }.Save(); }
                catch (Exception ex) { Main.Toast(r?["message"]?.ToString() ?? "Não foi possível guardar o contacto: " + ex.Message, false); return; }
            }

            Main.Toast("Contacto guardado.");
            // Reload rebuilds the whole page, re-running ContactInfo.Load and discarding unsaved
            // edits in the other cards.
            await Reload();
        })));
        return c;
    }
}
