using So.UI;

namespace So.Client;

/// <summary>
/// What an agent needs to drive the client: the key bindings, callbacks to open a panel or a
/// window, plan a route, read notices and toasts, size the pointer and zoom, and the auto-mine
/// and flight-assist controls.
/// </summary>
internal sealed class AgentHands
{
    /// <summary>
    /// Every member is required and init-only, so an instance is built once with all hands filled
    /// in and none can be swapped afterwards.
    /// </summary>
    public required KeyBindings Keys { get; init; }
    public required Func<string, ClientCore.GameClient, double, string> OpenPanel { get; init; }
    public required Func<string> OpenWindow { get; init; }
    public required Action<uint, ClientCore.GameClient> PlanRoute { get; init; }
    public required Func<ClientCore.NoticeStack> Notices { get; init; }
    public required Func<string> Toast { get; init; }
    public required Func<float> PixelsPerPoint { get; init; }
    public required ClientCore.AutoMine AutoMine { get; init; }
    public required ClientCore.FlightAssistPilot Assist { get; init; }
    public required Func<string, double?, double> Zoom { get; init; }
}
