/*
 * Writes plain-text log lines to files in the data folder and reads back their last lines. One
 * static lock serialises rotation and append across Write, Startup and Ui within the process.
 * Messages cascade, so a Ui message also reaches the startup log and the main log. After each
 * write the file gets read access for the machine's users, so files created by rotation get it
 * too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalreRel.Core;

/// <summary>Registo mínimo e sem dependências (rotativo pelo tamanho).</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string kind, string msg)
    {
        try
        {
            lock (Gate)
            {
                var p = Paths.LogFile;
                // Above 2,000,000 bytes the file becomes .1, replacing the older .1, so at most
                // one earlier generation is kept.
                if (File.Exists(p) && new FileInfo(p).Length > 2_000_000)
                {
                    File.Delete(p + ".1");
                    File.Move(p, p + ".1");
                }
                // Uses local time, with kind left-aligned in five characters.
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind,-5} {msg}{Environment.NewLine}");
                Paths.GrantUsersRead(p);
            }
        }
        catch { /* o registo nunca deve derrubar a aplicação */ }
    }

    /// <summary>Registo de arranque do serviço; a mensagem vai também para o log principal.</summary>
    public static void Startup(string msg)
    {
        try
        {
            lock (Gate)
            {
                var p = Paths.StartupLog;
                if (File.Exists(p) && new FileInfo(p).Length > 200_000)
                {
                    File.Delete(p + ".1");
                    File.Move(p, p + ".1");
                }
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
                Paths.GrantUsersRead(p);
            }
        }
        catch { /* melhor esforço */ }
        // Called after the lock is released, so the main log gets the same text with kind "info".
        Write("info", msg);
    }

    /// <summary>Registo da janela e botões do Connector (utilizador final).</summary>
    public static void Ui(string msg)
    {
        try
        {
            lock (Gate)
            {
                var p = Paths.UiLog;
                if (File.Exists(p) && new FileInfo(p).Length > 200_000)
                {
                    File.Delete(p + ".1");
                    File.Move(p, p + ".1");
                }
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
                Paths.GrantUsersRead(p);
            }
        }
        catch { /* melhor esforço */ }
        // Cascades: one Ui call writes ui.log, then writes the startup log and the main log as
        // "UI: " plus the message.
        Startup("UI: " + msg);
    }

    public static void WriteStatus(string text)
    {
        try
        {
            // Overwrites the whole status file without taking the log lock; null becomes empty.
            File.WriteAllText(Paths.ServiceStatusFile, text ?? "");
            Paths.GrantUsersRead(Paths.ServiceStatusFile);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>Últimas linhas do log principal.</summary>
    public static string[] Tail(int n) => TailFile(Paths.LogFile, n);

    /// <summary>Últimas linhas do registo de arranque do serviço.</summary>
    public static string[] StartupTail(int n) => TailFile(Paths.StartupLog, n);

    public static string[] InstallTail(int n) => TailFile(Paths.InstallLog, n);

    public static string[] UiTail(int n) => TailFile(Paths.UiLog, n);

    /// <summary>Linhas de registo no disco do PC (instalação, arranque do serviço, log principal).</summary>
    public static string[] LocalTail(int n)
    {
        // E.g. n=30 takes 10 lines each from the install and startup logs and 30 from the main
        // log; n=12 takes 8, 8 and 12.
        var install = TailFile(Paths.InstallLog, Math.Max(8, n / 3));
        var startup = TailFile(Paths.StartupLog, Math.Max(8, n / 3));
        var main = TailFile(Paths.LogFile, n);
        var chunks = new List<string[]>();
        if (install.Length > 0) chunks.Add(install);
        if (startup.Length > 0) chunks.Add(startup);
        if (main.Length > 0) chunks.Add(main);
        if (chunks.Count == 0) return Array.Empty<string>();
        // A single non-empty source is returned as is; otherwise sources are joined in install,
        // startup, main order with "---" between them.
        if (chunks.Count == 1) return chunks[0];
        var merged = new List<string>(chunks[0]);
        for (var i = 1; i < chunks.Count; i++)
        {
            merged.Add("---");
            merged.AddRange(chunks[i]);
        }
        return merged.ToArray();
    }

    private static string[] TailFile(string path, int n)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            var text = ServiceQuery.ReadLogFile(path);
            // Line endings are unified before splitting. A trailing newline leaves an empty last
            // entry that counts toward n, and an n of zero or less returns nothing.
            var raw = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            return raw.Skip(Math.Max(0, raw.Length - n)).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }
}
