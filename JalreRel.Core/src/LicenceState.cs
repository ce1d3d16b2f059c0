/*
 * Holds licence and trial state as plain settable properties. FirstRun, LastSeen and LastOk are
 * longs, and the strings start empty.
 */
namespace JalreRel.Core;

public sealed class LicenceState
{
    public long FirstRun { get; set; }      // ticks
    public long LastSeen { get; set; }      // último relógio observado (UTC ticks)
    public long LastOk { get; set; }        // última validação online
    public string Expires { get; set; } = "";
    public string TrialEnds { get; set; } = "";
    public bool LastValid { get; set; }
    public string ServerStatus { get; set; } = "";
    public string Message { get; set; } = "";
}
