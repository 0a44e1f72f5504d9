/*
 * Trigger action whose effect happens on attach: when its target is a Button, that button becomes
 * the window's cancel button, so pressing Escape clicks it.
 */
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Interactivity;
using System.Windows.Controls;

namespace Thinktecture.UIAnnotations.Behaviors
{
    public class CancelButtonBehavior : TargetedTriggerAction<FrameworkElement>
    {
        #region -- Initialization / Overrides --

        protected override void OnAttached()
        {
            base.OnAttached();

            if (TargetObject != null && (TargetObject is Button))
            {
                Button btn = TargetObject as Button;
                btn.IsCancel = true;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        /// <summary>
        /// Firing the trigger does nothing; the whole effect comes from OnAttached.
        /// </summary>
        protected override void Invoke(object parameter)
        {
        }

        #endregion
    }
}
