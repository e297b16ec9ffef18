/*
 * Page exposing a bindable bool Setup property, which the constructor sets to true once the XAML
 * is loaded and the name is registered.
 */
using System.Windows;
using System.Windows.Controls;

namespace Service
{
	public partial class Finish : Page
	{
		public static readonly DependencyProperty SetupProperty =
			DependencyProperty.Register(
				"Setup", typeof(bool), typeof(Service.Finish));
		public bool Setup
		{
			get { return (bool)GetValue(SetupProperty); }
			set { SetValue(SetupProperty, value); }
		}

		public Finish()
		{
			InitializeComponent();

			// hack to make control name work on ContentControl
			RegisterName("Page", this);

			Setup = true;
		}
	}
}
