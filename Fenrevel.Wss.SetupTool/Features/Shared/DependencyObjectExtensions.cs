using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    internal static class DependencyObjectExtensions
    {
        /// <summary>
        /// The element's parents, nearest first: the visual parent, or the logical one where an
        /// element has no visual parent.
        /// </summary>
        public static IEnumerable<DependencyObject> GetAncestors(this DependencyObject element)
        {
            for (DependencyObject parent = Parent(element); parent != null; parent = Parent(parent))
            {
                yield return parent;
            }
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            return (element is Visual ? VisualTreeHelper.GetParent(element) : null) ?? LogicalTreeHelper.GetParent(element);
        }
    }
}
