/*
 * Reads .docx, .xlsx and .pptx files on a thread-pool task, picking the reader by extension. Word
 * paragraphs are joined with newlines and split by TextSegmenter. Each Excel sheet becomes
 * tab-separated rows, segmented with the sheet name as metadata. Each PowerPoint slide gives at
 * most two segments: its shape text and its notes body. Offsets for sheets and slides keep running
 * across the whole file, one character apart, as if all their texts were joined with newlines.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Reads Word, Excel and PowerPoint files. Sheet and slide segments carry their location in
/// MetadataJson (sheetName, slide, part=notes).
/// </summary>
public sealed class OfficeContentExtractor : IContentExtractor
{
    public DocumentKind SupportedKind => DocumentKind.OfficeDoc;

    public Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default)
    {
        // The token only keeps the work from starting when it is already cancelled; reading a file
        // does not check it.
        return Task.Run(() =>
        {
            // Lower-casing lets .DOCX match. Any other extension throws, and the faulted task
            // reaches the worker pool as a job failure.
            var segments = Path.GetExtension(job.SourcePath).ToLowerInvariant() switch
            {
                ".docx" => ExtractWord(job.SourcePath),
                ".xlsx" => ExtractExcel(job.SourcePath),
                ".pptx" => ExtractPowerPoint(job.SourcePath),
                var extension => throw new NotSupportedException($"未対応のOffice形式です: {extension}"),
            };
            return IndexableDocument.FromFile(job, segments);
        }, cancellationToken);
    }

    private static List<Segment> ExtractWord(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        // A missing main part or body yields no paragraphs, so the joined text is empty and no
        // segment is added.
        var paragraphs = document.MainDocumentPart?.Document?.Body?.Descendants<W.Paragraph>().Select(p => p.InnerText) ?? [];
        var segments = new List<Segment>();
        TextSegmenter.Append(segments, string.Join('\n', paragraphs));
        return segments;
    }

    private static List<Segment> ExtractExcel(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbookPart = document.WorkbookPart!;
        // The items are listed once so CellText can look strings up by index; a workbook without a
        // shared string table gives an empty list.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().ToList() ?? [];
        var segments = new List<Segment>();
        var offset = 0;
        foreach (var sheet in workbookPart.Workbook!.Sheets?.Elements<Sheet>() ?? [])
        {
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!.Value!);
            var rows = worksheetPart.Worksheet!.Descendants<Row>()
                .Select(row => string.Join('\t', row.Elements<Cell>().Select(cell => CellText(cell, sharedStrings))));
            var text = string.Join('\n', rows);
            TextSegmenter.Append(segments, text, offset, JsonSerializer.Serialize(new { sheetName = sheet.Name?.Value }));
            // The extra one skips the newline between sheets: a first sheet of 10 characters puts
            // the second at offset 11, and an empty sheet still moves the offset by one.
            offset += text.Length + 1;
        }

        return segments;
    }

    /// <summary>Shared and inline strings are resolved; numbers stay as stored.</summary>
    private static string CellText(Cell cell, List<SharedStringItem> sharedStrings)
    {
        // A non-numeric index, or one past the end of the table, falls through to the raw stored
        // value.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(cell.CellValue?.Text, out var index) && index < sharedStrings.Count)
        {
            return sharedStrings[index].InnerText;
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        return cell.CellValue?.Text ?? string.Empty;
    }

    private static List<Segment> ExtractPowerPoint(string path)
    {
        using var document = PresentationDocument.Open(path, false);
        var presentationPart = document.PresentationPart!;
        var segments = new List<Segment>();
        var offset = 0;
        var slideNumber = 0;

        // Empty text is skipped without using an index or an offset. Otherwise the text is added
        // as one whole segment that TextSegmenter does not cut; for example, a 20-character slide
        // at offset 0 puts its notes at 21.
        void Add(string text, object metadata)
        {
            if (text.Length == 0)
            {
                return;
            }

            segments.Add(new Segment(segments.Count, offset, offset + text.Length, text, MetadataJson: JsonSerializer.Serialize(metadata)));
            offset += text.Length + 1;
        }

        foreach (var slideId in presentationPart.Presentation!.SlideIdList?.Elements<P.SlideId>() ?? [])
        {
            slideNumber++;
            var slidePart = (SlidePart)presentationPart.GetPartById(slideId.RelationshipId!.Value!);
            Add(ParagraphText(slidePart.Slide!.Descendants<P.Shape>()), new { slide = slideNumber });

            // Only the notes body holds the speaker's text; the other placeholders of a notes page
            // show the slide image and its number.
            var notesShapes = slidePart.NotesSlidePart?.NotesSlide?.Descendants<P.Shape>()
                .Where(s => s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == P.PlaceholderValues.Body);
            // A slide without a notes part gives an empty sequence, which Add then skips.
            Add(ParagraphText(notesShapes ?? []), new { slide = slideNumber, part = "notes" });
        }

        return segments;
    }

    /// <summary>
    /// Empty paragraphs are dropped before joining, so blank lines never reach a segment.
    /// </summary>
    private static string ParagraphText(IEnumerable<P.Shape> shapes) =>
        string.Join('\n', shapes.SelectMany(s => s.Descendants<A.Paragraph>()).Select(p => p.InnerText).Where(t => t.Length > 0));
}
