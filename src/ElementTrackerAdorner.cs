/*
 * Adorner that draws an 18×18 arrow image beside the adorned element while that element has focus.
 * Focus tracking is wired lazily on the first render with ShowTracker on. GotFocus and LostFocus
 * handlers set a flag and invalidate the visual, and OnRender draws the arrow only while that flag
 * is set. Alignment picks both the side and the image. Dispose removes the focus handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Thinktecture.UIAnnotations
{
    public class ElementTrackerAdorner : Adorner, IDisposable
    {
        private bool _showTracker;
        private FrameworkElement _focusElement;
        private ExtensionImageAlignment _alignment;
        private bool _focusEventsRegistered;
        private bool _focus;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="adornedElement"></param>
        public ElementTrackerAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            // Not focusable, so the adorner does not take focus away from the element it tracks.
            Focusable = false;
            _showTracker = true;
            _alignment = ExtensionImageAlignment.Right;
        }

        public ElementTrackerAdorner(UIElement adornedElement, bool showTracker, ExtensionImageAlignment alignment)
            : base(adornedElement)
        {
            Focusable = false;
            _showTracker = showTracker;
            _alignment = alignment;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect arrowRect;
            if (Alignment == ExtensionImageAlignment.Right)
            {
                // Right alignment places the arrow 3 units past the right edge, centred
                // vertically; for a 100×24 element the rect starts at (103, 3).
                arrowRect = new Rect(new Point(AdornedElement.RenderSize.Width + 3, (AdornedElement.RenderSize.Height - 18) / 2), new Size(18, 18));
            }
            else
            {
                // Left alignment starts the arrow 20 units left of the element, leaving a 2-unit
                // gap; for height 24 the top is (24−17)/2 = 3.5.
                arrowRect = new Rect(new Point(-20, (AdornedElement.RenderSize.Height - 17) / 2), new Size(18, 18));
            }

            if (_showTracker)
            {
                // Registration happens once, on the first render with the tracker shown, not in
                // the constructor.
                if (!_focusEventsRegistered)
                {
                    _focusElement = AdornedElement as FrameworkElement;

                    if (_focusElement is DatePicker)
                    {
                        var picker = AdornedElement as DatePicker;
                        // For a DatePicker, focus is tracked on its template's text box part. If
                        // that part is not found, no handlers are added, but the registered flag
                        // is still set.
                        _focusElement = picker.Template.FindName("PART_TextBox", picker) as FrameworkElement;
                    }

                    if (_focusElement != null)
                    {
                        _focusElement.AddHandler(GotFocusEvent, new RoutedEventHandler(OnGotFocus));
                        _focusElement.AddHandler(LostFocusEvent, new RoutedEventHandler(OnLostFocus));
                    }
                    _focusEventsRegistered = true;
                }

                if (_focus)
                {
                    var arrowImage = new BitmapImage();
                    arrowImage.BeginInit();
                    // Left alignment uses ArrowBack and right alignment uses ArrowFore.
                    Uri imageUri = new Uri("pack://application:,,,/Thinktecture.UIAnnotations;component/Images/ArrowBack.png");
                    if (_alignment == ExtensionImageAlignment.Right)
                    {
                        imageUri = new Uri("pack://application:,,,/Thinktecture.UIAnnotations;component/Images/ArrowFore.png");
                    }
                    arrowImage.UriSource = imageUri;
                    arrowImage.EndInit();

                    drawingContext.DrawImage(arrowImage, arrowRect);
                }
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

        public bool ShowTracker
        {
            get { return _showTracker; }
            set
            {
                _showTracker = value;
                InvalidateVisual();
            }
        }

        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            _focus = true;
            InvalidateVisual();
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            _focus = false;
            InvalidateVisual();
        }

        public void Dispose()
        {
            if (_focusElement != null)
            {
                // New delegates with the same target and method compare equal, so these calls
                // remove the handlers added in OnRender.
                _focusElement.RemoveHandler(GotFocusEvent, new RoutedEventHandler(OnGotFocus));
                _focusElement.RemoveHandler(LostFocusEvent, new RoutedEventHandler(OnLostFocus));
                _focusElement = null;
            }
        }
    }
}
