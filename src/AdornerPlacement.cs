namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Whether a GenericAdorner puts its element outside (Outer) or over (Inner) the adorned
    /// element, per axis.
    /// </summary>
    public enum AdornerPlacement
    {
        /// <summary>
        /// Outside the element vertically (above it for Top), inside it horizontally.
        /// </summary>
        VerticalOuterHorizontalInner,
        /// <summary>
        /// Over the element on both axes.
        /// </summary>
        VerticalInnerHorizontalInner
    }
}
