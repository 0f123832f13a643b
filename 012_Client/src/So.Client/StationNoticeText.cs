/*
 * Turns the docked system's state and its headlines, fetched together in one client call, into at
 * most four localized lines: the system's situation first, then headlines until the list holds
 * four.
 */
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>The "Around here" block's plain text: the docked system's situation, then the galaxy
/// headlines that reached the bound player's charter.</summary>
internal static class StationNoticeText
{
    public static System.Collections.Generic.IReadOnlyList<string> Lines(GameClient online)
    {
        var (info, headlines) = online.StationNotices(3);
        var lines = new System.Collections.Generic.List<string>();
        if (info is { } s)
        {
            if (s.Front)
                lines.Add(Loc.T("This system is on a war front: expect fighting along the lanes."));
            if (s.Blockaded)
                lines.Add(Loc.T("This system is under blockade: the markets restock slowly."));
            // An uprising replaces the unrest line, so the two never show together; unrest below
            // 60 adds nothing.
            if (s.Uprising)
                lines.Add(Loc.T("An uprising is under way in this system."));
            else if (s.Unrest >= 60)
                lines.Add(Loc.F("Unrest is high here ({0}/100).", s.Unrest));
        }
        foreach (var h in headlines)
        {
            // With a front and a blockade (two lines), at most two headlines follow.
            if (lines.Count >= 4)
                break;
            // Headlines from other systems get that system's name in front.
            lines.Add(h.SystemId == online.SystemId
                ? h.Text : Loc.F("{0}: {1}", online.SystemName(h.SystemId), h.Text));
        }
        return lines;
    }
}
