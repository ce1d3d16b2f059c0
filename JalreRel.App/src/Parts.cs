/*
 * Builds the shared Windows Forms blocks that the settings pages combine: a clickable list of
 * profile cards, the result view of a connection test, the terminal pairing panel with QR code and
 * one-time code, a network and firewall card, and a settings form generated from a profile's
 * setting definitions. The view methods only read what they are given, either a TestResult or
 * JsonNode status objects whose missing keys fall back to defaults, and they report actions back
 * through the callbacks passed in. SettingsEditor is built through its async Create, which lays
 * out one input per setting and remembers it by key. Save later reads those same inputs back,
 * stores secrets through AdminClient, and writes the rest into the ConnectorConfig before saving
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalreRel.Core;
using JalreRel.Core.Profiles;

namespace JalreRel.App;

/// <summary>Blocos de interface partilhados pelas páginas da app: escolha do programa, teste, QR, rede e definições.</summary>
public static class Parts
{
    /// <summary>Aviso exibido antes de um perfil ainda em curso.</summary>
    public const string DevNote =
        "Integração em desenvolvimento: está a ser finalizada e é ajustada a cada cliente com a FENVETO. "
      + "Contacte suporte@fornecedor.example antes de a usar em produção.";

    /// <summary>Etiqueta e cores do estado de um perfil.</summary>
    public static (string Text, Color Fg, Color Bg) VerificationBadge(ErpProfile p) => p.Verification switch
    {
        Verification.Verificado => ("Verificado", Ui.Ok, Ui.OkBg),
        Verification.BestEffort => ("A confirmar com o seu programa", Ui.Warn, Ui.WarnBg),
        _ => ("Em desenvolvimento", Ui.Error, Ui.ErrorBg),
    };

    /// <summary>Cor de marca de cada programa, para a lista de escolha. São apenas as cores reconhecíveis de cada marca; o texto dentro é branco em todos.</summary>
    public static Color BrandColor(string id) => id switch
    {
        "moloni" => Color.FromArgb(0, 140, 150),
        "vendus" => Color.FromArgb(0, 120, 200),
        "sage50c" or "sage" or "sageretail" => Color.FromArgb(0, 130, 70),
        "phc" or "phccs" or "phcgo" => Color.FromArgb(180, 30, 50),
        "primavera" => Color.FromArgb(0, 90, 160),
        "netbo" => Color.FromArgb(13, 54, 106),
        "sap" or "sapb1" => Color.FromArgb(0, 125, 190),
        "toconline" => Color.FromArgb(0, 150, 90),
        "eticadata" => Color.FromArgb(200, 80, 0),
        "as400" => Color.FromArgb(80, 80, 90),
        _ => Ui.Navy,
    };

    /// <summary>Bloco com as iniciais do programa e a cor da marca.</summary>
    public static Control BrandMark(ErpProfile p)
    {
        // A profile still in development always gets the muted colour, whatever its id, so only
        // finished profiles show a brand colour; unknown ids fall back to navy inside BrandColor.
        var c = p.InDevelopment ? Ui.Muted : BrandColor(p.Id);
        // Fixed 48×48 square with the profile's initials centred; the right margin keeps it apart
        // from the name column placed beside it in the Picker card header.
        return new Label
        {
            Text = p.Initials,
            Font = new Font(Ui.FB.FontFamily, 11f, FontStyle.Bold),
            ForeColor = Color.White, BackColor = c,
            Size = new Size(48, 48), TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 0, 10, 0),
        };
    }

    /// <summary>Lista de programas para escolher, com marca, canal e subtítulo.</summary>
    public static Control Picker(int width, string selected, Action<ErpProfile> onPick)
    {
        // Cards flow left to right and wrap at the given width; ProfileCatalog.All sets the card
        // order.
        var flow = Ui.Row();
        flow.MaximumSize = new Size(width, 0);
        // Aims for three cards per row after 36 pixels of margins, but never narrower than 240:
        // width 900 gives (900-36)/3 = 288, while width 600 gives 188, which is raised to 240, so
        // fewer cards fit per row.
        var cw = Math.Max(240, (width - 36) / 3);
        foreach (var p in ProfileCatalog.All)
        {
            // The selected profile is marked only by the card's border and background colours; the
            // comparison with the selected id is exact and case-sensitive.
            var sel = p.Id == selected;
            var card = Ui.Card(cw, sel ? Ui.Navy : Ui.Line, sel ? Ui.SelBg : Color.White);
            card.Cursor = Cursors.Hand;
            var head = Ui.Row();
            head.WrapContents = false;
            head.Controls.Add(BrandMark(p));
            var txt = Ui.Col();
            txt.Controls.Add(Ui.L(p.Name, Ui.FB, null));
            txt.Controls.Add(Ui.L(p.Channel, Ui.FS, Ui.Muted));
            head.Controls.Add(txt);
            card.Body.Controls.Add(head);
            // The subtitle wraps 36 pixels inside the card width.
            card.Body.Controls.Add(Ui.Wrap(p.Subtitle, cw - 36, Ui.FS, Ui.Muted));
            var (vt, vfg, vbg) = VerificationBadge(p);
            var b = Ui.Badge(vt, vfg, vbg);
            b.Margin = new Padding(0, 2, 0, 0);
            card.Body.Controls.Add(b);
            // Clicks on the card or on any nested control report the same profile, because child
            // labels receive their own clicks and would otherwise swallow them.
            card.Click += (s, e) => onPick(p);
            // Must run after every child is added: Descend walks only the controls present at this
            // moment, so anything added to the card later would not pick the profile.
            foreach (var child in Descend(card)) child.Click += (s, e) => onPick(p);
            flow.Controls.Add(card);
        }
        return flow;
    }

    /// <summary>
    /// Yields every descendant of c depth first, each control before its own children; c itself is
    /// not included, and a control with no children yields nothing.
    /// </summary>
    public static IEnumerable<Control> Descend(Control c)
    {
        foreach (Control x in c.Controls)
        {
            yield return x;
            foreach (var d in Descend(x)) yield return d;
        }
    }

    /// <summary>Resultado do teste, com cada verificação separada e o bilhete de pedido modelo quando existe.</summary>
    public static Control TestView(TestResult? r, int width, string? connError = null)
    {
        // The result is a vertical column: one row per check, then a summary box, then the
        // optional preview.
        var box = Ui.Col();
        // A null result means the service could not be reached; connError, shown as empty text
        // when null, is appended to the message and no steps are drawn.
        if (r == null)
        {
            box.Controls.Add(Ui.Box($"Não foi possível falar com o serviço do Connector. {connError}\nO que fazer: abra o Diagnóstico.", Ui.Error, Ui.ErrorBg, width, "✕"));
            return box;
        }
        foreach (var s in r.Steps)
        {
            var row = Ui.Row();
            row.WrapContents = false;
            // Ui.StateStyle turns each step's pass or fail into the mark text and colours shown in
            // the small square.
            var (m, mfg, mbg) = Ui.StateStyle(s.Ok);
            row.Controls.Add(new Label
            {
                Text = m, Font = Ui.FB, ForeColor = mfg, BackColor = mbg,
                Size = new Size(26, 26), TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 2, 10, 2),
            });
            // Text wraps 50 pixels short of the width, leaving room for the 26-pixel mark and its
            // margins.
            row.Controls.Add(Ui.Wrap(s.Text, width - 50));
            box.Controls.Add(row);
        }
        // Only one summary appears: success when the whole test passed, otherwise the suggested
        // fix, and nothing at all when the test failed with an empty Fix.
        if (r.Ok)
            box.Controls.Add(Ui.Box("Ligação ao programa a funcionar.", Ui.Ok, Ui.OkBg, width, "✓"));
        else if (r.Fix != "")
            box.Controls.Add(Ui.Box("O que fazer: " + r.Fix, Ui.Warn, Ui.WarnBg, width, "!"));
        // The preview box is read-only, unwrapped and monospaced so column alignment in the sample
        // is kept, with scroll bars for long lines.
        if (r.Preview != "")
        {
            box.Controls.Add(Ui.L("Exemplo do que será criado no programa:", Ui.FB, null));
            box.Controls.Add(new TextBox
            {
                Text = r.Preview, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Font = Ui.FMono, Width = width, Height = 120, BackColor = Color.White,
            });
        }
        return box;
    }

    /// <summary>QR + código numérico + IPs, para ligar um terminal.</summary>
    public static Control QrView(JsonNode? st, int width, Action onNewCode)
    {
        // Row with the QR on the left and the instructions column on the right; wrapping is off so
        // the two stay side by side.
        var line = Ui.Row();
        line.WrapContents = false;
        // A null status means the service did not answer, so only the error box is shown and no QR
        // is drawn.
        if (st == null)
        {
            line.Controls.Add(Ui.Box("O serviço do Connector não está a funcionar, por isso não há QR. Carregue em «Reparar serviço» no topo.", Ui.Error, Ui.ErrorBg, width, "✕"));
            return line;
        }
        // A missing qr key makes the QR from an empty string; the picture is zoomed into a fixed
        // 300×300 square.
        var pic = new PictureBox
        {
            Image = Ui.Qr(st["qr"]?.ToString() ?? "", 8),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(300, 300),
            BackColor = Color.White,
            Margin = new Padding(0, 0, 24, 0),
        };
        line.Controls.Add(pic);

        var side = Ui.Col();
        side.Controls.Add(Ui.L("Ligar um terminal", Ui.FH, Ui.Navy));
        foreach (var s in new[]
        {
            "1. No terminal (PDA/telemóvel Android), instale a app DC2 Inventory a partir de fornecedor.example/app.",
            "2. Ligue o terminal à mesma rede Wi-Fi deste PC.",
            "3. Abra a app e toque em «Ligar ao PC».",
            "4. Aponte para este QR. Pronto — não há nada para escrever.",
        })
            side.Controls.Add(Ui.Wrap(s, Math.Max(300, width - 340)));
        // If codeExpires is missing or cannot be parsed, the current time is shown instead.
        // ToLocalTime leaves a value parsed with a zone or offset as it is, and treats one without
        // a zone as UTC.
        var exp = DateTime.TryParse(st["codeExpires"]?.ToString(), out var x) ? x.ToLocalTime() : DateTime.Now;
        side.Controls.Add(Ui.L($"Código de uso único: {st["code"]}  ·  válido até {exp:HH:mm}", Ui.FB, Ui.Navy));
        // The ips array is joined with commas; a missing or non-array ips leaves that part empty,
        // and a missing pcName, code or port shows as empty text.
        side.Controls.Add(Ui.L($"Este PC: {st["pcName"]}  ·  {string.Join(", ", (st["ips"] as JsonArray)?.Select(x => x?.ToString()) ?? Enumerable.Empty<string?>())}  ·  porta {st["port"]}", Ui.FS, Ui.Muted));
        // Lower-cased before grouping so the text reads the same whatever case the service sends.
        var fp = (st["fingerprint"]?.ToString() ?? "").ToLowerInvariant();
        // Fingerprints shorter than 16 characters are not shown at all.
        if (fp.Length >= 16)
        {
            // grupos de 4 caracteres
            var parts = string.Join("  ", Enumerable.Range(0, fp.Length / 4).Select(i => fp.Substring(i * 4, 4)));
            // Only whole groups are kept: a 64-character fingerprint gives 16 groups of 4, and any
            // characters past the last full group are left out.
            side.Controls.Add(Ui.Wrap("Impressão digital (para ligar sem câmara, confira no terminal): " + parts, Math.Max(300, width - 340), Ui.FS, Ui.Muted));
        }
        side.Controls.Add(Ui.Wrap("Sem câmara: no terminal, em Ligar ao PC, escreva o IP, a porta, o código de 6 dígitos e confirme que a impressão digital é a mesma.", Math.Max(300, width - 340), Ui.FS, Ui.Muted));
        // The button only calls onNewCode; this method does not redraw the code itself.
        side.Controls.Add(Ui.Btn("Gerar novo código", false, (_, _) => onNewCode()));
        line.Controls.Add(side);

        return line;
    }

    /// <summary>Ligação na rede: IPs, porta, escuta e firewall, com o que reparar.</summary>
    public static Control NetworkCard(JsonNode? n, int width, Action onRepair, Action onTest)
    {
        // The card title is always shown; without a status object the card only asks to start the
        // service and has no buttons.
        var card = Ui.Card(width);
        card.Body.Controls.Add(Ui.L("Ligação a este PC", Ui.FH, Ui.Navy));
        if (n == null)
        {
            card.Body.Controls.Add(Ui.Wrap("Não consegui ler o estado da rede. Inicie o serviço do Connector.", width - 40, Ui.FS, Ui.Muted));
            return card;
        }
        // Blank entries are dropped before joining, so an empty or all-blank list counts as no
        // address found.
        var ips = string.Join(", ", (n["ips"] as JsonArray)?.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)) ?? Enumerable.Empty<string?>());
        // Missing values fall back: port to 8765, the listen text to listenAddresses, then listen,
        // then a dash, and each flag to false.
        var port = n["port"]?.ToString() ?? PortPicker.Default.ToString();
        var listen = n["listenAddresses"]?.ToString() ?? n["listen"]?.ToString() ?? "—";
        var any = n["listenAny"]?.GetValue<bool>() ?? false;
        var loopOnly = n["listenLoopbackOnly"]?.GetValue<bool>() ?? false;
        var fw = n["firewallOk"]?.GetValue<bool>() ?? false;
        var detail = n["firewallDetail"]?.ToString() ?? "";

        card.Body.Controls.Add(Ui.Wrap("IPs da LAN: " + (string.IsNullOrWhiteSpace(ips) ? "nenhum encontrado — ligue o PC ao Wi-Fi ou cabo da loja" : ips), width - 40));
        // The listen line uses the warning colour unless the service reports listening on all
        // interfaces and not loopback only; the loopback note is added only when listenAny is
        // false.
        card.Body.Controls.Add(Ui.Wrap("Porta: " + port + "  ·  A escuta: " + listen
            + (any ? " (todas as interfaces)" : loopOnly ? " (só neste PC — o telemóvel não chega)" : ""), width - 40, Ui.FS, any && !loopOnly ? Ui.Muted : Ui.Error));
        // A missing firewallOk counts as not working, so the firewall line then turns to the
        // warning colour.
        card.Body.Controls.Add(Ui.Wrap("Firewall: " + (detail.Length > 0 ? detail : "estado desconhecido"), width - 40, Ui.FS, fw ? Ui.Muted : Ui.Error));

        var row = Ui.Row();
        row.Controls.Add(Ui.Btn("Testar ligação", false, (_, _) => onTest()));
        // The flag given to Ui.Btn is true only when firewallOk is false or missing, so this
        // button's look follows the firewall state while the test button stays fixed.
        row.Controls.Add(Ui.Btn("Reparar firewall", !fw, (_, _) => onRepair()));
        card.Body.Controls.Add(row);
        return card;
    }

    /// <summary>Formulário gerado a partir das definições do perfil.</summary>
    public sealed class SettingsEditor
    {
        /// <summary>Campos que saem do formulário principal do assistente.</summary>
        static readonly HashSet<string> AdvancedKeys = new(StringComparer.OrdinalIgnoreCase)
            { "delimiter", "decimal", "header", "encoding", "extension", "format" };

        /// <summary>
        /// Profile whose settings are edited; its Settings list drives both the layout in Create
        /// and the order of checks in Save.
        /// </summary>
        private readonly ErpProfile p;
        /// <summary>
        /// Config object that Save updates in place and then sends to the service.
        /// </summary>
        private readonly ConnectorConfig cfg;
        /// <summary>
        /// One input per setting key, filled by AddFields and read back by Save; Save expects every
        /// key of the profile's settings to be present here.
        /// </summary>
        private readonly Dictionary<string, Control> fields = new();

        public Control View { get; }

        /// <summary>
        /// Private so that an editor only exists through Create, which fills fields before
        /// returning it.
        /// </summary>
        private SettingsEditor(ErpProfile p, ConnectorConfig cfg, Control view)
        {
            this.p = p; this.cfg = cfg; View = view;
        }

        /// <summary>
        /// Builds the column in order: a warning for in-development or check-with-vendor profiles,
        /// a note when there are no settings, the basic fields, then the advanced ones. It is async
        /// because Secret fields ask the service whether a value is already stored.
        /// </summary>
        public static async Task<SettingsEditor> Create(AdminClient api, ErpProfile p, ConnectorConfig cfg, int width)
        {
            var col = Ui.Col();
            var ed = new SettingsEditor(p, cfg, col);
            if (p.InDevelopment)
            {
                col.Controls.Add(Ui.Box(DevNote, Ui.Error, Ui.ErrorBg, width, "⚠"));
            }
            else if (p.Verification == Verification.BestEffort)
                col.Controls.Add(Ui.Box("Este perfil segue o formato de importação documentado pelo fabricante. Na primeira utilização confirme com «Testar» e um documento de ensaio.", Ui.Warn, Ui.WarnBg, width, "!"));
            if (p.Settings.Count == 0)
                col.Controls.Add(Ui.L("Este programa não precisa de dados extra. Pode continuar.", Ui.F, Ui.Muted));

            // Splitting keeps each setting's order within its group; advanced keys are those in
            // AdvancedKeys, compared ignoring case.
            var basic = p.Settings.Where(x => !IsAdvanced(x.Key)).ToList();
            var extra = p.Settings.Where(x => IsAdvanced(x.Key)).ToList();
            await AddFields(ed, api, p, cfg, col, basic, width);
            // The advanced heading and its note appear only when at least one advanced setting
            // exists.
            if (extra.Count > 0)
            {
                col.Controls.Add(Ui.L("Opções avançadas (só mude se o seu programa pedir outro formato)", Ui.FB, Ui.Muted));
                col.Controls.Add(Ui.Wrap("Os valores já escolhidos servem na maior parte dos casos. Não precisa de os alterar se não tiver a certeza.", width, Ui.FS, Ui.Muted));
                await AddFields(ed, api, p, cfg, col, extra, width);
            }
            return ed;
        }

        private static bool IsAdvanced(string key) => AdvancedKeys.Contains(key);

        /// <summary>Ajuda por baixo de cada campo: a do perfil, ou onde encontrar o dado no programa.</summary>
        private static string HelpOf(SettingDef s)
        {
            // Help written in the profile wins; otherwise a generic text is chosen by the
            // lower-cased key, and an unknown key gives an empty string, which AddFields treats as
            // no help line.
            if (!string.IsNullOrWhiteSpace(s.Help)) return s.Help;
            return s.Key.ToLowerInvariant() switch
            {
                "export_dir" => "Onde encontrar: escolha uma pasta neste PC (é criada automaticamente). É nesta pasta que o Connector deixa o ficheiro para o seu programa importar.",
                "articles_file" => "Onde encontrar: no seu programa, exporte a lista de artigos para um ficheiro CSV (código, código de barras, descrição, preço e stock) e indique aqui esse ficheiro.",
                "orders_purchase_dir" or "orders_sale_dir" => "Onde encontrar: pasta onde o seu programa deixa as encomendas em CSV, se usar receção ou picking por encomenda. Pode deixar vazio.",
                "username" or "user" or "email" => "Onde encontrar: o mesmo email ou utilizador com que entra no programa de faturação.",
                "client_secret" or "password" => "Onde encontrar: a mesma palavra-passe (ou código secreto) do programa. Fica guardada em segurança no Windows, não no ecrã.",
                "client_id" or "developer_id" => "Onde encontrar: no site do programa, normalmente em Definições ou Developers. Copie o identificador que o programa lhe deu.",
                "company_id" or "company" => "Onde encontrar: no programa, o número ou o nome da empresa. Pode deixar vazio para usar a primeira empresa da conta.",
                "warehouse" or "warehouse_id" => "Onde encontrar: no programa, o armazém por omissão. Pode deixar vazio.",
                "document_set_id" or "serie" => "Onde encontrar: no programa, a série de documentos. Pode deixar vazio para usar a primeira série.",
                "base_url" or "instance" or "host" or "api_url" or "url" or "server" => "Onde encontrar: o endereço do programa (peça ao seu contabilista ou veja em Definições do programa). Começa normalmente por https://.",
                "company_db" or "database" => "Onde encontrar: o nome da base de dados da empresa no programa.",
                "token" or "api_key" => "Onde encontrar: no programa, em Definições ou Integrações, copie a chave de API.",
                "delimiter" => "Carácter que separa as colunas do ficheiro. Só mude se o seu programa não usar o valor já escolhido.",
                "decimal" => "Ponto ou vírgula nos números. Só mude se o seu programa pedir o outro.",
                "header" => "A maior parte dos programas espera a primeira linha com os nomes das colunas.",
                "encoding" => "Windows-1252 é o habitual em programas portugueses. UTF-8 é o habitual em programas recentes.",
                "extension" or "format" => "O tipo de ficheiro que o seu programa sabe importar.",
                _ => "",
            };
        }

        /// <summary>Acrescenta um campo por definição, com a ajuda e a linha de aviso por baixo.</summary>
        private static async Task AddFields(SettingsEditor ed, AdminClient api, ErpProfile p, ConnectorConfig cfg, Control col, List<SettingDef> list, int width)
        {
            foreach (var s in list)
            {
                // Required settings get an asterisk after their label.
                col.Controls.Add(Ui.L(s.Label + (s.Required ? " *" : ""), Ui.FB, null));
                // DisplayValue gives the current value placed in the input; Secret fields never
                // use it, so a stored password is not put on screen.
                var cur = ProfileContext.DisplayValue(cfg, s);
                Control input;
                switch (s.Kind)
                {
                    case SettingKind.Select:
                        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Math.Min(420, width), Font = Ui.F };
                        // A null option list gives an empty drop-down.
                        cb.Items.AddRange(s.Options ?? Array.Empty<string>());
                        cb.SelectedItem = cur;
                        // When the current value is not among the options, nothing is selected and
                        // the first option is chosen instead; with no options the box stays empty
                        // and Value reads an empty string.
                        if (cb.SelectedIndex < 0 && cb.Items.Count > 0) cb.SelectedIndex = 0;
                        input = cb;
                        break;
                    case SettingKind.Check:
                        // Only the exact texts 1 and true count as checked; Value writes the box
                        // back as 1 or 0, so a stored true becomes 1 after saving.
                        input = new CheckBox { Text = "Sim", Checked = cur == "1" || cur == "true", AutoSize = true, Font = Ui.F };
                        break;
                    case SettingKind.Secret:
                        var has = false;
                        // Asks the service whether a secret is stored under the profile id, a dot
                        // and the key; if the call throws, the error goes to
                        // Program.HandleUiException and the field is shown as if nothing were
                        // stored.
                        try { has = await api.SecretSet(p.Id + "." + s.Key); }
                        catch (Exception ex) { Program.HandleUiException("Assistente.SecretSet " + s.Key, ex, false); }
                        input = new TextBox { UseSystemPasswordChar = true, Width = Math.Min(420, width), Font = Ui.F,
                            PlaceholderText = has ? "•••••••• (já guardada — escreva só para mudar)" : "" };
                        break;
                    case SettingKind.Folder or SettingKind.File:
                        var line = Ui.Row();
                        line.WrapContents = false;
                        // The text box is 120 pixels narrower than other inputs to leave room for
                        // the browse button in the same row.
                        var tb = new TextBox { Text = cur, Width = Math.Min(420, width - 120), Font = Ui.F, Name = "tb" };
                        // The setting kind is copied to a local so the button's handler chooses
                        // between folder and file dialog for this field.
                        var kind = s.Kind;
                        line.Controls.Add(tb);
                        line.Controls.Add(Ui.Btn("Procurar…", false, (_, _) =>
                        {
                            if (kind == SettingKind.Folder)
                            {
                                // Dialogs start from whatever is typed in the box and write the
                                // chosen path back only when confirmed with OK.
                                using var dlg = new FolderBrowserDialog { SelectedPath = tb.Text, Description = s.Label };
                                if (dlg.ShowDialog() == DialogResult.OK) tb.Text = dlg.SelectedPath;
                            }
                            else
                            {
                                using var dlg = new OpenFileDialog { Title = s.Label, FileName = tb.Text };
                                if (dlg.ShowDialog() == DialogResult.OK) tb.Text = dlg.FileName;
                            }
                        }));
                        input = line;
                        break;
                    default:
                        input = new TextBox { Text = cur, Width = Math.Min(420, width), Font = Ui.F,
                            PlaceholderText = s.Required ? "Obrigatório" : "Opcional" };
                        break;
                }
                // Registered under the setting key; a later setting with the same key replaces the
                // earlier input in this dictionary.
                ed.fields[s.Key] = input;
                col.Controls.Add(input);
                var help = HelpOf(s);
                if (help != "") col.Controls.Add(Ui.Wrap(help, width, Ui.FS, Ui.Muted));
                // Hidden warning line under each field, shown by HookSafeTyping only when
                // validation returns a hint.
                var hintLabel = Ui.L("", Ui.FS, Ui.Error);
                hintLabel.Visible = false;
                hintLabel.MaximumSize = new Size(width, 0);
                hintLabel.AutoSize = true;
                col.Controls.Add(hintLabel);
                // Check boxes get no hint handlers, since they contain no text box and are not
                // combo boxes.
                HookSafeTyping(p.Id, s.Key, input, hintLabel);
            }
        }

        /// <summary>Dicas enquanto se escreve. Um erro na validação mostra um aviso e não fecha a janela.</summary>
        private static void HookSafeTyping(string profileId, string key, Control input, Label hint)
        {
            void Show(string? msg)
            {
                // A null or blank hint clears the text and hides the label.
                hint.Text = msg ?? "";
                hint.Visible = !string.IsNullOrWhiteSpace(msg);
            }
            void Safe(Action a)
            {
                // Any exception from validation is logged through Program.HandleUiException and
                // turned into a hint, so typing can continue in the open form.
                try { a(); }
                catch (Exception ex) { Program.HandleUiException("Assistente.campo " + key, ex, false); Show("Não foi possível validar este campo. Pode continuar a escrever — a janela permanece aberta."); }
            }
            // TypedBoxes also finds the text box inside a Path or File row.
            foreach (var tb in TypedBoxes(input)) // caixas de texto, também dentro de uma linha com botão
            {
                // The policy is asked again on every text change and on leaving the field; each
                // answer's Hint replaces the previous one.
                tb.TextChanged += (s, e) => Safe(() => Show(WizardInputPolicy.OnTextChanged(profileId, key, tb.Text, true).Hint));
                tb.Leave += (s, e) => Safe(() => Show(WizardInputPolicy.OnLeave(profileId, key, tb.Text, true).Hint));
            }
            if (input is ComboBox cb) // evento próprio
            {
                // Combo boxes are checked with the selected item's text instead, on selection
                // change and on leave.
                cb.SelectedIndexChanged += (s, e) => Safe(() => Show(WizardInputPolicy.OnTextChanged(profileId, key, cb.SelectedItem?.ToString(), true).Hint));
                cb.Leave += (s, e) => Safe(() => Show(WizardInputPolicy.OnLeave(profileId, key, cb.SelectedItem?.ToString(), true).Hint));
            }
        }

        static IEnumerable<TextBox> TypedBoxes(Control c)
        {
            // A text box is returned without searching inside it; other controls are searched
            // depth first.
            if (c is TextBox tb) { yield return tb; yield break; }
            foreach (Control x in c.Controls) foreach (var t in TypedBoxes(x)) yield return t;
        }

        /// <summary>
        /// Turns each input into the stored string: the selected option or empty, 1 or 0 for check
        /// boxes, trimmed text, and for a Path or File row the trimmed text of its first text box;
        /// any other control gives an empty string.
        /// </summary>
        private static string Value(Control c) => c switch
        {
            ComboBox cb => cb.SelectedItem?.ToString() ?? "",
            CheckBox ch => ch.Checked ? "1" : "0",
            // campo com botão lateral envolto numa linha, para ficarem alinhados
            FlowLayoutPanel fp => fp.Controls.OfType<TextBox>().FirstOrDefault()?.Text.Trim() ?? "",
            TextBox tb => tb.Text.Trim(),
            _ => "",
        };

        /// <summary>Guarda as palavras-passe no Windows e o resto na configuração. Devolve a mensagem de erro, ou null se correu bem.</summary>
        public async Task<string?> Save(AdminClient api)
        {
            // Settings are handled in profile order and the first problem stops the loop; values
            // already handled stay written into cfg and secrets already stored stay stored, while
            // the config is not saved.
            foreach (var s in p.Settings)
            {
                // Throws if a setting has no input in fields, which Create prevents by adding one
                // per setting.
                var v = Value(fields[s.Key]);
                if (s.Kind == SettingKind.Secret)
                {
                    // An empty secret is skipped, so leaving the box blank keeps the stored
                    // password; a null reply from SetSecret means it was not stored. Secrets are
                    // never written into cfg, and the Required check below does not apply to them.
                    if (v != "" && await api.SetSecret(p.Id + "." + s.Key, v) == null)
                        return "Não foi possível guardar a palavra-passe no Gestor de Credenciais do Windows. Confirme que o serviço está a funcionar.";
                    continue;
                }
                // Required is checked after trimming, so spaces alone count as empty.
                if (s.Required && v == "") return "Preencha «" + s.Label + "».";
                cfg.Settings[s.Key] = v;
            }
            // The chosen profile is recorded only when every setting passed.
            cfg.ProfileId = p.Id;
            // A null reply from SaveConfig counts as failure and api.LastError is added to the
            // message; any other reply gives null, meaning success.
            return await api.SaveConfig(cfg) == null ? "Não foi possível guardar: " + api.LastError : null;
        }
    }
}
