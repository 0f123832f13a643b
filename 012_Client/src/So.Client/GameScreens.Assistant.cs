using So.ClientCore;
using So.Sim.Net;
using So.UI;

namespace So.Client;

// The in-game assistant: its box, what it sends through the connection, and the actions
// its replies name.
internal sealed partial class GameScreens
{
    private readonly AssistantPanel _assistant = new();

    /// <summary>The assistant's <c>open_tutorial</c> was picked: the shell plays the escape again (it has
    /// the window the tutorial runs in) and clears this.</summary>
    public bool OpenTutorial { get; set; }

    /// <summary>The assistant's box: a question goes to the assistant, a confirm or cancel names the
    /// plan shown, and an action the game does itself is done here.</summary>
    private void DrawAssistant(GameClient online)
    {
        if (!_assistant.Open)
            return;
        var reply = online.Assistant;
        // This is 0 until a welcome names the ship.
        uint me = online.Welcome?.YourShipId ?? 0;
        // Under fire needs a remote that both targets this ship and has its firing flag set.
        bool underFire = online.Remotes.Any(r => r.Combat.Target == me && (r.Combat.Flags & ShipFlags.Firing) != 0);
        string receipt = online.AssistantReceipt is not { } r ? ""
            : r.Accepted ? Loc.T("Done.") : Loc.T("Refused: ") + ReasonText.Of(r);
        // A pending value other than default means a question is still waiting for its answer.
        switch (_assistant.Draw(_ui, _fonts.Bold, _fonts.Text, _fonts.Small, reply, online.AssistantPending != default, underFire, receipt))
        {
            case AssistantAction.Ask:
                online.AskAssistant(_assistant.Asked, _assistant.HelpMode);
                break;
            case AssistantAction.Confirm:
                // Confirm, ClientAction and Report read the shown reply, so they rely on one being
                // present.
                online.ConfirmAssistant(reply!.PlanId);
                break;
            case AssistantAction.Cancel:
                // Cancel works without a reply by sending the default plan id, and it closes the
                // box either way.
                online.CancelAssistant(reply?.PlanId ?? default);
                _assistant.Close(_ui);
                break;
            case AssistantAction.ClientAction:
                AssistantClientAction(online, reply!.ClientAction);
                _assistant.Close(_ui);
                break;
            case AssistantAction.Report:
                online.ReportAssistant(reply!.RequestId, _assistant.Asked);
                break;
        }
    }

    /// <summary>What an action the game does itself does: the escape again, a screen, or the
    /// command its button would send.</summary>
    private void AssistantClientAction(GameClient online, string action)
    {
        // The tutorial is checked first, then panel: names, then the shared handlers. Any other
        // action does nothing.
        if (action == "open_tutorial")
            OpenTutorial = true;
        else if (action.StartsWith("panel:", StringComparison.Ordinal))
            OpenForAssistant(action);
        else if (AssistantClientActions.Handles(action))
            AssistantClientActions.Run(online, action, Notices, _now, online.DockedBody.HasValue);
    }
}
