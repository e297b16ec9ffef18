/*
 * Ties a Root to an AddFrom window and the synchronization context current on the constructing
 * thread, keeping the window available.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ObnoLia;

namespace Explorer
{
	public class RootProc : Root
	{
		private AddFrom m_Window;
		public AddFrom Window
		{
			get
			{
				return m_Window;
			}
		}
		public RootProc(AddFrom window) : base(SynchronizationContext.Current, window)
		{
			m_Window = window;
		}
	}
}
