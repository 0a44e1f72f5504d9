namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Where a GenericAdorner puts its element vertically, relative to the adorned element.
    /// </summary>
    public enum AdornerVerticalAlignment
    {
        Top,
        Center
    }
}
