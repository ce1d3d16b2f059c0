/*
 * Routes a stock document either to the back-office web API or to a PDT import file, and runs a
 * diagnostic over the same configuration. DeliverAsync loads the logical profiles and matches one
 * to the document. An inventory document whose profile selects the API tries the API first, and
 * any failure other than caller cancellation falls back to writing a PDT file. TestAsync records
 * each check as a step on one TestResult: loading the profiles, a write test in each folder, the
 * stored credentials, and a preview of a sample inventory in PDT format.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Integração XD Soba: os documentos de inventário seguem pela API XD Soba quando o perfil lógico o
/// indica. Se a API falhar, é gravado um ficheiro PDT em alternativa. Os restantes documentos seguem
/// sempre por ficheiro PDT.
/// </summary>
public static class XdDelivery
{
    public static async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // Decidir, pelo perfil lógico, se este documento vai via API ou via ficheiro PDT.
        var all = XdProfiles.Load(c);
        var lp = XdProfiles.Match(all, d);
        // Only a document whose type is exactly "inventario" can use the API; every other type
        // goes straight to the PDT write at the end.
        if (d.Type == "inventario" && XdProfiles.UseApi(c, lp))
        {
            try
            {
                return await XdSobaApi.CreateStockDocumentAsync(d, c, lp, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The reason is a FriendlyException's message plus its Fix hint when that hint is
                // non-empty, or otherwise the raw exception message. It is redacted before it goes
                // into the log and the result.
                var why = Redact.Text(ex is FriendlyException f ? f.Message + (f.Fix.Length > 0 ? " " + f.Fix : "") : ex.Message);
                // An exception from this fallback write is not caught here and propagates to the
                // caller.
                var fb = await XdPdt.WriteFileAsync(d, c, lp, ct);
                Log.Write("aviso", $"XD: a API XD Soba falhou para {d.Number} — fallback para ficheiro PDT {fb.FilePath}. Motivo: {why}");
                return new DeliveryResult
                {
                    FilePath = fb.FilePath,
                    ErpNumber = fb.ErpNumber,
                    Message = "API XD Soba indisponível (" + why + ") — fallback: gravado ficheiro PDT para importar no XD: " + fb.FilePath,
                };
            }
        }
        return await XdPdt.WriteFileAsync(d, c, lp, ct);
    }

    // ------------------------------------------------------------------------------ diagnóstico
    public static async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult();
        // "Testar" uma configuração inválida relata-a como falha.
        List<XdLogicalProfile> all;
        // A FriendlyException from loading ends the test at once with a single failed step; other
        // exception types propagate.
        try { all = XdProfiles.Load(c); }
        catch (FriendlyException e) { return r.Step(false, e.Message); }
        var extra = all.Where(p => p.Ativo).ToList();
        // Only active profiles count toward needing the API.
        var needsApi = XdProfiles.UseApi(c, null) || extra.Any(p => p.IsApi);
        // needsApi is included because a failed API call falls back to a PDT file, so the folders
        // must be writable in that case too.
        var needsPdt = c.Profile.Id == "xdpos"
                       || !XdProfiles.UseApi(c, null) || extra.Any(p => !p.IsApi)
                       || needsApi;
        if (extra.Count == 0)
        {
            r.Step(true, "Sem perfis XD adicionais: um só perfil (como antes).");
        }
        else
        {
            r.Step(true, $"{extra.Count} perfil(is) XD: " + string.Join(", ", extra.Select(p => "«" + p.DisplayName + "» → " + (p.IsApi ? "API XD Soba" : "ficheiro PDT"))));
        }
        if (needsPdt)
        {
            // Teste de escrita apenas na/nas pasta(s) PDT resolvida(s) (a pasta geral e a de cada perfil de ficheiro).
            var dirs = new List<string> { XdPdt.ExportDir(c) };
            dirs.AddRange(extra.Select(p => XdPdt.ExportDir(c, p)));
            // Folders that differ only in letter case are tested once.
            foreach (var dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // The random six-character suffix keeps the probe from clashing with an
                    // existing file.
                    var probe = Path.Combine(dir, ".dc2_teste_" + Guid.NewGuid().ToString("N")[..6]);
                    await File.WriteAllTextAsync(probe, "teste", ct);
                    File.Delete(probe);
                    r.Step(true, "Pasta PDT do XD (escrita OK): " + dir);
                }
                catch (Exception e)
                {
                    r.Step(false, "Não consigo escrever em " + dir);
                    // Only the first failing folder's error text goes into Fix; later failures add
                    // steps only.
                    if (r.Fix == "")
                    {
                        r.Fix = "Escolha uma pasta com permissão de escrita. " + e.Message;
                    }
                }
            }
        }
        // In a dry run the API is not contacted, and the step only reports whether any credentials
        // are stored.
        if (needsApi && !c.DryRun)
        {
            await XdSobaApi.TestAsync(c, r, ct);
        }
        else if (needsApi)
        {
            r.Step(XdSobaApi.HasAnyCredentials(c), XdSobaApi.HasAnyCredentials(c) ? "Credenciais do XD Soba guardadas" : "Faltam as credenciais do XD Soba");
        }
        // Vista prévia do documento de teste no formato PDT.
        r.Preview = XdPdt.BaseFileName(Samples.Inventory(), c) + Environment.NewLine + XdPdt.Render(Samples.Inventory(), c);
        r.Step(true, "Formato PDT: Referência;Quantidade;Preço Unitário;Armazém;Unidade de venda (sem cabeçalho)");
        return r;
    }
}
