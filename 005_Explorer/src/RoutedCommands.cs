using System.Windows.Input;

namespace Explorer
{
	/// <summary>
	/// The routed commands the pages bind (local:Commands.*).
	/// </summary>
	public static partial class Commands
	{
		/// <summary>
		/// The first argument is the text a MenuItem shows when it sets no Header. No input
		/// gestures are given, so none of these commands has a keyboard shortcut unless one is
		/// bound elsewhere.
		/// </summary>
		public static readonly RoutedUICommand Add = new RoutedUICommand("Add", "Add", typeof(Commands));
		public static readonly RoutedUICommand Apply = new RoutedUICommand("Apply", "Apply", typeof(Commands));
		public static readonly RoutedUICommand Cancel = new RoutedUICommand("Cancel", "Cancel", typeof(Commands));
		public static readonly RoutedUICommand Clear = new RoutedUICommand("Clear", "Clear", typeof(Commands));
		public static readonly RoutedUICommand Down = new RoutedUICommand("Down", "Down", typeof(Commands));
		public static readonly RoutedUICommand Fill = new RoutedUICommand("Fill", "Fill", typeof(Commands));
		public static readonly RoutedUICommand Refresh = new RoutedUICommand("Refresh", "Refresh", typeof(Commands));
		public static readonly RoutedUICommand Remove = new RoutedUICommand("Remove", "Remove", typeof(Commands));
		public static readonly RoutedUICommand Search = new RoutedUICommand("Search", "Search", typeof(Commands));
		public static readonly RoutedUICommand Test = new RoutedUICommand("Test", "Test", typeof(Commands));
		public static readonly RoutedUICommand Switch = new RoutedUICommand("Switch", "Switch", typeof(Commands));
		public static readonly RoutedUICommand Update = new RoutedUICommand("Update", "Update", typeof(Commands));
		public static readonly RoutedUICommand Mapping = new RoutedUICommand("Mapping", "Mapping", typeof(Commands));
		public static readonly RoutedUICommand Up = new RoutedUICommand("Up", "Up", typeof(Commands));
	}
}
