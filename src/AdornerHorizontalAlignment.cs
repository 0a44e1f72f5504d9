namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Where a GenericAdorner puts its element horizontally, relative to the adorned element.
    /// </summary>
    public enum AdornerHorizontalAlignment
    {
        Left,
        Right
    }
}
