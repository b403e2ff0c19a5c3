using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Dormetor.Admin;

/// <summary>
/// Renders a list-valued property as a comma-separated string for a grid cell, instead of the
/// default "System.String[]" display.
/// </summary>
public sealed class StringListJoinConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Strings are IEnumerable of char; excluding them keeps "abc" from rendering as "a, b, c".
        if (value is IEnumerable enumerable and not string)
        {
            // Null items become empty entries, so [x, null] shows as "x, ".
            return string.Join(", ", enumerable.Cast<object>().Select(o => o?.ToString() ?? string.Empty));
        }

        return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Reaching ConvertBack means the column was bound two-way, which this converter does not
    /// support.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException("StringListJoinConverter is one-way (display only); the grid column is read-only.");
}
