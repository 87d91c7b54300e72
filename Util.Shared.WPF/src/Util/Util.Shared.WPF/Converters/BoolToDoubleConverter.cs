/*
 * Maps a bool to a double using a "TrueValue|FalseValue" string parameter parsed with the
 * invariant culture. True yields the text before '|', or the whole string when there is no '|'.
 * False yields the text after '|', or 0 when there is no '|'. An empty parameter gives 1 and 0.
 * For example, "0.5|0.2" gives 0.5 and 0.2, and "0.5" gives 0.5 and 0. IntToDoubleConverter reuses
 * the static Convert.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Util.Shared.WPF
{
	/// <summary>
	/// convert bool value to double (param=TrueValue|FalseValue)
	/// </summary>
	[ValueConversion(typeof(bool), typeof(double),ParameterType = typeof(string))]
	public class BoolToDoubleConverter : IValueConverter
	{
		public static double Convert (bool val, object parameter)
		{
			string paramStr = (string)parameter;
			if (val) {
				if (string.IsNullOrEmpty(paramStr)) return 1;
				int separator = paramStr.IndexOf('|');
				return separator == -1 
					? double.Parse(paramStr, CultureInfo.InvariantCulture) 
					: double.Parse(paramStr.Substring(0, separator), CultureInfo.InvariantCulture);
			} else {
				if (string.IsNullOrEmpty(paramStr)) return 0;
				int separator = paramStr.IndexOf('|');
				return separator == -1 ? 0 : double.Parse(paramStr.Substring(separator + 1), CultureInfo.InvariantCulture);
			}
		}

		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Convert ((bool)value, parameter);
		}

		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}
}
