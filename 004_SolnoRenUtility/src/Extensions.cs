/*
 * Looks up a resource by key on the element and then on each visual-tree ancestor, nearest first,
 * then in the application resources, and returns the first match cast to T.
 */
using System.Windows;
using System.Windows.Media;

namespace SolnoRen.Utility
{
    public static class Extensions
    {
        public static T FindResource<T>(this DependencyObject initial, string key) where T : DependencyObject
        {
            for (DependencyObject parent = initial; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is FrameworkElement && (parent as FrameworkElement).Resources.Contains(key))
                {
                    return (T)(parent as FrameworkElement).Resources[key];
                }
            }
            if (Application.Current.Resources.Contains(key))
            {
                return (T)Application.Current.Resources[key];
            }
            // No match gives null.
            return default(T);
        }
    }
}
