using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Draws a red asterisk beside a required element, in the 18x18 slot where
    /// ElementTrackerAdorner draws its arrow on the same side.
    /// </summary>
    public class RequiredFieldAdorner : Adorner
    {
        private static readonly Pen _markerPen = CreateMarkerPen();
        private bool _isRequired;
        private ExtensionImageAlignment _alignment;

        public RequiredFieldAdorner(UIElement adornedElement, bool isRequired, ExtensionImageAlignment alignment)
            : base(adornedElement)
        {
            Focusable = false;
            IsHitTestVisible = false;
            _isRequired = isRequired;
            _alignment = alignment;
        }

        public bool IsRequired
        {
            get { return _isRequired; }
            set
            {
                _isRequired = value;
                InvalidateVisual();
            }
        }

        public ExtensionImageAlignment Alignment
        {
            get { return _alignment; }
            set
            {
                _alignment = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!_isRequired)
            {
                return;
            }

            // The slot's centre: 3 px past the right edge plus half the slot, or 20 px before the
            // left edge plus half the slot; vertically centred.
            double x = _alignment == ExtensionImageAlignment.Right ? AdornedElement.RenderSize.Width + 12 : -11;
            Point center = new Point(x, AdornedElement.RenderSize.Height / 2);

            // Three strokes through the centre, 60 degrees apart, make a six-armed asterisk.
            for (int i = 0; i < 3; i++)
            {
                double angle = Math.PI / 2 + i * Math.PI / 3;
                Vector arm = new Vector(4 * Math.Cos(angle), 4 * Math.Sin(angle));
                drawingContext.DrawLine(_markerPen, center - arm, center + arm);
            }
        }

        private static Pen CreateMarkerPen()
        {
            Pen pen = new Pen(Brushes.Red, 2);
            pen.Freeze();
            return pen;
        }
    }
}
