using So.Lang;
using So.Sim.Mining;
using So.Sim.Planets;
using So.Sim.Resources;

namespace So.Sim.Survey;

public sealed record PhenomenonFacts(string Id, ScanCategory Category, string[] Effects, string Research)
{
    public string Offers => PhenomenonKnowledge.OffersOf(Id);
}
