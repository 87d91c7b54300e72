/*
 * Compares the integer value with the part of the parameter before the first '|'; a "not" suffix
 * on that part inverts the test. It then hands the bool and the rest of the parameter to
 * BoolToDoubleConverter.Convert. For example, "2|1|0.3" gives 1 for value 2 and 0.3 otherwise. A
 * parameter without '|' always gives 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Util.Shared.WPF
{
	/// <summary>
	/// 将整数转换成Opacity,(param=ValueToTest|ValueToConvert)
	/// </summary>
	[ValueConversion(typeof(int), typeof(double), ParameterType = typeof(string))]
	public class IntToDoubleConverter : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			string paramStr = (string)parameter;
			int index = paramStr.IndexOf('|');
			if (index == -1) return 0d;
			string strThr = paramStr.Substring(0, index);
			bool not = strThr.EndsWith("not");
			int thr = int.Parse(not ? strThr.Substring(0, strThr.Length - 3) : strThr);
			bool val = thr == (int)value ^ not;
			return BoolToDoubleConverter.Convert(val, paramStr.Substring(index + 1));
		}

		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}
}
