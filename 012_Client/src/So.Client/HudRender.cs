/*
 * Holds the smallest window the HUD fits and works out panel and top-button placement from the
 * UiContext's width, height and scale. Covered reports whether any open panel hides the HUD.
 * FullPanel and SidePanel both start at TopClearance scaled.
 */
using System;
using System.Collections.Generic;
using So.UI;

namespace So.Client;

// Window limits and the placement of the shell's panels.
internal static class HudChrome
{
    public const int MinWindowWidth = 960;

    // The smallest window the HUD still fits.
    public const int MinWindowHeight = 540;

    // Where a centred panel may start, in unscaled points from the top of the window.
    public const float TopClearance = 52f;
    public static bool Covered(IEnumerable<IFullPanel> panels, bool extra = false)
    {
        // Passing extra makes the HUD count as covered whatever the panels say.
        if (extra)
        {
            return true;
        }
        foreach (IFullPanel item in panels)
        {
            if (item.Open && item.CoversHud)
            {
                return true;
            }
        }
        return false;
    }
    public static float PanelTop(float scale)
    {
        return TopClearance * scale;
    }
    public static UiRect FullPanel(UiContext ui, float maxW, float maxH, float lift = 0f)
    {
        float scale = ui.Scale;
        float top = PanelTop(scale);
        // Keeps a 16-point margin on each side. At width 1000, scale 1 and maxW 800, the width is
        // 800 and x is 100.
        float w = MathF.Min(maxW, ui.Width - 32f * scale);
        float h = MathF.Min(maxH, ui.Height - top - 16f * scale);
        // Centres the panel vertically, raised by lift, but never above the top clearance. At
        // height 540 and maxH 600, h is 472, and (540-472)/2 = 34 is below 52, so y is 52.
        return new UiRect(MathF.Round((ui.Width - w) / 2f), MathF.Round(MathF.Max(top, (ui.Height - h) / 2f - lift)), w, h);
    }
    public static UiRect SidePanel(UiContext ui, float w)
    {
        float scale = ui.Scale;
        float top = PanelTop(scale);
        // Sits flush right with a 16-point margin and runs from the top clearance to 16 points
        // above the bottom.
        return new UiRect(MathF.Round(ui.Width - w - 16f * scale), MathF.Round(top), MathF.Round(w), MathF.Round(ui.Height - top - 16f * scale));
    }
    public static UiRect AssistantButton(UiContext ui)
    {
        return new UiRect(ui.Width / 2f + 215f * ui.Scale, 5f * ui.Scale, 22f * ui.Scale, 22f * ui.Scale);
    }
    public static (bool Assistant, bool Report) TopButtons(UiContext ui, bool covered, UiFont small, bool assistantOpen, bool reportOpen)
    {
        UiRect assistantRect = AssistantButton(ui);
        bool assistant;
        // No assistant button is drawn while the HUD is covered or the assistant is already open.
        if (!covered && !assistantOpen)
        {
            assistant = ui.Named(Loc.T("Open the assistant")).Button("assistant.open", assistantRect, "?", small);
        }
        else
        {
            assistant = false;
        }
        string text = Loc.T("Report");
        float reportW = small.Measure(text.AsSpan()) + 16f * ui.Scale;
        // Short-circuiting skips drawing the button while the report is open. Covering does not
        // hide it. It sits 6 points right of the assistant button and is as tall.
        bool report = !reportOpen && ui.Named(Loc.T("Report a bug or a player")).Button("report.open", new UiRect(assistantRect.Right + 6f * ui.Scale, assistantRect.Y, reportW, assistantRect.H), text, small);
        return (Assistant: assistant, Report: report);
    }
}
