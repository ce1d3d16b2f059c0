/*
 * Reads the installer log and turns it, together with an optional startup log tail, into a
 * ReportRequest whose type and message follow InstallLogPolicy's verdict. Both logs are redacted
 * and written under tempDir, and their paths are added as attachments.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalreRel.Core;

/// <summary>
/// Builds the diagnostic request for a setup run and attaches the on-disk evidence
/// to it.
/// </summary>
public static class InstallLogReport
{
    /// <summary>Reads instalacao.log. Empty when absent.</summary>
    public static string ReadLog(string path)
    {
        // A missing file gives an empty string, which Build treats as a log that was not found.
        if (!System.IO.File.Exists(path)) return "";
        return ServiceQuery.ReadLogFile(path);
    }

    /// <summary>
    /// Builds the report: an error when the log is missing or records problems,
    /// otherwise a plain record. The logs are redacted and attached.
    /// </summary>
    public static ReportRequest Build(string installLog, string startupTail, ContactInfo contact, string tempDir)
    {
        var problems = InstallLogPolicy.Problems(installLog);
        // A blank log counts as suspect too, and its message says the file was not found even when
        // it existed but was empty.
        bool suspect = problems.Count > 0 || string.IsNullOrWhiteSpace(installLog);
        var message =
            "Registo de instalação do DC2 Inventory Connector " + Brand.Version + " (envio automático, sem palavras-passe): " +
            (suspect
                ? (string.IsNullOrWhiteSpace(installLog)
                    ? "o ficheiro instalacao.log não foi encontrado."
                    : "a instalação terminou com avisos — " + string.Join("; ", problems) + ".")
                : "instalação concluída e serviço a responder.");

        var request = new ReportRequest
        {
            Type = suspect ? "Erro" : ReportRequest.TypeInstallLog,
            Message = message,
            Source = "instalador",
            AppVersion = Brand.Version,
            InstallerName = contact.Name != "" ? contact.Name : "Instalador",
            ContactName = contact.Name,
            Contact = contact.HasEmail ? contact.Email : "",
            InstalledBy = contact.InstalledBy
        };

        // Blank text is skipped, so an absent log gets no attachment. Otherwise the Redact.Text
        // output goes to tempDir with a UTF-8 byte order mark, replacing any file of that name.
        void Attach(string name, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var path = System.IO.Path.Combine(tempDir, name);
            System.IO.File.WriteAllText(path, Redact.Text(text), new UTF8Encoding(true));
            request.Attachments.Add(path);
        }

        System.IO.Directory.CreateDirectory(tempDir);
        Attach("instalacao.log", installLog);
        Attach("arranque.log", startupTail);
        return request;
    }
}
