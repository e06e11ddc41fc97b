using Microsoft.EntityFrameworkCore;

namespace CyteMex.UI.Services.Demo;

/// The writer of Activity. Rows are collected under a lock and written in batches.
///
/// Writes are chained: each one awaits its predecessor, which is how the events of a session keep
/// their order. A failed write is swallowed; failing to note that someone clicked something must
/// not fail, or cost the visitor what they were doing.
public sealed class DemoActivityLogger : IDemoActivityLogger, IAsyncDisposable
{
	private readonly IDbContextFactory<DemoAdminDb> dbFactory;
	private readonly DemoSession session;

	public DemoActivityLogger(IDbContextFactory<DemoAdminDb> dbf, DemoSession session)
	{
		this.dbFactory = dbf;
		this.session = session;
		_flush = Task.CompletedTask;
	}

	private readonly object _gate = new();
	// Collected rows not yet written. A list, not a queue, because flushing takes the whole snapshot
	// so that writing runs outside the lock.
	private readonly List<DemoActivity> _pending = new();
	// When the logger was created; the session-end row reports the minutes since then.
	private readonly DateTime _startedUtc = DateTime.UtcNow;
	private Task _flush;

	// The current recording bucket: one method within one minute, counted into a single row.
	private string? _recordMethod;
	private int _recordCount;
	private DateTime _recordBucketUtc;

	// Set when the session-start row has been logged; DisposeAsync writes the matching session-end
	// only if this is true, so the two are never unpaired.
	private bool _sessionStarted;

	public void Log(string kind, string detail = "")
	{
		var acct = session.Account;
		if (acct is null) return; // no one signed in, nothing to attribute the row to
		lock (_gate)
		{
			if (kind == "session-start") _sessionStarted = true;
			_pending.Add(new DemoActivity
			{
				AccountId = acct.Id,
				TimestampUtc = DateTime.UtcNow,
				Kind = kind,
				Detail = detail,
			});
			ChainFlushLocked();
		}
	}

	public void LogRecording(string method)
	{
		if (session.Account is null) return;
		var now = DateTime.UtcNow;
		// Truncates to the whole minute, e.g. 10:42:37.5 becomes 10:42:00, which keys the bucket.
		var bucketUtc = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
		lock (_gate)
		{
			// Same method in the same minute only counts up; a different method or minute writes
			// the old bucket out first.
			if (_recordMethod == method && _recordBucketUtc == bucketUtc)
			{
				_recordCount++;
				return;
			}
			FlushRecordingLocked();
			_recordMethod = method;
			_recordCount = 1;
			_recordBucketUtc = bucketUtc;
		}
	}

	public Task FlushAsync()
	{
		// Returns the tail of the chain, so awaiting it waits for every write scheduled so far.
		lock (_gate) { FlushRecordingLocked(); ChainFlushLocked(); return _flush; }
	}

	public async ValueTask DisposeAsync()
	{
		// Flush any pending record-bucket, then write the paired session-end if a session-start
		// was logged.
		if (_sessionStarted)
		{
			var acct = session.Account;
			if (acct is not null)
			{
				// Rounded to whole minutes: 90 seconds reports 2, 20 seconds reports 0.
				var durationMin = (int)Math.Round((DateTime.UtcNow - _startedUtc).TotalMinutes);
				lock (_gate)
				{
					FlushRecordingLocked();
					_pending.Add(new DemoActivity
					{
						AccountId = acct.Id,
						TimestampUtc = DateTime.UtcNow,
						Kind = "session-end",
						Detail = durationMin.ToString(),
					});
				}
			}
		}
		// Runs even without a session-start, so a pending record bucket and queued rows still get
		// written.
		await FlushAsync();
	}

	// Turns the pending bucket into a row. Needs _gate held, because the bucket is read and
	// cleared inside the same lock acquisition the caller made.
	private void FlushRecordingLocked()
	{
		// Skips when the bucket is empty or no one is signed in; the bucket is then kept, not
		// cleared.
		if (_recordCount == 0 || session.Account is null) return;
		_pending.Add(new DemoActivity
		{
			AccountId = session.Account.Id,
			TimestampUtc = _recordBucketUtc,
			Kind = "record",
			Detail = $"{_recordMethod}:{_recordCount}",
		});
		// Resetting the count marks the bucket empty, so a second flush adds no duplicate row.
		_recordCount = 0;
		_recordMethod = null;
	}

	// The next write starts after the previous one ends. Schedules and returns without blocking;
	// the lock is never held across an await.
	private void ChainFlushLocked()
	{
		// Unwrap makes _flush finish when the write finishes, not when it is merely started.
		_flush = _flush.ContinueWith(_ => WritePendingAsync(), TaskScheduler.Default).Unwrap();
	}

	private async Task WritePendingAsync()
	{
		DemoActivity[] batch;
		lock (_gate)
		{
			// An earlier chained write may already have taken this batch, leaving nothing to do.
			if (_pending.Count == 0) return;
			batch = _pending.ToArray();
			_pending.Clear();
		}
		try
		{
			// A fresh context per batch, since writes run on the thread pool outside any request
			// scope.
			await using var db = await dbFactory.CreateDbContextAsync();
			db.Activity.AddRange(batch);
			await db.SaveChangesAsync();
		}
		catch { }
	}
}
