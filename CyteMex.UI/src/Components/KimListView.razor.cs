/*
 * Code-behind for a Blazor list of assessments. It loads the active and deleted lists from the
 * store, lets the user create, duplicate, delete, restore and purge items singly or in bulk, and
 * logs each action. Single-item actions read a pending id field (_deleteId, _purgeId, _dupId),
 * which the matching method consumes and resets. Each mutating method ends with RefreshLists.
 * Language and store change events are subscribed in OnInitialized and unsubscribed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using Soltelix.Core.Auth;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components;

public partial class KimListView : ComponentBase, IDisposable
{
    [Inject] private MediaService Media { get; set; } = default!;
    [Inject] private IDemoActivityLogger ActLog { get; set; } = default!;
    [Inject]  private DemoLimits Limits { get; set; } = default!;
    [Inject] private StoreEvents Events { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IKimStore Store { get; set; } = default!;
    [Inject] private AuthState State { get; set; } = default!;

    private List<KimAssessment> _analyses = new();
    private string _newName = "";
    private string _error = "";
    /// <summary>
    /// The default predicate accepts every id, so nothing is filtered until OnFolderFilter replaces
    /// it.
    /// </summary>
    private Func<Guid, bool> _folderMatch = _ => true;
    private void OnFolderFilter(Func<Guid, bool> f) { _folderMatch = f; StateHasChanged(); }

    /// <summary>Selected analyses (ids) for multi view.</summary>
    private readonly HashSet<Guid> _selected = new();
    /// <summary>Selected bin items (ids) for bulk restore/purge.</summary>
    private readonly HashSet<Guid> _selectedBin = new();
    private List<KimAssessment> _deleted = new();

    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        Events.DocumentsChanged += OnDocumentsChanged;
        RefreshLists();
    }

    /// <summary>
    /// Both selections are cleared on every reload, so bulk actions only see ids picked since the
    /// last refresh.
    /// </summary>
    private void RefreshLists()
    {
        _analyses = Store.GetAssessments().ToList();
        _deleted = Store.GetDeletedAssessments().ToList();
        _selected.Clear();
        _selectedBin.Clear();
    }

    /// <summary>
    /// Only a boolean true adds the id. Any other value, including null or a non-bool, removes it.
    /// </summary>
    private static void ToggleSel(HashSet<Guid> set, Guid id, ChangeEventArgs e)
    {
        if (e.Value is bool b && b) set.Add(id);
        else set.Remove(id);
    }

    private void BulkDelete()
    {
        foreach (var id in _selected) Store.DeleteAssessment(id);
        // The count is logged before RefreshLists clears _selected, so this order matters.
        ActLog.Log("analysis-delete", $"kim:{_selected.Count}");
        _bulkDeleteAsk = false;
        RefreshLists();
    }

    private void BulkRestore()
    {
        foreach (var id in _selectedBin) Store.RestoreAssessment(id);
        ActLog.Log("analysis-restore", $"kim:{_selectedBin.Count}");
        RefreshLists();
    }

    private async Task BulkPurge()
    {
        // The await below lets other handlers such as OnDocumentsChanged run and clear
        // _selectedBin. Looping over a copy keeps the enumeration valid and the logged count
        // intact.
        var ids = _selectedBin.ToList();
        foreach (var id in ids)
        {
            Store.PurgeAssessment(id);
            await Media.DeleteForAnalysisAsync(id);
        }
        ActLog.Log("analysis-purge", $"kim:{ids.Count}");
        _bulkPurgeAsk = false;
        RefreshLists();
    }

    private bool _bulkDeleteAsk;
    private bool _bulkPurgeAsk;
    private bool _multiOpen;

    /// <summary>
    /// InvokeAsync runs the re-render on the component's synchronization context, whichever thread
    /// raises the event.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Loc.Changed -= OnLocChanged;
        Events.DocumentsChanged -= OnDocumentsChanged;
    }

    private void OnDocumentsChanged(IReadOnlyList<Guid> ids)
    {
        // Both lists are reloaded whatever ids the event reports.
        InvokeAsync(() =>
        {
            RefreshLists();
            StateHasChanged();
        });
    }

    private async Task CreateAnalysis()
    {
        if (string.IsNullOrWhiteSpace(_newName)) return;
        // The cap is checked against the current count, before the new item exists.
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _error = Loc["demo.capAnalyses"]; ActLog.Log("cap", "analyses:kim"); return;
        }
        _error = "";
        var analysis = Store.CreateAssessment(_newName.Trim());
        ActLog.Log("analysis-create", "kim");
        RefreshLists();
        _newName = "";
        await Task.Delay(50);
        // Opens the page of the assessment just created, using its Id.
        Nav.NavigateTo($"/kim/{analysis.Id}");
    }

    private Guid? _deleteId;
    private bool _binOpen;
    private Guid? _purgeId;

    private void ConfirmDelete()
    {
        // Does nothing when no deletion is pending.
        if (_deleteId is not { } id) return;
        Store.DeleteAssessment(id);
        ActLog.Log("analysis-delete", "kim");
        _deleteId = null;
        RefreshLists();
    }

    private void Restore(Guid id)
    {
        Store.RestoreAssessment(id);
        ActLog.Log("analysis-restore", "kim");
        RefreshLists();
    }

    private async Task ConfirmPurge()
    {
        if (_purgeId is not { } id) return;
        Store.PurgeAssessment(id);
        await Media.DeleteForAnalysisAsync(id);
        ActLog.Log("analysis-purge", "kim");
        _purgeId = null;
        RefreshLists();
    }

    private Guid? _dupId;
    private void Duplicate(bool withData)
    {
        if (_dupId is not { } id) return;
        var a = _analyses.FirstOrDefault(x => x.Id == id);
        // The pending id is cleared before the checks below, so the request is dropped even if the
        // item is missing or the cap is reached.
        _dupId = null;
        if (a is null) return;
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _error = Loc["demo.capAnalyses"]; ActLog.Log("cap", "analyses:kim"); return;
        }
        // The copy's name comes from the localized "list.copyPrefix" format applied to the source
        // name.
        Store.DuplicateAssessment(id, withData, Loc.F("list.copyPrefix", a.Name));
        ActLog.Log("analysis-duplicate", withData ? "kim:+data" : "kim:-data");
        RefreshLists();
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Enter submits, and CreateAnalysis ignores blank names.
        if (e.Key == "Enter") await CreateAnalysis();
    }
}
