using ClosedXML.Excel;

namespace Hive.Compare.Core;

/// <summary>
/// Writes a comparison result as an Excel workbook.
/// </summary>
public static class ExcelExporter
{
    /// <summary>The bytes of an .xlsx workbook with one worksheet per results tab, a header row each.</summary>
    public static byte[] Build(GitCompareResult r)
    {
        using var workbook = new XLWorkbook();
        foreach (var table in ReportExporter.Tables(r))
        {
            var sheet = workbook.Worksheets.Add(table.Name);
            // Cells are 1-based. Headers fill row 1, and table row i lands on sheet row i+2.
            for (var c = 0; c < table.Headers.Count; c++)
                sheet.Cell(1, c + 1).Value = table.Headers[c];
            sheet.Row(1).Style.Font.Bold = true;
            for (var row = 0; row < table.Rows.Count; row++)
                for (var c = 0; c < table.Rows[row].Length; c++)
                    sheet.Cell(row + 2, c + 1).Value = table.Rows[row][c];
        }
        // The workbook is still open here because its using scope ends only after the return
        // expression.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
