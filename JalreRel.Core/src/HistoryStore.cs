/*
 * Keeps one SQLite row per received document, with its delivery state, ERP number, last message,
 * attempt count and the document as JSON. Each method opens its own short-lived connection from
 * the string the constructor builds, and the constructor has already created or upgraded the table
 * by then. Documents enter as 'queued' through Add, change state through Update, and Pending
 * returns those still queued or delivering. Discard moves a row out of 'error' only while it has
 * no ERP number, and it checks this in memory and again inside the UPDATE.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace JalreRel.Core;

public sealed class HistoryStore
{
    private readonly string cs;

    /// <summary>
    /// Column order here sets the indices 0 to 14 that Read uses, so both must change together;
    /// payload is left out so listings don't load the JSON.
    /// </summary>
    private const string Cols = "doc_id, number, type, device, received_at, updated_at, state, erp_number, message, fix, attempts, lines, source, profile, discarded_at";

    public HistoryStore(string? path = null)
    {
        // The path defaults to Paths.History, and the shared cache lets the many short-lived
        // connections opened here share one cache.
        cs = new SqliteConnectionStringBuilder
        {
            DataSource = path ?? Paths.History,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        using var c = Open();
        Exec(c, @"CREATE TABLE IF NOT EXISTS deliveries(doc_id TEXT PRIMARY KEY, number TEXT, type TEXT, device TEXT, received_at TEXT, updated_at TEXT, state TEXT,
                 erp_number TEXT, message TEXT, fix TEXT, attempts INTEGER, lines INTEGER, source TEXT, profile TEXT, payload TEXT)");
        // The CREATE has no discarded_at column, so Migrate adds it to new tables and older files
        // alike, and every database has the same columns before the index is built.
        Migrate(c);
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_del_state ON deliveries(state)");
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(cs);
        c.Open(); return c;
    }

    private static void Exec(SqliteConnection c, string sql)
    { using var k = c.CreateCommand(); k.CommandText = sql; k.ExecuteNonQuery(); }

    private static void Migrate(SqliteConnection c)
    {
        using var k = c.CreateCommand();
        k.CommandText = "PRAGMA table_info(deliveries)";
        using var r = k.ExecuteReader();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (r.Read()) names.Add(r.GetString(1));
        r.Close();
        if (!names.Contains("discarded_at"))
            Exec(c, "ALTER TABLE deliveries ADD COLUMN discarded_at TEXT");
    }

    public bool Add(Dc2Document d, string source, string profile)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        // INSERT OR IGNORE on the doc_id primary key means a document received twice leaves the
        // first row untouched and the method returns false, so callers can tell a new document
        // from a repeat.
        k.CommandText = @"INSERT OR IGNORE INTO deliveries(doc_id, number, type, device, received_at, updated_at, state, erp_number, message, fix, attempts, lines, source, profile, payload)
            VALUES($id,$n,$t,$dev,$r,$r,'queued','','','',0,$l,$s,$p,$pl)";
        k.Parameters.AddWithValue("$id", d.Id);
        k.Parameters.AddWithValue("$n", d.Number);
        k.Parameters.AddWithValue("$t", d.Type);
        k.Parameters.AddWithValue("$dev", string.IsNullOrEmpty(d.Device.Name) ? d.Device.Id : d.Device.Name);
        // Round-trip 'o' text in local time; received_at and updated_at start equal, and List and
        // Pending sort by this text.
        k.Parameters.AddWithValue("$r", DateTime.Now.ToString("o"));
        k.Parameters.AddWithValue("$l", d.Lines.Count);
        k.Parameters.AddWithValue("$s", source);
        k.Parameters.AddWithValue("$p", profile);
        k.Parameters.AddWithValue("$pl", d.ToJson());
        return k.ExecuteNonQuery() == 1;
    }

    public void UpdatePayload(Dc2Document d)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        // Rewrites the stored document and the line count and number taken from it, leaving state,
        // attempts and ERP number as they were; an unknown id changes no row.
        k.CommandText = "UPDATE deliveries SET payload=$pl, lines=$l, number=$n, updated_at=$u WHERE doc_id=$id";
        k.Parameters.AddWithValue("$pl", d.ToJson());
        k.Parameters.AddWithValue("$l", d.Lines.Count);
        k.Parameters.AddWithValue("$n", d.Number);
        k.Parameters.AddWithValue("$u", DateTime.Now.ToString("o"));
        k.Parameters.AddWithValue("$id", d.Id);
        k.ExecuteNonQuery();
    }

    public void Update(string id, string state, string erpNumber = "", string message = "", string fix = "", bool countAsAttempt = false)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        // An empty erpNumber keeps the stored number, so a later error can't wipe one already
        // obtained. message and fix are always overwritten, and empty values clear them. attempts
        // rises by 1 only when countAsAttempt is set.
        k.CommandText = @"UPDATE deliveries SET state=$s, erp_number=CASE WHEN $e='' THEN erp_number ELSE $e END, message=$m, fix=$f, updated_at=$u, attempts=attempts+$a WHERE doc_id=$id";
        k.Parameters.AddWithValue("$s", state);
        k.Parameters.AddWithValue("$e", erpNumber);
        k.Parameters.AddWithValue("$m", message);
        k.Parameters.AddWithValue("$f", fix);
        k.Parameters.AddWithValue("$u", DateTime.Now.ToString("o"));
        k.Parameters.AddWithValue("$a", countAsAttempt ? 1 : 0);
        k.Parameters.AddWithValue("$id", id);
        k.ExecuteNonQuery();
    }

    public DiscardOutcome Discard(string id, DateTime? when = null)
    {
        // Checks run in order: an unknown id fails, an already discarded row succeeds again
        // without change, and then DiscardPolicy may refuse with its reason.
        var current = Get(id);
        if (current is null)
            return new DiscardOutcome(false, id, "Documento desconhecido no histórico.");
        if (DiscardPolicy.AlreadyDiscarded(current))
            return new DiscardOutcome(true, id, "Já estava descartado.");
        var reason = DiscardPolicy.RefusalReason(current);
        if (reason is not null) return new DiscardOutcome(false, id, reason);

        var now = (when ?? DateTime.Now).ToString("o");
        using var c = Open();
        using var k = c.CreateCommand();
        // UPDATE condicionado: só transita a partir de 'error' e continua a exigir erp_number vazio na própria base.
        k.CommandText = "UPDATE deliveries SET state=$s, discarded_at=$t, updated_at=$t WHERE doc_id=$id AND state='error' AND IFNULL(erp_number,'')=''";
        k.Parameters.AddWithValue("$s", "discarded");
        k.Parameters.AddWithValue("$t", now);
        k.Parameters.AddWithValue("$id", id);
        // Zero rows means the row left 'error' or gained an ERP number between Get and this
        // UPDATE, so nothing is discarded and a failure is returned.
        if (k.ExecuteNonQuery() != 1)
            return new DiscardOutcome(false, id, "Não foi possível descartar (o documento pode ter mudado de estado).");
        return new DiscardOutcome(true, id, "");
    }

    private static Delivery Read(SqliteDataReader r)
    {
        DateTime? at = null;
        // discarded_at is optional: a missing column, a NULL or text that doesn't parse all give a
        // null DiscardedAt.
        if (r.FieldCount > 14 && !r.IsDBNull(14))
        {
            var raw = r.GetString(14);
            if (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(raw, out var parsed))
                at = parsed;
        }
        return new Delivery
        {
            DocId = r.GetString(0), Number = r.GetString(1), Type = r.GetString(2), Device = r.GetString(3),
            ReceivedAt = DateTime.Parse(r.GetString(4)), UpdatedAt = DateTime.Parse(r.GetString(5)), State = r.GetString(6),
            ErpNumber = r.GetString(7), Message = r.GetString(8), Fix = r.GetString(9), Attempts = r.GetInt32(10),
            Lines = r.GetInt32(11), Source = r.GetString(12), Profile = r.GetString(13), DiscardedAt = at
        };
    }

    public List<Delivery> List(int limit = 200, string? state = null)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        // Only the optional state filter goes in as a parameter; rows come newest first, at most
        // limit of them.
        k.CommandText = $"SELECT {Cols} FROM deliveries {(state != null ? "WHERE state=$s" : "")} ORDER BY received_at DESC LIMIT {limit}";
        if (state != null) k.Parameters.AddWithValue("$s", state);
        using var r = k.ExecuteReader();
        var list = new List<Delivery>();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public Delivery? Get(string id)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        k.CommandText = "SELECT doc_id, number, type, device, received_at, updated_at, state, erp_number, message, fix, attempts, lines, source, profile, discarded_at FROM deliveries WHERE doc_id=$id";
        k.Parameters.AddWithValue("$id", id);
        using var r = k.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    public Dc2Document? Payload(string id)
    {
        using var c = Open();
        using var k = c.CreateCommand();
        k.CommandText = "SELECT payload FROM deliveries WHERE doc_id=$id";
        k.Parameters.AddWithValue("$id", id);
        // ExecuteScalar gives null when no row matches and DBNull for a NULL payload; the
        // as-string cast turns both into null.
        var s = k.ExecuteScalar() as string;
        return s is null ? null : Dc2Document.Parse(s);
    }

    public List<string> Pending()
    {
        using var c = Open();
        using var k = c.CreateCommand();
        // 'delivering' rows are included, so documents left mid-delivery come back along with
        // queued ones, oldest first.
        k.CommandText = "SELECT doc_id FROM deliveries WHERE state IN ('queued','delivering') ORDER BY received_at";
        using var r = k.ExecuteReader();
        var ids = new List<string>();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }
}
