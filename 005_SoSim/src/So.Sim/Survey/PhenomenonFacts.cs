/*
 * Records a phenomenon's scan facts; Offers is recomputed from Id on each read.
 */
using So.Sim.Mining;

namespace So.Sim.Survey;

public sealed record PhenomenonFacts(string Id, ScanCategory Category, string[] Effects, string Research)
{
    public string Offers => PhenomenonKnowledge.OffersOf(Id);
}
