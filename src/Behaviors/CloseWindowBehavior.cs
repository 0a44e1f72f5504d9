using System.Reflection;
using System.Windows;
using System.Windows.Interactivity;

namespace Thinktecture.UIAnnotations.Behaviors
{
    /// <summary>
    /// Provides a way to close a Window.
    /// </summary>
    public class CloseWindowBehavior : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty DialogResultProperty = DependencyProperty.Register("DialogResult", typeof(bool?), typeof(CloseWindowBehavior), new PropertyMetadata(null));

        /// <summary>
        /// The root is inspected by reflection, so any root type exposing DialogResult or Close
        /// works.
        /// </summary>
        protected override void Invoke(object parameter)
        {
            bool setterExecuted = false;
            FrameworkElement rootElement = VisualTreeHelpers.GetRootElement(AssociatedObject);

            if (rootElement != null)
            {
                PropertyInfo dialogResultProperty = rootElement.GetType().GetProperty("DialogResult");
                if (dialogResultProperty != null)
                {
                    bool? result = this.DialogResult;
                    // Setting Window.DialogResult closes the window but throws when it was not
                    // shown as a dialog; that exception is swallowed and Close is used instead.
                    // A null result leaves the dialog's DialogResult unchanged, which does not
                    // close it, so Close is used then too.
                    try
                    {
                        dialogResultProperty.SetValue(rootElement, result, new object[] { });
                        setterExecuted = result != null;
                    }
                    catch
                    {
                    }
                }

                MethodInfo closeMethod = rootElement.GetType().GetMethod("Close");

                // Close runs only when the DialogResult setter did not succeed, so a dialog is not
                // closed twice.
                if (!setterExecuted && closeMethod != null)
                {
                    closeMethod.Invoke(rootElement, new object[] { });
                }
            }
        }

        public bool? DialogResult
        {
            get { return (bool?)GetValue(DialogResultProperty); }
            set { SetValue(DialogResultProperty, value); }
        }
    }
}
