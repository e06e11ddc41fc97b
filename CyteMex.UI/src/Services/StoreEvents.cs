/*
 * StoreEvents broadcasts the ids of changed documents. RefreshGate subscribes on construction,
 * refreshes when its document is among them, or defers a refresh that NotifyQuiescent runs once
 * refreshing is allowed; Dispose unsubscribes. SyncStatus keeps the last sync success and failure
 * for one user.
 */
namespace CyteMex.UI.Services;

public sealed class StoreEvents
{
	public event Action<IReadOnlyList<Guid>> DocumentsChanged;

	public void Raise(IReadOnlyList<Guid> ids)
	{
		// An empty id list raises nothing.
		if (ids.Count > 0) DocumentsChanged?.Invoke(ids);
	}
}

public sealed class RefreshGate : IDisposable
{
	private readonly StoreEvents _events;
	private readonly Func<Guid> _documentId;
	private readonly Func<bool> _canRefreshNow;
	private readonly Action _refresh;
	private bool _pending;

	public RefreshGate(StoreEvents events, Func<Guid> documentId, Func<bool> canRefreshNow, Action refresh)
	{
		_events = events;
		_documentId = documentId;
		_canRefreshNow = canRefreshNow;
		_refresh = refresh;
		_events.DocumentsChanged += OnChanged;
	}

	private void OnChanged(IReadOnlyList<Guid> ids)
	{
		if (!ids.Contains(_documentId())) return;
		if (_canRefreshNow()) _refresh();
		else _pending = true;
	}

	public void NotifyQuiescent()
	{
		// At most one deferred refresh runs, however many changes arrived meanwhile.
		if (_pending && _canRefreshNow()) { _pending = false; _refresh(); }
	}

	public void Dispose() => _events.DocumentsChanged -= OnChanged;
}

public sealed class SyncStatus
{
	private Guid? _user;

	public DateTime? LastSuccess { get; private set; }
	public TransferFailure LastFailure { get; private set; }

	public void For(Guid? userId)
	{
		// Switching to a different user clears both results; repeating the same user keeps them.
		if (_user == userId) return;
		_user = userId;
		LastSuccess = null;
		LastFailure = null;
	}

	public void Succeeded(DateTime atLocal) { LastSuccess = atLocal; LastFailure = null; }
	/// <summary>
	/// A failure leaves LastSuccess untouched, while a success clears LastFailure.
	/// </summary>
	public void Failed(TransferFailure failure) => LastFailure = failure;
}
