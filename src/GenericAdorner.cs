using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Hosts one element (a toolbar, a highlight) as its visual child and arranges it relative to
    /// the adorned element. Hosting it in the tree lets the child load and lets the bindings in its
    /// template find this adorner and its AdornedElement.
    /// </summary>
    public class GenericAdorner : Adorner, IDisposable
    {
        private FrameworkElement _adornerElement;
        private bool _visible;
        private AdornerVerticalAlignment _verticalAlignment;
        private AdornerHorizontalAlignment _horizontalAlignment;
        private AdornerPlacement _placement;
        private Thickness _margin;
        private bool _onFocusOnly;
        private bool _autoSizing;

        public GenericAdorner(UIElement adornedElement, FrameworkElement adornerElement, bool visible,
            AdornerVerticalAlignment verticalAlignment, AdornerHorizontalAlignment horizontalAlignment,
            AdornerPlacement placement, Thickness margin, bool onFocusOnly)
            : base(adornedElement)
        {
            Focusable = false;
            _adornerElement = adornerElement;
            _visible = visible;
            _verticalAlignment = verticalAlignment;
            _horizontalAlignment = horizontalAlignment;
            _placement = placement;
            _margin = margin;

            AddVisualChild(_adornerElement);
            if (onFocusOnly)
            {
                AddFocusHandler();
            }
            UpdateVisibility();
        }

        /// <summary>
        /// False hides the child without removing it.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                UpdateVisibility();
            }
        }

        /// <summary>
        /// From now on the child shows only while the adorned element or the child itself holds
        /// keyboard focus, so that a click on a button in the child still lands.
        /// </summary>
        public void AddFocusHandler()
        {
            if (!_onFocusOnly)
            {
                _onFocusOnly = true;
                AdornedElement.IsKeyboardFocusWithinChanged += OnKeyboardFocusWithinChanged;
                _adornerElement.IsKeyboardFocusWithinChanged += OnKeyboardFocusWithinChanged;
                UpdateVisibility();
            }
        }

        /// <summary>
        /// From now on the child takes the adorned element's rendered size; the adorner layer
        /// measures its adorners again whenever that size changes.
        /// </summary>
        public void SetAutoSizing()
        {
            _autoSizing = true;
            InvalidateMeasure();
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return _adornerElement;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (_autoSizing)
            {
                _adornerElement.Width = AdornedElement.RenderSize.Width;
                _adornerElement.Height = AdornedElement.RenderSize.Height;
            }

            // The child takes the size it wants, not the adorned element's: a toolbar is often
            // wider than its text box.
            _adornerElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size element = AdornedElement.RenderSize;
            Size child = _adornerElement.DesiredSize;

            // Horizontally always inside: the child's left or right edge on the element's.
            double x = _horizontalAlignment == AdornerHorizontalAlignment.Left
                ? _margin.Left
                : element.Width - child.Width - _margin.Right;

            double y;
            if (_verticalAlignment == AdornerVerticalAlignment.Center)
            {
                y = (element.Height - child.Height) / 2 + _margin.Top - _margin.Bottom;
            }
            else if (_placement == AdornerPlacement.VerticalOuterHorizontalInner)
            {
                // Above the element, the bottom margin kept free between the two.
                y = -child.Height - _margin.Bottom;
            }
            else
            {
                y = _margin.Top;
            }

            _adornerElement.Arrange(new Rect(new Point(x, y), child));
            return finalSize;
        }

        private void OnKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            bool show = _visible
              && (!_onFocusOnly
                || AdornedElement.IsKeyboardFocusWithin
                || _adornerElement.IsKeyboardFocusWithin);
            // Hidden, not Collapsed: a hidden child is still measured, so its template is applied
            // by the time it loads.
            _adornerElement.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        public void Dispose()
        {
            if (_onFocusOnly)
            {
                AdornedElement.IsKeyboardFocusWithinChanged -= OnKeyboardFocusWithinChanged;
                _adornerElement.IsKeyboardFocusWithinChanged -= OnKeyboardFocusWithinChanged;
            }
        }
    }
}
