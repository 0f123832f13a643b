namespace So.UI;

/// <summary>The chrome palette a theme installs. <see cref="Theme"/> hosts the active
/// instance and the static accessors the widgets read, so a switch repaints the running
/// shell in a frame.</summary>
public readonly record struct ThemeChrome(
    uint Panel, uint PanelEdge, uint Accent,
    uint Button, uint ButtonHover, uint ButtonDown, uint ButtonEdge,
    uint ButtonDisabled, uint ButtonEdgeDisabled,
    uint TextDim, uint TextDisabled)
{
    /// <summary>The built-in chrome. <see cref="Theme.Chrome"/> starts as this, and the
    /// derived fills (<see cref="Theme.Well"/>, <see cref="Theme.Backing"/>,
    /// <see cref="Theme.BarTrack"/>) use their fixed colours while it is active.</summary>
    public static readonly ThemeChrome Default = new(
        Theme.Rgba(9, 14, 24, 205), Theme.Rgba(64, 100, 140, 150), Theme.Rgba(96, 192, 255, 255),
        Theme.Rgba(20, 32, 50, 235), Theme.Rgba(30, 50, 78, 245), Theme.Rgba(16, 86, 136, 250),
        Theme.Rgba(58, 88, 120, 210), Theme.Rgba(14, 20, 30, 200), Theme.Rgba(40, 52, 68, 180),
        Theme.Rgba(138, 154, 176, 255), Theme.Rgba(90, 100, 116, 255));

    /// <summary>0xRRGGBBAA, the form themes author in and the values are compared in.</summary>
    public static uint FromRgba(uint rrggbbaa) =>
        Theme.Rgba((byte)(rrggbbaa >> 24), (byte)(rrggbbaa >> 16), (byte)(rrggbbaa >> 8), (byte)rrggbbaa);
}
