namespace CyteMex.Data.Merge;

/// <summary>The outcome of replaying one op.</summary>
public sealed record OpOutcome(OpRecord Op, ReplayResult Result, string? Detail);

/// <summary>A replay: the merged document (null when held), one outcome per op, and whether the
/// result must not be published.</summary>
public sealed record MergeResult(string? MergedJson, IReadOnlyList<OpOutcome> Outcomes, bool BlocksPublish)
{
    /// <summary>No document to publish came out of the merge.</summary>
    public bool Fatal => BlocksPublish || MergedJson is null;
}

/// <summary>How many ops of one kind an incoming edit holds.</summary>
public sealed record ChangeSummary(string Kind, int Count);
