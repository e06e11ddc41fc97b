using Soltelix.Core.Z2;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.App.Services;

/// <summary>
/// Writes a Z2 study as an Excel workbook into the cache folder and hands it to the system's share
/// sheet. A demo account's export carries the demo watermark.
/// </summary>
public sealed class MauiZ2ExcelExporter(IZ2Store store, DemoLimits demo) : IZ2ExcelExporter
{
    private const string XlsxContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public async Task Export(Guid analysisId)
    {
        var analysis = store.GetAnalysis(analysisId);
        var workbook = Z2ExcelExport.Build(analysis, Z2FormBuilder.Build(analysis), Z2Statistics.ComputeSections(analysis), demo.ExportWatermark);
        var name = string.Join("_", analysis.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        var path = Path.Combine(FileSystem.CacheDirectory, $"{(name.Length == 0 ? "Z2" : name)}.xlsx");
        await File.WriteAllBytesAsync(path, workbook);
        await Share.Default.RequestAsync(new ShareFileRequest(analysis.Name, new ShareFile(path, XlsxContentType)));
    }
}
