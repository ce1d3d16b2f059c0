// PROVISÓRIO: o ajudante do serviço está a ser escrito (ver issue do ServiceEnsure).
using JalreRel.Core;

namespace JalreRel.App;

static class ServiceEnsure
{
    public static int Run(string[] args) => 1;
    public static bool IsAdmin() => false;
    public static string DiagnoseUnreachable(string lastError) => lastError;
}
