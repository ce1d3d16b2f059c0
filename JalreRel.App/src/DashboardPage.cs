/*
 * Builds the dashboard page and stores the update-reminder state. UpdateReminderState writes and
 * reads a small JSON file under local application data, and any read or write error is swallowed.
 * DashboardPage.Tick clears the page and rebuilds every control from Main.Status each time it
 * runs. With no status it shows only a repair notice and button. Otherwise it adds summary cards,
 * an action row, an optional update banner, a contact notice and a recent-documents grid with
 * discard. Every action that changes data calls Tick again, so the page re-renders with fresh
 * counts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JalreRel.Core;
namespace JalreRel.App;

public sealed class UpdateReminderState
{
    /// <summary>
    /// Stays null until a value is assigned and saved.
    /// </summary>
    public DateTime? LastShownUtc { get; set; }

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENVETO", "DC2 Inventory Connector", "aviso_atualizacao.json");

    /// <summary>
    /// Returns a fresh default when the file is missing, unreadable or holds JSON null. Any
    /// exception is caught, so callers never see a failure.
    /// </summary>
    public static UpdateReminderState Load()
    {
        try
        {
            return !File.Exists(FilePath) ? new UpdateReminderState() : JsonSerializer.Deserialize<UpdateReminderState>(File.ReadAllText(FilePath)) ?? new UpdateReminderState();
        }
        catch { return new UpdateReminderState(); }
    }

    /// <summary>
    /// The folder is created first because WriteAllText does not create missing directories. Errors
    /// are discarded, so the caller cannot tell whether the save worked.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    /// <summary>
    /// Defaults to an empty string rather than null, and is serialized together with LastShownUtc.
    /// </summary>
    public string LastVersion { get; set; } = "";
}

public sealed class DashboardPage : Page, IAutoRefresh
{
    public DashboardPage(MainForm m) : base(m, "Painel", "Estado do Connector, terminais e últimos envios") { }
    /// <summary>
    /// Reload delegates to Tick, so a manual reload and an auto-refresh rebuild the page the same
    /// way.
    /// </summary>
    public override async Task Reload() => await Tick();

    public async Task Tick()
    {
        var s = Main.Status;
        // History is awaited before SuspendLayout, so layout stays suspended only during the
        // synchronous rebuild.
        var history = s == null ? null : await Api.History(8);
        SuspendLayout();
        // Every Tick starts from an empty page, and old controls are dropped together with their
        // handlers.
        Clear();
        if (s == null)
        {
            Add(Ui.Box("O serviço do Connector não está a funcionar. Carregue em «Reparar serviço» no topo ou no botão abaixo.", Ui.Error, Ui.ErrorBg, W, "✕"));
            Add(Ui.Btn("Reparar serviço", true, (a, b) => Main.RequestRepair()));
            // The early return must resume layout too, or the page would stay frozen.
            ResumeLayout();
            return;
        }
        // Four cards share W minus 36 pixels of gutters, so W = 836 gives cw = 200.
        var cards = Ui.Row(); cards.MaximumSize = new(W + 20, 0); int cw = (W - 36) / 4;
        void card(string title, string value, string sub, Color c)
        {
            var cc = Ui.Card(cw);
            cc.Body.Controls.Add(Ui.L(title, Ui.FS, Ui.Muted));
            cc.Body.Controls.Add(Ui.L(value, Ui.FBig, c));
            cc.Body.Controls.Add(Ui.Wrap(sub, cw - 36, Ui.FS, Ui.Muted));
            cards.Controls.Add(cc);
        }
        // A missing key gives null, which selects the untested wording and navy colour.
        var okErp = s["lastErpOk"]?.GetValue<bool?>();
        card("Programa de faturação", s["profileName"]?.ToString() is { Length: >0 } nm ? nm : "—",
            okErp == true ? "Ligação testada ✓" : okErp == false ? "Último teste falhou — veja Diagnóstico" : "Ainda não testado",
            okErp == false ? Ui.Error : Ui.Navy);
        card("Terminais ligados", s["terminals"] is JsonArray tm ? tm.Count.ToString() : "0", "PDA e telemóveis emparelhados", Ui.Navy);
        card("Documentos hoje", s["counts"]?["today"]?.ToString() ?? "0",
            $"{s["counts"]?["delivered"]} criados no programa · {s["counts"]?["queued"]} em fila", Ui.Ok);
        int er = s["counts"]?["errors"]?.GetValue<int>() ?? 0;
        card("Com erro", er.ToString(), er > 0 ? "No Histórico, use «Reenviar» ou «Descartar» se não puder ser criado no programa" : "Tudo em ordem", er > 0 ? Ui.Error : Ui.Ok);
        Add(cards);

        // Botões de ação
        var ql = Ui.Row();
        ql.Controls.Add(Ui.Btn("Ligar terminal (QR)", true, (a, b) => Main.Go("terminais")));
        ql.Controls.Add(Ui.Btn("Testar ligação ao programa", false, (a, b) => Main.Go("programa")));
        // After posting, Tick runs again so the counts refresh and the button disappears once no
        // errors remain.
        if (er > 0) ql.Controls.Add(Ui.Btn($"Reenviar {er} com erro", false, async (a, b) =>
        {
            if (await Api.Post("resend-errors", null) == null) { Main.Toast("Não foi possível reenviar: " + Api.LastError, false); return; }
            Main.Toast("Documentos com erro voltaram para a fila.", true);
            await Tick();
        }));
        Add(ql);

        var pu = Main.PendingUpdate;
        if (pu != null)
        {
            // A fix or mandatory update switches the banner to warning colours and icon.
            var urgent = pu.Fix || pu.Mandatory;
            Add(Ui.Box(UpdateNotice.Banner(pu, ConnectorEngine.Version), urgent ? Ui.Error : Ui.Info, urgent ? Ui.ErrorBg : Ui.InfoBg, W, urgent ? "⚠" : "ℹ"));
            var apps = Ui.Row();
            apps.Controls.Add(Ui.Btn("Atualizar agora", true, (a, b) => Fire(async () => await UpdateUi.Install(Main, UpdateUi.ToNode(pu)))));
            Add(apps);
        }

        if (s["contactMissing"]?.GetValue<bool>() ?? false)
        {
            Add(Ui.Box("Falta o email de contacto deste PC. A FENVETO usa-o para o avisar quando um problema estiver corrigido.", Ui.Warn, Ui.WarnBg, W, "ℹ"));
            Add(Ui.Btn("Indicar contacto", false, (a, b) => Main.Go("definicoes")));
        }

        // Últimos documentos — mesmo selecionar + descartar do Histórico
        Add(Ui.L("Últimos documentos recebidos", Ui.FH, Ui.Navy));
        // Falls back to an empty list, so the grid and discard handlers always receive a list.
        var recent = history ?? new();
        var grid = HistoryPage.Grid(recent, W, 300);
        HistoryPage.AttachDiscard(grid, recent, items => Fire(async () =>
        {
            await HistoryPage.ConfirmAndDiscard(Main, Api, items);
            await Tick();
        }));
        var dr = Ui.Row();
        var discBtn = Ui.Btn("Descartar", false, (a, b) =>
        {
            // The selection is read at click time, before the asynchronous confirm starts.
            var sel = HistoryPage.Selected(grid, recent);
            Fire(async () =>
            {
                await HistoryPage.ConfirmAndDiscard(Main, Api, sel);
                await Tick();
            });
        });
        // Enables Descartar only when at least one selected document can be discarded. It is
        // called once right away so the button starts in the right state.
        void Sync() => discBtn.Enabled = HistoryPage.Selected(grid, recent).Any(d => d.CanDiscard);
        grid.SelectionChanged += (a, b) => Sync();
        Sync();
        dr.Controls.Add(discBtn);
        Add(grid); Add(dr);
        ResumeLayout();
    }
}
