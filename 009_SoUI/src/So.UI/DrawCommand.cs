namespace So.UI;

/// <summary>One draw call: an index range drawn with one texture, under an optional clip rect.</summary>
public readonly struct DrawCommand(int textureId, int indexStart, int indexCount, UiRect? clip = null)
{
    public readonly int TextureId = textureId;
    public readonly int IndexStart = indexStart;
    public readonly int IndexCount = indexCount;
    /// <summary>
    /// Null means this command is drawn without any clip rect.
    /// </summary>
    public readonly UiRect? Clip = clip;
}
