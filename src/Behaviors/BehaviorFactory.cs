/*
 * Attached properties that let markup add or remove interactivity behaviors by type name. Setting
 * BehaviorTypeName resolves the name with Type.GetType, creates an instance through its
 * parameterless constructor and adds it to the element's behavior collection at once. Setting
 * DetachBehaviorTypeName only subscribes to Loaded. When the element loads, each behavior in its
 * collection whose exact type matches that name is detached. Both paths report failure as an
 * ArgumentException that wraps the cause.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Thinktecture.UIAnnotations.Behaviors
{
    /// <summary>
    /// Factory, die Behaviors für ein bestimmtes Konroll einbindet...
    /// </summary>
    public class BehaviorFactory : DependencyObject
    {
        /// <summary>
        /// Single shared instance created in the static constructor. Its OnElementLoaded is the
        /// Loaded handler for all elements, so subscribing and unsubscribing use the same delegate
        /// target.
        /// </summary>
        private static BehaviorFactory _current;

        /// <summary>
        /// Konstruktor
        /// </summary>
        static BehaviorFactory()
        {
            _current = new BehaviorFactory();
        }

        /// <summary>
        /// Name des Typs vom Behavior, welcher ans Control gebunden werden soll
        /// Muss Behavior implementieren!!!
        /// </summary>
        public static readonly DependencyProperty BehaviorTypeNameProperty =
            DependencyProperty.RegisterAttached("BehaviorTypeName", typeof(string), typeof(BehaviorFactory), new PropertyMetadata("", new PropertyChangedCallback(OnBehaviorTypeNamePropertyChanged)));

        /// <summary>
        /// Name des Typs vom Behavior, welcher vom Control gelöst werden soll, sobald
        /// das Element geladen ist; ist in der Regel ein Handler der 
        /// vorher angebunden wurde
        /// Muss Behavior implementieren!!!
        /// </summary>
        public static readonly DependencyProperty DetachBehaviorTypeNameProperty =
            DependencyProperty.RegisterAttached("DetachBehaviorTypeName", typeof(string), typeof(BehaviorFactory), new PropertyMetadata("", new PropertyChangedCallback(OnDetachBehaviorTypeNamePropertyChanged)));

        [AttachedPropertyBrowsableForType(typeof(Control))]
        public static string GetBehaviorTypeName(UIElement element)
        {
            return (string)element.GetValue(BehaviorTypeNameProperty);
        }

        public static void SetBehaviorTypeName(UIElement element, string value)
        {
            element.SetValue(BehaviorTypeNameProperty, value);
        }

        private static void OnBehaviorTypeNamePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // A null or empty name, including the default empty string, adds nothing.
            if (e.NewValue != null && !String.IsNullOrEmpty(e.NewValue.ToString()))
            {
                try
                {
                    // Type.GetType needs an assembly-qualified name unless the type lives in the
                    // calling assembly or mscorlib; otherwise it returns null.
                    Type behaviorType = Type.GetType(e.NewValue.ToString());
                    if (behaviorType == null)
                    {
                        throw new ArgumentException(String.Format("Can't create behavior type \"{0}\"!", e.NewValue.ToString()));
                    }

                    Behavior behavior = Activator.CreateInstance(behaviorType) as Behavior;
                    Interaction.GetBehaviors(sender).Add(behavior);
                }
                catch (Exception ex)
                {
                    // Any failure, including the not-found exception thrown above, is rethrown as
                    // an ArgumentException with the original as inner exception.
                    throw new ArgumentException(String.Format("Can't create behavior \"{0}\"!", e.NewValue.ToString()), ex);
                }
            }
        }

        [AttachedPropertyBrowsableForType(typeof(Control))]
        public static string GetDetachBehaviorTypeName(UIElement element)
        {
            return (string)element.GetValue(DetachBehaviorTypeNameProperty);
        }

        public static void SetDetachBehaviorTypeName(UIElement element, string value)
        {
            element.SetValue(DetachBehaviorTypeNameProperty, value);
        }

        private static void OnDetachBehaviorTypeNamePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            // Detaching waits until the element is loaded, so behaviors added earlier through
            // BehaviorTypeName are already in the collection by then. A handler is subscribed on
            // each change of the value.
            element.Loaded += _current.OnElementLoaded;
        }

        private void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            // Unsubscribing first makes each subscription run only once; a later change of
            // DetachBehaviorTypeName subscribes again.
            element.Loaded -= _current.OnElementLoaded;

            // The value is read at load time, so the last name set before Loaded is the one used.
            var behaviorTypeName = element.GetValue(BehaviorFactory.DetachBehaviorTypeNameProperty) as string;

            if (string.IsNullOrEmpty(behaviorTypeName))
            {
                return;
            }

            try
            {
                Type behaviorType = Type.GetType(behaviorTypeName);
                if (behaviorType == null)
                {
                    throw new ArgumentException(String.Format("Can't find behavior type \"{0}\"!", behaviorTypeName));
                }

                var behaviors = Interaction.GetBehaviors(element);
                foreach (var behavior in behaviors)
                {
                    // Types are compared for exact equality, so subclasses of the named type are
                    // not matched. Only Detach is called, and the behavior stays in the
                    // collection.
                    if (behavior.GetType().Equals(behaviorType))
                    {
                        behavior.Detach();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(String.Format("Can't find behavior \"{0}\"!", behaviorTypeName), ex);
            }
        }
    }
}
