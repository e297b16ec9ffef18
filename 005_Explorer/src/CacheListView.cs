/*
 * Colours the rows of a grid-style list by position, alternating the window and light control
 * brushes. It also draws in red the text of any row bound to a DataRowView whose "errors" value,
 * read through DbParse.ToInt32, is above zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using ObnoLia;

namespace Explorer
{
    public class CacheListView : ListView
    {
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // Rows are styled only when the view is a GridView; other views keep their default
            // look.
            if (base.View is GridView)
            {
                int index = base.ItemContainerGenerator.IndexFromContainer(element);
                ListViewItem currentitem = element as ListViewItem;
                if (currentitem != null)
                {
                    // Even positions take the window brush and odd positions the light brush, so
                    // rows 0, 2 and 4 are plain and rows 1 and 3 are shaded.
                    currentitem.Background = index % 2 == 0 ? SystemColors.WindowBrush : SystemColors.ControlLightBrush;
                    DataRowView row = item as DataRowView;
                    if (row != null && DbParse.ToInt32(row["errors"]) > 0)
                    {
                        currentitem.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
            }
        }
    } // class CacheListView
} // namespace Explorer
