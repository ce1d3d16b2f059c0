/*
 * Edits the mapping from terminal fields to program fields for the configured profile, one
 * document type at a time. Each Reload fetches the config again and shows either a saved override
 * or the profile's default map in a three-column grid. "Guardar" turns the grid rows back into
 * FieldMap entries stored under the key "profile id:type". "Repor perfil de origem" deletes that
 * entry, and both actions save the config and reload.
 */
using JalreRel.Core;
using JalreRel.Core.Profiles;

namespace JalreRel.App;

/// <summary>Avançado: editar o mapeamento campo terminal → programa.</summary>
public sealed class AdvancedPage : Page
{
    ConnectorConfig? cfg;
    DataGridView? grid;
    /// <summary>
    /// Holds the selected document type across reloads; it starts as "inventario" until a type
    /// button is clicked.
    /// </summary>
    string type = "inventario";

    public AdvancedPage(MainForm m) : base(m, "Avançado", "Opcional: mudar que campo do terminal vai para que coluna/campo do programa") { }

    public override async Task Reload()
    {
        // Unlike the profile page, this page reads the config again on every reload, so it always
        // starts from what was last saved.
        cfg = await Api.Config() ?? new ConnectorConfig();
        var prof = ProfileCatalog.Get(cfg.ProfileId);
        SuspendLayout();
        Clear();
        if (prof == null)
        {
            Add(Ui.Box("Escolha primeiro o programa de faturação.", Ui.Info, Ui.InfoBg, W, "ℹ"));
            ResumeLayout();
            return;
        }

        Add(Ui.Box("Não precisa de mexer aqui: o perfil já traz o mapeamento certo. Use só se o seu programa tiver colunas personalizadas.", Ui.Info, Ui.InfoBg, W, "ℹ"));
        var pick = Ui.Row();
        foreach (var t in prof.SupportedTypes)
            pick.Controls.Add(Ui.Btn(DocTypes.Label(t), t == type, (_, _) => { type = t; Fire(Reload); }));
        Add(pick);

        // For example, the inventory type of a profile produces that profile's id followed by
        // ":inventario". Overrides for the other types and profiles are left untouched.
        string key = prof.Id + ":" + type;
        // An override is used only when it has at least one entry. An entry with an empty list
        // falls back to the profile's default map.
        var maps = cfg.MappingOverrides.TryGetValue(key, out var o) && o.Count > 0
            ? o
            : prof.DefaultMap(type, new ProfileContext { Config = cfg, Profile = prof });
        Add(Ui.L(cfg.MappingOverrides.ContainsKey(key) ? "Mapeamento alterado por si" : "Mapeamento do perfil (de origem)", Ui.FB, Ui.Muted));

        grid = new DataGridView { Width = W, Height = 300, AllowUserToAddRows = true, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Ui.F, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Font = Ui.FB, BackColor = Ui.Bg } };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Campo / coluna no programa", FillWeight = 35 });
        var srcCol = new DataGridViewComboBoxColumn { HeaderText = "Vem de (terminal)", FillWeight = 40, FlatStyle = FlatStyle.Flat };
        foreach (var (_, label) in Sources.All) srcCol.Items.Add(label);
        // A combo cell whose value is missing from the column's Items is invalid in a
        // DataGridViewComboBoxColumn. For that reason, the labels of fixed "const:" sources found
        // in the map are added as extra items.
        foreach (var m in maps) // preservar valores fixos fora da lista normal
            if (m.Source.StartsWith("const:") && !srcCol.Items.Contains(Sources.Label(m.Source))) srcCol.Items.Add(Sources.Label(m.Source));
        grid.Columns.Add(srcCol);
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Formato (opcional)", FillWeight = 25 });
        foreach (var m in maps) grid.Rows.Add(m.Target, Sources.Label(m.Source), m.Format);
        Add(grid);

        // The preview text is fetched once when the page is built for the current type. It only
        // changes after a Save or Reset, when the page reloads.
        var preview = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Ui.FMono, Width = W, Height = 140, BackColor = Color.White, Text = await Api.Preview(type) };

        var actions = Ui.Row();
        actions.Controls.Add(Ui.Btn("Guardar", true, (_, _) => Fire(async () =>
        {
            var list = new List<FieldMap>();
            foreach (DataGridViewRow r in grid!.Rows)
            {
                // The grid's empty add-row and any row with a blank target are skipped. A grid
                // with every row blank therefore saves an empty list.
                if (r.IsNewRow) continue;
                var target = r.Cells[0].Value?.ToString()?.Trim() ?? "";
                if (target == "") continue;
                var lbl = r.Cells[1].Value?.ToString() ?? "";
                // A label from the standard list maps back to its source id. Otherwise, a "Valor
                // fixo: " label becomes "const:" plus the text after those 12 characters, and any
                // other label becomes "empty".
                var src = Sources.All.FirstOrDefault(s => s.Label == lbl).Key
                          ?? (lbl.StartsWith("Valor fixo: ") ? "const:" + lbl[12..] : "empty");
                list.Add(new FieldMap(target, src, r.Cells[2].Value?.ToString() ?? ""));
            }
            cfg!.MappingOverrides[key] = list;
            if (await Api.SaveConfig(cfg) == null) { Main.Toast("Não foi possível guardar: " + Api.LastError, false); return; }
            Main.Toast("Mapeamento guardado.", true);
            await Reload();
        })));
        actions.Controls.Add(Ui.Btn("Repor perfil de origem", false, (_, _) => Fire(async () =>
        {
            // Removing the key makes the next reload show the profile's default map again.
            cfg!.MappingOverrides.Remove(key);
            if (await Api.SaveConfig(cfg) == null) { Main.Toast("Não foi possível guardar: " + Api.LastError, false); return; }
            Main.Toast("Mapeamento de origem reposto.", true);
            await Reload();
        })));
        // This button only switches to the "programa" page, where the connection test lives; it
        // does not save the grid first.
        actions.Controls.Add(Ui.Btn("Testar ligação", false, (_, _) => Main.Go("programa")));
        Add(actions);
        Add(Ui.L("Pré-visualização com um documento de exemplo:", Ui.FB));
        Add(preview);
        ResumeLayout();
    }
}
