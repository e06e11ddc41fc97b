/*
 * Records the Z2 sample from Z2RecordingTests.Record and builds workbook bytes from the analysis,
 * its form and its section statistics. It reopens the bytes with ClosedXML to check fixed cells of
 * the Obrazec sheet and that a Podatki sheet exists.
 */
using ClosedXML.Excel;
using CyteMex.UI.Services;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Services;

public class Z2ExcelExportTests
{
    [Fact]
    public void Build_WritesTheFormSheet()
    {
        using var host = new ServiceHost();
        var (id, _, _) = Z2RecordingTests.Record(host);
        var analysis = host.Get<IZ2Store>().GetAnalysis(id);

        // Form and statistics are computed separately and passed in with the analysis.
        var bytes = Z2ExcelExport.Build(analysis, Z2FormBuilder.Build(analysis), Z2Statistics.ComputeSections(analysis));

        using var wb = new XLWorkbook(new MemoryStream(bytes));
        var form = wb.Worksheet("Obrazec");
        Assert.Equal(1, form.Cell("E4").GetValue<int>());
        Assert.Equal(2, form.Cell("F4").GetValue<int>());
        Assert.Equal("A", form.Cell("B6").GetString());
        Assert.Equal("ti", form.Cell("D8").GetString());
        // The sheet holds values rounded to two decimals, so the expected value is 10 seconds in
        // HM rounded the same way.
        Assert.Equal(Math.Round(Z2Time.HmFromSeconds(10), 2), form.Cell("E8").GetValue<double>());
        Assert.Equal("B", form.Cell("B10").GetString());
        Assert.Equal("∑tg [HM]:", form.Cell("A14").GetString());
        Assert.True(wb.TryGetWorksheet("Podatki", out _));
    }
}
