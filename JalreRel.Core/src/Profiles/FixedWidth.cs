/*
 * Turns a document's lines into fixed-width text. Each FwField holds a source path, a 1-based
 * start and a length, and for numbers how its decimals are laid out. Render validates the layout,
 * resolves every field through Mapper.Raw, and formats it with Text or Number. It then writes the
 * result into a space-filled line buffer. ApplySpec and ApplyOverrides adjust the positions and
 * sources of a default layout before rendering, and Describe prints the result.
 */
namespace JalreRel.Core.Profiles;

using System.Globalization;
using System.Text;

/// <summary>
/// Campo de um layout de largura fixa: posição inicial (<b>indexada a 1</b>, como as tabelas dos manuais), comprimento,
/// origem no documento (mesmos caminhos do mapeamento) e, nos numéricos, os decimais — num campo à parte
/// (<paramref name="DecStart"/>/<paramref name="DecLength"/>) ou incluídos no próprio campo (<paramref name="Decimals"/>).
/// </summary>
/// <param name="DecStart">Posição dos decimais num campo à parte; 0 = sem campo de decimais separado.</param>
/// <param name="DecimalPoint"><c>true</c> escreve o separador decimal na posição livre entre a parte inteira e o campo dos
/// decimais, quando existe exatamente uma posição entre os dois.</param>
public sealed record FwField(string Name, string Source, FwKind Kind, int Start, int Length, int DecStart = 0, int DecLength = 0, int Decimals = 0, bool DecimalPoint = false)
{
    /// <summary>
    /// Both the decimal start and the decimal length must be positive. Otherwise the decimals, if
    /// any, live inside the field through Decimals.
    /// </summary>
    public bool SeparateDecimals => DecStart > 0 && DecLength > 0;
    /// <summary>Última posição ocupada pelo campo (para dizer onde acaba a linha).</summary>
    public int End => SeparateDecimals ? Math.Max(Start + Length - 1, DecStart + DecLength - 1) : Start + Length - 1;
}

/// <summary>Motor de largura fixa partilhado pelos perfis cujo ficheiro de importação tem um layout por posições: os
/// valores vêm do documento segundo a origem de cada campo.</summary>
public static class FixedWidth
{
    /// <summary>Uma linha de texto por linha do documento, com cada campo na sua posição, terminadas em CRLF.</summary>
    public static string Render(Dc2Document d, IEnumerable<Dc2Line> lines, IReadOnlyList<FwField> fields, char decSep, bool truncate)
    {
        // The layout is checked before any line is written, so an overlapping layout fails with no
        // partial output.
        Validate(fields);
        var sb = new StringBuilder();
        var n = 0;
        foreach (var line in lines)
        {
            // n counts the lines from 1 and is passed to Mapper.Raw with every field of that line.
            n++;
            var buf = new Buf();  // a linha é preenchida com espaços à medida que os campos são escritos na sua posição
            foreach (var f in fields)
            {
                // A FieldMap is built from the field's own name and source so that layout fields
                // resolve through the same mapping code as mapped files.
                var raw = Mapper.Raw(new FieldMap(f.Name, f.Source, ""), d, line, n, "");
                if (f.Kind == FwKind.Text)
                {
                    // Numbers in text fields use the invariant culture with at most three
                    // decimals, e.g. 3.49 stays "3.49" and 24.0 becomes "24". Dates become
                    // yyyy-MM-dd and null becomes empty.
                    var s = raw is double num ? num.ToString("0.###", CultureInfo.InvariantCulture)
                          : raw is DateTime dt ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                          : raw?.ToString() ?? "";
                    buf.Put(f.Start, Text(s.Trim(), f.Length, f.Name, truncate));
                    continue;
                }
                // campos numéricos: texto com vírgula ou ponto decimal; o que não for número conta como 0
                var value = raw is double dv ? dv
                          : raw is int iv ? iv
                          : raw is string str && double.TryParse(str.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed
                          : 0;
                // Example with Start 24, Length 8, DecStart 33, DecLength 3 and value 3.49: Number
                // gives "00000003" and "490". The integer part goes at 24–31 and the decimals at
                // 33–35. The separator goes at 32, because 33 equals 24+8+1.
                if (f.SeparateDecimals)
                {
                    var (intPart, decPart) = Number(value, f.Length, f.DecLength, f.Name);
                    buf.Put(f.Start, intPart);
                    // o separador só é escrito quando há exatamente uma posição livre entre a parte inteira e os decimais
                    if (f.DecimalPoint && f.DecStart == f.Start + f.Length + 1)
                        buf.PutChar(f.Start + f.Length, decSep);
                    buf.Put(f.DecStart, decPart);
                    continue;
                }
                // campo único: parte inteira com zeros à esquerda seguida dos decimais, sem separador
                var intLen = f.Length - f.Decimals;
                // With Decimals 2 on a field of length 10, the integer part gets 8 positions. A
                // Decimals value equal to or above the length leaves none and is rejected.
                if (intLen <= 0) throw new FriendlyException($"O campo {f.Name} tem um comprimento inválido no layout.", "Corrija as posições do layout nas definições do perfil.");
                var (left, right) = Number(value, intLen, f.Decimals, f.Name);
                // Example: 24 with Length 10 and Decimals 2 is written as "0000002400".
                buf.Put(f.Start, left + right);
            }
            // Every line ends with CRLF, including the last.
            sb.Append(buf).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Um campo do texto de largura fixa: alinha à esquerda em branco, corta à direita (tem de caber).</summary>
    public static string Text(string value, int length, string fieldName, bool truncate)
    {
        value ??= "";
        // Longer values either fail with a message naming the field, or are cut to their first
        // length characters, e.g. "ABCDEFG" in 5 positions becomes "ABCDE". Shorter values are
        // padded with spaces on the right.
        if (value.Length > length)
        {
            if (!truncate) throw new FriendlyException($"O campo {fieldName} («{value}») tem {value.Length} caracteres e o layout só tem {length}.", "Corrija o código no terminal, aumente o comprimento do campo no layout, ou ative «Cortar valores demasiado compridos».");
            value = value[..length];
        }
        return value.PadRight(length, ' ');
    }

    /// <summary>Parte inteira com zeros à esquerda (e o sinal «-» à frente, se negativo) e decimais arredondados a
    /// <paramref name="decLen"/> casas, sem separador.</summary>
    public static (string Intg, string Dec) Number(double value, int intWidth, int decLen, string fieldName)
    {
        // NaN and infinities are rejected before the conversion to decimal.
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new FriendlyException($"O campo {fieldName} tem um número inválido.", "Corrija a quantidade/preço no terminal.");
        var neg = value < 0;
        // The absolute value is rounded half away from zero to decLen places and then scaled to a
        // whole number, e.g. 2.345 with 2 decimals becomes 2.35 and then 235.
        var scaled = decimal.Truncate(Math.Round(Math.Abs((decimal)value), decLen, MidpointRounding.AwayFromZero) * (decimal)Math.Pow(10, decLen));
        // Padding to decLen+1 digits keeps at least one integer digit. For example, 0.05 with 2
        // decimals gives "005", so the integer part is "0" and the decimals "05".
        var digits = scaled.ToString("0", CultureInfo.InvariantCulture).PadLeft(decLen + 1, '0');
        var intPart = decLen > 0 ? digits[..^decLen] : digits;
        var decPart = decLen > 0 ? digits[^decLen..] : "";
        // A minus sign takes one of the integer positions, e.g. -1.5 in width 5 with 2 decimals
        // gives "-0001" and "50". A negative value can never fit in width 1.
        var cap = intWidth - (neg ? 1 : 0);
        if (cap < 1 || intPart.Length > cap) throw new FriendlyException($"O campo {fieldName} ({value.ToString(CultureInfo.InvariantCulture)}) não cabe em {intWidth} posições.", "Verifique o valor no terminal ou aumente o comprimento do campo no layout.");
        return ((neg ? "-" : "") + intPart.PadLeft(cap, '0'), decPart);
    }

    /// <summary>Falha se dois campos do layout ocuparem a mesma posição.</summary>
    public static void Validate(IReadOnlyList<FwField> fields)
    {
        // Each position remembers the first field that claimed it, so the error can name both
        // fields involved.
        var pos = new Dictionary<int, string>();
        foreach (var f in fields)
        {
            // A negative length contributes no positions instead of making Range throw. The
            // decimal span is added only when the field has separate decimals.
            IEnumerable<int> span = Enumerable.Range(f.Start, Math.Max(0, f.Length));
            if (f.SeparateDecimals) span = span.Concat(Enumerable.Range(f.DecStart, f.DecLength));
            foreach (var p in span)
                if (!pos.TryAdd(p, f.Name))
                    throw new FriendlyException($"No layout, os campos {pos[p]} e {f.Name} sobrepõem-se na posição {p}.", "Corrija as posições do layout nas definições do perfil.");
        }
    }

    /// <summary>Layout do perfil com as posições corrigidas pela spec «Campo=início,comprimento[,inícioDecimais,comprimentoDecimais];…».
    /// Vazio = layout por omissão.</summary>
    public static List<FwField> ApplySpec(IReadOnlyList<FwField> defaults, string spec)
    {
        // A blank spec returns a copy of the defaults, so callers can change the result without
        // touching the shared default list.
        if (string.IsNullOrWhiteSpace(spec)) return [.. defaults];
        var fields = defaults.ToList();
        // Entries are applied in order over the same list, so a field named twice ends with the
        // later entry's positions.
        foreach (var part in spec.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) throw Bad(part);
            var name = part[..eq].Trim();
            var nums = part[(eq + 1)..].Split(',').Select(x => x.Trim()).ToArray();
            // A missing number reads as 0, and anything that is not a non-negative integer is
            // rejected. A missing start or length then fails the check below.
            int num(int i)
            {
                if (i >= nums.Length) return 0;
                if (!int.TryParse(nums[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v < 0) throw Bad(part);
                return v;
            }
            // Names are compared after FileArticles.Norm with spaces removed, so the spec need not
            // repeat the layout's exact spelling.
            var i0 = fields.FindIndex(f => Key(f.Name) == Key(name));
            if (i0 < 0) throw new FriendlyException($"O layout não tem o campo «{name}».", "Campos disponíveis: " + string.Join(", ", defaults.Select(f => f.Name)) + ".");
            var d = fields[i0];
            var start = num(0); var len = num(1);
            if (start < 1 || len < 1) throw Bad(part);
            // Example: "Quantidade=24,8,33,3" sets start 24 and length 8, with decimals at 33 and
            // length 3. With only two numbers, the field keeps its existing decimal positions.
            fields[i0] = d with { Start = start, Length = len, DecStart = nums.Length > 2 ? num(2) : d.DecStart, DecLength = nums.Length > 3 ? num(3) : d.DecLength };
        }
        // The whole adjusted layout is checked again, since a moved field may now overlap one that
        // was not changed.
        Validate(fields);
        return fields;
    }

    /// <summary>Origem por campo do mapeamento do perfil: os campos sem entrada ou com origem vazia mantêm a do layout.</summary>
    public static List<FwField> ApplyOverrides(List<FwField> fields, ProfileContext c, string profileId, string docType)
    {
        // Overrides are looked up under "profileId:docType". When there are none, the same list
        // instance is returned unchanged.
        if (!c.Config.MappingOverrides.TryGetValue(profileId + ":" + docType, out var o) || o.Count == 0) return fields;
        return fields.Select(f =>
        {
            // The first override whose target matches the field name after normalisation is used,
            // and any later ones are ignored.
            var m = o.FirstOrDefault(x => Key(x.Target) == Key(f.Name));
            return m is null || m.Source.Length == 0 ? f : f with { Source = m.Source };
        }).ToList();
    }

    /// <summary>O layout efetivo em texto («Campo início/comprimento (decimais início/comprimento); …»).</summary>
    public static string Describe(IReadOnlyList<FwField> fields)
        => string.Join("; ", fields.Select(f => f.SeparateDecimals ? $"{f.Name} {f.Start}/{f.Length} (decimais {f.DecStart}/{f.DecLength})" : $"{f.Name} {f.Start}/{f.Length}"));

    private static FriendlyException Bad(string part) => new($"Não percebi as posições «{part}».", "Use Campo=início,comprimento ou Campo=início,comprimento,inícioDecimais,comprimentoDecimais, separado por «;». Ex.: Quantidade=24,8,33,3");
    /// <summary>
    /// Normalised name used by both ApplySpec and ApplyOverrides to match field names.
    /// </summary>
    private static string Key(string s) => FileArticles.Norm(s).Replace(" ", "");

    /// <summary>Buffer da linha, com espaços até ao fim do campo mais à direita já escrito.</summary>
    private sealed class Buf
    {
        /// <summary>
        /// The characters are indexed from 0 while layout positions start at 1, hence the start - 1
        /// below.
        /// </summary>
        private readonly List<char> chars = [];
        public void Put(int start, string s)
        {
            if (start < 1) throw new FriendlyException("Posição inicial inválida no layout (tem de ser 1 ou mais).", "Corrija as posições do layout nas definições do perfil.");
            while (chars.Count < start - 1 + s.Length) chars.Add(' ');
            for (var i = 0; i < s.Length; i++) chars[start - 1 + i] = s[i];
        }
        /// <summary>Um único caractere na posição dada (o separador decimal entre a parte inteira e os decimais).</summary>
        public void PutChar(int pos, char c) => Put(pos, c.ToString());
        public override string ToString() => new([.. chars]);
    }
}
