namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// The side of the adorned element on which a marker or tracker image is drawn.
    /// </summary>
    public enum ExtensionImageAlignment
    {
        Left,
        Right
    }
}
