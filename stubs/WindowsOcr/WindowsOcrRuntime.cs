// Stand-in for the Windows OCR runtime (Windows.Media.Ocr and the WinRT types it is used with),
// which exists only on Windows. It holds just the members WindowsOcrEngine uses and behaves as
// Windows does when no OCR language pack is installed: no recognizer language is available and
// no engine can be created, so nothing past TryCreateFromLanguage is ever reached.

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }
}

namespace Windows.Storage
{
    using Windows.Storage.Streams;

    public enum FileAccessMode
    {
        Read,
    }

    public sealed class StorageFile
    {
        private StorageFile()
        {
        }

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            throw new PlatformNotSupportedException("StorageFile is available only on Windows.");

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) =>
            throw new PlatformNotSupportedException("StorageFile is available only on Windows.");
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat
    {
        Unknown,
        Bgra8,
    }

    public enum BitmapAlphaMode
    {
        Premultiplied,
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap()
        {
        }

        public BitmapPixelFormat BitmapPixelFormat => BitmapPixelFormat.Unknown;

        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            throw new PlatformNotSupportedException("SoftwareBitmap is available only on Windows.");

        public void Dispose()
        {
        }
    }

    public sealed class BitmapDecoder
    {
        private BitmapDecoder()
        {
        }

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            throw new PlatformNotSupportedException("BitmapDecoder is available only on Windows.");

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() =>
            throw new PlatformNotSupportedException("BitmapDecoder is available only on Windows.");
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        private OcrEngine()
        {
        }

        /// <summary>Empty: no OCR language pack is installed here.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = Array.Empty<Language>();

        /// <summary>Null, as on Windows when the language has no installed pack.</summary>
        public static OcrEngine? TryCreateFromLanguage(Language language) => null;

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            throw new PlatformNotSupportedException("Windows OCR is available only on Windows.");
    }

    public sealed class OcrResult
    {
        public string Text { get; init; } = string.Empty;

        public IReadOnlyList<OcrLine> Lines { get; init; } = Array.Empty<OcrLine>();
    }

    public sealed class OcrLine
    {
        public string Text { get; init; } = string.Empty;

        public IReadOnlyList<OcrWord> Words { get; init; } = Array.Empty<OcrWord>();
    }

    public sealed class OcrWord
    {
        public string Text { get; init; } = string.Empty;

        public Rect BoundingRect { get; init; }
    }
}
