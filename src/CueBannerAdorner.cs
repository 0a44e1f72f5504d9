using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Draws a muted hint text inside an empty TextBox, ComboBox or DatePicker; once the control
    /// holds text, nothing is drawn.
    /// </summary>
    public class CueBannerAdorner : Adorner, IDisposable
    {
        private string _cueBanner;

        public CueBannerAdorner(UIElement adornedElement, string cueBanner)
            : base(adornedElement)
        {
            // The hint lies over the control, so clicks and focus have to pass through to it.
            IsHitTestVisible = false;
            Focusable = false;
            _cueBanner = cueBanner;

            // Both events bubble up from a ComboBox's or DatePicker's inner parts as well.
            AdornedElement.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnTextChanged));
            AdornedElement.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnTextChanged));
        }

        public string CueBanner
        {
            get { return _cueBanner; }
            set
            {
                _cueBanner = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Control control = AdornedElement as Control;
            string text = GetText();
            if (control == null
              || text == null
              || text.Length > 0
              || string.IsNullOrEmpty(_cueBanner))
            {
                return;
            }

            // Starts where a text box starts its text: past the border, the padding and the
            // editor's own 2-pixel margin.
            double left = control.BorderThickness.Left + control.Padding.Left + 2;
            double right = control.BorderThickness.Right + control.Padding.Right + 2;

            FormattedText formattedText = new FormattedText(
                _cueBanner,
                CultureInfo.CurrentUICulture,
                control.FlowDirection,
                new Typeface(control.FontFamily, FontStyles.Italic, control.FontWeight, control.FontStretch),
                control.FontSize,
                Brushes.Gray,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            formattedText.MaxLineCount = 1;
            formattedText.Trimming = TextTrimming.CharacterEllipsis;
            formattedText.MaxTextWidth = Math.Max(1, control.RenderSize.Width - left - right);

            drawingContext.DrawText(formattedText, new Point(left, (control.RenderSize.Height - formattedText.Height) / 2));
        }

        /// <summary>
        /// The text of the controls that carry a cue banner; null for any other element.
        /// </summary>
        private string GetText()
        {
            if (AdornedElement is TextBox)
            {
                return ((TextBox)AdornedElement).Text;
            }
            if (AdornedElement is ComboBox)
            {
                return ((ComboBox)AdornedElement).Text;
            }
            if (AdornedElement is DatePicker)
            {
                return ((DatePicker)AdornedElement).Text;
            }
            return null;
        }

        private void OnTextChanged(object sender, RoutedEventArgs e)
        {
            InvalidateVisual();
        }

        public void Dispose()
        {
            AdornedElement.RemoveHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnTextChanged));
            AdornedElement.RemoveHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnTextChanged));
        }
    }
}
