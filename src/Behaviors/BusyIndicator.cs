using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Thinktecture.UIAnnotations.Behaviors
{
    /// <summary>
    /// Provides a simple indeterminate, busy indicator which is intended to provide visual
    /// feedback when an operation is taking longer than normal.
    /// </summary>
    [TemplateVisualState(GroupName = "CommonStates", Name = "IsBusy")]
    public class BusyIndicator : Control
    {
        /// <summary>
        /// Registers the three properties and overrides inherited defaults; this runs once per
        /// process, before the first BusyIndicator is created.
        /// </summary>
        static BusyIndicator()
        {
            IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
                                                         new PropertyMetadata(false, OnIsBusyPropertyChanged));

            // The default Wheel never reaches the change callback, so the initial look comes from
            // the default style rather than from OnIndicatorTypeChanged.
            IndicatorTypeProperty = DependencyProperty.Register("IndicatorType", typeof(IndicatorType), typeof(BusyIndicator),
                                                         new PropertyMetadata(IndicatorType.Wheel, OnIndicatorTypePropertyChanged));

            IndicatorTemplateProperty = DependencyProperty.Register("IndicatorTemplate", typeof(ControlTemplate), typeof(BusyIndicator),
                                                         new PropertyMetadata(null, OnIndicatorTemplatePropertyChanged));
				
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
            // If developer doesn't specify otherwise, set the default framerate for all animations
            // in the control to 35 FPS instead of using the default WPF framerate of 60 FPS.
            // The override is registered on Timeline itself, so after this runs the 35 default
            // applies to every timeline in the process that sets no DesiredFrameRate, not only to
            // this control's.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 35 });
        }

        /// <summary>
        /// Called when [apply template].
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The change callback may have run before any template existed, so a template applied
            // while IsBusy is already true is moved into the state here.
            if (IsBusy)
            {
                VisualStateManager.GoToState(this, "IsBusy", true);
            }

            base.OnApplyTemplate();
        }

        /// <summary>
        /// Indicates if the cover is currently bussy or not
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsBusy.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsBusyProperty;
        /// <summary>
        /// True enters "IsBusy" and false returns to "Normal"; the template must define both states
        /// for the switch to be visible.
        /// </summary>
        private static void OnIsBusyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                VisualStateManager.GoToState((BusyIndicator)sender, "IsBusy", true);
            }
            else
            {
                VisualStateManager.GoToState((BusyIndicator)sender, "Normal", true);
            }
        }

        /// <summary>
        /// Indicator type: WheeleIndicator, DotsIndicator...
        /// </summary>
        public IndicatorType IndicatorType
        {
            get { return (IndicatorType)GetValue(IndicatorTypeProperty); }
            set { SetValue(IndicatorTypeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IndicatorType.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IndicatorTypeProperty;
        private static void OnIndicatorTypePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((BusyIndicator)sender).OnIndicatorTypeChanged(sender, e);
        }

        /// <summary>
        /// Each change reloads generic.xaml and replaces Template, so a change here also discards a
        /// template set through IndicatorTemplate. Values other than Wheel and Dots leave the
        /// current template in place.
        /// </summary>
        private void OnIndicatorTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            IndicatorType indicatorType = (IndicatorType)e.NewValue;
            if (indicatorType == IndicatorType.Wheel)
            {
                var uri = new Uri("/Thinktecture.UIAnnotations.Behaviors;component/Themes/generic.xaml", UriKind.Relative);
                var resourceDictionary = Application.LoadComponent(uri) as ResourceDictionary;
                this.Template = (ControlTemplate)resourceDictionary["IndicatorWheelTemplate"];
            }
            else if (indicatorType == IndicatorType.Dots)
            {
                var uri = new Uri("/Thinktecture.UIAnnotations.Behaviors;component/Themes/generic.xaml", UriKind.Relative);
                var resourceDictionary = Application.LoadComponent(uri) as ResourceDictionary;
                this.Template = (ControlTemplate)resourceDictionary["IndicatorDotsTemplate"];
            }
        }

        /// <summary>
        /// User-definde template, which overwrites IndicatorType-settings...
        /// </summary>
        public ControlTemplate IndicatorTemplate
        {
            get { return (ControlTemplate)GetValue(IndicatorTemplateProperty); }
            set { SetValue(IndicatorTemplateProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IndicatorTemplate.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IndicatorTemplateProperty;
        private static void OnIndicatorTemplatePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((BusyIndicator)sender).OnIndicatorTemplateChanged(sender, e);
        }

        /// <summary>
        /// A null value is ignored, so clearing IndicatorTemplate keeps whichever template was last
        /// assigned.
        /// </summary>
        private void OnIndicatorTemplateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ControlTemplate templ = e.NewValue as ControlTemplate;
            if (templ != null)
            {
                this.Template = templ;
            }
        }
    }
}
