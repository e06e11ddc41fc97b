namespace CyteMex.UI.Services.Demo;

/// <summary>
/// Caps that apply ONLY when the demo is enabled.
/// </summary>
public sealed class DemoLimits(DemoOptions options)
{
    private readonly DemoOptions _options = options;

    public bool Enabled => _options.Enabled;

    /// <summary>
    /// These caps take effect only through the members below, which all return no limit while
    /// Enabled is false.
    /// </summary>
    public const int MaxAnalysesPerMethod = 3;
    public const int MaxRecordsPerAnalysis = 300;
    public const int MaxMediaPerAnalysis = 5;
    public const int DemoMaxVideoSeconds = 15;
    public const string Watermark = "DEMO – www.soltelix.example";

    /// <summary>
    /// currentCount is the number already present. At 3 analyses the method is full, so a fourth is
    /// refused. When the demo is disabled, every check is false whatever the count.
    /// </summary>
    public bool AnalysesFull(int currentCount) => Enabled && currentCount >= MaxAnalysesPerMethod;
    public bool RecordsFull(int currentCount) => Enabled && currentCount >= MaxRecordsPerAnalysis;
    public bool MediaFull(int currentCount) => Enabled && currentCount >= MaxMediaPerAnalysis;

    /// <summary>Video length cap in seconds while the demo is on; null means no override.</summary>
    public int? MaxVideoSecondsOverride => Enabled ? DemoMaxVideoSeconds : null;

    /// <summary>Stamped onto generated exports; null means a normal, unmarked export.</summary>
    public string? ExportWatermark => Enabled ? Watermark : null;
}
