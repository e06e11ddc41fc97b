namespace CyteMex.UI.Services;

/// <summary>Exporter de a un cálculo Z2 a Excel.</summary>
public interface IZ2ExcelExporter
{
    /// <summary>
    /// The export is asynchronous, so callers await it before they treat the file as written.
    /// </summary>
    Task Export(Guid analysisId);
}
