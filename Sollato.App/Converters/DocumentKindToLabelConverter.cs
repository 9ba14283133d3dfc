/*
 * Maps a DocumentKind to a Japanese display label. Enum values without a label fall back to their
 * ToString text, as do non-enum values, and null becomes an empty string.
 */
using System.Globalization;
using System.Windows.Data;
using Sollato.Core.Indexing;

namespace Sollato.App.Converters;

public sealed class DocumentKindToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DocumentKind kind
            ? kind switch
            {
                DocumentKind.PlainText => "テキスト",
                DocumentKind.OfficeDoc => "Office文書",
                DocumentKind.OcrImage => "画像(JPEG/PNG等)",
                DocumentKind.OcrPdfPage => "PDF",
                DocumentKind.AudioVideo => "音声・動画(MP3/MP4等)",
                _ => value.ToString() ?? string.Empty,
            }
            : value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Only one-way use is supported, because a binding that writes back here gets a
    /// NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
