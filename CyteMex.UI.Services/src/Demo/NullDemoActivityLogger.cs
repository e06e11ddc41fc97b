namespace CyteMex.UI.Services.Demo;

/// Logger that does nothing, for surfaces that have no demo session.
public sealed class NullDemoActivityLogger : IDemoActivityLogger
{
    /// <summary>
    /// Both methods discard their input, so callers can log without checking for a session.
    /// </summary>
    public void Log(string kind, string detail = "") { }
    public void LogRecording(string method) { }
}
