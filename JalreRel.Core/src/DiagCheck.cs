/*
 * Holds one health-check result with a tri-state Ok and an optional fix hint.
 */
namespace JalreRel.Core;

public sealed record DiagCheck(string Title, string Detail, bool? Ok, string Fix = "");
// Ok: true = correto, false = erro corrigível pelo utilizador, null = aviso.
