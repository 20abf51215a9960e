/*
 * Binding converter that yields true only for a non-empty string; null, empty or any non-string
 * value gives false, and converting back is unsupported.
 */
using Microsoft.Maui.Controls;
using System.Globalization;

namespace Mivatix.DESC.Client;

public sealed class StringNotNullOrEmptyConverter : IValueConverter
{
	public static readonly StringNotNullOrEmptyConverter Instance = new();

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		!string.IsNullOrEmpty(value as string);

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
