/*
 * English fallback copy for Blast mode: tip ids with their texts, format templates whose {0} and
 * {1} slots are filled through ClientText.F, and the eight-line lesson.
 */
namespace So.ClientCore;

/// <summary>
/// Blast mode's copy: the English fallback strings.
/// </summary>
public static class BlastText
{
    public const string TipBlastLossId = "blast_loss";
    public const string TipBlastSafetyId = "blast_safety";
    public const string TipBlastLoss = "Gun-cut ore is partly destroyed. Check the loss on the rock card.";
    public const string TipBlastSafety = "Mind who is near the rock before you shoot it.";
    /// <summary>
    /// The slot takes a contact name, such as the one BlastWarnings.InLine holds.
    /// </summary>
    public const string LineOfFire = "SHIP IN LINE OF FIRE: {0}";
    public const string FriendlyInRange = "Friendly in range: {0}";
    /// <summary>
    /// Slot 0 takes the near ship's name and slot 1 its distance in metres, as
    /// BlastWarnings.NearName and NearMetres hold.
    /// </summary>
    public const string ShipNearRock = "Ship near rock: {0}, {1} m";
    public const string LawSpace = "Law space: a hit on a ship makes you Wanted.";
    public const string HoldFire = "Holding fire: a ship is in the line of fire.";
    public const string WeaponsOffline = "Weapons offline in protected space: use the mining laser.";
    public const string YouHit = "You hit {0}. Police are on their way (ETA {1} s).";
    public const string StrayShot = "Stray shot from {0}.";
    public const string RocketsLoaded = "Ordinary rockets loaded: their blast reaches 60 m.";

    /// <summary>
    /// This is the same literal that BlastHud.CardLines passes to ClientText.T, so a change here
    /// alone leaves the two apart.
    /// </summary>
    public const string LossUnknown = "Loss: unknown (scan the rock first)";

    /// <summary>
    /// P0 shows a fraction as a whole percent in the current culture, so a loss of 0.4 reads 40% in
    /// English cultures.
    /// </summary>
    public const string LossReadout = "A blast here destroys about {0:P0} of the extra ore.";

    /// <summary>
    /// The slot takes minutes and seconds; BlastHud rounds 74.2 seconds up to 75 and writes 1:15.
    /// </summary>
    public const string Fractured = "Fractured: lasers cut 75% faster for {0}.";

    /// <summary>The blast lesson's eight lines, in order</summary>
    public static readonly IReadOnlyList<string> Lesson = new[]
    {
        "The cutter is slow and wastes nothing. Your guns can shatter a rock quickly but destroy some of its ore.",
        "Target a rock and fire your gun: chunks fly out. Fly over them to take them.",
        "If we buy an Ore Scoop, we can pick these up faster, from 300 metres. Without one, you fly over each chunk.",
        "Rare ore shatters worse than common ore. The better you shoot, the less you lose.",
        "Shots do not care what is in front of them. Check the red marker before you fire.",
        "Hit another ship in law space and the law calls you the aggressor. The police come, and you can be destroyed.",
        "Weapons are off inside the ring. There, use the cutter.",
        "The cutter harms nothing but rock. When ships are close, cut instead of shatter.",
    };
}
