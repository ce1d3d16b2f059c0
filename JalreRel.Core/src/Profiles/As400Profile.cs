/*
 * Sends a document either through the inherited file mode or, when mode is ODBC, as one INSERT per
 * line into an interface table over an ODBC DSN. InsertSql derives the statement from the field
 * map, and DeliverAsync binds that same map's values in the same order inside one transaction.
 * TestAsync follows the same mode split, and ODBC work is refused on systems other than Windows.
 */
using System.Data.Odbc;

namespace JalreRel.Core.Profiles;

/// <summary>
/// AS400 / IBM i. Não tem API REST standard em produção: os caminhos habituais são
/// (1) INSERT em tabela de interface DB2 for i via ODBC (IBM i Access ODBC Driver x64,
/// ligado a um DSN), com um programa/exportação no IBM i a tratar as linhas; (2) ficheiro
/// delimitado para a pasta lida por um programa RPG/CL. O ODBC só funciona em Windows.
/// </summary>
public sealed class As400Profile : FileProfile
{
    public override string Id => "as400";
    public override string Name => "AS400 / IBM i";
    public override string Subtitle => "DB2 ODBC ou ficheiro";
    public override string Initials => "AS";
    public override string Channel => "ODBC · ficheiro";
    public override Verification Verification => Verification.EmDesenvolvimento;
    public override string VerificationNote =>
        "Em desenvolvimento. Modo ODBC: INSERT em tabela de interface DB2 (DSN do IBM i Access ODBC Driver; colunas = campos do mapeamento). Modo ficheiro: CSV/TXT para uma pasta lida por um programa RPG/CL. A integração está a ser finalizada e é ajustada por cliente com a Norvalis.";
    protected override string Extension => "txt";

    /// <summary>
    /// The ODBC settings come first and the base file settings follow, so the fields of both modes
    /// are listed whatever mode is chosen.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings
    {
        get
        {
            var odbc = new List<SettingDef>
            {
                new("mode", "Modo", SettingKind.Select, "Ficheiro", "", new[] { "Ficheiro", "ODBC" }, optional: false),
                new("dsn", "DSN ODBC (IBM i Access)", SettingKind.Text, "", optional: false),
                new("odbc_user", "Utilizador IBM i", SettingKind.Text, "", optional: false),
                new("odbc_password", "Palavra-passe", SettingKind.Secret, optional: false),
                new("table", "Tabela de destino (BIBLIOTECA.TABELA)", SettingKind.Text, "DC2LIB.DC2MOV", optional: false),
            };
            return odbc.Concat(base.Settings).ToList();
        }
    }

    public override string Describe(string t) => "Grava as linhas na tabela de interface do IBM i (ODBC) ou num ficheiro para a pasta indicada.";

    /// <summary>
    /// DCTIPO is a constant built from the first three letters of the type, uppercased: inventario
    /// gives INV and rececao gives REC, so a type shorter than three characters throws. Dates go
    /// out as yyyyMMdd and quantities with three decimals.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new()
    {
        new("DCTIPO",   "const:" + t[..3].ToUpperInvariant(), ""),
        new("DCNUM",    "number", ""),
        new("DCDATA",   "date", "yyyyMMdd"),
        new("DCARM",    "warehouse", ""),
        new("DCART",    "code", ""),
        new("DCEAN",    "ean", ""),
        new("DCLOTE",   "lot", ""),
        new("DCLOC",    "location", ""),
        new("DCQTD",    "qty", "0.000"),
        new("DCENT",    "partner_code", ""),
    };

    /// <summary>
    /// Columns are the map's targets, and each gets one positional ? marker; the default map yields
    /// ten of each. The table name is used as written in the setting.
    /// </summary>
    public string InsertSql(ProfileContext c, string type)
    {
        var map = c.Map(type);
        return $"INSERT INTO {c.S("table")} ({string.Join(", ", map.Select(x => x.Target))}) " + $"VALUES ({string.Join(", ", map.Select(_ => "?"))})";
    }

    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        // In file mode the base test runs, and the development notice is inserted first among its
        // steps.
        if (c.S("mode") != "ODBC")
        {
            var r0 = await base.TestAsync(c, ct);
            r0.Steps.Insert(0, new(false, "Integração em desenvolvimento: a ativar com a Norvalis para este cliente."));
            return r0;
        }
        var r = new TestResult().Step(false, "Integração em desenvolvimento: a ativar com a Norvalis para este cliente.");
        // The preview is the inventory INSERT, and it is shown even when the platform check or the
        // connection below fails.
        r.Preview = InsertSql(c, "inventario");
        if (!OperatingSystem.IsWindows()) { r.Step(false, "ODBC só disponível no Windows"); return r; }
        // A failure to open is reported with only the first line of the driver message.
        try
        {
            using var cn = new OdbcConnection($"DSN={c.S("dsn")};UID={c.S("odbc_user")};PWD={c.Secret("odbc_password")}");
            await cn.OpenAsync(ct);
            r.Step(true, "Ligação ODBC ao DSN " + c.S("dsn") + " OK");
        }
        catch (Exception ex) { r.Step(false, "Falhou a ligação ODBC: " + ex.Message.Split('\n')[0]); r.Fix = "Confirme o DSN no Administrador de ODBC (64 bits) e o utilizador IBM i."; }
        return r;
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        if (c.S("mode") != "ODBC") return await base.DeliverAsync(d, c, ct);
        Require(d, this);
        if (!OperatingSystem.IsWindows()) throw new FriendlyException("ODBC só disponível no Windows.", "");
        using var cn = new OdbcConnection($"DSN={c.S("dsn")};UID={c.S("odbc_user")};PWD={c.Secret("odbc_password")}");
        await cn.OpenAsync(ct);
        using var tx = cn.BeginTransaction();
        var map = c.Map(d.Type);
        int n = 0;
        // Every line becomes a row, zero quantities included, and n numbers the rows from 1.
        foreach (var l in d.Lines)
        {
            n++;
            using var cmd = new OdbcCommand(InsertSql(c, d.Type), cn, tx);
            // ODBC binds ? markers by position, so values are added in the same map order that
            // InsertSql used for the column list.
            foreach (var m in map) cmd.Parameters.AddWithValue(m.Target, Mapper.Text(m, d, l, n));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Commit is reached only after every insert has succeeded. The result reports the row
        // count, for example 3 linhas em DC2LIB.DC2MOV.
        tx.Commit();
        return new DeliveryResult { ErpNumber = n + " linhas em " + c.S("table"), Message = "Linhas gravadas no IBM i por ODBC." };
    }
}
