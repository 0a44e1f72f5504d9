namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Ids of the trace entries that Annotations writes; each value is the entry's event id.
    /// </summary>
    internal enum TraceId
    {
        Annotations_Ctor = 1,
        Annotations_RemoveElement,
        Annotations_DisposeCurrent,
        Annotations_GetAdornerDict,
        Annotations_GetAdorner,
        Annotations_GetTextBox,
        Annotations_AttachedPropertyChanged,
        Annotations_AdornerCreated,
        Annotations_AddDescriptionFocusHandler,
        Annotations_RemoveDescriptionFocusHandler,
        Annotations_ShowDescription,
        Annotations_ApplyDataAnnotations,
        Annotations_ApplyDataAnnotation
    }
}
