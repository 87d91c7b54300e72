/*
 * Tests an integer against the parameter. A decimal is first multiplied by 100 and truncated to
 * int, so 1.25m is compared as 125. A null parameter means "nonzero". Otherwise the parameter is
 * the value to match, and a "not" suffix inverts the test: "3not" is true for anything but 3, and
 * a bare "not" compares against 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Util.Shared.WPF
{
	/// <summary>
	/// 将整数转为Boolean  (param=ValueToTest),  ValueToConvert==ValueToTest
	/// </summary>
	[ValueConversion(typeof(int), typeof(bool), ParameterType = typeof(string))]
	public class IntToBoolConverter : IValueConverter
	{
		public static bool IntToBool (object unknownValue, string param)
		{
			int value;
			if (unknownValue is decimal) {
				value = (int)((decimal)unknownValue * 100);
			}
			else {
				value = (int)unknownValue;
			}

			if (param is null)
				return value != 0;

			bool not = param.EndsWith("not");
			int thr = not
					? param.Length > 3 ? int.Parse(param.Substring(0, param.Length - 3)) : 0
					: int.Parse(param);
			// == binds tighter than ^, so this is not XOR (value == thr).
			return not ^ value == thr;
		}

		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			return IntToBool (value, (string)parameter);
		}

		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}
}
