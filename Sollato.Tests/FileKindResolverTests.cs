/*
 * Checks that FileKindResolver ignores letter case and any directory in front of the name, and
 * that it rejects unlisted extensions, names without an extension, and a bare word that only looks
 * like one.
 */
using Sollato.Core.Indexing;

namespace Sollato.Tests;

public class FileKindResolverTests
{
    [Theory]
    [InlineData("memo.txt", DocumentKind.PlainText)]
    [InlineData("README.MD", DocumentKind.PlainText)]
    [InlineData("集計.Xlsx", DocumentKind.OfficeDoc)]
    [InlineData("scan.JPEG", DocumentKind.OcrImage)]
    [InlineData("請求書.pdf", DocumentKind.OcrPdfPage)]
    [InlineData("会議.m4a", DocumentKind.AudioVideo)]
    public void Extension_picks_the_kind_whatever_its_case(string fileName, DocumentKind expected)
    {
        // The directory prefix shows that only the extension decides the kind.
        Assert.True(FileKindResolver.TryResolve(Path.Combine("dir", fileName), out var kind));
        Assert.Equal(expected, kind);
        Assert.True(FileKindResolver.IsSupportedExtension(fileName));
    }

    [Theory]
    [InlineData("archive.zip")]
    [InlineData("legacy.doc")]
    [InlineData("no_extension")]
    [InlineData("txt")]
    public void Other_files_are_unsupported(string fileName)
    {
        Assert.False(FileKindResolver.TryResolve(fileName, out _));
        Assert.False(FileKindResolver.IsSupportedExtension(fileName));
    }
}
