/*
 * Searches upward from an element for the nearest ancestor of a requested type, returning null
 * once the root is passed.
 */
using System.Windows;
using System.Windows.Media;

namespace JallaBex.UI.Support
{
    public static class TreeHelper
    {

        public static T FindParent<T>(this DependencyObject child) where T : class
        {
            //get parent item
            DependencyObject parentObject = GetParentObject(child);

            //we've reached the end of the tree
            if (parentObject == null)
            {
                return null;
            }

            //check if the parent matches the type we're looking for
            if (parentObject is T parent)
            {
                return parent;
            }
            else
            {
                return FindParent<T>(parentObject);
            }
        }

        /// <summary>
        /// Prefers the logical parent of a FrameworkElement. It falls back to the visual parent
        /// when there is no logical parent or the object is not a FrameworkElement, which lets the
        /// walk cross between the logical and visual trees.
        /// </summary>
        private static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child is FrameworkElement element)
            {
                DependencyObject parent = element.Parent;
                if (parent != null)
                {
                    return parent;
                }
            }

            return VisualTreeHelper.GetParent(child);
        }

    }
}
