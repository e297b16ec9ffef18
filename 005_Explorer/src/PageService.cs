/*
 * Shows one service node's information and lets the user reset it or switch its metabase. Three
 * MetaRequests share this page as owner: Select reads the service info, while Reset and Switch
 * each run after an OK confirmation and re-run Select when they complete. Every CanExecute handler
 * depends on the owner-based request count, so the commands lock while any request runs, and
 * Cancel stops them all.
 */
using System;
using System.Data.Common;
using System.DirectoryServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.XPath;

using ObnoLia;

namespace Explorer
{
	public partial class PageService : Page, IContent
	{
		#region Fields
		/// <summary>
		/// Privilege letters from the node's priv_str. 'R' and 'P' control tab visibility, and 'W'
		/// enables Reset and Switch.
		/// </summary>
		private String m_Priv = String.Empty;

		private Node m_Node;

		private MetaRequest Select;

		private MetaRequest Reset;

		private MetaRequest Switch;

		private PageACL PageACL;
		#endregion

		public PageService()
		{
			InitializeComponent();

			Select = new MetaRequest(Meta.Connection, "metabase.service.info");
			Reset = new MetaRequest(Meta.Connection, "metabase.service.reset");
			Switch = new MetaRequest(Meta.Connection, "metabase.service.switch");
			
			// Registered in the page's name scope, so markup can refer to the request as "Select".
			RegisterName("Select", Select);
			RegisterName("Page", this);

			Select.Data = Select.Owner = Switch.Data = Switch.Owner = Reset.Data = Reset.Owner = this;
			
			Select.ExecuteCompleted += SelectCompleted;
			Reset.ExecuteCompleted += ResetCompleted;
			Switch.ExecuteCompleted += SwitchCompleted;

			PageACL = new PageACL();
		}

		public void Load(Node node)
		{
			// Stops requests left over from the previous node before the new one is shown.
			if(MetaRequest.CountByOwner(this) > 0)
			{
				MetaRequest.CloseByOwner(this);
				MetaRequest.EndExecuteByOwner(this);
			}
			
			// A null node only clears the ACL page and leaves the previous node in place.
			if(node == null)
			{
				PageACL.Load(null);
				return;
			}

			m_Node = node;

			m_Priv = m_Node.Row["priv_str"].ToString();
				
			// The info read is asynchronous, and its results reach the page through the Select
			// request.
			Select.BeginExecuteReader();

			PageACL.Load(node);

			FrameACL.Content = PageACL;
			TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;

			TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;

			// Keeps the current tab if it is still visible. Otherwise it picks properties, or else
			// permissions.
			if(TabControl.SelectedItem == null || ((UIElement)TabControl.SelectedItem).Visibility != Visibility.Visible)
			{
				if(TabProperties.Visibility == Visibility.Visible)
				{
					TabControl.SelectedItem = TabProperties;
				}
				else
				{
					TabControl.SelectedItem = TabPermission;
				}
			}

			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Only refreshes the command states, which were locked while the read ran.
		/// </summary>
		private void SelectCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			CommandManager.InvalidateRequerySuggested();
		}

		private void ResetCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// Rereads after every reset, whether it succeeded or failed.
			Select.BeginExecuteReader();
		}

		private void ClearExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if(MessageBox.Show(Application.Current.MainWindow, "Service will be reseted ?", 
				"Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				return;
			}

			Reset.BeginExecuteNonQuery();

			CommandManager.InvalidateRequerySuggested();
		}

		private void ClearCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Reset needs an idle page and 'W' in m_Priv.
			e.CanExecute = MetaRequest.CountByOwner(this) == 0 && m_Priv.IndexOf('W') >= 0;
		}

		private void SwitchCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// Rereads after every switch, whether it succeeded or failed.
			Select.BeginExecuteReader();
		}

		private void SwitchExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if(MessageBox.Show(Application.Current.MainWindow, "Switch metabase ?", 
				"Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				return;
			}

			Switch.BeginExecuteNonQuery();

			CommandManager.InvalidateRequerySuggested();
		}

		private void SwitchCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = MetaRequest.CountByOwner(this) == 0 && m_Priv.IndexOf('W') >= 0;
		}

		private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// Apply only rereads the service info; this page sends no edits.
			Select.BeginExecuteReader();

			CommandManager.InvalidateRequerySuggested();
		}

		private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = MetaRequest.CountByOwner(this) == 0;
		}

		private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			MetaRequest.CloseByOwner(this);
			MetaRequest.EndExecuteByOwner(this);

			CommandManager.InvalidateRequerySuggested();
		}

		private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Cancel is enabled only while a request owned by this page is running.
			e.CanExecute = MetaRequest.CountByOwner(this) > 0;
		}
	}
}
