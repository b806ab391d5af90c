using System.Windows;
using System.Windows.Media;

namespace RenneRia
{
    /// <summary>
    /// Visual-tree lookups shared by the checklist windows, beside their own FindTaggedElements.
    /// </summary>
    public static class VisualTreeSearch
    {
        /// <summary>
        /// The first descendant of type T, depth-first, or null when there is none.
        /// </summary>
        public static T FindInVisualTree<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var found = FindInVisualTree<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The nearest ancestor of type T, or null when there is none.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
