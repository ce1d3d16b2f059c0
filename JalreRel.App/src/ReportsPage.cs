/*
 * Builds a report form for sending an error, suggestion or question to the vendor, with screenshot
 * attachments, saved contact details and a diagnostics preview. Reload gathers the first-time
 * screenshot, the diagnostics text and the saved contact, then rebuilds every control. The send
 * button validates the input, posts one JSON payload and branches on the reply: sent, queued (a
 * number starting "Q-"), failed, or no reply, which falls back to a prefilled email. The
 * attachment list is the only state kept on the page across reloads; the send handler and the
 * email button reuse values captured when the page was built.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Diagnostics;
using JalreRel.Core;

namespace JalreRel.App;

/// Página de reports: anexos (screenshot + anexar ficheiro), os tipos, e o
/// email de contacto com «lembrar este PC» para os avisos automáticos.
public sealed class ReportsPage : Page
{
    /// <summary>
    /// Attachments as (file name, raw bytes); they are base64-encoded only when posted. The
    /// three-item limit is kept by hiding the attach button, not by this list.
    /// </summary>
    private readonly List<(string, byte[])> atts = [];

    public ReportsPage(MainForm m) : base(m, "Reports", "Reportar um erro, problema, sugestão ou dúvida à FENVETO") { }

    /// Texto de demonstração injetável: preenche a Descrição.
    public static string? DemoText;

    /// <summary>
    /// Clears and rebuilds the whole page on each call, so every control and closure below is new
    /// per reload, while the attachment list carries over.
    /// </summary>
    async public override Task Reload()
    {
        // Anexa a captura do ecrã só no primeiro carregamento.
        if (this.atts.Count == 0)
        {
            // The screenshot is added only while the list is empty, so files attached earlier
            // survive a reload and the screenshot is not duplicated.
            var cap = Main.LastScreenshot;
            if (cap != null)
            {
                using var ms = new MemoryStream();
                cap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                this.atts.Add(("captura_ecra.png", ms.ToArray()));
            }
        }

        // Awaited before the layout is built; the same text fills the preview box and is reused by
        // both email fallbacks.
        string diag = await Api.ReportDiagnostics();
        var c = ContactInfo.Load();

        // Layout stays suspended until the matching ResumeLayout at the end, so the many additions
        // cause a single layout pass.
        SuspendLayout();
        Clear();
        // Inner content width; for example, W = 500 gives cw = 460, and the name and email boxes
        // then take min(420, 460) = 420.
        int cw = W - 40;
        var card = Ui.Card(W);
        card.Body.Controls.Add(Ui.L("Tipo", Ui.FB, null, true));
        FlowLayoutPanel types = Ui.Row();
        RadioButton? first = null;
        foreach (string t in new[] { "Erro", "Sugestão", "Dúvida" })
        {
            var rb = new RadioButton { Text = t, AutoSize = true, Font = Ui.F, Margin = new Padding(0, 4, 24, 4) };
            // Keeps the first radio created ("Erro"), which is then checked so that a type is
            // always selected when sending.
            first ??= rb;
            types.Controls.Add(rb);
        }
        first.Checked = true;
        card.Body.Controls.Add(types);

        card.Body.Controls.Add(Ui.L("Descrição", Ui.FB, null, true));
        var msg = new TextBox
        {
            Multiline = true,
            Width = cw,
            Height = 110,
            Font = Ui.F,
            MaxLength = 4000,
            PlaceholderText = "O que aconteceu? O que estava a fazer? (ex.: «ao testar a ligação ao Moloni aparece erro de palavra-passe»)",
            Text = ReportsPage.DemoText ?? "",  // vazio em produção
        };
        card.Body.Controls.Add(msg);

        card.Body.Controls.Add(Ui.L("Quem instalou", Ui.FB, null, true));
        var by = Ui.Row();
        (string Id, string Label)[] installers = [("", "Não indicar"), ("cliente", "Cliente"),
            ("parceiro", "Parceiro/revendedor"), ("agente", "Agente FENVETO")];
        // Pairs each installer button with its stored id; the id posted is the one paired with the
        // checked button, and "" means not stated.
        var radios = new List<(string, RadioButton)>();
        foreach (var (id, lb) in installers)
        {
            var rl = new RadioButton
            {
                Text = lb,
                AutoSize = true,
                Font = Ui.F,
                Margin = new Padding(0, 4, 20, 4),
                Checked = id == c.InstalledBy,
            };
            radios.Add((id, rl));
            by.Controls.Add(rl);
        }
        card.Body.Controls.Add(by);

        card.Body.Controls.Add(Ui.L("Nome", Ui.FB, null, true));
        var name = new TextBox
        {
            Width = Math.Min(420, cw),
            Font = Ui.F,
            PlaceholderText = "Nome de quem reporta",
            MaxLength = 80,
            Text = c.Name,
        };
        card.Body.Controls.Add(name);

        card.Body.Controls.Add(Ui.L("Email para a FENVETO responder e avisar quando estiver corrigido", Ui.FB, null, true));
        var contact = new TextBox
        {
            Width = Math.Min(420, cw),
            Font = Ui.F,
            PlaceholderText = "nome@empresa.pt",
            MaxLength = 120,
            Text = c.Email,
        };
        card.Body.Controls.Add(contact);
        var keep = new CheckBox
        {
            Text = "Guardar este nome e email como contacto deste PC (usado também nos avisos automáticos)",
            AutoSize = true,
            Font = Ui.FS,
            Checked = !c.HasEmail,
            Margin = new Padding(0, 2, 0, 6),
        };
        card.Body.Controls.Add(keep);

        // Anexos (screenshot por defeito + anexar ficheiro)
        card.Body.Controls.Add(Ui.L("Anexos (até 3)", Ui.FB, null, true));
        FlowLayoutPanel attRow = Ui.Row();
        card.Body.Controls.Add(attRow);

        // Local function that rebuilds the attachment row from the list; the remove and attach
        // handlers call it again after changing the list.
        void renderAtt()
        {
            attRow.Controls.Clear();
            // Iterates a copy, so a remove handler that changes the list cannot disturb this loop.
            foreach (var a in this.atts.ToList())
            {
                var row = Ui.Row();
                row.WrapContents = false;
                row.BackColor = Ui.SelBg;
                row.Padding = new Padding(6, 2, 2, 2);
                row.Margin = new Padding(0, 2, 8, 2);
                // Integer division rounds down: 153,600 bytes shows as 150 KB, and a 1,000-byte
                // file shows as 0 KB.
                row.Controls.Add(Ui.L($"📎 {a.Item1} ({a.Item2.Length / 1024} KB)", Ui.FS, null, true));
                var rm = new LinkLabel { Text = "remover", AutoSize = true, Font = Ui.FS, Margin = new Padding(6, 4, 4, 0) };
                // Each remove link captures its own tuple and removes that entry before the row is
                // redrawn.
                rm.Click += (_, _) => { this.atts.Remove(a); renderAtt(); };
                row.Controls.Add(rm);
                attRow.Controls.Add(row);
            }
            // Hiding the button at three attachments is what enforces the "até 3" limit.
            if (this.atts.Count < 3)
            {
                attRow.Controls.Add(Ui.Btn("Anexar ficheiro…", false, (_, _) =>
                {
                    using var dlg = new OpenFileDialog
                    {
                        Filter = "Imagens e ficheiros|*.png;*.jpg;*.jpeg;*.txt;*.csv;*.log;*.pdf;*.xml;*.json|Todos|*.*",
                    };
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    var fi = new FileInfo(dlg.FileName);
                    // The limit is 5,000,000 bytes; larger files are rejected before they are read
                    // into memory.
                    if (fi.Length > 5_000_000) { Main.Toast("Ficheiro demasiado grande (máx. 5 MB).", false); return; }
                    this.atts.Add((fi.Name, File.ReadAllBytes(fi.FullName)));
                    renderAtt();
                }));
            }
        }
        renderAtt();

        // Diagnóstico resumido recolhido (o que vai anexo)
        LinkLabel diagToggle = new()
        {
            Text = "Ver a informação técnica que é anexada ▾",
            AutoSize = true,
            Font = Ui.F,
            Margin = new Padding(0, 8, 0, 4),
        };
        TextBox diagBox = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = Ui.FMono,
            Width = cw,
            Height = 160,
            Text = diag,
            Visible = false,
            BackColor = Ui.Bg,
        };
        diagToggle.Click += (_, _) => diagBox.Visible = !diagBox.Visible;
        card.Body.Controls.Add(diagToggle);
        card.Body.Controls.Add(diagBox);
        card.Body.Controls.Add(Ui.Box(
            "Nunca são enviadas palavras-passe, tokens nem códigos de ligação. " +
            "Vai: versão, Windows, ID da licença, programa escolhido, últimos registos e envios falhados.",
            Ui.Info, Ui.InfoBg, cw, "🔒"));

        var actions = Ui.Row();
        actions.Controls.Add(Ui.Btn("Enviar à FENVETO", true, (s, _) => Fire(async () =>
        {
            // Requires at least 10 characters after trimming, then a valid email, before anything
            // is posted.
            if (msg.Text.Trim().Length < 10) { Main.Toast("Escreva pelo menos 10 caracteres na descrição.", false); return; }
            if (!ContactInfo.IsValidEmail(contact.Text))
            {
                Main.Toast("Indique um email válido para a FENVETO lhe responder (ex.: nome@empresa.pt).", false);
                contact.Focus();
                return;
            }
            ((Button)s).Enabled = false;
            var typeC = types.Controls.OfType<RadioButton>().First(r => r.Checked);
            string typeLabel = typeC.Text;
            // The name box fills both installerName and contactName, and all attachments go as
            // base64 strings.
            JsonNode? res = await Api.Post("report", new
            {
                type = typeLabel,
                message = msg.Text.Trim(),
                installedBy = radios.First(r => r.Item2.Checked).Item1,
                installerName = name.Text.Trim(),
                contactName = name.Text.Trim(),
                contact = contact.Text.Trim(),
                saveContact = keep.Checked,
                attachments = this.atts.Select(a => new { name = a.Item1, data = Convert.ToBase64String(a.Item2) }),
            });
            ((Button)s).Enabled = true;
            // A null reply is handled as the local service being unreachable, so the flow falls
            // back to a prefilled email.
            if (res == null)
            {
                // Serviço do Connector indisponível: a forma ideal é o email manual.
                Mailto(msg.Text, typeLabel, diag, serviceDown: true);
                return;
            }
            // The report counts as sent only when "sent" is literally true; a missing field counts
            // as not sent.
            bool sent = res["sent"]?.GetValue<bool>() == true;
            string number = res["number"]?.ToString() ?? "";
            if (sent)
            {
                MessageBox.Show($"Report enviado. Obrigado!\n\nNúmero do report: {number}\n\nIndique este número se falar connosco (suporte@helpdesk.example).",
                    "Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Emptying the list makes the next visit attach a fresh screenshot.
                this.atts.Clear();
                Main.Go("painel");
            }
            else if (number.StartsWith("Q-"))
            {
                // Ficou na fila, a enviar sozinho.
                if (MessageBox.Show($"Sem ligação à FENVETO neste momento.\n\nNúmero provisório: {number}\nO report fica guardado e é enviado sozinho quando houver internet.\n\nQuer enviar já por email para suporte@helpdesk.example?",
                    "Reports", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenUrl(res["mailto"]?.ToString() ?? "");
                this.atts.Clear();
                Main.Go("painel");
            }
            else
            {
                // In the remaining failure case the attachments are kept and the mailto link from
                // the reply is opened.
                MessageBox.Show((res["message"]?.ToString() ?? "Não foi possível enviar.") + "\n\nO que fazer: envie por email para suporte@helpdesk.example — abrimos o email já preenchido.",
                    "Reports", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                OpenUrl(res["mailto"]?.ToString() ?? "");
            }
        })));
        // Uses the diagnostics captured when the page was built, not a fresh copy.
        actions.Controls.Add(Ui.Btn("Enviar por email", false, (_, _) =>
            Mailto(msg.Text, types.Controls.OfType<RadioButton>().First(r => r.Checked).Text, diag)));
        card.Body.Controls.Add(actions);

        Add(card);
        ResumeLayout();
    }

    /// <summary>
    /// Name and email come from the saved contact info, not from the text boxes, and no attachments
    /// are included.
    /// </summary>
    private void Mailto(string message, string type, string diag, bool serviceDown = false)
    {
        if (serviceDown)
            MessageBox.Show("O serviço do Connector não respondeu. Vamos abrir um email para suporte@helpdesk.example já preenchido; anexe a captura de ecrã se quiser.",
                "Reports");
        var c = ContactInfo.Load();
        string? uri = ReportService.MailtoUri(new ReportRequest { Type = type, Message = message, Diagnostics = diag, Contact = c.Email, ContactName = c.Name });
        OpenUrl(uri);
    }

    /// <summary>
    /// An empty address is ignored; the link opens through the shell, and any error from
    /// Process.Start is swallowed, so a missing mail client fails silently.
    /// </summary>
    private static void OpenUrl(string u)
    {
        if (u == "") return;
        try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { /* sem mail configurado */ }
    }
}
