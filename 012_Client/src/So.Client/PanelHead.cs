using So.UI;

namespace So.Client;

/// <summary>
/// Where a panel's head put its parts, and what was pressed in it.
/// </summary>
struct PanelHead
{
    public UiRect Panel;
    public float Pad;
    public float Top;
    public float TitleRight;
    public float ToolsRight;
    public float Below;
    public bool Closed;
    public bool Back;
    /// <summary>
    /// This is nullable so that "none" stays distinct from 0.
    /// </summary>
    public int? Crumb;
}
