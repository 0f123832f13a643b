/*
 * A place job: index, id, desk, job kind and line.
 */
namespace So.Sim.Logistics;

public sealed record PlaceJob(int Index, string Id, string Desk, JobKind Kind, string Line);
