using System;
using System.Globalization;
using System.Windows.Data;

namespace Explorer
{
	/// <summary>
	/// Shows a result cell as text: binary values as hex bytes, anything else as its string.
	/// </summary>
	public class StringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			byte[] bytes = value as byte[];
			return bytes != null ? BitConverter.ToString(bytes) : System.Convert.ToString(value, culture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
