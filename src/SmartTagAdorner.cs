using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Shows a small tag, a Control with the given template, at the adorned element's top-right
    /// corner; a click on the tag opens Menu below it.
    /// </summary>
    public class SmartTagAdorner : GenericAdorner
    {
        private Control _tag;
        private ContextMenu _menu;

        public SmartTagAdorner(UIElement adornedElement, ControlTemplate template, ContextMenu menu)
            : base(adornedElement, new Control(), true, AdornerVerticalAlignment.Top, AdornerHorizontalAlignment.Right,
                   AdornerPlacement.VerticalOuterHorizontalInner, new Thickness(), false)
        {
            _tag = (Control)GetVisualChild(0);
            _tag.Template = template;
            _tag.Cursor = Cursors.Hand;
            _tag.MouseLeftButtonUp += OnTagMouseLeftButtonUp;
            _menu = menu;
        }

        /// <summary>
        /// False hides the tag.
        /// </summary>
        public bool Show
        {
            get { return Visible; }
            set { Visible = value; }
        }

        /// <summary>
        /// The menu that a click on the tag opens; null opens nothing.
        /// </summary>
        public ContextMenu Menu
        {
            get { return _menu; }
            set { _menu = value; }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Beside the top-right corner: just right of the element, half above its top edge.
            Size tag = _tag.DesiredSize;
            _tag.Arrange(new Rect(new Point(AdornedElement.RenderSize.Width + 2, -tag.Height / 2), tag));
            return finalSize;
        }

        private void OnTagMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_menu != null)
            {
                _menu.PlacementTarget = _tag;
                _menu.Placement = PlacementMode.Bottom;
                _menu.IsOpen = true;
                e.Handled = true;
            }
        }
    }
}
