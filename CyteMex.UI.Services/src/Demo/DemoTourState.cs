namespace CyteMex.UI.Services.Demo;

/// <summary>On/off switch for Demo Mode, plus which tours the person has already seen.</summary>
public sealed class DemoTourState
{
    public bool Enabled { get; set; }

    /// <summary>The tour the on-screen tour engine should currently run, when <see cref="Active"/>.</summary>
    public string CurrentTour { get; private set; } = "app";

    public bool Active { get; private set; }

    /// <summary>Tour ids already finished, so each plays automatically only once.</summary>
    public HashSet<string> Done { get; } = [];

    /// <summary>Raised when a tour starts or stops.</summary>
    public event Action? Changed;

    public Func<string, Task>? MarkDoneAsync { get; set; }

    public void Start(string tour = "app")
    {
        // Start is ignored while disabled. Stop is not, so a running tour can still be ended after
        // switching off.
        if (!Enabled) return;

        CurrentTour = tour;
        Active = true;

        // Raised after the state changes, so handlers see the new values.
        Changed?.Invoke();
    }

    /// <summary>Plays the tour for a page only the first time the person is shown that page.</summary>
    public void StartIfFirst(string tour)
    {
        // This class never adds to Done, so a tour replays here until a caller records it.
        if (!Enabled || Active || Done.Contains(tour)) return;

        Start(tour);
    }

    public void Stop()
    {
        Active = false;

        Changed?.Invoke();
    }
}
