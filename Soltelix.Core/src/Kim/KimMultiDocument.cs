namespace Soltelix.Core.Kim;

using System.Text.Json.Serialization;

/// <summary>
/// One KIM multi-job table: the saved, editable set of rows that is scored
/// together as a combined summary.
/// </summary>
public sealed class KimMultiDocument {
    /// <summary>Signature the library queries use to find multi documents.</summary>
    public const string DocumentType = "KimMulti";

    public Guid Id { get; set; }
    public DateTime CreatedUtc { get; set; }

    /// <summary>True once the document has been purged.</summary>
    public bool Purged { get; set; }

    public string Name { get; set; } = "";
    public string Workplace { get; set; } = "";
    public string Description { get; set; } = "";
    public List<KimMultiRow> Rows { get; set; } = new();

    /// <summary>
    /// Derived from Rows, so it is not serialised.
    /// </summary>
    [JsonIgnore]
    public bool IsFull => Rows.Count >= KimMulti.MaxRows;

    /// <summary>
    /// The combined summary, with a measured duration required for each row; rows
    /// lacking one are reported as incomplete and stay out of the totals.
    /// </summary>
    public KimMultiSummary Summarise() => KimMulti.Summarise(Rows, requireDuration: true);

    /// <summary>
    /// Appends a new row with the given method at the bottom and returns it.
    /// Null when the table is full (the 24-row cap).
    /// </summary>
    public KimMultiRow? AddRow(KimMethod? method) {
        // Rows are only refused here; a loaded document already over the cap is kept as it is.
        if (IsFull)
            return null;
        var row = new KimMultiRow { Id = Guid.NewGuid(), Method = method };
        Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Copies each assessment row that scores as a method into this table, in the
    /// method's own unit (<see cref="KimMultiTakeOver"/>); stops at the 24-row cap.
    /// Returns how many rows were added.
    /// </summary>
    public int TakeOver(KimAssessment a) {
        int added = 0;
        // Rows past the cap are dropped silently; callers compare the return value with the rows
        // offered.
        foreach (var row in KimMultiTakeOver.Rows(a)) {
            if (IsFull)
                break;
            Rows.Add(row);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Removes every row sharing the id, in case duplicates were loaded.
    /// </summary>
    public bool RemoveRow(Guid id) => Rows.RemoveAll(r => r.Id == id) > 0;

    /// <summary>
    /// Reorders a row one position (<paramref name="by"/> = −1 up, +1 down) and
    /// returns whether it moved.
    /// </summary>
    public bool MoveRow(Guid id, int by) {
        int from = Rows.FindIndex(r => r.Id == id);
        int to = from + by;
        // An unknown id gives −1 and is rejected before any index is used; by is not limited to
        // ±1.
        if (from < 0 || to < 0 || to >= Rows.Count)
            return false;
        (Rows[from], Rows[to]) = (Rows[to], Rows[from]);
        return true;
    }
}
