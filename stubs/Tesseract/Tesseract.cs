// Replacement for the Tesseract .NET wrapper, which is not served here. It holds only the members
// TesseractOcrEngine calls and does the real recognition by running the `tesseract` program
// (Debian's tesseract-ocr with its jpn and eng data), reading its tsv output for words and their
// boxes and its txt output for the page text.

using System.Diagnostics;
using System.Globalization;

namespace Tesseract;

public enum EngineMode
{
    Default,
}

public enum PageSegMode
{
    SparseText = 11,
}

public enum PageIteratorLevel
{
    TextLine,
    Word,
}

public readonly record struct Rect(int X1, int Y1, int Width, int Height);

public sealed class TesseractEngine : IDisposable
{
    private readonly string _dataPath;
    private readonly string _language;

    public TesseractEngine(string dataPath, string language, EngineMode engineMode)
    {
        _dataPath = dataPath;
        _language = language;
    }

    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        var outputBase = Path.Combine(Path.GetTempPath(), $"tesseract_{Guid.NewGuid():N}");
        try
        {
            var startInfo = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in new[]
            {
                image.Path, outputBase, "--tessdata-dir", _dataPath, "-l", _language,
                "--psm", ((int)pageSegMode).ToString(CultureInfo.InvariantCulture), "txt", "tsv",
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = System.Diagnostics.Process.Start(startInfo)!;
            var standardError = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"tesseract failed ({process.ExitCode}): {standardError.Result.Trim()}");
            }

            return new Page(File.ReadAllText(outputBase + ".txt"), ReadWords(outputBase + ".tsv"));
        }
        finally
        {
            File.Delete(outputBase + ".txt");
            File.Delete(outputBase + ".tsv");
        }
    }

    /// <summary>
    /// Level-5 rows of the tsv are words: block, paragraph and line numbers key their line, and
    /// left, top, width and height give their box.
    /// </summary>
    private static List<Word> ReadWords(string tsvPath)
    {
        var words = new List<Word>();
        foreach (var row in File.ReadLines(tsvPath).Skip(1))
        {
            var columns = row.Split('\t');
            if (columns.Length < 12 || columns[0] != "5")
            {
                continue;
            }

            int Column(int index) => int.Parse(columns[index], CultureInfo.InvariantCulture);
            words.Add(new Word(
                (Column(2), Column(3), Column(4)),
                columns[11],
                new Rect(Column(6), Column(7), Column(8), Column(9))));
        }

        return words;
    }

    public void Dispose()
    {
    }
}

public sealed class Pix : IDisposable
{
    private Pix(string path)
    {
        Path = path;
    }

    internal string Path { get; }

    public static Pix LoadFromFile(string filename) =>
        File.Exists(filename) ? new Pix(filename) : throw new FileNotFoundException("Image not found.", filename);

    public void Dispose()
    {
    }
}

internal sealed record Word((int Block, int Paragraph, int Line) LineKey, string Text, Rect Box);

public sealed class Page : IDisposable
{
    private readonly string _text;
    private readonly IReadOnlyList<Word> _words;

    internal Page(string text, IReadOnlyList<Word> words)
    {
        _text = text;
        _words = words;
    }

    public string GetText() => _text;

    public ResultIterator GetIterator() => new(_words);

    public void Dispose()
    {
    }
}

/// <summary>Walks the recognised words in the order tesseract reported them.</summary>
public sealed class ResultIterator : IDisposable
{
    private readonly IReadOnlyList<Word> _words;
    private int _index;

    internal ResultIterator(IReadOnlyList<Word> words)
    {
        _words = words;
    }

    public void Begin() => _index = 0;

    public bool Next(PageIteratorLevel level)
    {
        if (_index >= _words.Count)
        {
            return false;
        }

        _index++;
        return _index < _words.Count;
    }

    public string? GetText(PageIteratorLevel level) => _index < _words.Count ? _words[_index].Text : null;

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = _index < _words.Count ? _words[_index].Box : default;
        return _index < _words.Count;
    }

    /// <summary>True on the last word of a text line: the next word, if any, is on another line.</summary>
    public bool IsAtFinalOf(PageIteratorLevel level, PageIteratorLevel element) =>
        _index + 1 >= _words.Count || _words[_index + 1].LineKey != _words[_index].LineKey;

    public void Dispose()
    {
    }
}
