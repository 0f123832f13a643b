using System;
using System.Collections.Generic;
using System.Linq;
using So.UI;

namespace So.Client;

// One button a staff page wants on the debug window: what to call it, its tooltip, and what it does.
internal sealed record HudHackButton(string Label, string Tip, Action Run)
{
}

// What a staff page puts on the debug window for one frame: its lines, each with a tooltip and
// whether it is lit, and its buttons.
internal sealed record HudHacks(System.Collections.Generic.IReadOnlyList<(string Text, string Tip, bool Lit)> Lines, System.Collections.Generic.IReadOnlyList<HudHackButton> Buttons)
{
}

// A full screen panel the player chooses. The shell drives the pass and its Escape handling through this.
public interface IFullPanel
{
    bool Open { get; }

    void Close(UiContext ui);

    // Most windows have no sub-pages, so leaving one is just closing it.
    public void Back(UiContext ui)
    {
        Close(ui);
    }
    public bool CoversHud => true;
    public bool PlayerCloses => true;
}

// The shell's full-screen panels behind one small surface: who is open, whether the rest may answer the input, and how to close the lot.
internal sealed class PanelHost
{
    public PanelHost(IReadOnlyList<IFullPanel> panels)
    {
        Panels = panels;
    }
    public IReadOnlyList<IFullPanel> Panels { get; }
    public bool Covered => HudChrome.Covered(Panels);
    /// <summary>
    /// Panels the player may not close never count here, even while open.
    /// </summary>
    public bool AnyOpen => Panels.Any((IFullPanel p) => p.Open && p.PlayerCloses);

    // Escape steps the first open panel back one page, closing it when it has none. Returns whether a panel was open, so the caller knows not to offer the level underneath.
    public bool Escape(UiContext ui)
    {
        // List order decides priority: only the first open, player-closable panel takes the press,
        // so one Escape steps back one panel.
        foreach (IFullPanel panel in Panels)
        {
            if (panel.Open && panel.PlayerCloses)
            {
                panel.Back(ui);
                // Only reached when a panel took the press; with none open the return stack is
                // untouched.
                ReturnStack.Shared.SteppedBack();
                return true;
            }
        }
        return false;
    }

    // Closes every open panel the player may close and clears the return stack.
    public void CloseAll(UiContext ui)
    {
        foreach (IFullPanel panel in Panels)
        {
            if (panel.Open && panel.PlayerCloses)
            {
                panel.Close(ui);
            }
        }
        // Runs even when nothing was open; panels with PlayerCloses false stay open.
        ReturnStack.Shared.Clear();
    }
}

// A borrowed window, told open and shut by delegates.
internal sealed class PanelHook(Func<bool> open, Action<UiContext> close, bool coversHud = false) : IFullPanel
{
    private Func<bool> _open = open;
    private Action<UiContext> _close = close;
    private bool _coversHud = coversHud;

    /// <summary>
    /// Asks the delegate on every read, so this follows the borrowed window.
    /// </summary>
    public bool Open => _open();
    public void Close(UiContext ui)
    {
        _close(ui);
    }
    /// <summary>
    /// Defaults to false here, unlike the interface's true.
    /// </summary>
    public bool CoversHud => _coversHud;
}
