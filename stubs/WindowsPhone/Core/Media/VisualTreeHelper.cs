// Stand-in for Silverlight's System.Windows.Media.VisualTreeHelper (logical children plus applied templates' roots).
using System.Collections.Generic;

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            return Children(reference).Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return Children(reference)[childIndex];
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement element = reference as UIElement;
            return element == null ? null : (element.visualParent ?? element.logicalParent);
        }

        private static List<UIElement> Children(DependencyObject reference)
        {
            List<UIElement> children = new List<UIElement>();
            UIElement element = reference as UIElement;
            if (element != null)
            {
                foreach (UIElement child in element.GetVisualChildren())
                {
                    if (child != null)
                    {
                        children.Add(child);
                    }
                }
            }
            return children;
        }
    }
}
