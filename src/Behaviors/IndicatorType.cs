namespace Thinktecture.UIAnnotations.Behaviors
{
    /// <summary>
    /// The look of a BusyIndicator: a turning wheel or pulsing dots.
    /// </summary>
    public enum IndicatorType
    {
        Wheel,
        Dots
    }
}
