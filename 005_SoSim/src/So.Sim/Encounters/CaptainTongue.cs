/*
 * Per-captain language record, updated on each meeting by EncounterAccount.RememberTongue.
 */
namespace So.Sim.Encounters;

public sealed class CaptainTongue
{
    public uint Language { get; set; }
    public int Meetings { get; set; }
    public int SpokeCount { get; set; }
    public bool Spoke { get; set; }
    /// <summary>
    /// Time of the latest meeting; the oldest record is dropped first past MaxTongues.
    /// </summary>
    public long Last { get; set; }
}
