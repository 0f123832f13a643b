using System.Buffers.Binary;
using System.Text.Json;
using So.Assistant;
using So.Catalog;
using So.Contracts;
using So.Econ;
using So.Foundry;
using So.Link;
using So.Path;
using So.Protocol;
using So.Restraint;
using So.Sim;
using So.Sim.Contracts;
using So.Sim.Data;
using So.Sim.Econ;
using So.Sim.Econ.DescentControl;
using So.Sim.Fitting;
using So.Sim.Heritage;
using So.Sim.Hold;
using So.Sim.Hull;
using So.Sim.Law;
using So.Sim.Life;
using So.Sim.Migration;
using So.Sim.Mining;
using So.Sim.Module;
using So.Sim.Net;
using So.Sim.Progression;
using So.Sim.Relic;
using So.Sim.Rep;
using So.Sim.Rite;
using So.Sim.Rivalry;
using So.Sim.Outpost;
using So.Sim.Fleet;
using So.Sim.Haul;
using So.Sim.Route;
using So.Sim.Settlement;
using So.Sim.Scan;
using So.Sim.World;
using So.Sim.Social;
using So.Sim.Survey;
using ContractOutcome = So.Sim.Contracts.ContractOutcome;
using JumpActivity = So.Sim.Jump.JumpActivity;
using JumpTrace = So.Sim.Jump.JumpTrace;
using SiteKind = So.Sim.Survey.SiteKind;
using SurveySite = So.Sim.Survey.Site;
using ThroatReading = So.Sim.Jump.ThroatReading;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    public enum ChatSendResult
    {
        Sent,
        Empty,
        TooLong,
        NotConnected,
    }

    /// <summary>One jump broadcast we have heard and may be able to trace.</summary>
    /// <param name="TraceId">The jump's own id, the key the trace report is filed against.</param>
    public sealed record SeenJump(uint TraceId, string ShipName, Vec2 At,
        long ExpiresTick, bool Traceable);
}
