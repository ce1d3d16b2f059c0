/*
 * Converts update manifests between JSON nodes and UpdateInfo objects, always with the shared
 * AdminClient.J serializer options, and installs an update. Install deserializes the manifest,
 * downloads the installer through UpdateChecker.DownloadAsync, then copies the running executable
 * to the temp folder. It starts that copy elevated with "--apply-update" and the installer path,
 * then shuts this instance down. Every failure ends in a toast on the main form, not an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalreRel.Core;

namespace JalreRel.App;

/// <summary>
/// Converte manifestos de atualização de e para JSON e instala uma atualização:
/// descarrega o instalador e inicia, com privilégios de administrador, uma cópia
/// do executável fora da pasta do programa, que aplica a atualização.
/// </summary>
public static class UpdateUi
{
    public static JsonNode ToNode(UpdateInfo u) => JsonSerializer.SerializeToNode(u, AdminClient.J)!;

    /// <summary>O manifesto lido do nó JSON, ou null se inexistente ou inválido.</summary>
    public static UpdateInfo? FromNode(JsonNode? n)
    {
        // Non-objects, and objects whose "version" is missing or blank (for example {"version":"
        // "}), return null without attempting deserialization.
        if (n is not JsonObject || string.IsNullOrWhiteSpace(n["version"]?.ToString()))
        {
            return null;
        }
        // Any deserialization error also yields null, so callers cannot tell a malformed manifest
        // from an absent one.
        try { return JsonSerializer.Deserialize<UpdateInfo>(n.ToJsonString(), AdminClient.J); }
        catch { return null; }
    }

    /// <summary>
    /// Unlike FromNode, this skips the version check, and a null deserialization result becomes a
    /// FriendlyException.
    /// </summary>
    public static async Task Install(MainForm main, JsonNode? u)
    {
        if (u is not JsonObject)
        {
            main.Toast("Não há uma atualização para instalar.");
            return;
        }

        try
        {
            var info = JsonSerializer.Deserialize<UpdateInfo>(u.ToJsonString(), AdminClient.J)
                       ?? throw new FriendlyException("Manifesto de atualização inválido.", "Tente mais tarde.");
            main.Toast("A descarregar a atualização…", true);
            // The eight-minute timeout bounds the whole installer download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(8) };
            var setup = await UpdateChecker.DownloadAsync(http, info).ConfigureAwait(true);

            // O ficheiro da instalação está em uso por esta instância; copiar o executável
            // para a TEMP e iniciar essa cópia, que aplica a atualização depois de esta terminar.
            var source = Application.ExecutablePath;
            var runner = Path.Combine(Path.GetTempPath(), "RalnoTor_UpdateHost.exe");
            // Overwriting replaces a copy left behind by an earlier run.
            File.Copy(source, runner, true);
            // Quoting keeps an installer path containing spaces as a single argument.
            var runnerArgs = "--apply-update \"" + setup + "\"";
            // Verb "runas" only takes effect with UseShellExecute true. If the elevation prompt is
            // declined, Process.Start throws, and the general catch shows its message.
            if (Process.Start(new ProcessStartInfo(runner, runnerArgs) { UseShellExecute = true, Verb = "runas" }) == null)
            {
                throw new FriendlyException("Não foi possível iniciar a atualização.",
                    "Tente mais tarde ou corra o instalador manualmente.");
            }
            // Exit is requested only after the elevated copy has started, so the update is not
            // lost if starting it fails.
            UiLifetime.RequestExit("atualização iniciada pelo utilizador");
            Application.Exit();
        }
        catch (FriendlyException ex) { main.Toast(ex.Message + (string.IsNullOrWhiteSpace(ex.Fix) ? "" : " " + ex.Fix)); }
        catch (Exception) { main.Toast("Não foi possível instalar agora. Tente mais tarde ou descarregue em downloads.example/app."); }
    }
}
