using System.Windows;
using System.Windows.Media;

namespace Thinktecture.UIAnnotations.Behaviors
{
    /// <summary>
    /// Walks the element tree upwards.
    /// </summary>
    internal static class VisualTreeHelpers
    {
        /// <summary>
        /// Returns the topmost FrameworkElement above the element, usually the Window that holds
        /// it, following visual parents and the logical parent where there is no visual one. Null
        /// gives null; an element without parents is its own root.
        /// </summary>
        public static FrameworkElement GetRootElement(FrameworkElement element)
        {
            FrameworkElement root = element;
            DependencyObject current = element;
            while (current != null)
            {
                DependencyObject parent = current is Visual ? VisualTreeHelper.GetParent(current) : null;
                if (parent == null)
                {
                    parent = LogicalTreeHelper.GetParent(current);
                }

                if (parent is FrameworkElement)
                {
                    root = (FrameworkElement)parent;
                }
                current = parent;
            }
            return root;
        }
    }
}
