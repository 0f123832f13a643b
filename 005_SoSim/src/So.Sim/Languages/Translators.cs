namespace So.Sim.Languages;

/// <summary>
/// Translator items: a carried comprehension cap and read rate, by form
/// and modality.
/// </summary>
public static class Translators
{
    /// <summary>
    /// A character form caps comprehension at 54 in a modality its
    /// origin makes native.
    /// </summary>
    public const double CharacterNativeCap = 54;

    /// <summary>
    /// 29 keeps an off-modality character form one point below Working. The native cap of 54 sits
    /// just below Conversant.
    /// </summary>
    public const double CharacterOtherCap = 29;

    /// <summary>
    /// Read rate for a non-character form outside its native modality.
    /// </summary>
    public const double OffModalityRate = 0.75;

    public static bool IsCharacterForm(TranslatorForm f) =>
        f is TranslatorForm.Chemosensory or TranslatorForm.Symbiont
            or TranslatorForm.CoProcessor;

    /// <summary>
    /// Any form not listed here counts as human origin.
    /// </summary>
    public static TranslatorOrigin OriginOf(TranslatorForm f) => f switch
    {
        TranslatorForm.Chemosensory or TranslatorForm.Symbiont => TranslatorOrigin.Organic,
        TranslatorForm.SignalParser or TranslatorForm.CoProcessor => TranslatorOrigin.Ai,
        _ => TranslatorOrigin.Human,
    };

    /// <summary>
    /// Whether the form's origin is native to the modality.
    /// </summary>
    public static bool Native(TranslatorForm f, Modality m) => OriginOf(f) switch
    {
        TranslatorOrigin.Ai => m == Modality.EmProtocol,
        TranslatorOrigin.Organic => m == Modality.Chemical,
        _ => m <= Modality.Written,
    };

    /// <summary>
    /// Comprehension cap: non-character forms keep the tier cap.
    /// </summary>
    public static double CapFor(TranslatorForm f, double tierCap, Modality m)
    {
        if (!IsCharacterForm(f)) return tierCap;
        return Native(f, m) ? CharacterNativeCap : CharacterOtherCap;
    }

    /// <summary>
    /// Character forms read at full rate in every modality. Other forms read at full rate only in
    /// their native modality.
    /// </summary>
    public static double RateFor(TranslatorForm f, Modality m) =>
        IsCharacterForm(f) || Native(f, m) ? 1.0 : OffModalityRate;
}
