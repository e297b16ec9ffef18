/*
 * Code-behind for a WPF welcome page that exposes one integer Database choice as a dependency
 * property, registers itself under the name Page and sets the value to 1.
 */
namespace Service
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Welcome.xaml
	/// </summary>
	public partial class Welcome : Page
	{
		public static readonly DependencyProperty DatabaseProperty = DependencyProperty.Register("Database", typeof(int), typeof(Welcome));

		public int Database
		{
			get
			{
				return (int)GetValue(DatabaseProperty);
			}
			set
			{
				SetValue(DatabaseProperty, value);
			}
		}

		public Welcome()
		{
			InitializeComponent();
			RegisterName("Page", this);
			Database = 1;
		}
	}
}
