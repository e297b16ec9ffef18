/*
 * Colours the rows of a grid-style list by position, alternating the window and light control
 * brushes. It also draws in red the text of any row bound to a DataRowView whose "failed" value,
 * read through DbParse.ToInt32, is above zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using ObnoLia;

namespace Explorer
{
    public class StatAllListView : ListView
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
                    // rows 0 and 2 are plain and row 1 is shaded.
                    currentitem.Background = index % 2 == 0 ? SystemColors.WindowBrush : SystemColors.ControlLightBrush;
                    DataRowView row = item as DataRowView;
                    if (row != null && DbParse.ToInt32(row["failed"]) > 0)
                    {
                        currentitem.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
            }
        }
    } // class StatAllListView
} // namespace Explorer
