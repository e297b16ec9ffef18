/*
 * Shades the rows of a grid-style list by position, alternating the window and light control
 * brushes, and leaves their text colour unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoLia;

namespace Explorer
{
    public class SubListView : ListView
    {
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (base.View is GridView)
            {
                int index = base.ItemContainerGenerator.IndexFromContainer(element);
                ListViewItem currentitem = element as ListViewItem;
                if (currentitem != null)
                {
                    // Even positions take the window brush and odd positions the light brush, so
                    // row 0 is plain and row 1 is shaded.
                    currentitem.Background = index % 2 == 0 ? SystemColors.WindowBrush : SystemColors.ControlLightBrush;
                }
            }
        }
    } // class SubListView
} // namespace Explorer
