namespace So.ClientCore.Bot;

/// <summary>
/// What the player was doing when a bot issue was observed. <see cref="Key"/> groups by docked or
/// in flight and by task.
/// </summary>
public sealed record QaSituation(bool Docked, string System, string Port, string Task, string Doing)
{
    /// <summary>
    /// The "none" task gives this situation the key "flight/none".
    /// </summary>
    public static readonly QaSituation Unknown = new(false, "", "", "none", "");
    /// <summary>
    /// System, Port and Doing are left out, so docked with task "mine" groups as "docked/mine" in
    /// any port.
    /// </summary>
    public string Key => (Docked ? "docked" : "flight") + "/" + Task;
}

/// <summary>
/// One observed bug, before QA has turned it into a report.
/// </summary>
public sealed record QaFinding(QaDetector Detector, string Window, QaSituation Situation, string Message,
                               string Details = "")
{
    /// <summary>The signature QA would file this under.</summary>
    public string Signature => QaText.SignatureOf(Detector, Window, Situation, Message);

    /// <summary>
    /// The bug class, derived from the detector.
    /// </summary>
    public string Category => Detector switch
    {
        QaDetector.LowFps => "performance",
        QaDetector.Stuck => "gameplay",
        QaDetector.BadArt => "graphics",
        _ => "bug",
    };
}
