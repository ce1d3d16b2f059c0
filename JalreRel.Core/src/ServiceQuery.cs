/*
 * Reads the output of the service control tool and extracts the numeric service state, so
 * decisions do not depend on the Windows display language. Bytes are decoded with the console
 * encoding. The state comes from a STATE or ESTADO line or, failing that, from the first value 1–7
 * after a colon. The predicates and Describe all build on Win32State and LooksMissing, and
 * Describe produces the labels that ServiceBanner.For matches.
 */
namespace JalreRel.Core;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Lê a saída do <c>sc query</c> sem depender da língua do Windows.
///
/// A saída do <c>sc query</c> é texto humano traduzido; o valor numérico do
/// STATE é o contrato, porque os códigos são do Windows e não da língua do
/// utilizador.
/// </summary>
public static class ServiceQuery
{
    /// <summary>STATE (valor raw); compare com os literais.</summary>
    public const int Stopped = 1;
    public const int StartPending = 2;
    public const int StopPending = 3;
    /// <summary>
    /// TryState also accepts 5 to 7, which have no named constant here, so Describe shows them as
    /// "estado N".
    /// </summary>
    public const int Running = 4;

    /// <summary>
    /// Lê o que o <c>sc</c> escreveu nos dois fluxos, com a codificação da consola.
    /// </summary>
    public static string ReadConsole(Stream stdout, Stream? stderr = null)
    {
        // One encoding serves both streams, and byte order marks are ignored, so the console code
        // page alone decides the decoding.
        var enc = ConsoleEncoding();
        var o = new StreamReader(stdout, enc, detectEncodingFromByteOrderMarks: false).ReadToEnd();
        var e = stderr == null
            ? ""
            : new StreamReader(stderr, enc, detectEncodingFromByteOrderMarks: false).ReadToEnd();
        // Standard error is appended after standard output, so a message printed only there is
        // still seen by LooksMissing and Win32State.
        return o + e;
    }

    /// <summary>ASCII quando a página OEM é a 20127; Latin1 em todos os outros casos.</summary>
    public static Encoding ConsoleEncoding()
    {
        try {
            // Any code page other than 20127 ends in Latin1, as does an exception while reading
            // the culture. Latin1 maps every byte to a character, so this decoding never fails.
            var oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            if (oem == 20127)
                return Encoding.ASCII;
            if (oem is 437 or 850 or 1252 or 28591)
                return Encoding.Latin1;
        }
        catch {
            return Encoding.Latin1;
        }
        return Encoding.Latin1;
    }

    /// <summary>
    /// Lê um ficheiro de registo reconhecendo UTF-16 (com ou sem BOM) e UTF-8;
    /// o que não é UTF-8 válido cai na codificação da consola.
    /// </summary>
    public static string ReadLogFile(string path)
    {
        // The checks run in order: explicit UTF-16 byte order marks, then the null-byte heuristic,
        // then the UTF-8 mark, then strict UTF-8.
        var b = File.ReadAllBytes(path);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // The heuristic runs before the UTF-8 mark check. Ordinary UTF-8 text has no null bytes at
        // odd positions, so it is not taken for UTF-16.
        if (LooksUtf16Le(b))
            return Encoding.Unicode.GetString(b);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        try {
            // Throwing on invalid bytes, instead of inserting replacement characters, is what lets
            // the catch fall back to the console encoding.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(b);
        }
        catch (DecoderFallbackException) {
            return ConsoleEncoding().GetString(b);
        }
    }

    /// <summary>
    /// STATE de uma saída do <c>sc query</c>, ou <c>null</c> quando não há estado
    /// legível (saída vazia, sem o campo, ou serviço inexistente).
    /// </summary>
    public static int? Win32State(string scQueryOutput)
    {
        if (string.IsNullOrWhiteSpace(scQueryOutput))
            return null;
        // This is checked before parsing, so a missing-service message yields null rather than any
        // number it contains.
        if (LooksMissing(scQueryOutput))
            return null;

        // Carriage returns become line breaks, so CRLF and bare CR output split the same way.
        foreach (var line in scQueryOutput.Replace('\r', '\n').Split('\n')) {
            var t = line.Trim();
            if (t.Length == 0)
                continue;
            // Example: "STATE : 4 RUNNING" gives 4, and "ESTADO : 1" gives 1. A value outside 1–7
            // is rejected by TryState, and the scan moves on to the next line.
            var m = Regex.Match(t, @"(?i)(?:STATE|ESTADO)\s*:\s*(\d+)");
            if (m.Success && TryState(m.Groups[1].Value, out var st))
                return st;
        }

        // Algumas traduções do Windows não usam o rótulo STATE: procura-se
        // então o primeiro valor de 1 a 7 a seguir a dois pontos.
        foreach (var line in scQueryOutput.Replace('\r', '\n').Split('\n')) {
            // The value must be a single digit followed by whitespace or the line end. A line like
            // "TYPE : 10 WIN32_OWN_PROCESS" therefore does not match. The first qualifying line in
            // output order wins.
            var m = Regex.Match(line, @":\s+([1-7])(?:\s|$)");
            if (m.Success && TryState(m.Groups[1].Value, out var st))
                return st;
        }

        return null;
    }

    /// <summary>
    /// Saída do <c>sc query</c> que indica que o serviço não existe (1060 ou o
    /// texto correspondente em inglês ou português).
    /// </summary>
    public static bool LooksMissing(string output) =>
        output.Contains("1060")
        || output.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
        || output.Contains("não existe", StringComparison.OrdinalIgnoreCase)
        || output.Contains("nao existe", StringComparison.OrdinalIgnoreCase);

    /// <summary>STATE 4 (a funcionar), sem rótulo de língua.</summary>
    public static bool IsRunning(string output) => Win32State(output) == Running;

    /// <summary>STATE 1 (parado). Serviço inexistente conta como parado.</summary>
    public static bool IsStopped(string output) =>
        LooksMissing(output ?? "") || Win32State(output) == Stopped;

    /// <summary>STATE 2 (a arrancar), sem rótulo de língua.</summary>
    public static bool IsStartPending(string output) => Win32State(output) == StartPending;

    /// <summary>
    /// Rótulo legível para a faixa e para os registos.
    /// </summary>
    public static string Describe(string output) =>
        LooksMissing(output ?? "") ? "não instalado"
        : Win32State(output) switch {
            Running => "a funcionar",
            StartPending => "a arrancar",
            StopPending => "a parar",
            Stopped => "parado",
            null => "desconhecido",
            _ => "estado " + Win32State(output),
        };

    // Texto UTF-16 LE sem BOM: muitos bytes nulos nas posições ímpares.
    private static bool LooksUtf16Le(byte[] b)
    {
        // Fewer than 8 bytes is too little to judge.
        if (b.Length < 8)
            return false;
        // At most 200 byte pairs are sampled. Example: the 10 bytes "A\0B\0C\0D\0E\0" give n = 5,
        // and 5 nulls > 1.5, so the text is taken as UTF-16.
        var n = Math.Min(200, b.Length / 2);
        var nuls = 0;
        for (var i = 0; i < n; i++)
            if (b[i * 2 + 1] == 0)
                nuls++;
        return nuls > n * 0.3;
    }

    private static bool TryState(string s, out int n)
    {
        // Outside 1–7 the method returns false, although n still holds the parsed number.
        if (int.TryParse(s, out n))
            return n is >= Stopped and <= 7;
        return false;
    }
}
