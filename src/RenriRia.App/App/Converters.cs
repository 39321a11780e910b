/*
 * Turns a status string into one of four shared, pre-built brushes for status lights. The
 * conversion only goes one way.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenriRia.App;

// Maps a status string to a status-light brush: green live/ok, amber dry-run, red failed, grey otherwise.
public sealed class StatusToBrushConverter : IValueConverter
{
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

    /// <summary>
    /// A value that is not a string, including null, becomes null through the as-cast and falls to
    /// grey. Matching is case-sensitive and exact, so "Live" or "dry-run" also get grey.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value as string) switch
        {
            "live" or "ok" => Green,
            "dryrun" => Amber,
            "failed" => Red,
            _ => Grey
        };

    /// <summary>
    /// Status lights are display-only, so converting a brush back to a status is refused.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
