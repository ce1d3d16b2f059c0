/*
 * Shows the connector's delivery history in a grid and lets staff resend, discard, view and export
 * documents from it. Reload fetches the list, clears the page and rebuilds every control, wiring
 * buttons, context menu and action column to the same data list. Each action ends by calling
 * Reload, so the page is always redrawn from fresh data. Selection is read back through Selected,
 * which prefers the Delivery stored in each row's Tag. The static members keep no page state and
 * take grid, list and client as arguments.
 */
using System.Data;
using System.Diagnostics;
using JalreRel.Core;

namespace JalreRel.App;

public sealed class HistoryPage : Page, IAutoRefresh
{
    /// <summary>
    /// Replaced by a new grid on every Reload and null until the first one, which Selected
    /// tolerates by returning an empty list.
    /// </summary>
    DataGridView grid = null!;
    /// <summary>
    /// Selected falls back to indexing this list by row position, so it must stay in the same order
    /// as the grid rows.
    /// </summary>
    List<Delivery> data = new();
    /// <summary>
    /// Created once and added back by each Reload, so ShowFix can keep updating the same label as
    /// the selection changes.
    /// </summary>
    readonly Label fixBox = Ui.Wrap("", 900, Ui.F, Ui.Warn);

    public HistoryPage(MainForm m) : base(m, "Histórico",
        "Tudo o que os terminais enviaram, o que foi criado no programa e o que foi descartado") { }

    public override async Task Reload()
    {
        // A null reply becomes an empty list, so the grid is drawn with no rows instead of
        // failing.
        data = await Api.History(500) ?? new();
        SuspendLayout();
        Clear();

        var row = Ui.Row();
        row.Controls.Add(Ui.Btn("Reenviar selecionado", true, async (_, _) => await Fire(async () =>
        {
            // All checks run on the whole selection before any request, so one discarded document
            // in a multiple selection blocks the resend of all of them.
            var ds = Sels();
            if (ds.Count == 0) { Main.Toast("Selecione um documento na lista.", false); return; }
            if (ds.Any(d => d.State == "discarded")) { Main.Toast("Um documento descartado não se reenvia.", false); return; }
            foreach (var d in ds)
                if (await Api.Post($"resend/{Uri.EscapeDataString(d.DocId)}") == null) { Main.Toast("Não foi possível reenviar " + d.Number + ": " + Api.LastError, false); return; }
            Main.Toast(ds.Count == 1 ? ds[0].Number + " voltou para a fila." : $"{ds.Count} documentos voltaram para a fila.", true);
            // Reload builds a new grid, so the current selection is lost after every action.
            await Reload();
        })));
        row.Controls.Add(Ui.Btn("Reenviar todos com erro", false, async (_, _) => await Fire(async () =>
        {
            if (await Api.Post("resend-errors") == null) { Main.Toast("Não foi possível reenviar: " + Api.LastError, false); return; }
            Main.Toast("Documentos com erro voltaram para a fila.", true);
            await Reload();
        })));
        var discBtn = Ui.Btn("Descartar selecionados", false, async (_, _) => await Fire(async () =>
        {
            await ConfirmAndDiscard(Main, Api, Sels());
            await Reload();
        }));
        // Enabled only while at least one selected document can be discarded; runs once at build
        // time and on each selection change.
        void UpdateDiscard() => discBtn.Enabled = Sels().Any(d => d.CanDiscard);
        row.Controls.Add(discBtn);
        row.Controls.Add(Ui.Btn("Ver documento", false, async (_, _) => await Fire(async () =>
        {
            var d = Sel();
            if (d == null) return;
            var doc = await Api.Get($"history/{Uri.EscapeDataString(d.DocId)}");
            // An empty reply shows the not-found text instead of JSON.
            MessageBox.Show(doc?.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) ?? "Não encontrado", d.Number);
        })));
        row.Controls.Add(Ui.Btn("Exportar ficheiro…", false, async (_, _) => await Fire(ExportSelected)));
        row.Controls.Add(Ui.Btn("Abrir pasta de saída", false, (_, _) =>
        {
            try { Process.Start("explorer.exe", Paths.DefaultExportDir); } catch { }
        }));
        Add(row);
        // The height follows the page but never drops below 380: a page 500 high gets 380, one 800
        // high gets 600.
        grid = Grid(data, W, Math.Max(380, Height - 200), multiSelect: true);
        // The Task from Fire is dropped because the callback is a plain Action and cannot be
        // awaited.
        AttachDiscard(grid, data, ds => _ = Fire(async () =>
        {
            await ConfirmAndDiscard(Main, Api, ds);
            await Reload();
        }));
        Add(grid);
        grid.SelectionChanged += (_, _) => { ShowFix(); UpdateDiscard(); };
        Add(fixBox);
        // Called directly as well, so the label and the button match the initial selection before
        // any SelectionChanged event.
        ShowFix();
        UpdateDiscard();
        ResumeLayout();
    }

    void ShowFix()
    {
        var d = Sel();
        // A height of zero leaves the height unlimited, so the text wraps at the page width and
        // grows downward.
        fixBox.MaximumSize = new Size(W, 0);
        // Descartado é informação, não um erro por resolver.
        fixBox.ForeColor = d is { State: "discarded" } ? Ui.Muted : Ui.Warn;
        // An empty Fix gives the generic advice; otherwise the supplied Fix is followed by the
        // discard hint. States other than error and discarded clear the label.
        fixBox.Text = d is { State: "error" }
            ? $"{d.Number}: {d.Message}\nO que fazer: {(d.Fix == "" ? "corrija no programa e carregue em «Reenviar», ou use «Descartar» se o documento não puder ser criado no programa." : d.Fix + " Se não puder ser criado no programa, use «Descartar».")}"
            : d is { State: "discarded" }
                ? $"{d.Number}: descartado{(d.DiscardedAt is { } dt ? $" em {dt.ToLocalTime():dd/MM/yyyy HH:mm}" : "")}. Não será enviado ao programa.\nMotivo original: {d.Message}"
                : "";
    }

    Delivery? Sel() => Selected(grid, data).FirstOrDefault();

    // Todos os documentos selecionados (seleção múltipla).
    List<Delivery> Sels() => Selected(grid, data);

    async Task ExportSelected()
    {
        var d = Sel();
        if (d == null) { Main.Toast("Selecione um documento na lista.", false); return; }
        // A null config falls back to a default ConnectorConfig, which then decides the folder and
        // the PDF diff option; that default is never saved over the service's config.
        var served = await Api.Config();
        var cfg = served ?? new ConnectorConfig();
        var folder = StandaloneExport.DefaultFolder(cfg);
        // A failure here is ignored; the dialog then opens with no initial folder because
        // Directory.Exists is checked.
        try { Directory.CreateDirectory(folder); } catch { }
        var format = "csv";
        using var dlg = new SaveFileDialog
        {
            Title = "Exportar " + d.Number,
            Filter = "CSV (mesmo formato do programa)|*.csv|Texto (TXT, mesmo formato do programa)|*.txt|Relatório PDF|*.pdf",
            FileName = StandaloneExport.SuggestName(new Dc2Document { Number = d.Number, Type = d.Type }, "csv"),
            InitialDirectory = Directory.Exists(folder) ? folder : "",
            OverwritePrompt = true
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // The format comes from the extension typed, not the filter picked: "Nota.PDF" gives pdf,
        // while "nota.xlsx" or no extension gives csv and keeps the name as typed.
        format = Path.GetExtension(dlg.FileName).TrimStart('.').ToLowerInvariant() switch { "pdf" => "pdf", "txt" => "txt", _ => "csv" };
        var bytes = await Api.Download($"export/{Uri.EscapeDataString(d.DocId)}?format={format}&diff={(cfg.PdfIncludeDiff ? "true" : "false")}");
        // A null reply and a zero-length reply are both treated as failure.
        if (bytes == null || bytes.Length == 0)
        {
            Main.Toast("Não foi possível exportar: " + (Api.LastError.Length > 0 ? Api.LastError : "sem dados"), false);
            return;
        }
        await File.WriteAllBytesAsync(dlg.FileName, bytes);
        var dir = Path.GetDirectoryName(dlg.FileName);
        // The folder of this export is remembered, and the config saved, only when it differs from
        // the stored one and the config came from the service.
        if (served != null && !string.IsNullOrWhiteSpace(dir) && cfg.StandaloneExportDir != dir) { cfg.StandaloneExportDir = dir!; await Api.SaveConfig(cfg); }
        Main.Toast("Ficheiro gravado: " + dlg.FileName, true);
        // The /select argument opens Explorer with the written file highlighted.
        try { Process.Start("explorer.exe", "/select," + dlg.FileName); } catch { }
    }

    /// <summary>
    /// Nothing happens on a tick; the page changes only through Reload.
    /// </summary>
    public Task Tick() => Task.CompletedTask;

    public static DataGridView Grid(List<Delivery> items, int width, int height, bool multiSelect = false)
    {
        var g = new DataGridView
        {
            Width = width, Height = height, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = multiSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Ui.F,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Font = Ui.FB, BackColor = Ui.Bg, ForeColor = Ui.Muted },
            EnableHeadersVisualStyles = false, GridColor = Ui.Line
        };
        g.RowTemplate.Height = 30;
        // Under Fill mode the numbers are proportional weights summing to 112, so Mensagem gets
        // 22/112, about a fifth of the width.
        foreach (var (c, w) in new[] { ("Recebido", 12), ("Documento", 13), ("Tipo", 10), ("Terminal", 11), ("Linhas", 6), ("Estado", 16), ("N.º no programa", 13), ("Mensagem", 22), ("Ação", 9) })
        {
            g.Columns.Add(c == "Ação"
                ? new DataGridViewButtonColumn { HeaderText = c, FillWeight = w, FlatStyle = FlatStyle.Flat, UseColumnTextForButtonValue = false, Text = "" }
                : new DataGridViewTextBoxColumn { HeaderText = c, FillWeight = w });
        }
        var blockedBg = Color.FromArgb(238, 240, 243);
        foreach (var d in items)
        {
            // Values must follow the column order above; the Tag keeps the Delivery so Selected
            // and the action column read the object instead of relying on the row index.
            var i = g.Rows.Add(d.ReceivedAt.ToLocalTime().ToString("dd/MM HH:mm"), d.Number, DocTypes.Label(d.Type), d.Device, d.Lines, d.StateLabel, d.ErpNumber, d.Message, d.CanDiscard ? "Descartar" : "");
            g.Rows[i].Tag = d;
            (g.Rows[i].Cells[5].Style.ForeColor, g.Rows[i].Cells[5].Style.BackColor) = d.State switch
            {
                "delivered" => (Ui.Ok, Ui.OkBg),
                "error" => (Ui.Error, Ui.ErrorBg),
                "discarded" => (Ui.Muted, blockedBg),
                _ => (Ui.Warn, Ui.WarnBg)
            };
        }
        return g;
    }

    // Os documentos selecionados (várias linhas em multiseleção).
    public static List<Delivery> Selected(DataGridView? g, List<Delivery> items)
    {
        var result = new List<Delivery>();
        if (g == null) return result;
        foreach (DataGridViewRow r in g.SelectedRows)
        {
            // Rows without a Delivery tag are matched to the list by their position.
            if (r.Tag is Delivery d) result.Add(d);
            else if (r.Index >= 0 && r.Index < items.Count) result.Add(items[r.Index]);
        }
        return result;
    }

    // Menu de botão direito com «Descartar» na grelha. Fica activo se houver algum
    // documento selecionado que se possa descartar — quem confirma diz o que foi
    // excluído.
    public static void AttachDiscard(DataGridView g, List<Delivery> items, Action<List<Delivery>> request)
    {
        var menu = new ContextMenuStrip();
        var mi = new ToolStripMenuItem("Descartar");
        // The selection is read at click time, not when the menu opened.
        mi.Click += (_, _) => request(Selected(g, items));
        menu.Items.Add(mi);
        menu.Opening += (_, ev) =>
        {
            var sel = Selected(g, items);
            mi.Enabled = sel.Any(d => d.CanDiscard);
            // The menu is suppressed only when nothing is selected; with only non-discardable rows
            // it still opens, with the item disabled.
            if (sel.Count == 0) ev.Cancel = true;
        };
        g.ContextMenuStrip = menu;

        g.CellContentClick += (_, ev) =>
        {
            // The action column is found by its header text, so it must stay identical to the
            // header given in Grid.
            if (ev.RowIndex < 0 || ev.ColumnIndex < 0 || g.Columns[ev.ColumnIndex].HeaderText != "Ação") return;
            // The button cell is drawn on every row, but clicks on rows that cannot be discarded
            // are ignored.
            if (g.Rows[ev.RowIndex].Tag is not Delivery d || !d.CanDiscard) return;
            request(new List<Delivery> { d });
        };
    }

    // Descarta os documentos pedidos depois de eles aparecerem na janela de
    // confirmação — aqui e no menu de um terminal, que têm de se comportar igual.
    public static async Task ConfirmAndDiscard(MainForm main, AdminClient api, List<Delivery> items)
    {
        // Documents that cannot be discarded are left out without a message as long as at least
        // one remains.
        var ds = items.Where(d => d.CanDiscard).ToList();
        if (ds.Count == 0) { main.Toast("Só se podem descartar documentos com erro que ainda não foram criados no programa.", false); return; }
        if (DiscardConfirmForm.Ask(main, ds) != DialogResult.OK) return;
        // All ids go in a single request as one array.
        var r = await api.Post("discard", new { ids = ds.Select(d => d.DocId).ToArray() });
        // Success requires ok to be true in the reply; otherwise the message comes from the reply,
        // then LastError, then a generic retry prompt.
        if (r?["ok"]?.GetValue<bool>() == true) main.Toast(ds.Count == 1 ? ds[0].Number + " foi descartado e não será enviado ao programa." : $"{ds.Count} documentos foram descartados e não serão enviados ao programa.", true);
        else main.Toast("Não foi possível descartar: " + (r?["message"]?.ToString() ?? (api.LastError.Length > 0 ? api.LastError : "tente de novo.")), false);
    }
}
