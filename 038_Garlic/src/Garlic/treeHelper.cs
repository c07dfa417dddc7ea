/*
 * Walks up the visual or logical tree from a starting element and returns the first element of
 * type T. The start element itself is tested first, and the result is null when the root is passed
 * without a match.
 */
using System.Windows;
using System.Windows.Media;

namespace Garlic
{
  class TreeHelper
    {
        public static T FindVisualAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T result)
                    return result;

                current = VisualTreeHelper.GetParent(current);
            } while (current != null);

            return default(T);
        }

        public static T FindLogicalAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T result)
                    return result;

                current = LogicalTreeHelper.GetParent(current);
            } while (current != null);

            return default(T);
        }
    }
}
