/*
 * After the TLS self-heal, the service records its runtime state (the bound port and the TLS
 * result) in the status file of the data folder (Paths.ServiceStatusFile), where the window and
 * the service helper read it.
 */
namespace JalreRel.Core;

public static class ServiceRuntime
{
    public static void Write(int port, string tlsStatus) =>
        Log.WriteStatus($"A funcionar · porta {port} · {(string.IsNullOrWhiteSpace(tlsStatus) ? "TLS por verificar" : tlsStatus)} · desde {DateTime.Now:dd/MM/yyyy HH:mm:ss} · versão {ConnectorEngine.Version}");
}
