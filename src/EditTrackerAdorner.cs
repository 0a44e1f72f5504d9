using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Draws a dot beside the adorned element once its value was changed after the adorner was
    /// made: text typed, a selection or a date changed.
    /// </summary>
    public class EditTrackerAdorner : Adorner, IDisposable
    {
        private bool _showTracker;
        private ExtensionImageAlignment _alignment;
        private bool _edited;

        public EditTrackerAdorner(UIElement adornedElement, bool showTracker, ExtensionImageAlignment alignment)
            : base(adornedElement)
        {
            Focusable = false;
            IsHitTestVisible = false;
            _showTracker = showTracker;
            _alignment = alignment;

            // Both events bubble up from a ComboBox's or DatePicker's inner parts as well; a
            // DatePicker's new date reaches its text box as new text.
            AdornedElement.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnValueChanged));
            AdornedElement.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnValueChanged));
        }

        public bool ShowTracker
        {
            get { return _showTracker; }
            set
            {
                _showTracker = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_showTracker && _edited)
            {
                // Centred in the 18x18 slot that ElementTrackerAdorner uses on the same side.
                double x = _alignment == ExtensionImageAlignment.Right ? AdornedElement.RenderSize.Width + 12 : -11;
                drawingContext.DrawEllipse(Brushes.DarkOrange, null, new Point(x, AdornedElement.RenderSize.Height / 2), 3, 3);
            }
        }

        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            _edited = true;
            InvalidateVisual();
        }

        public void Dispose()
        {
            AdornedElement.RemoveHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnValueChanged));
            AdornedElement.RemoveHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnValueChanged));
        }
    }
}
