using System.Windows;

namespace Metabase
{
	public partial class App : Application { }
}
