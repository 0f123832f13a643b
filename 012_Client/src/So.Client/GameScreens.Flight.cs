namespace So.Client;

/// <summary>What the flight HUD opens through the screens: the report on a pilot it names.</summary>
internal sealed partial class GameScreens
{
    /// <summary>The ship card's Report pilot: the report dialog, opened as a player report on that pilot.</summary>
    public void ReportPilot(string pilot) => _report.OpenFor(_ui, pilot);
}
