namespace So.Assets;

/// <summary>
/// A pack asset's paintable surface: the mask and the colour sources it paints
/// from. The optional sources may be missing, which means "not available".
/// </summary>
/// <param name="Model">The model file the colours lay over.</param>
/// <param name="Format">The description of which channel means what.</param>
/// <param name="Detail">The detail sheet.</param>
/// <param name="Mask">The mask the format describes.</param>
/// <param name="Light">The light image.</param>
/// <param name="Chroma">The hue/saturation image.</param>
/// <param name="Palettes">A palette set, if one was written.</param>
/// <param name="Repaint">The repaint pages, if one was written.</param>
/// <param name="CleanAlbedo">The clean source, if one was written.</param>
/// <param name="Label">A label for the model, if one was written.</param>
/// <param name="Treated">Whether this model has been treated.</param>
public sealed record PaintMaskSource(
    string Model,
    string Format,
    string Detail,
    string Mask,
    string Light,
    string Chroma,
    string? Palettes,
    string? Repaint,
    string? CleanAlbedo,
    string? Label,
    bool Treated = false);
