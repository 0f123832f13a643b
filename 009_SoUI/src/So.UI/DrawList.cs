namespace So.UI;

/// <summary>
/// One of the vertices a widget is made of, as the renderer reads them.
///
/// `X`/`Y` are logical pixels, `U`/`V` the texture coordinates, and
/// `Color` is the colour as <see cref="Theme.Rgba"/> packs it.
/// </summary>
public readonly record struct UiVertex(float X, float Y, float U, float V, uint Color);

/// <summary>
/// One run the renderer submits, in order: everything in [IndexStart,
/// IndexStart + IndexCount) draws against `TextureId`, clipped to `Clip`
/// when one is set.
/// </summary>
public readonly record struct DrawCommand(
    int TextureId, int IndexStart, int IndexCount, UiRect? Clip = null);

/// <summary>
/// What a text label resolved to: `Text` is the displayed string, `Box`
/// its box in logical pixels, `Clip` the clip it was drawn under.
/// </summary>
public readonly record struct DrawnText(string Text, UiRect Box, UiRect? Clip);
