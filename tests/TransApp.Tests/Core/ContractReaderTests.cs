/*
 * Builds minimal xlsx packages in the temp folder and checks that ContractReader.WhatsAppReader
 * throws on a file that is not a spreadsheet. WriteXlsx is internal and static so other test
 * classes can build workbooks too. The test in this class uses only the non-Excel case.
 */
using System.IO.Compression;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using Xunit;

namespace TransApp.Tests.Core;

public class ContractReaderTests
{
    // 最小的 xlsx：一张表，行内字符串与数字
    internal static string WriteXlsx(params object[][] rows)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // The using declaration closes the archive when the method returns, so the central
        // directory is written before the caller opens the path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The helper's own using closes each entry stream before the next CreateEntry, because an
        // archive in Create mode allows one open entry at a time.
        void Add(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        // These four parts link the package root to xl/workbook.xml, and the workbook's rId1 to
        // worksheets/sheet1.xml.
        Add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Add("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add("xl/workbook.xml", "<?xml version=\"1.0\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Input row i becomes row r = i + 1. String cells are written inline, so no shared-strings
        // part is needed, and any other value goes in a plain v element. For example,
        // WriteXlsx(["Name", 3]) gives row 1 with an inlineStr cell "Name" and a value cell 3.
        var data = string.Concat(rows.Select((r, i) => $"<row r=\"{i + 1}\">" + string.Concat(r.Select(c => c is string s
            ? $"<c t=\"inlineStr\"><is><t>{s}</t></is></c>" : $"<c><v>{c}</v></c>")) + "</row>"));
        Add("xl/worksheets/sheet1.xml", $"<?xml version=\"1.0\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>{data}</sheetData></worksheet>");
        return path;
    }

    [Fact]
    public void WhatsAppReader_NotAnExcelFile_Throws()
    {
        // GetTempFileName creates an empty file. Overwriting it gives a path that exists but is
        // not a zip package.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not excel");
        Assert.ThrowsAny<Exception>(() => new ContractReader().WhatsAppReader(path));
    }
}
