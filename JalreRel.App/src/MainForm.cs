/*
 * Hosts the main window: a side menu and a page host that swaps in a newly built page for each
 * key, a top bar with a licence pill and a repair button, and a service banner and an update
 * banner stacked above the page. Once the window is shown, a five-second timer calls Refresh.
 * Refresh polls the admin client for status, shows or collapses the service banner and repair
 * buttons, recolours the licence pill, re-evaluates the update notice and ticks the current page.
 * Update offers come from the status reply or from a direct check limited to once every six hours,
 * and PendingUpdate merges the two. Closing is intercepted so the window hides to the tray unless
 * an exit was requested, and launch arguments can instead render one page to a PNG and quit.
 */
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.App;

public sealed class MainForm : Form
{
    /// <summary>
    /// Public so that code holding this form can use the same client that Refresh polls for status.
    /// </summary>
    public readonly AdminClient Api = new();

    readonly Panel side, host, banner;
    readonly Label bannerText;
    readonly Button bannerBtn, topRepairBtn;
    /// <summary>
    /// Not readonly because BuildSide creates it rather than the constructor body. Refresh
    /// dereferences it without a null check, so BuildSide must run before the first Refresh.
    /// </summary>
    Button? sideRepairBtn;
    /// <summary>
    /// Clicking opens the settings page; Refresh rewrites its text and colours on every poll.
    /// </summary>
    readonly Label licPill = new() { AutoSize = true, Font = Ui.FB, ForeColor = Ui.Navy, BackColor = Ui.Cyan, Padding = new Padding(8, 4, 8, 4), Cursor = Cursors.Hand };
    readonly Label toast;
    /// <summary>
    /// Maps each page key to its side-menu button so Go can highlight the active one.
    /// </summary>
    readonly Dictionary<string, Button> nav = new();
    /// <summary>
    /// Factories rather than instances: every call to Go builds a fresh page and never reuses an
    /// earlier one.
    /// </summary>
    readonly Dictionary<string, Func<Page>> pages;
    /// <summary>
    /// Disposed and replaced on every Go; Refresh also awaits its Tick when it implements
    /// IAutoRefresh.
    /// </summary>
    Page current;
    /// <summary>
    /// Starts empty, so the first Go to the reports page always takes a capture.
    /// </summary>
    string currentKey = "";
    /// <summary>
    /// timer drives Refresh every 5 s once the window is shown; toastTimer collapses the toast 4.5
    /// s after the latest Toast call.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 }, toastTimer = new() { Interval = 4500 };
    readonly NotifyIcon tray = new();
    bool allowClose;                           // tem de ser true só quando o utilizador escolhe Sair no tabuleiro
    readonly Panel updBanner = new() { Dock = DockStyle.Top, Height = 0, BackColor = Ui.InfoBg };  // aviso de atualização por versão (servidor OU fallback directo)
    readonly Label updText = Ui.L("", Ui.FB, Ui.Navy, wrap: true);
    readonly ToolStripMenuItem trayUpdate = new("Atualizar agora") { Visible = false };     // entrada do tabuleiro para instalar sem abrir a janela
    UpdateInfo? directUpdate;                  // verificação directa, independente de o serviço estar vivo/actualizado
    /// <summary>
    /// MinValue lets the first non-forced direct check pass the six-hour limit.
    /// </summary>
    DateTime directCheckedUtc = DateTime.MinValue;
    bool remindedThisSession;                  // o aviso proactivo é mostrado no máximo uma vez por arranque
    /// <summary>
    /// Compared by exact string with the pending version, so a newer version shows the banner
    /// again. It is cleared when a reminder fires or when the update balloon is clicked.
    /// </summary>
    string hiddenUntilNextReminder = "";       // o utilizador clicou em "Lembrar mais tarde" nesta versão
    readonly System.Windows.Forms.Timer remindTimer = new() { Interval = 60 * 60 * 1000 }; // 1h: decide se é tarde para um novo empurrão

    /// <summary>
    /// Latest status reply, or null when the service did not answer. PendingUpdate reads its update
    /// node, and the Shown handler reads wizardDone from it.
    /// </summary>
    public JsonNode? Status { get; private set; }
    /// <summary>
    /// Set by Go just before it enters the reports page, so it holds the screen the user came from.
    /// </summary>
    public Image? LastScreenshot { get; private set; }

    /// <summary>
    /// Se isto não for um Connector mais antigo, o aviso NUNCA aparece — nem no arranque,
    /// nem na periodicidade, nem no tabuleiro.
    /// </summary>
    public UpdateInfo? PendingUpdate
    {
        get
        {
            UpdateInfo? upd = UpdateUi.FromNode(Status?["update"]);
            // The direct-check offer wins when there is no server offer or when its version
            // compares higher; for example, server 2.3.0 against direct 2.4.0 gives 2.4.0.
            if (directUpdate is not null &&
                (upd is null || Ver.Cmp(directUpdate.Version, upd.Version) > 0)) upd = directUpdate;
            // The winner is returned only if it is newer than the running version, so an equal or
            // older offer yields null and hides every notice.
            return upd is not null && upd.IsNewerThan(ConnectorEngine.Version) ? upd : null;
        }
    }

    /// <summary>
    /// wizard forces the wizard page at start-up; args carries the documentation-screenshot
    /// switches read in the Shown handler.
    /// </summary>
    public MainForm(bool wizard, string[] args = null)
    {
        // A null args becomes empty so that GetArg and Contains can run unguarded.
        args ??= Array.Empty<string>();
        Text = "RalnoTor";
        Width = 1180; Height = 780;
        MinimumSize = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ui.Bg;
        Font = Ui.F;
        // A failed extraction leaves the form's default icon; InitTray has its own fallback.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // The "pagamento" page has no side button, so only code that calls Go with that key can
        // reach it.
        pages = new()
        {
            ["painel"] = () => new DashboardPage(this),
            ["assistente"] = () => new WizardPage(this),
            ["historico"] = () => new HistoryPage(this),
            ["terminais"] = () => new TerminalsPage(this),
            ["programa"] = () => new ProfilePage(this),
            ["avancado"] = () => new AdvancedPage(this),
            ["diagnostico"] = () => new DiagnosticsPage(this),
            ["reports"] = () => new ReportsPage(this),
            ["definicoes"] = () => new SettingsPage(this),
            ["pagamento"] = () => new PaymentPage(this),
        };

        side = new Panel { Dock = DockStyle.Left, Width = 230, BackColor = Ui.Navy };
        BuildSide();

        // topo
        var top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
        var title = Ui.L("RalnoTor", Ui.FH, Ui.Navy); title.Location = new Point(24, 15);
        top.Controls.Add(title);
        topRepairBtn = Ui.Btn("Reparar serviço", true, (_, _) => RepairServiceAsync());
        topRepairBtn.Visible = false;
        top.Controls.Add(topRepairBtn);          // escondido salvo quando o serviço não responde
        licPill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        top.Controls.Add(licPill);
        // Keeps the pill 16 px from the right edge but never left of x 200. With a bar width of
        // 950 and a pill width of 120, the pill lands at x 814. The repair button sits 12 px left
        // of the pill but never over the title.
        top.Resize += (_, _) =>
        {
            licPill.Location = new Point(Math.Max(200, top.Width - licPill.Width - 16), 14);
            if (topRepairBtn.Visible)
                topRepairBtn.Location = new Point(Math.Max(title.Right + 16, licPill.Left - topRepairBtn.Width - 12), 8);
        };
        licPill.Click += (_, _) => Go("definicoes");
        top.Paint += (_, e) => { using var pen = new Pen(Ui.Line); e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1); };

        // Starts collapsed at height 0; Refresh opens it only when the service gives no status.
        banner = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Ui.ErrorBg };
        bannerText = Ui.L("", Ui.FB, Ui.Error, wrap: true);
        bannerBtn = Ui.Btn("Reparar serviço", true, (_, _) => RepairServiceAsync());
        var bannerRow = Ui.Row();
        bannerRow.WrapContents = true;
        bannerRow.Dock = DockStyle.Top;
        bannerRow.Padding = new Padding(16, 6, 16, 0);
        bannerRow.Controls.Add(bannerBtn);
        bannerRow.Controls.Add(Ui.Btn("Diagnóstico", false, (_, _) => Go("diagnostico")));
        // A maximum width of 900 with height 0 makes the label wrap and grow downward, and Refresh
        // sizes the banner from its PreferredSize.
        bannerText.MaximumSize = new Size(900, 0); bannerText.AutoSize = true; bannerText.Dock = DockStyle.Fill;
        bannerText.Padding = new Padding(16, 4, 16, 8);
        banner.Controls.Add(bannerText);
        banner.Controls.Add(bannerRow);

        BuildUpdateBanner();

        host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };

        // Ordem de inserção é a INVERSA da ordem visual (o Fill é atribuído
        // antes). host e toast (Bottom) ANTES dos painéis Top.
        toast = new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 0, Font = Ui.FB, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) };
        // One tick collapses the toast and stops, so each toast hides once.
        toastTimer.Tick += (_, _) => { toast.Height = 0; toastTimer.Stop(); };
        Controls.Add(host);
        Controls.Add(toast);
        Controls.Add(updBanner);
        Controls.Add(banner);
        Controls.Add(top);
        Controls.Add(side);

        // Refresh already catches its own errors; this handler also routes anything the await
        // throws to the UI exception handler instead of the message loop.
        timer.Tick += async (_, _) => { try { await Refresh(); } catch (Exception ex) { Program.HandleUiException("timer.Refresh", ex, false); } };
        InitTray();
        FormClosing += OnFormClosing;
        Shown += async (_, _) =>
        {
            try
            {
                // The first Refresh runs before the start page is chosen, so wizardDone is known
                // when Go is called.
                await Refresh();
                // Screenshot mode: "--shot path" plus optional "--step", "--text", "--autotest",
                // "--page" (default "painel") and "--delay" in ms (default 4000). For example,
                // "--shot a.png --page historico --delay 2000" saves the history page after 2 s.
                var shot = GetArg(args, "--shot");
                if (shot is not null)
                {
                    if (int.TryParse(GetArg(args, "--step"), out var st)) WizardPage.StartStep = st;
                    ReportsPage.DemoText = GetArg(args, "--text");
                    ProfilePage.AutoTest = args.Contains("--autotest");
                    Go(GetArg(args, "--page") ?? "painel");
                    // The delay gives the page's asynchronous Reload time to fill in before the
                    // capture.
                    await Task.Delay(int.TryParse(GetArg(args, "--delay"), out var d) ? d : 4000);
                    // Captura directa da janela (a Base já está renderizada)
                    using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        // Only the client area is drawn, so the PNG has no window frame. Under Mono
                        // DrawToBitmap paints only the form's own background, so there the client area
                        // is copied from the screen.
                        if (Type.GetType("Mono.Runtime") != null)
                            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                        else
                            DrawToBitmap(bmp, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                        bmp.Save(shot, ImageFormat.Png);
                    }
                    // The exit request comes before Application.Exit so that OnFormClosing treats
                    // the close as intentional and does not hide the window to the tray.
                    UiLifetime.RequestExit("captura de documentação");
                    Application.Exit();
                    // Returning here skips starting the timers, so no refresh or reminder fires
                    // during the exit.
                    return;
                }
                // The wizard opens when it is forced, or when wizardDone is not true. That
                // includes the case where the service did not answer and Status is null.
                Go(wizard || Status?["wizardDone"]?.GetValue<bool>() != true ? "assistente" : "painel");
                timer.Start();
                // verificação directa na origem, em segundo plano, já no arranque
                _ = CheckUpdatesDirect(false).ContinueWith(_ => BeginInvoke(() => ShowUpdateIfAny()), TaskScheduler.Default);
                // periodicidade: se fechado no tabuleiro não volta a abrir sozinho —
                // este temporizador é que reavalia e volta a empurrar, de forma moderada
                remindTimer.Tick += async (_, _) => { try { await CheckUpdatesDirect(false); ShowUpdateIfAny(); } catch (Exception ex) { Program.HandleUiException("remindTimer", ex, false); } };
                // Each hourly tick asks for a non-forced check, so CheckUpdatesDirect reaches the
                // network at most once every six hours. The other ticks only re-run
                // ShowUpdateIfAny against the cached result.
                remindTimer.Start();
            }
            catch (Exception ex) { Program.HandleUiException("Shown", ex, false); }
        };

        // Returns the value that follows key, or null when key is absent or is the last argument;
        // for example, ["--page"] gives null.
        static string? GetArg(string[] a, string key)
        {
            int i = Array.IndexOf(a, key);
            return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
        }
    }

    void InitTray()
    {
        // ícone: o do exe; se por algum motivo estiver vazio, usamos o ícone padrão da aplicação
        try { tray.Icon = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Falls back to the stock application icon when both sources give nothing, so the tray
        // icon is never blank.
        tray.Icon ??= SystemIcons.Application;
        tray.Text = "RalnoTor";
        // The icon is visible from start-up, not only after the window hides, so the tray menu is
        // always available.
        tray.Visible = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir o Connector", null, (_, _) => RestoreFromTray());
        // The window is restored first so the toasts and banners from the repair can be seen.
        menu.Items.Add("Reparar serviço", null, (_, _) => { RestoreFromTray(); _ = RepairServiceAsync(); });
        // The item stays hidden until ShowUpdateIfAny finds a pending update, and it re-reads that
        // update when clicked.
        trayUpdate.Click += (_, _) => { RestoreFromTray(); InstallPendingUpdate(); };
        menu.Items.Add(trayUpdate);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) =>
        {
            // Sair total: só aqui a janela pode realmente fechar
            UiLifetime.RequestExit("o utilizador escolheu Sair no tabuleiro");
            // allowClose is set before Close so that OnFormClosing lets this close through instead
            // of hiding to the tray.
            allowClose = true;
            Close();
        });
        tray.ContextMenuStrip = menu;

        tray.DoubleClick += (_, _) => RestoreFromTray();
        // Only balloons raised by ShowUpdateIfAny tag the tray with "update". Clicking one clears
        // the hidden version, so the banner reopens even after "Lembrar mais tarde".
        tray.BalloonTipClicked += (_, _) =>
        {
            // clicar no aviso de atualização abre o ecrã do Connector com o aviso visível
            if (tray.Tag as string == "update") { RestoreFromTray(); hiddenUntilNextReminder = ""; ShowUpdateIfAny(); }
        };
    }

    /// <summary>
    /// Builds the controls once; ShowUpdateIfAny fills in the text and colours and sets the height,
    /// which starts at 0.
    /// </summary>
    void BuildUpdateBanner()
    {
        var row = Ui.Row();
        row.WrapContents = true;
        row.Dock = DockStyle.Top;
        row.Padding = new Padding(16, 6, 16, 0);
        row.Controls.Add(Ui.Btn("Atualizar agora", true, (_, _) => InstallPendingUpdate()));
        // Reads PendingUpdate when clicked, and uses a warning icon when the update is a fix or
        // mandatory.
        row.Controls.Add(Ui.Btn("Ver o que muda", false,
            (_, _) => { var upd = PendingUpdate; if (upd != null) MessageBox.Show(UpdateNotice.Banner(upd, ConnectorEngine.Version), $"RalnoTor · {UpdateNotice.Title(upd)}",
                MessageBoxButtons.OK, upd.Fix || upd.Mandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Information); }));
        // Stores the current pending version as hidden. A later, different version no longer
        // matches, so its banner shows again.
        row.Controls.Add(Ui.Btn("Lembrar mais tarde", false, (_, _) => { hiddenUntilNextReminder = PendingUpdate?.Version ?? ""; ShowUpdateIfAny(); }));
        updText.MaximumSize = new Size(900, 0); updText.AutoSize = true; updText.Dock = DockStyle.Fill;
        updText.Padding = new Padding(16, 4, 16, 8);
        updBanner.Controls.Add(updText);
        updBanner.Controls.Add(row);
    }

    /// <summary>
    /// Re-reads the merged offer when clicked, so a stale button or tray item only shows a toast
    /// when nothing newer exists.
    /// </summary>
    void InstallPendingUpdate()
    {
        var upd = PendingUpdate;
        if (upd is null) { Toast("Tem a versão mais recente."); return; }
        UpdateUi.Install(this, UpdateUi.ToNode(upd));
    }

    /// <summary>
    /// Verificação directa na origem, independente do serviço, para que o aviso de atualização
    /// apareça mesmo quando o serviço não responde ou está desactualizado.
    /// </summary>
    public async Task CheckUpdatesDirect(bool force = true)
    {
        try
        {
            // A non-forced call within six hours of the last attempt returns before reading the
            // config. If the last attempt was at 10:00, a call at 15:59 returns and a call at
            // 16:00 proceeds.
            if (!force && DateTime.UtcNow - directCheckedUtc < TimeSpan.FromHours(6)) return;
            var cfg = ConnectorConfig.Load(Paths.Config);
            // The config opt-out applies only to non-forced checks; a forced check always runs.
            if (!force && !cfg.CheckUpdates) return;
            // The time is stamped before the request, so a failed or timed-out check also counts
            // toward the six hours.
            directCheckedUtc = DateTime.UtcNow;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            try { JalreRel.Core.Profiles.Api.EnsureUserAgent(http); } catch { }
            // The result replaces the earlier one, null included, so a check that finds nothing
            // drops an older direct offer.
            directUpdate = await UpdateChecker.CheckAsync(http, ConnectorEngine.Version);
        }
        catch (Exception ex) { Log.Ui("Verificação de atualizações (interface): " + ex.Message); }
    }

    void ShowUpdateIfAny()
    {
        try
        {
            // PendingUpdate junta o update do servidor com o da verificação directa (a mais
            // moderna ganha). Se isto não for um Connector mais antigo, devolve nulo: sem banner, sem aviso.
            var upd = PendingUpdate;
            // The tray item follows the merged offer on every call, including every five-second
            // Refresh.
            trayUpdate.Visible = upd != null;
            if (upd == null) { updBanner.Height = 0; return; }

            trayUpdate.Text = "Atualizar agora (versão " + upd.Version + ")";
            bool urgent = upd.Fix || upd.Mandatory;
            updBanner.BackColor = urgent ? Ui.ErrorBg : Ui.InfoBg;
            updText.ForeColor = urgent ? Ui.Error : Ui.Navy;
            updText.Text = (urgent ? "⚠  " : "ℹ  ") + UpdateNotice.Banner(upd, ConnectorEngine.Version);
            // A version hidden through "Lembrar mais tarde" keeps the banner collapsed while the
            // tray item stays available.
            bool hidden = hiddenUntilNextReminder == upd.Version;
            // The height is at least 96 px, otherwise 52 plus the text height with a 28 px floor;
            // a text height of 60 gives 112.
            updBanner.Height = hidden ? 0 : Math.Max(96, 52 + Math.Max(28, updText.PreferredSize.Height));

            // Fechado no tabuleiro não volta a abrir sozinho: este empurrão volta a mostrar o aviso.
            // Decisão e estado estão em UpdateNotice e UpdateReminderState.
            var rs = UpdateReminderState.Load();
            // The decision uses this session's flag, the persisted last version and time, and the
            // current time, so the reminder repeats moderately across restarts.
            if (UpdateNotice.ShouldRemind(upd, ConnectorEngine.Version, !remindedThisSession, rs.LastVersion, rs.LastShownUtc, DateTime.UtcNow))
            {
                // The session flag blocks a second reminder in this run; clearing the hidden
                // version and setting the height force the banner open even if it was hidden.
                remindedThisSession = true;
                hiddenUntilNextReminder = "";
                updBanner.Height = Math.Max(96, 52 + Math.Max(28, updText.PreferredSize.Height));
                // The tag lets the BalloonTipClicked handler tell this balloon apart from the
                // hide-to-tray notice.
                tray.Tag = "update";
                tray.ShowBalloonTip(15000, UpdateNotice.Title(upd), UpdateNotice.ToastText(upd),
                    urgent ? ToolTipIcon.Warning : ToolTipIcon.Info);
                // The state is persisted so the next start-up's ShouldRemind sees when and for
                // which version this reminder was shown.
                new UpdateReminderState { LastVersion = upd.Version, LastShownUtc = DateTime.UtcNow }.Save();
                Log.Ui("Aviso de atualização mostrado: " + UpdateNotice.Title(upd));
            }
        }
        catch (Exception ex) { Program.HandleUiException("ShowUpdateIfAny", ex, false); }
    }

    void HideToTray()
    {
        Log.Ui("Janela escondida no tabuleiro do sistema (não fechou).");
        Hide();
        // The tray icon is made visible again so the hidden window can still be reached.
        tray.Visible = true;
        // Este aviso não é o da atualização: o clique nele não a mostra.
        tray.Tag = null;
        try { tray.ShowBalloonTip(2500, "RalnoTor", "O Connector continua disponível neste ícone junto ao relógio.", ToolTipIcon.Info); } catch { }
    }

    public void RestoreFromTray()
    {
        Show();
        // Show alone leaves a minimized window minimized, so the state is reset before it is
        // activated.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        Log.Ui("Janela reaberta a partir do tabuleiro.");
    }

    void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        var reason = e.CloseReason.ToString();
        // A close counts as intentional when any code requested an exit or the tray's Sair item
        // set allowClose.
        bool intentional = UiLifetime.ExitRequested || allowClose;
        // UiLifetime decides from the close reason's name and that flag; a refused close is
        // cancelled and the window hides instead.
        if (!UiLifetime.ShouldClose(reason, intentional))
        {
            e.Cancel = true;                 // nunca fecha por engano: vai para o tabuleiro
            Log.Ui(UiLifetime.Describe(reason, intentional, cancelled: true));
            HideToTray();
            return;
        }
        Log.Ui(UiLifetime.Describe(reason, intentional, cancelled: false));
        // The tray icon is removed on a real close so it does not linger after the process ends.
        try { tray.Visible = false; tray.Dispose(); } catch { }
    }

    /// <summary>
    /// Fire-and-forget entry point for code outside this form; errors are handled inside
    /// RepairServiceAsync.
    /// </summary>
    public void RequestRepair() => _ = RepairServiceAsync();

    async Task RepairServiceAsync()
    {
        try
        {
            // Reparar/iniciar serviço: o painel pode estar escondido no tabuleiro, por isso
            // garantimos que volta a aparecer durante a reparação.
            Log.Ui("Reparar/iniciar serviço pedido pelo utilizador. A janela permanece aberta e não fica bloqueada.");
            // Show brings the window back if it was hidden in the tray, so the progress toasts can
            // be seen.
            Show();
            Toast("A reparar o serviço…");
            bool ok = await AdminClient.StartServiceAsync(true);
            Api.Reset();
            // A false result is reported to the user as missing administrator authorisation.
            if (!ok) Toast("É preciso autorização de administrador para reparar o serviço. Sem ela o serviço não pode arrancar.", false);
            else Toast("Reparação concluída. A janela permanece aberta.");
            // The final Refresh updates the banner, buttons and pill to match the service state
            // after the attempt.
            await Refresh();
        }
        catch (Exception ex)
        {
            Program.HandleUiException("RepairService", ex, false);
            Toast("A reparação falhou, mas o Connector continua aberto. Veja Diagnóstico.", false);
        }
    }

    void BuildSide()
    {
        var logo = new PictureBox { Image = Ui.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Width = 120, Height = 44, Location = new Point(22, 18), BackColor = Color.White, Padding = new Padding(6) };
        side.Controls.Add(logo);

        var items = new[] {
            ("painel","Painel","▦"), ("assistente","Assistente","✦"), ("historico","Histórico","☰"),
            ("terminais","Terminais","▣"), ("programa","Programa de faturação","⚙"), ("avancado","Avançado","⇄"),
            ("diagnostico","Diagnóstico","✚"), ("reports","Reports","✉"), ("definicoes","Definições","⋯") };
        // Buttons start below the logo and are 42 px apart, with 12 px extra after "avancado".
        // painel sits at 84, avancado at 294 and diagnostico at 348.
        int y = 84;
        foreach (var (key, label, icon) in items)
        {
            var b = new Button { Text = $"  {icon}   {label}", TextAlign = ContentAlignment.MiddleLeft, Width = 230, Height = 42, Location = new Point(0, y), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Ui.Navy, Font = Ui.F, Cursor = Cursors.Hand, Padding = new Padding(14, 0, 0, 0) };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Ui.NavyDark;
            b.Click += (_, _) => Go(key);
            nav[key] = b; side.Controls.Add(b); y += 42;
            if (key == "avancado") y += 12;
        }
        // The button stays hidden until Refresh finds the service unreachable.
        sideRepairBtn = Ui.Btn("Reparar serviço", true, (_, _) => _ = RepairServiceAsync());
        sideRepairBtn.Visible = false;
        sideRepairBtn.Width = 198;
        sideRepairBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        side.Controls.Add(sideRepairBtn);      // escondido salvo quando o serviço não responde
        var foot = Ui.L($"Versão {ConnectorEngine.Version}\nAjuda: ajuda@suporte.example", Ui.FS, Color.FromArgb(184, 199, 218));
        foot.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;                                             // sempre visível colado ao fundo,
        side.Resize += (_, _) => LayoutFoot();                                                             // nunca por baixo do limite da janela
        LayoutFoot();
        side.Controls.Add(foot);
        // The footer sits 52 px above the bottom edge and the repair button 100 px above it, so
        // the button always stays above the footer as the panel resizes.
        void LayoutFoot()
        {
            foot.Location = new Point(22, side.Height - 52);
            sideRepairBtn.Location = new Point(16, side.Height - 100);
        }
    }

    public void Go(string key)
    {
        // The capture is taken only when arriving from another page, so reopening the reports page
        // does not overwrite it with itself.
        if (key == "reports" && currentKey != "reports") LastScreenshot = Capture();
        foreach (var (k, b) in nav)
        {
            // The "pagamento" key has no side button, so the loop exits before changing anything
            // and the previous highlight stays.
            if (key == "pagamento") break;
            b.BackColor = k == key ? Ui.NavyDark : Ui.Navy;
            b.Font = k == key ? Ui.FB : Ui.F;
            b.ForeColor = k == key ? Ui.Cyan : Color.White;
        }
        // The key must exist in pages; an unknown key throws here before the host is touched.
        var p = pages[key]();
        host.SuspendLayout();
        // The old page is disposed and removed inside a suspended layout, so only the new page is
        // laid out.
        current?.Dispose();
        host.Controls.Clear();
        host.Controls.Add(p);
        host.ResumeLayout();
        current = p; currentKey = key;
        _ = ReloadSafe(p);                 // crash de rede na página não derruba o formulário
    }

    static async Task ReloadSafe(Page p)
    {
        try { await p.Reload(); }
        catch (Exception ex) { Program.HandleUiException("Page.Reload", ex, false); }
    }

    public Image? Capture()
    {
        try
        {
            // Draws the whole form at its outer size. The caller owns the returned bitmap, and any
            // drawing failure yields null instead of an exception.
            var bmp = new Bitmap(Width, Height);
            // Under Mono DrawToBitmap paints only the form's own background: the window is copied
            // from the screen instead.
            if (Type.GetType("Mono.Runtime") != null)
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size);
            else
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            return bmp;
        }
        catch { return null; }
    }

    public async Task Refresh()
    {
        try
        {
            // A null Status means the service gave no answer; the branches below switch the UI
            // between its unreachable and reachable states.
            Status = await Api.Status();
            // Quando o serviço está parado a barra fica garantidamente visível (erro
            // explícito + "Reparar serviço" + Diagnóstico) — nunca só um label de estado.
            if (Status is null)
            {
                // The banner text comes from the OS service state plus a diagnosis of the client's
                // last error, with the licence treated as unknown.
                var view = ServiceBanner.For(AdminClient.ServiceState(), apiOk: false, diagnoseReason: ServiceEnsure.DiagnoseUnreachable(Api.LastError));
                bannerText.Text = view.Text;
                bannerBtn.Text = view.Button;
                topRepairBtn.Text = view.Button;
                sideRepairBtn.Text = view.Button;
                topRepairBtn.Visible = true;
                sideRepairBtn.Visible = true;
                // The banner is at least 88 px tall, or 52 plus the wrapped text height with a 28
                // px floor.
                banner.Height = Math.Max(88, 52 + Math.Max(28, bannerText.PreferredSize.Height));
                licPill.Text = view.Pill;
                licPill.BackColor = Ui.ErrorBg;
                licPill.ForeColor = Ui.Error;
                // a licença é a única que não aparece (não há resposta do serviço) — fica explícito em vez de enganar
            }
            else
            {
                banner.Height = 0;
                topRepairBtn.Visible = false;
                sideRepairBtn.Visible = false;
                var lic = Status["licence"];
                var state = lic?["state"]?.ToString();
                // A "teste" state with trialDaysLeft 7 shows "⧗ Teste: 7 dias"; an unknown state
                // shows its label, or "?" when there is none.
                licPill.Text = state switch
                {
                    "teste" => $"⧗ Teste: {lic?["trialDaysLeft"]} dias",
                    "ativa" => "✓ Licença ativa",
                    _ => $"Licença: {lic?["label"]?.ToString() ?? "?"}"
                };
                // "bloqueada" is red, "ativa" is green, and every other state keeps the neutral
                // cyan.
                licPill.BackColor = state == "bloqueada" ? Ui.ErrorBg : state == "ativa" ? Ui.OkBg : Ui.Cyan;
                licPill.ForeColor = state == "bloqueada" ? Ui.Error : state == "ativa" ? Ui.Ok : Ui.Navy;
            }
            // o texto da pílula da licença muda de largura: reposiciona-a e ao botão de reparar no topo
            if (licPill.Parent is { } topBar)
            {
                // The pill's width changes with its text, so it is re-anchored here; this path
                // keeps the repair button right of x 280.
                licPill.Location = new Point(Math.Max(200, topBar.Width - licPill.Width - 16), 14);
                if (topRepairBtn.Visible)
                    topRepairBtn.Location = new Point(Math.Max(280, licPill.Left - topRepairBtn.Width - 12), 8);
            }
            // The update notice is re-evaluated on every poll, while ShouldRemind limits how often
            // the balloon appears.
            ShowUpdateIfAny();
            // Pages that implement IAutoRefresh refresh on the same five-second cadence, after the
            // status has been updated.
            if (current is IAutoRefresh ar) await ar.Tick();
        }
        catch (Exception ex) { Program.HandleUiException("Refresh", ex, false); }
    }

    public void Toast(string text, bool ok = true)
    {
        toast.Text = (ok ? "✓  " : "✕  ") + text;
        toast.BackColor = ok ? Ui.OkBg : Ui.ErrorBg;
        toast.ForeColor = ok ? Ui.Ok : Ui.Error;
        toast.Height = 40;
        // Restarting the timer gives each toast a full 4.5 s, even when it replaces a toast that
        // is still showing.
        toastTimer.Stop(); toastTimer.Start();
    }
}
