/*
 * Builds a Word, an Excel and a PowerPoint file with the Open XML SDK, plus a .docx that is plain
 * text, then indexes them and checks the file and location label of each hit. The first sheet's
 * strings go into the shared string table and the second's are stored inline, so both forms must
 * be read; one slide carries a notes page whose text must be labelled as notes. The broken file
 * must be the single entry in the error list.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Sollato.Tests;

public class OfficeExtractorTests
{
    [Fact]
    public async Task Word_Excel_and_PowerPoint_files_are_found_with_their_locations()
    {
        await using var app = new TestApp();
        var word = Path.Combine(app.DocsFolder, "報告書.docx");
        var excel = Path.Combine(app.DocsFolder, "集計.xlsx");
        var slides = Path.Combine(app.DocsFolder, "発表.pptx");
        WriteWord(word, "第一章 はじめに", "本文では在庫の推移を述べる。");
        WriteExcel(excel, ("一月", [["品名", "数量"], ["りんご", "10"]]), ("支店別売上", [["札幌", "12345"]]));
        WritePowerPoint(slides, ("表紙のタイトル", null), ("二枚目の本文", "ここで質疑応答を受ける"));
        // Not a ZIP package, so opening it as Open XML fails; it must produce one error entry
        // without stopping the other three files.
        File.WriteAllText(Path.Combine(app.DocsFolder, "壊れた.docx"), "this is not a zip package");

        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        Assert.Equal(word, Assert.Single(await app.SearchAsync("在庫")).SourcePath);

        var sapporo = Assert.Single(await app.SearchAsync("札幌"));
        Assert.Equal((excel, "シート: 支店別売上"), (sapporo.SourcePath, sapporo.LocationLabel));
        // The snippet shows the row's cells joined by a tab, with the matched cell in brackets.
        Assert.Contains("[札幌]\t12345", sapporo.Snippet);

        // The second scope option; the assertions below show it matches sheet names, so 支店別 hits
        // the sheet rather than a cell.
        app.Search.SelectedSearchScope = app.Search.SearchScopeOptions[1];
        var bySheetName = Assert.Single(await app.SearchAsync("支店別"));
        Assert.Equal((excel, "シート: 支店別売上"), (bySheetName.SourcePath, bySheetName.LocationLabel));
        Assert.StartsWith("シート名が一致", bySheetName.Snippet);

        var notes = Assert.Single(await app.SearchAsync("質疑応答"));
        // Only the second slide has notes, so this hit must come from its notes page, while the
        // title search below hits slide 1's own text.
        Assert.Equal((slides, "スライド 2(ノート)"), (notes.SourcePath, notes.LocationLabel));
        Assert.Equal("スライド 1", Assert.Single(await app.SearchAsync("表紙")).LocationLabel);

        var errors = app.CreateErrorListViewModel();
        await errors.RefreshCommand.ExecuteAsync(null);
        Assert.EndsWith("壊れた.docx", Assert.Single(errors.Entries).SourcePath);
    }

    private static void WriteWord(string path, params string[] paragraphs)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new W.Document(new W.Body(
            paragraphs.Select(text => new W.Paragraph(new W.Run(new W.Text(text))))));
    }

    private static void WriteExcel(string path, params (string Name, string[][] Rows)[] sheets)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook(new Sheets());
        // The first sheet's strings go through the shared string table, the second's inline.
        var sharedStrings = workbookPart.AddNewPart<SharedStringTablePart>();
        sharedStrings.SharedStringTable = new SharedStringTable();
        for (var i = 0; i < sheets.Length; i++)
        {
            // Select is lazy and i is one variable for the whole loop, so the rows must be
            // enumerated in this iteration, which building the SheetData below does.
            var rows = sheets[i].Rows.Select(row => new Row(row.Select(value => Cell(value, i == 0 ? sharedStrings.SharedStringTable : null))));
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData(rows));
            workbookPart.Workbook.Sheets!.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = (uint)(i + 1),
                Name = sheets[i].Name,
            });
        }
    }

    private static Cell Cell(string value, SharedStringTable? sharedStrings)
    {
        // Strings that parse as numbers become numeric cells with no data type, so "10" and
        // "12345" are stored as numbers.
        if (double.TryParse(value, out _))
        {
            return new Cell { CellValue = new CellValue(value) };
        }

        if (sharedStrings is null)
        {
            return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(value)) };
        }

        // Appending before reading the count makes the new item's index count − 1: on the first
        // sheet 品名, 数量 and りんご get 0, 1 and 2.
        sharedStrings.Append(new SharedStringItem(new Text(value)));
        return new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(sharedStrings.ChildElements.Count - 1) };
    }

    private static void WritePowerPoint(string path, params (string Text, string? Notes)[] slides)
    {
        using var document = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
        var presentationPart = document.AddPresentationPart();
        presentationPart.Presentation = new P.Presentation(new P.SlideIdList());
        // Slide ids start at 256, the lowest the presentation format allows, and rise by one per
        // slide.
        uint id = 256;
        foreach (var (text, notes) in slides)
        {
            var slidePart = presentationPart.AddNewPart<SlidePart>();
            slidePart.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(TextShape(text, null))));
            if (notes is not null)
            {
                // The notes page holds a slide-number placeholder with a fixed "2" and a body
                // placeholder with the notes text.
                slidePart.AddNewPart<NotesSlidePart>().NotesSlide = new P.NotesSlide(new P.CommonSlideData(new P.ShapeTree(
                    TextShape("2", P.PlaceholderValues.SlideNumber),
                    TextShape(notes, P.PlaceholderValues.Body))));
            }

            presentationPart.Presentation.SlideIdList!.Append(new P.SlideId { Id = id++, RelationshipId = presentationPart.GetIdOfPart(slidePart) });
        }
    }

    /// <summary>
    /// Every shape uses drawing id 2 and the name Text; with a null placeholder the shape is
    /// ordinary slide text.
    /// </summary>
    private static P.Shape TextShape(string text, P.PlaceholderValues? placeholder) => new(
        new P.NonVisualShapeProperties(
            new P.NonVisualDrawingProperties { Id = 2, Name = "Text" },
            new P.NonVisualShapeDrawingProperties(),
            new P.ApplicationNonVisualDrawingProperties(placeholder is null ? [] : [new P.PlaceholderShape { Type = placeholder.Value }])),
        new P.ShapeProperties(),
        new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text)))));
}
