/*
 * WPF page with no logic of its own; its content comes from its XAML markup.
 */
using System;
using System.Windows.Controls;


namespace Metabase
{
	public partial class Progress : Page
	{
		public Progress()
		{
			// Builds the XAML-defined content; named elements are unset until this runs.
			InitializeComponent();
		}
	}
}
