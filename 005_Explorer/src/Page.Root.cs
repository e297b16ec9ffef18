using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
namespace Explorer
{
    public partial class PageRoot : System.Windows.Controls.Page, IContent
    {
        private PageACL PageACL;
        public PageRoot()
        {
            this.InitializeComponent();
            // The ACL page is placed in the frame once and reused for every node.
            this.FrameACL.Content = this.PageACL = new PageACL();
        }
        public void Load(Node node)
        {
            // A null node clears only the ACL. The header, title and image keep their previous
            // values.
            if (node == null)
            {
                this.PageACL.Load(null);
                return;
            }
            this.Header.Text = this.Title = node.Row["name"].ToString();
            // node.Source may be a relative or an absolute URI.
            this.Image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(node.Source, UriKind.RelativeOrAbsolute));
            this.PageACL.Load(node);
        }
    }

    /// <summary>
    /// A data source reference: its name and rights, as for a folder; its connections are the nodes below it.
    /// </summary>
    public class PageRefDataSource : PageRoot
    {
    }
}
