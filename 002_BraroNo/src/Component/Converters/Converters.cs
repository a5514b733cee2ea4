using System;
using System.Collections.Generic;
using System.Globalization;
using BraroNo.Helpers;
using Xamarin.Forms;

namespace BraroNo.Component
{
	/// <summary>
	/// Looks the value up in the parameter: a Dictionary&lt;object, object&gt;, or a Tuple of that
	/// dictionary and the value for anything not in it.
	/// </summary>
	public class GenericConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var withFallback = parameter as Tuple<Dictionary<object, object>, object>;
			var dict = withFallback?.Item1 ?? parameter as Dictionary<object, object>;
			object result;
			if (value != null && dict != null && dict.TryGetValue(value, out result))
				return result;
			return withFallback?.Item2;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Seconds to the text m:ss, whole minutes not rolled into hours as the story lists show a
	/// length: 125 seconds give 2:05, 3900 give 65:00.
	/// </summary>
	public class TimeSpanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var time = TimeSpan.FromSeconds(value == null ? 0 : System.Convert.ToDouble(value));
			return string.Format("{0}:{1:00}", (int)time.TotalMinutes, time.Seconds);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// The story title, or an empty text while there is none.
	/// </summary>
	public class TitleConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value?.ToString() ?? string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}

	/// <summary>
	/// True for a DateTime that has been set.
	/// </summary>
	public class IsDateTimeInitedConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is DateTime && (DateTime)value != default(DateTime);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Membership expiry date as text; empty while no date is set.
	/// </summary>
	public class ExpiredTimeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is DateTime && (DateTime)value != default(DateTime) ? $"有效期至 {(DateTime)value:yyyy-MM-dd}" : string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Gender to the picker index: 0 男, 1 女, 2 未设置.
	/// </summary>
	public class GenderIndexConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var gender = value as GenderType?;
			return gender == GenderType.male ? 0 : gender == GenderType.female ? 1 : 2;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var index = System.Convert.ToInt32(value);
			return index == 0 ? GenderType.male : index == 1 ? GenderType.female : GenderType.notset;
		}
	}
}
