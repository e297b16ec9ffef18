/*
 * Contract for views that fill themselves from a Node through Load.
 */
using System.Windows;

namespace Explorer
{
	public interface IContent
	{
		void Load( Node node );
	}
}
