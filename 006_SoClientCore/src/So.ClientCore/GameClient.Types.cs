using System.Buffers.Binary;
using System.Text.Json;
using So.Assistant;
using So.Catalog;
using So.Contracts;
using So.Link;
using So.Protocol;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Fleet;
using So.Sim.World;
using So.Sim.Social;
using So.Sim.Survey;
using JumpActivity = So.Sim.Jump.JumpActivity;
using JumpTrace = So.Sim.Jump.JumpTrace;
using ThroatReading = So.Sim.Jump.ThroatReading;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>
    /// These are the outcomes of a chat send. Empty, TooLong and NotConnected are the cases other
    /// than Sent.
    /// </summary>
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
